/*
 * LED4 uses the driver at index 1 and pin pattern 1, which covers DTR control and DSR flow.
 */
using DLib;

namespace BelvaNia
{
    internal class FeatureLED4 : LED
    {
        public FeatureLED4()
            : base()
        {
            this.Device = AlarmBoardDevice.LED4;
            this.PortGroup = 1;
            this.PinSetting = 1;
            this.CanSet = true;

        }
    }
}
