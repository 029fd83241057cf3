/*
 * Lock kinds; DoorLock, the only member, is the zero default.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    internal enum Lock
    {
        DoorLock
    }
}
