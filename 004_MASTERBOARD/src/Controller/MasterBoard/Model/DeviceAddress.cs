namespace MasterBoard.Model
{
    public enum DeviceAddress : byte
    {
        Address01 = 0xA1,
        Address02 = 0xA2,
        Address03 = 0xA3,
        Address04 = 0xA4,
        Address05 = 0xA5,
        Address06 = 0xA6,
        Address07 = 0xA7,
        Address08 = 0xA8
    }
}
