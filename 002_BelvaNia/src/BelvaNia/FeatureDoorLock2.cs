/*
 * The second lock, key FKLock2, which writes through the driver at index 1.
 */
namespace BelvaNia
{
    internal class FeatureDoorLock2 : DoorLock
    {
        public FeatureDoorLock2()
            : base()
        {
            this.Device = AlarmBoardDevice.FKLock2;
            this.PortGroup = 1;
        }
    }
}
