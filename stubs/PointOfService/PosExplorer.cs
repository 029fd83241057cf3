// Stand-in for Microsoft.PointOfService (POS for .NET): PosExplorer, DeviceInfo, DeviceCollection, ServiceObjectAttribute.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Microsoft.PointOfService
{
    public static class DeviceType
    {
        public const string CashChanger = "CashChanger";
    }

    public enum DeviceCompatibilities
    {
        Opos
    }

    /// <summary>Marks a class as a service object that PosExplorer lists.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ServiceObjectAttribute : Attribute
    {
        public ServiceObjectAttribute(string deviceType, string name, string description, int uposMajorVersion, int uposMinorVersion)
        {
            DeviceType = deviceType;
            Name = name;
            Description = description;
        }

        public string DeviceType { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(ServiceObjectAttribute attribute, Type serviceObjectType)
        {
            Type = attribute.DeviceType;
            ServiceObjectName = attribute.Name;
            Description = attribute.Description;
            ServiceObjectType = serviceObjectType;
        }

        public string Type { get; private set; }
        public string ServiceObjectName { get; private set; }
        public string Description { get; private set; }
        internal Type ServiceObjectType { get; private set; }
    }

    public class DeviceCollection : ReadOnlyCollection<DeviceInfo>
    {
        internal DeviceCollection(DeviceInfo[] devices) : base(devices)
        {
        }
    }

    /// <summary>
    /// Finds the service objects: the classes marked [ServiceObject] in the assemblies loaded in this application domain.
    /// Every one found is listed, whatever compatibility is asked for.
    /// </summary>
    public class PosExplorer
    {
        public DeviceCollection GetDevices(DeviceCompatibilities compatibility)
        {
            DeviceInfo[] devices = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(PosCommon).IsAssignableFrom(t))
                .SelectMany(t => t.GetCustomAttributes(typeof(ServiceObjectAttribute), false)
                    .Cast<ServiceObjectAttribute>()
                    .Select(a => new DeviceInfo(a, t)))
                .ToArray();
            return new DeviceCollection(devices);
        }

        public PosCommon CreateInstance(DeviceInfo device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            return (PosCommon)Activator.CreateInstance(device.ServiceObjectType);
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
