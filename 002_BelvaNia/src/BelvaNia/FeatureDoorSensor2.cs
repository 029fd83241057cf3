/*
 * Door sensor DoorSensor2, read from the DSR line of the driver at index 1.
 */
namespace BelvaNia
{
    internal class FeatureDoorSensor2 : DoorSensor
    {
        public FeatureDoorSensor2()
            : base()
        {
            this.Device = AlarmBoardDevice.DoorSensor2;
            base.hasStatusOnCtsFlow = false;
        }
    }
}
