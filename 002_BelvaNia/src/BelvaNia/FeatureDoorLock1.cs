/*
 * The first lock, key FKLock1, which writes through the driver at index 0.
 */
namespace BelvaNia
{
	internal class FeatureDoorLock1 : DoorLock
	{
		public FeatureDoorLock1() : base()
		{
			this.Device = AlarmBoardDevice.FKLock1;
			this.PortGroup = 0;
		}
	}
}
