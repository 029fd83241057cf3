namespace MasterBoard.Model
{
    public enum Sensor
    {
        Printer,
        InPut01,
        InPut02,
        InPut03,
        InPut04,
        InPut05,
        InPut06,
        InPut07,
        InPut08,
        OutCh01,
        OutCh02,
        OutCh03
    }
}
