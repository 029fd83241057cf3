using BelvaNia.ModelEnums.F56_F53;
using BelvaNia.ModelEnums.G600;
using BelvaNia.ModelEnums.G60;
using BelvaNia.ModelEnums.G730SP;
using BelvaNia.ModelEnums.G750SP;
using BelvaNia.ModelEnums.G960SP;
using BelvaNia.ModelEnums.GSR50;
using System.Collections.Concurrent;
using System.Messaging;
using System.Runtime.CompilerServices;

namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
    }
}
