/*
 * Lockable doors; only BackDoor maps to a Masterboard output.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum Door
    {
        Unknown,
        BackDoor
    }
}
