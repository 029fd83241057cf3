/*
 * Pairs a device's Response with the Device it came from.
 */
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Models;

namespace OBMENEX.DeviceManager.Models
{
    public class DeviceResponse
    {
        public Device Device { get; set; }

        public Response Response { get; set; }
    }
}
