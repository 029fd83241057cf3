/*
 * Program-side sensors; Unknown has no card channel in Masterboard.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum Sensor
    {
        Unknown,
        BackDoor,
        FrontDoor,
        Printer
    }
}
