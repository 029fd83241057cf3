/*
 * LED2 uses the driver at index 0 and pin pattern 1, which covers DTR control and DSR flow.
 */
using DLib;

namespace BelvaNia
{
    internal class FeatureLED2 : LED
    {
        public FeatureLED2()
            : base()
        {
            this.Device = AlarmBoardDevice.LED2;
            this.PortGroup = 0;
            this.PinSetting = 1;
            this.CanSet = true;

        }
    }
}
