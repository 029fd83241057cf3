/*
 * Drives the device's connection lifecycle, status query and cash-unit query by building lists of
 * device commands and handing them to a shared configuration queue. Each public operation resets
 * or reads cached fields (deviceState, note lists, cashUnits, usErrorCode), adds a
 * CommandExecutionEntry under a lock on configurationQueue and signals eventQueueAdded so the
 * consumer picks it up. Connect and the disconnected branch of Reconnect instead call dLevel
 * directly after clearing the cached state. When blAsync is false an AutoResetEvent is created and
 * the caller blocks on it until it is signalled.
 */
using DLib;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BelvaNia.Models.GSR50
{
	/// <summary>
	/// Implement the D-level driver communication for GSR50VF model
	/// </summary>
	partial class GSR50DLevelController : DeviceControllerDLevelBase
	{
		#region Private methods

		/// <summary>
		/// Sets the damage level detection values
		/// </summary>
		/// <param name="uiStartingIndex"></param>
		/// <param name="param"></param>
		private void FillDamageLevels(uint uiStartingIndex, ref DParameter param)
		{
			// Writes the sixteen damage-level detection settings into consecutive elements, e.g. a
			// starting index of 5 fills elements 5 through 20. Elements at every index from
			// uiStartingIndex to uiStartingIndex + 15 must already exist.
			Element ele;
			ele = param.Elements[uiStartingIndex];
			ele.Value = unitSettings.DamagedLevel01Detection;
			ele = param.Elements[uiStartingIndex + 1];
			ele.Value = unitSettings.DamagedLevel02Detection;
			ele = param.Elements[uiStartingIndex + 2];
			ele.Value = unitSettings.DamagedLevel03Detection;
			ele = param.Elements[uiStartingIndex + 3];
			ele.Value = unitSettings.DamagedLevel04Detection;
			ele = param.Elements[uiStartingIndex + 4];
			ele.Value = unitSettings.DamagedLevel05Detection;
			ele = param.Elements[uiStartingIndex + 5];
			ele.Value = unitSettings.DamagedLevel06Detection;
			ele = param.Elements[uiStartingIndex + 6];
			ele.Value = unitSettings.DamagedLevel07Detection;
			ele = param.Elements[uiStartingIndex + 7];
			ele.Value = unitSettings.DamagedLevel08Detection;
			ele = param.Elements[uiStartingIndex + 8];
			ele.Value = unitSettings.DamagedLevel09Detection;
			ele = param.Elements[uiStartingIndex + 9];
			ele.Value = unitSettings.DamagedLevel10Detection;
			ele = param.Elements[uiStartingIndex + 10];
			ele.Value = unitSettings.DamagedLevel11Detection;
			ele = param.Elements[uiStartingIndex + 11];
			ele.Value = unitSettings.DamagedLevel12Detection;
			ele = param.Elements[uiStartingIndex + 12];
			ele.Value = unitSettings.DamagedLevel13Detection;
			ele = param.Elements[uiStartingIndex + 13];
			ele.Value = unitSettings.DamagedLevel14Detection;
			ele = param.Elements[uiStartingIndex + 14];
			ele.Value = unitSettings.DamagedLevel15Detection;
			ele = param.Elements[uiStartingIndex + 15];
			ele.Value = unitSettings.DamagedLevel16Detection;
		}

		/// <summary>
		/// Fills the acceptable denominations
		/// </summary>
		/// <param name="uiStartingIndex"></param>
		/// <param name="param"></param>
		private void FillAcceptableDenominations(uint uiStartingIndex, ref DParameter param)
		{
			uint uiIndex = uiStartingIndex;
			// Element at the start index holds the note count, and the denomination codes follow
			// it. With a start of 10 and three notes, element 10 gets 3 and elements 11, 12 and 13
			// get the codes.
			param.Elements[uiIndex].Value = (byte)this.availableNotes.Count;
			uiIndex++;
			for (int i = 0; i < this.availableNotes.Count; i++)
			{
				param.Elements.Add((uint)(uiIndex + i),
					new Element((uint)(uiIndex + i), string.Format("Denomination code {0}", i + 1), DataType.BYTE, 4, null, GetDenominationCode(this.availableNotes[i])));
			}
			// These keys come from Elements.Count + 1, not uiIndex, so they follow the last entry
			// only when existing keys run contiguously from 1. Count is re-read before each Add,
			// so Cheque lands one key after BV Check, e.g. 14 and 15 when 13 elements exist.
			param.Elements.Add((uint)(param.Elements.Count + 1), new Element((uint)(param.Elements.Count + 1), @"BV Check", DataType.BYTE, 4, null, new byte[4] { 0x70, 0x07, 0x1F, 0x1F }));
			param.Elements.Add((uint)(param.Elements.Count + 1), new Element((uint)(param.Elements.Count + 1), @"Cheque", DataType.BYTE, 4, null, new byte[4] { 0x00, 0x00, 0x20, 0x01 }));
		}

		/// <summary>
		/// Helper method to create a commands list to be filled after getting a status command
		/// response
		/// </summary>
		/// <param name="cTpe"></param>
		/// <param name="are"></param>
		private void FillDeviceCashUnitsRequest(CommandType cTpe, System.Threading.AutoResetEvent are = null)
		{
			// Queues ID, then SI (with A0 filled by the overload taking false), then NS, in that
			// order. Nothing here sets eventQueueAdded, so the caller must signal it after this
			// returns.
			var list = new List<CommandQueueEntry>();
			DCommand command = null;
			// request ID
			command = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);
			// The parameter is read, filled by ref, then stored back, so the filled value ends up
			// in requestParams even if reading it yields a copy.
			var param = command.requestParams["I2"];
			FillParameterI2(ref param);
			command.requestParams["I2"] = param;
			list.Add(new CommandQueueEntry(KnownCommands.ID, command, false));
			// set intelliStack mode
			command = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
			var param1 = command.requestParams["A0"];
			FillParameterA0(false, ref param1);
			command.requestParams["A0"] = param1;
			list.Add(new CommandQueueEntry(KnownCommands.SI, command, false));
			list.Add(new CommandQueueEntry(KnownCommands.NS, dLevel.CreateCommand(KnownCommands.NS.ToString(), false), false));
			// The lock keeps this addition from interleaving with other code touching
			// configurationQueue.
			lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(cTpe, list, are));
		}
		#endregion

		#region Protected methods overriden

		/// <summary>
		/// Only the first call per command type records its AutoResetEvent and its blAsync flag, so
		/// later calls with a different blAsync keep the earlier value.
		/// </summary>
		protected override void Connect(bool blAsync = true)
		{
			if (!this.IsConnected)
			{
				System.Threading.AutoResetEvent are = blAsync ? null : new System.Threading.AutoResetEvent(false);
				if (are != null && !this.finishedEvents.ContainsKey(CommandType.Connect))
					this.finishedEvents.Add(CommandType.Connect, are);
				if (!this.syncFlags.ContainsKey(CommandType.Connect))
					this.syncFlags.Add(CommandType.Connect, blAsync);
				// Cached device data is replaced with empty objects, so nothing from an earlier
				// session survives a new connection.
				this.deviceState = new DeviceState();
				this.supportedNotes = new List<Currency>();
				this.availableNotes = new List<Currency>();
				this.cashUnits = new List<CashUnit>();
				this.usErrorCode = 0;
				this.blFirstConnect = true;
				this.blConnectedOK = false;
				this.executingCommand = CommandType.Connect;
				this.kcIssued = KnownCommands.None;
				// This path never signals eventQueueAdded; completion depends entirely on the
				// signal registered in finishedEvents.
				this.dLevel.Connect();
				if (are != null)
					are.WaitOne();
			}
			// send fake completion event
			else
			{
				// When already connected, no device traffic occurs and a completion event is
				// raised at once with the current usErrorCode.
				this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect,
					(uint)this.usErrorCode, blAsync));
			}
		}

		/// <summary>
		/// Executes the soft termination command
		/// </summary>
		protected override void Disconnect(bool blAsync = true)
		{
			// A Disconnect that is already executing makes repeated calls do nothing.
			if (this.executingCommand != CommandType.Disconnect)
			{
				this.StopStateWatchTimer();
				if (this.IsConnected)
				{
					// Clearing this makes IsConnected report false immediately, before the queued
					// termination commands have run.
					this.blConnectFinished = false;
					System.Threading.AutoResetEvent are = blAsync ? null : new System.Threading.AutoResetEvent(false);
					if (are != null && !this.finishedEvents.ContainsKey(CommandType.Disconnect))
						this.finishedEvents.Add(CommandType.Disconnect, are);
					if (!this.syncFlags.ContainsKey(CommandType.Disconnect))
						this.syncFlags.Add(CommandType.Disconnect, blAsync);
					this.usErrorCode = 0;
					var list = new List<CommandQueueEntry>();
					// The A9 entries come first, then HT and SY, so the queue runs them in that
					// order.
					FillParameterA9(ref list);
					list.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
					list.Add(new CommandQueueEntry(KnownCommands.SY, this.dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
					lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.Disconnect, list, are));
					// Wakes the queue consumer; without it the entry would wait until something
					// else sets the event.
					this.eventQueueAdded.Set();
					if (are != null)
						are.WaitOne();
				}
				else
				{
					// Not connected, so the control thread is stopped and the link dropped
					// directly, then completion is reported.
					this.StopMainControlThread();
					this.dLevel.Disconnect();
					this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect,
						(uint)this.usErrorCode, blAsync));
				}
			}
		}

		protected override void Reconnect(bool blAsync = true)
		{
			System.Threading.AutoResetEvent are = blAsync ? null : new System.Threading.AutoResetEvent(false);
			if (!this.syncFlags.ContainsKey(CommandType.Reconnect))
				this.syncFlags.Add(CommandType.Reconnect, blAsync);
			this.StopStateWatchTimer();
			// While connected, only HT and SY are queued and the AutoResetEvent travels inside the
			// queue entry rather than in finishedEvents.
			if (this.IsConnected) // we lost the connection to SExx.exe
			{
				this.blConnectFinished = false;
				this.usErrorCode = 0;
				var list = new List<CommandQueueEntry>();
				list.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
				list.Add(new CommandQueueEntry(KnownCommands.SY, this.dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
				lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.Reconnect, list, are));
				this.eventQueueAdded.Set();
			}
			else
			{
				// copying from Connect method
				if (are != null)
					if (are != null && !this.finishedEvents.ContainsKey(CommandType.Reconnect))
						this.finishedEvents.Add(CommandType.Reconnect, are);
				// Same reset as Connect, but ends with dLevel.Reconnect and marks Reconnect as the
				// executing command.
				this.deviceState = new DeviceState();
				this.supportedNotes = new List<Currency>();
				this.availableNotes = new List<Currency>();
				this.cashUnits = new List<CashUnit>();
				this.usErrorCode = 0;
				this.blFirstConnect = true;
				this.blConnectedOK = false;
				this.executingCommand = CommandType.Reconnect;
				this.kcIssued = KnownCommands.None;
				this.dLevel.Reconnect();
			}
			// Both branches block here when blAsync is false.
			if (are != null)
				are.WaitOne();
		}

		/// <summary>
		/// Reports whether the remote SExx process is running and the streaming socket to it is opened
		/// </summary>
		public override bool IsConnected
		{
			get
			{
				// Requires both the dLevel link and blConnectFinished, so a live link during
				// connect or disconnect still reads as not connected.
				return this.dLevel.IsConnected && this.blConnectFinished;
			}
		}

		/// <summary>
		/// Queues SI with the one-argument A0 fill, then ST, so the status is read after the mode
		/// is set.
		/// </summary>
		protected override object GetDeviceState(bool blAsync = true)
		{
			this.usErrorCode = 0;
			var list = new List<CommandQueueEntry>();
			System.Threading.AutoResetEvent are = blAsync ? null : new System.Threading.AutoResetEvent(false);
			if (!this.syncFlags.ContainsKey(CommandType.GetState))
				this.syncFlags.Add(CommandType.GetState, blAsync);
			// set to operation mode
			DCommand command = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
			var param = command.requestParams["A0"];
			FillParameterA0(ref param);
			command.requestParams["A0"] = param;
			list.Add(new CommandQueueEntry(KnownCommands.SI, command, false));
			// get status
			list.Add(new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString(), false), false));
			lock (configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.GetState, list, are));
			this.eventQueueAdded.Set();
			if (are != null)
				are.WaitOne();
			// A synchronous call returns deviceState after the wait; an asynchronous one returns
			// null at once.
			if (!blAsync)
				return this.deviceState;
			else
				return null;
		}

		protected override object GetDeviceCashUnits(bool blAsync = true)
		{
			// The device is queried only when blUnitsChanded is set; otherwise the cached
			// cashUnits are reported through an immediate completion event.
			this.usErrorCode = 0;
			// ask to get device's cash units
			if (this.blUnitsChanded)
			{
				var are = blAsync ? null : new System.Threading.AutoResetEvent(false);
				if (!this.syncFlags.ContainsKey(CommandType.GetDeviceCashUnits))
					this.syncFlags.Add(CommandType.GetDeviceCashUnits, blAsync);
				FillDeviceCashUnitsRequest(CommandType.GetDeviceCashUnits, are);
				eventQueueAdded.Set();
				if (are != null)
					are.WaitOne();
				// The flag is cleared after queueing, and after the wait when synchronous, so the
				// next call uses the cache unless the flag is set again.
				this.blUnitsChanded = false;
			}
			else
				this.InvokeCommandExecutedEvent(
					new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, this.cashUnits.ToArray(), (uint)usErrorCode, blAsync));
			// Synchronous callers get an array copy of cashUnits, or null if the list is null;
			// asynchronous callers always get null.
			if (!blAsync)
				if (this.cashUnits != null)
					return this.cashUnits.ToArray();
				else return null;
			else
				return null;
		}
		#endregion
	}
}
