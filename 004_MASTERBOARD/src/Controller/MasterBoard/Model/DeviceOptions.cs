namespace MasterBoard.Model
{
    public enum DeviceOptions
    {
        None,
        Inputs,
        Out,
        Light,
        Buzzer
    }
}
