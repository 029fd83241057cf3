/*
 * Sensor state; Masterboard reports Open when the change value is true.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum SensorState
    {
        Closed,
        Open
    }
}
