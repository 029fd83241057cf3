/*
 * LED3 uses the driver at index 1 and pin pattern 0, which covers RTS control and CTS flow.
 */
using DLib;

namespace BelvaNia
{
    internal class FeatureLED3 : LED
    {
        public FeatureLED3()
            : base()
        {
            this.Device = AlarmBoardDevice.LED3;
            this.PortGroup = 1;
            this.PinSetting = 0;
            this.CanSet = true;

        }
    }
}
