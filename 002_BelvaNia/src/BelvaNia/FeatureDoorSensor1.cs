/*
 * Door sensor DoorSensor1, read from the CTS line of the driver at index 1.
 */
namespace BelvaNia
{
    internal class FeatureDoorSensor1 : DoorSensor
    {
        public FeatureDoorSensor1()
            : base()
        {
            this.Device = AlarmBoardDevice.DoorSensor1;
            base.hasStatusOnCtsFlow = true;
        }
    }
}
