/*
 * Printer states; Masterboard adds two to the card's printer key.
 */
namespace OBMENEX.DeviceManager.Models.Enums
{
    public enum PrinterStatus
    {
        Unknown,
        Offline,
        Normal,
        Open,
        Empty,
        Low,
        Full,
        Error,
        Jammed
    }
}
