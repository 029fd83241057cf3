namespace OBMENEX.Enums.DeviceManager
{
    public enum MessageType { Request, Response, Event }
}
