using OBMENEX.Enums.DeviceManager;

namespace OBMENEX.Models.DeviceManager
{
    public class DeviceManagerMessage
    {
        public string Id { get; set; }
        public string Request { get; set; }
        public MessageType Type { get; set; }
        public string Sender { get; set; }
        public string Action { get; set; }
        public dynamic Args { get; set; }
        public bool Success { get; set; }
        public DeviceManagerException Error { get; set; }
    }
}
