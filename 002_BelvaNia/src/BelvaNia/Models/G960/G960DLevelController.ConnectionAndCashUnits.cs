/*
 * Manages the connection lifecycle and cash unit setup of the G960 controller. Connect, and
 * Reconnect while disconnected, reset the cached state and call dLevel directly. Disconnect,
 * Reconnect while connected, GetDeviceState, GetDeviceCashUnits and SetDeviceCashUnits instead
 * build lists of HT, SY, SI or ST commands, add them to configurationQueue under its lock, and set
 * eventQueueAdded so the worker picks them up. A caller passing blAsync=false gets an
 * AutoResetEvent that is stored with the queued entry or in finishedEvents, and the call blocks on
 * it. syncFlags records, once per command type, whether the first such call was asynchronous.
 */
using DLib;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region Driver Level Methods
        /// <summary>
        /// Writes the sixteen damaged-level detection settings into consecutive elements, levels 01
        /// to 16 in order. For example, a start of 5 fills elements 5 through 20. Those elements
        /// must already exist in the parameter, because they are indexed, not added.
        /// </summary>
        private void FillDamageLevels(uint uiStartingIndex, ref DParameter param)
        {
            param.Elements[uiStartingIndex].Value = this.unitSettings.DamagedLevel01Detection;
            param.Elements[uiStartingIndex + 1].Value = this.unitSettings.DamagedLevel02Detection;
            param.Elements[uiStartingIndex + 2].Value = this.unitSettings.DamagedLevel03Detection;
            param.Elements[uiStartingIndex + 3].Value = this.unitSettings.DamagedLevel04Detection;
            param.Elements[uiStartingIndex + 4].Value = this.unitSettings.DamagedLevel05Detection;
            param.Elements[uiStartingIndex + 5].Value = this.unitSettings.DamagedLevel06Detection;
            param.Elements[uiStartingIndex + 6].Value = this.unitSettings.DamagedLevel07Detection;
            param.Elements[uiStartingIndex + 7].Value = this.unitSettings.DamagedLevel08Detection;
            param.Elements[uiStartingIndex + 8].Value = this.unitSettings.DamagedLevel09Detection;
            param.Elements[uiStartingIndex + 9].Value = this.unitSettings.DamagedLevel10Detection;
            param.Elements[uiStartingIndex + 10].Value = this.unitSettings.DamagedLevel11Detection;
            param.Elements[uiStartingIndex + 11].Value = this.unitSettings.DamagedLevel12Detection;
            param.Elements[uiStartingIndex + 12].Value = this.unitSettings.DamagedLevel13Detection;
            param.Elements[uiStartingIndex + 13].Value = this.unitSettings.DamagedLevel14Detection;
            param.Elements[uiStartingIndex + 14].Value = this.unitSettings.DamagedLevel15Detection;
            param.Elements[uiStartingIndex + 15].Value = this.unitSettings.DamagedLevel16Detection;
        }

        /// <summary>
        /// Layout for 3 available notes and a start of 10: the count goes in element 10, the
        /// denomination codes in 11, 12 and 13, "BV Check" in 14 and "Cheque" in 15. Unlike the
        /// count slot, these trailing elements are added, not overwritten.
        /// </summary>
        private void FillAcceptableDenominations(uint uiStartingIndex, ref DParameter param)
        {
            // The working index is advanced past the count slot, so the denomination elements
            // begin right after it.
            UInt32 _uiStartingIndex = uiStartingIndex;
            // The note count is cast to ushort and passed through Utilities.ReverseNumber before
            // it is stored.
            param.Elements[_uiStartingIndex].Value = Utilities.ReverseNumber((ushort)this.availableNotes.Count);
            _uiStartingIndex++;
            for (int i = 0; i < this.availableNotes.Count; i++)
            {
                param.Elements.Add((uint)(_uiStartingIndex + i), new Element((uint)(_uiStartingIndex + i), string.Format("Denomination code {0}", i + 1), DataType.Bitmapped, 4, null, this.GetDenominationCode(this.availableNotes[i])));
            }
            param.Elements.Add(_uiStartingIndex + (uint)this.availableNotes.Count, new Element(_uiStartingIndex + (uint)this.availableNotes.Count, "BV Check", DataType.Bitmapped, 4, null, new byte[] { 0x70, 0x07, 0x1F, 0x1F }));
            param.Elements.Add(_uiStartingIndex + (uint)this.availableNotes.Count + 1, new Element(_uiStartingIndex + (uint)this.availableNotes.Count + 1, "Cheque", DataType.Bitmapped, 4, null, new byte[] { 0x00, 0x00, 0x20, 0x01 }));
        }

        #endregion Driver Level Methods

        #region Base implementation

        /// <summary>
        /// Works only when not connected. Otherwise it raises CommandExecuted at once with the
        /// current error code and does not reconnect.
        /// </summary>
        protected override void Connect(bool blAsync = true)
        {
            if (!this.IsConnected)
            {
                // Only synchronous calls get a waiter. With blAsync=true the method returns as
                // soon as dLevel.Connect has been called.
                AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);

                // A waiter is registered only if no Connect entry already exists in
                // finishedEvents.
                if (waiter != null && !this.finishedEvents.ContainsKey(CommandType.Connect))
                    this.finishedEvents.Add(CommandType.Connect, waiter);

                if (!this.syncFlags.ContainsKey(CommandType.Connect))
                    this.syncFlags.Add(CommandType.Connect, blAsync);

                // Fresh state and empty note and unit lists ensure nothing from a previous session
                // is reported after connecting.
                this.deviceState = new DeviceState();
                this.supportedNotes = new List<Currency>();
                this.availableNotes = new List<Currency>();
                this.cashUnits = new List<CashUnit>();

                //Reset error flags
                this.usErrorCode = QuarevoError.NoError;

                //Reset all flags
                this.blFirstConnect = true;
                // blConnectedOK starts false and executingCommand marks Connect as in progress, so
                // later processing can tell which operation the connection belongs to.
                this.blConnectedOK = false;
                this.executingCommand = CommandType.Connect;
                this.kcIssued = KnownCommands.None;

                this.dLevel.Connect();

                if (waiter != null)
                    waiter.WaitOne();
            }
            else
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)this.usErrorCode, blAsync));
        }

        protected override void Disconnect(bool blAsync = true)
        {
            // A repeated Disconnect is ignored while one is already executing.
            if (this.executingCommand != CommandType.Disconnect)
            {
                this.StopStateWatchTimer();

                // When connected, the device is first sent HT and then SY through the queue, so
                // the disconnect takes its place behind commands already queued.
                if (this.IsConnected) //Disconnect AFTER flushing command queue
                {
                    // Clearing this flag makes IsConnected report false from here on, even though
                    // the transport is still open.
                    this.blConnectFinished = false;

                    AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);
                    if (waiter != null && !this.finishedEvents.ContainsKey(CommandType.Disconnect))
                        this.finishedEvents.Add(CommandType.Disconnect, waiter);

                    if (!this.syncFlags.ContainsKey(CommandType.Disconnect))
                        this.syncFlags.Add(CommandType.Disconnect, blAsync);

                    this.usErrorCode = QuarevoError.NoError;

                    List<CommandQueueEntry> cmds = new List<CommandQueueEntry>();
                    cmds.Add(new CommandQueueEntry(KnownCommands.HT, this.dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                    cmds.Add(new CommandQueueEntry(KnownCommands.SY, this.dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
                    // The queue is shared with the worker thread, so every addition in this class
                    // happens under a lock on it.
                    lock (this.configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.Disconnect, cmds, waiter));

                    // Wakes the worker so the queued entry is processed.
                    this.eventQueueAdded.Set();

                    if (waiter != null)
                        waiter.WaitOne();
                }
                else //Disconnect IMMEDIATELY
                {
                    // Without a live connection there is nothing to send. The control thread is
                    // stopped, the transport is closed and the result is reported at once.
                    this.StopMainControlThread();
                    this.dLevel.Disconnect();

                    this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)this.usErrorCode, blAsync));
                }
            }
        }

        /// <summary>
        /// When connected, this queues the same HT and SY sequence as Disconnect, but under
        /// CommandType.Reconnect. When not connected, it resets state as Connect does and calls
        /// dLevel.Reconnect.
        /// </summary>
        protected override void Reconnect(bool blAsync = true)
        {
            AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.Reconnect))
                this.syncFlags.Add(CommandType.Reconnect, blAsync);

            this.StopStateWatchTimer();

            if (this.IsConnected)
            {
                this.blConnectFinished = false;

                this.usErrorCode = QuarevoError.NoError;

                List<CommandQueueEntry> cmds = new List<CommandQueueEntry>();
                cmds.Add(new CommandQueueEntry(KnownCommands.HT, this.dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                cmds.Add(new CommandQueueEntry(KnownCommands.SY, this.dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
                // In this branch the waiter travels only inside the queued entry and is not added
                // to finishedEvents.
                lock (this.configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.Reconnect, cmds, waiter));

                this.eventQueueAdded.Set();
            }
            else
            {
                if (waiter != null && !this.finishedEvents.ContainsKey(CommandType.Reconnect))
                    this.finishedEvents.Add(CommandType.Reconnect, waiter);

                this.deviceState = new DeviceState();
                this.supportedNotes = new List<Currency>();
                this.availableNotes = new List<Currency>();
                this.cashUnits = new List<CashUnit>();

                //Reset error flags
                this.usErrorCode = QuarevoError.NoError;

                //Reset all flags
                this.blFirstConnect = true;
                this.blConnectedOK = false;
                this.executingCommand = CommandType.Reconnect;
                this.kcIssued = KnownCommands.None;

                this.dLevel.Reconnect();
            }

            // Both branches block here for synchronous callers.
            if (waiter != null)
                waiter.WaitOne();
        }

        public override bool IsConnected
        {
            // Both the transport link and the controller's own completion flag must be true.
            // Disconnect and Reconnect clear the flag so the controller appears disconnected while
            // they run.
            get { return this.dLevel.IsConnected && this.blConnectFinished; }
        }

        /// <summary>
        /// Queues SI, whose A0 parameter is filled by FillParameterA0, followed by ST, which reads
        /// error status.
        /// </summary>
        protected override object GetDeviceState(bool blAsync = true)
        {
            this.usErrorCode = QuarevoError.NoError;

            List<CommandQueueEntry> cmds = new List<CommandQueueEntry>();
            AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.GetState))
                this.syncFlags.Add(CommandType.GetState, blAsync);

            DCommand cmd_SI = this.dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
            DParameter paramSI_A0 = cmd_SI.requestParams["A0"];
            this.FillParameterA0(ref paramSI_A0);
            // The filled parameter is written back into the request, so the command sent carries
            // the A0 contents.
            cmd_SI.requestParams["A0"] = paramSI_A0;
            cmds.Add(new CommandQueueEntry(KnownCommands.SI, cmd_SI, false));//Issue status request

            cmds.Add(new CommandQueueEntry(KnownCommands.ST, this.dLevel.CreateCommand(KnownCommands.ST.ToString(), false), false));//Get error status
            lock (this.configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.GetState, cmds, waiter));

            this.eventQueueAdded.Set();

            if (waiter != null)
                waiter.WaitOne();

            // An asynchronous call returns null. A synchronous call returns deviceState after its
            // waiter is set.
            return blAsync ? null : (object)this.deviceState;
        }

        protected override object GetDeviceCashUnits(bool blAsync = true)
        {
            this.usErrorCode = QuarevoError.NoError;

            // The device is queried only when blUnitsChanded is set. Otherwise the cached
            // cashUnits are reported through CommandExecuted without any traffic.
            if (this.blUnitsChanded)
            {
                List<CommandQueueEntry> cmds = new List<CommandQueueEntry>();
                AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);

                if (!this.syncFlags.ContainsKey(CommandType.GetDeviceCashUnits))
                    this.syncFlags.Add(CommandType.GetDeviceCashUnits, blAsync);

                DCommand cmd_SI = null;
                cmd_SI = this.dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
                DParameter paramSI_A0 = cmd_SI.requestParams["A0"];
                // This uses the FillParameterA0 overload with a false first argument, unlike
                // GetDeviceState.
                this.FillParameterA0(false, ref paramSI_A0);
                cmd_SI.requestParams["A0"] = paramSI_A0;

                cmds.Add(new CommandQueueEntry(KnownCommands.SI, cmd_SI, false));
                lock (this.configurationQueue) this.configurationQueue.Add(new CommandExecutionEntry(CommandType.GetDeviceCashUnits, cmds, waiter));

                this.eventQueueAdded.Set();

                if (waiter != null)
                    waiter.WaitOne();

                // In the asynchronous case the flag is cleared right after queuing, before the SI
                // command has run.
                this.blUnitsChanded = false;
            }
            else
                this.InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, this.cashUnits.ToArray(), (uint)this.usErrorCode, blAsync));

            // A synchronous call returns a copy of the cached units as an array, or null if the
            // list is null.
            return blAsync ? null : (this.cashUnits == null ? null : this.cashUnits.ToArray());
        }

        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            this.usErrorCode = QuarevoError.NoError;

            // Only units of device type Bill are validated and configured. Any other units in the
            // input are ignored.
            CashUnit[] billUnits = (from u in cashUnits where u.CashUnitDeviceType == ControllerDeviceType.Bill select u).ToArray();

            bool blNotFoundCurrency = false;
            foreach (Currency currency in (from c in billUnits select c.Currency).ToArray())
            {
                // A currency fails when its code is non-empty and unknown, or when its
                // denomination is non-zero and missing from listDenominationToCode. An empty code
                // or a zero denomination skips that check.
                if ((!string.IsNullOrEmpty(currency.CurrencyCode) && !this.listCurrencyToCode.ContainsKey(currency.CurrencyCode)) || (currency.Denomination != 0 && !this.listDenominationToCode.ContainsKey((float)currency.Denomination)))
                {
                    blNotFoundCurrency = true;
                    break;
                }
            }

            // Every bill unit position must be in presentUnits. Positions are checked before
            // currencies, so with both faults present the position error is thrown.
            CashUnitPosition[] notfoundPositions = (from p in billUnits where !this.presentUnits.Contains(p.Position) select p.Position).ToArray();

            if ((notfoundPositions != null) && (notfoundPositions.Length > 0))
                throw new Exception(Properties.Resources.UNSUPPORTED_POSITION);

            if (blNotFoundCurrency)
                throw new Exception(Properties.Resources.UNSUPPORTED_CURRENCY);

            AutoResetEvent waiter = blAsync ? null : new AutoResetEvent(false);

            if (!this.syncFlags.ContainsKey(CommandType.SetDeviceCashUnits))
                this.syncFlags.Add(CommandType.SetDeviceCashUnits, blAsync);

            // Settings are reread before configuring, so values such as the damaged-level
            // detections that FillDamageLevels copies from unitSettings are current.
            this.unitSettings.ReadSettings();

            this.usErrorCode = QuarevoError.NoError;

            // ExecuteSetConfiguration receives only the validated bill units, together with the
            // waiter that this call then blocks on.
            this.ExecuteSetConfiguration(CommandType.SetDeviceCashUnits, billUnits, waiter);

            if (waiter != null)
                waiter.WaitOne();
        }
        #endregion Base implementation
    }
}
