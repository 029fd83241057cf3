/*
 * LED1 uses the driver at index 0 and pin pattern 0, which covers RTS control and CTS flow.
 */
using DLib;

namespace BelvaNia
{
    internal class FeatureLED1 : LED
    {
        public FeatureLED1()
            : base()//Device=LED1, PortGroup=0, CanSet=true
        {
            this.Device = AlarmBoardDevice.LED1;
            this.PortGroup = 0;
            this.PinSetting = 0;
            this.CanSet = true;

        }
    }
}
