namespace MasterBoard.Model
{
    public enum DeviceActions
    {
        Open,
        Close,
        Lights,
        Outs,
        Buzzer,
        Inputs,
        SensorChange,
        PowerDown,
        PowerUp,
        Disconnected,
        Reconnected
    }
}
