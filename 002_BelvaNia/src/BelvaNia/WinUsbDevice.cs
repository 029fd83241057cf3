using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// Represents a USB device, from the perspective of a Microsoft WinUSB/Windows CE driver.
    /// </summary>
    internal class WinUsbDevice
    {
        /// <summary>
        /// The system provided property which represents the device description
        /// </summary>
        internal const string DEVICE_DESC_KEY = "DeviceDesc";

        /// <summary>
        /// The device ID.
        /// </summary>
        internal string mDeviceId;

        /// <summary>
        /// Gets the name of the device, which is a human readable name for the device.
        /// </summary>
        public string DeviceDescription
        {
            get
            {
                if (mDeviceProperties.ContainsKey(DEVICE_DESC_KEY))
                    return (string)(mDeviceProperties[DEVICE_DESC_KEY]);

                return null;//device name not found
            }
        }

        /// <summary>
        /// The GUIDs that represent the device interfaces associated with this device.
        /// </summary>
        internal Guid[] mDeviceInterfaceGuids = new Guid[0];

        /// <summary>
        /// The properties of the device.
        /// </summary>
        internal Dictionary<string, object> mDeviceProperties = new Dictionary<string, object>();

        /// <summary>
        /// All of the properties from the driver specific registry key.
        /// </summary>
        internal Dictionary<string, object> mDriverRegistryList = new Dictionary<string, object>();
    }
}
