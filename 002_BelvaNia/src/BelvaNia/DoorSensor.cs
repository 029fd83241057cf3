/*
 * Reads a door sensor from a modem input line of its driver, by default the one at PortGroup 1;
 * subclasses choose the line.
 */
using System;
using System.Collections.Generic;
using DLib;

namespace BelvaNia
{
    internal abstract class DoorSensor : BoardFeature
    {
        /// <summary>
        /// When true, CtsFlow is read; when false, DsrFlow is read.
        /// </summary>
        protected bool hasStatusOnCtsFlow;
		public DoorSensor()
		{
			this.PortGroup = 1;
			this.CanSet = false;
		}
        public override bool SetStatus(AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            base.LogIn(status);
            return false;
        }

        /// <summary>
        /// Returns true even when the pin read fails, and status then stays Off. A CTS-line sensor
        /// reads On while CtsFlow is set.
        /// </summary>
        public override bool GetStatus(out AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            status = AlarmBoardDeviceStatus.Off;
            bool nowopen = false;
			ISerialPinDriver spd = ports[this.PortGroup];
            SerialPinStates ps = new SerialPinStates();
			if (spd.Read(ref ps))
			{
                nowopen = hasStatusOnCtsFlow ? ps.CtsFlow : ps.DsrFlow;
				// 1 is opened, 0 is closed sensor status
                status = nowopen ? AlarmBoardDeviceStatus.On : AlarmBoardDeviceStatus.Off;
			}
            base.LogOut(status);
            return true;
        }
    }
}
