/*
 * Identifies each controller type; Unknown is the zero default.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum Device
    {
        Unknown,
        Sc,
        CcTalk,
        F53,
        Masterboard,
        Gsr50,
        Vx820Mitec
    }
}
