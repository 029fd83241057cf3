/*
 * Light selection; Off has no channel, so TurnLight darkens all.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum Light
    {
        Off,
        CoinAcceptorLight,
        BillAcceptorLight
    }
}
