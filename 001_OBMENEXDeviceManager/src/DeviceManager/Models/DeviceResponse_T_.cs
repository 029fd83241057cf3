/*
 * Typed form of DeviceResponse whose Response also carries a result, as DispensationResult uses it
 * with document arrays.
 */
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Models;

namespace OBMENEX.DeviceManager.Models
{
    public class DeviceResponse<T>
    {
        public Device Device { get; set; }

        public Response<T> Response { get; set; }
    }
}
