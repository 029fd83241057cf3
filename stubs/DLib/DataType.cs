// Stand-in for DLib.DataType: the data types of D-Level parameter elements, as 002_BelvaNia names them.
namespace DLib
{
    public enum DataType
    {
        A,
        ALPHA,
        ASCII,
        Ascii,
        BCD,
        BINARY,
        BYTE,
        Binary,
        Bitmapped,
        Byte,
        DEC1,
        Nbit,
        NumericText,
        Opaque,
        STRING,
        String,
        UI
    }
}
