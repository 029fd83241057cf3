/*
 * Gives the three overall device health states and the lowercase strings used for them on the
 * wire.
 */
using System.Runtime.Serialization;

namespace OBMENEX.LX_Manager.Enums
{
    public enum DeviceStatus
    {
        [EnumMember(Value = "ok")]
        Ok,
        [EnumMember(Value = "alert")]
        Alert,
        [EnumMember(Value = "inoperable")]
        Inoperable
    }
}
