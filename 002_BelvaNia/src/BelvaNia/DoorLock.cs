/*
 * Drives a door lock by writing text commands over a serial command driver instead of setting
 * pins; the lock accepts set and send calls, but its state is not read back.
 */
using System;
using System.Collections.Generic;
using DLib;

namespace BelvaNia
{
	internal abstract class DoorLock : BoardFeature
	{
		private object[] cmdUnlock = new object[] { "E 5 5;" };
		private object[] cmdLock = new object[] { "D;" };

		public DoorLock()
		{
			this.PortGroup = 0;
			this.CanSet = true;
			this.CanSend = true;
			this.CanReceive = true;
		}
		public override bool SetStatus(AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
		{
			bool ok = true;
			
			base.LogIn(status);

			ISerialPinDriver spd = ports[this.PortGroup];

			byte[] result;

			// On sends the cmdLock string and any other status sends cmdUnlock, with no reply
			// requested; the result is whether Write returned 0.
			if (status == AlarmBoardDeviceStatus.On)
				ok = this.SendDeviceCommand(spd, cmdLock, 0, out result);
			else
				ok = this.SendDeviceCommand(spd, cmdUnlock, 0, out result);
				
			return ok;
		}

		/// <summary>
		/// It reports Off and false without touching the driver.
		/// </summary>
		public override bool GetStatus(out AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
		{
			status = AlarmBoardDeviceStatus.Off;
			base.LogOut(status);
			return false;
		}
	}
}
