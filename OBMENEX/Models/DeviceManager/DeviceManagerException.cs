using System;

namespace OBMENEX.Models.DeviceManager
{
    public class DeviceManagerException
    {
        public string Type { get; set; }
        public string Detail { get; set; }
        public Exception Exception { get; set; }
    }
}
