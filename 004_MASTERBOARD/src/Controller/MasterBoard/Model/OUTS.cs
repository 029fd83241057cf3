namespace MasterBoard.Model
{
    public enum OUTS : byte
    {
        Ch01 = 0x01,
        Ch02 = 0x02,
        Ch03 = 0x03,
        OUT01 = Ch01,
        OUT02 = Ch02,
        OUT03 = Ch03
    }
}
