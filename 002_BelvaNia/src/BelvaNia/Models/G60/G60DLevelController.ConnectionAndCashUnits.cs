/*
 * Handles connecting to and disconnecting from the G60 device over dLevel, and reading and
 * applying its cash-unit and accepted-note settings. Connect, and Reconnect while the link is
 * down, reset the cached device data and call dLevel directly. Other requests are built as ordered
 * command lists and added to configurationQueue under its lock, and then eventQueueAdded is set. A
 * synchronous call creates an AutoResetEvent, hands it to the queue entry or registers it in
 * finishedEvents, and blocks on WaitOne; syncFlags records per CommandType whether the call was
 * asynchronous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Management;
using BelvaNia.Properties;
using DLib;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Writes 16 consecutive elements from unitSettings, beginning at uiStartingIndex. For
        /// example, a start of 10 fills elements 10 through 25. Each element is looked up by index
        /// and only its Value is replaced.
        /// </summary>
        private void FillDamageLevels(uint uiStartingIndex, ref DParameter param)
        {
            param.Elements[uiStartingIndex].Value = unitSettings.DamagedLevel01Detection;
            param.Elements[uiStartingIndex + 1].Value = unitSettings.DamagedLevel02Detection;
            param.Elements[uiStartingIndex + 2].Value = unitSettings.DamagedLevel03Detection;
            param.Elements[uiStartingIndex + 3].Value = unitSettings.DamagedLevel04Detection;
            param.Elements[uiStartingIndex + 4].Value = unitSettings.DamagedLevel05Detection;
            param.Elements[uiStartingIndex + 5].Value = unitSettings.DamagedLevel06Detection;
            param.Elements[uiStartingIndex + 6].Value = unitSettings.DamagedLevel07Detection;
            param.Elements[uiStartingIndex + 7].Value = unitSettings.DamagedLevel08Detection;
            param.Elements[uiStartingIndex + 8].Value = unitSettings.DamagedLevel09Detection;
            param.Elements[uiStartingIndex + 9].Value = unitSettings.DamagedLevel10Detection;
            param.Elements[uiStartingIndex + 10].Value = unitSettings.DamagedLevel11Detection;
            param.Elements[uiStartingIndex + 11].Value = unitSettings.DamagedLevel12Detection;
            param.Elements[uiStartingIndex + 12].Value = unitSettings.DamagedLevel13Detection;
            param.Elements[uiStartingIndex + 13].Value = unitSettings.DamagedLevel14Detection;
            // Offset 14 holds the serial-number comparison mode rather than a fifteenth damage
            // level. The enum goes through int to byte, so only its low eight bits are sent.
            param.Elements[uiStartingIndex + 14].Value = (byte)(int)unitSettings.SerailNumberComparsionMode;
            param.Elements[uiStartingIndex + 15].Value = unitSettings.DamagedLevel16Detection;
        }

        /// <summary>
        /// Writes the number of available notes into the element at uiStartingIndex and adds one
        /// 4-byte UI element for each note just after it. For example, a start of 5 with three
        /// notes sets element 5 to 3 and adds elements 6, 7 and 8, named "Denomination code 1" to
        /// "Denomination code 3". The cast to byte truncates counts above 255.
        /// </summary>
        private void FillAcceptableDenominations(uint uiStartingIndex, ref DParameter param)
        {
            uint uiIndex = uiStartingIndex;
            param.Elements[uiIndex].Value = (byte)availableNotes.Count;
            uiIndex++;
            for (int i = 0; i < availableNotes.Count; i++)
            {
                param.Elements.Add(
                    (uint)(uiIndex + i),
                    new DLib.Element((uint)(uiIndex + i),
                        string.Format("Denomination code {0}", i + 1),
                        DLib.DataType.UI,
                        4,
                        null,
                        GetDenominationCode(availableNotes[i])
                        ));
            }
        }

        /// <summary>
        /// If already connected, nothing is sent to the device; only a completion event with the
        /// current error code is raised.
        /// </summary>
        protected override void Connect(bool blAsync = true)
        {
            if (!IsConnected)
            {
                AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
                // A waiter is registered only when none is stored yet for Connect. A null waiter
                // from an asynchronous call is never stored.
                if (!blAsync && !finishedEvents.ContainsKey(CommandType.Connect))
                {
                    finishedEvents.Add(CommandType.Connect, eventWaiter);
                }

                // Only the first call's mode is kept, because an existing entry is not updated.
                if (!syncFlags.ContainsKey(CommandType.Connect))
                {
                    syncFlags.Add(CommandType.Connect, blAsync);
                }
                // Clears the state, note lists and cash units cached from any earlier session
                // before the link is opened.
                deviceState = new DeviceState();
                supportedNotes = new List<Currency>();
                availableNotes = new List<Currency>();
                cashUnits = new List<CashUnit>();

                usErrorCode = 0;

                // Marks the start of a fresh connection sequence before dLevel.Connect is called.
                blFirstConnect = true;
                blConnectedOK = false;
                executingCommand = CommandType.Connect;
                kcIssued = KnownCommands.None;

                dLevel.Connect();
                // Only a synchronous caller has a waiter, so only it blocks here.
                if (eventWaiter != null)
                {
                    eventWaiter.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Connect, (uint)usErrorCode, blAsync));
            }
        }

        protected override void Disconnect(bool blAsync = true)
        {
            // A second Disconnect is ignored while one is already executing.
            if (executingCommand != CommandType.Disconnect)
            {
                StopStateWatchTimer();
                if (IsConnected)
                {
                    // Clearing this makes IsConnected false at once, even before the queued
                    // commands run.
                    blConnectFinished = false;

                    AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
                    if (!blAsync && !finishedEvents.ContainsKey(CommandType.Disconnect))
                    {
                        finishedEvents.Add(CommandType.Disconnect, eventWaiter);
                    }
                    if (!syncFlags.ContainsKey(CommandType.Disconnect))
                    {
                        syncFlags.Add(CommandType.Disconnect, blAsync);
                    }

                    usErrorCode = 0;

                    // HT is queued before SY, and both go into a single Disconnect entry that
                    // carries the waiter.
                    List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                    commandQueue.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                    commandQueue.Add(new CommandQueueEntry(KnownCommands.SY, dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.Disconnect, commandQueue, eventWaiter));
                    eventQueueAdded.Set();

                    if (eventWaiter!=null)
                    {
                        eventWaiter.WaitOne();
                    }
                }
                else
                {
                    // With no working connection nothing can be queued, so the control thread and
                    // the link are stopped directly and completion is reported at once.
                    StopMainControlThread();
                    dLevel.Disconnect();
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Disconnect, (uint)usErrorCode, blAsync));
                }
            }
        }

        /// <summary>
        /// When connected, this queues HT and SY the same way Disconnect does, but under Reconnect.
        /// Otherwise it resets cached state the same way Connect does and calls dLevel.Reconnect.
        /// </summary>
        protected override void Reconnect(bool blAsync = true)
        {
            AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.Reconnect))
            {
                syncFlags.Add(CommandType.Reconnect, blAsync);
            }
            StopStateWatchTimer();
            if (IsConnected)
            {
                blConnectFinished = false;

                usErrorCode = 0;

                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                commandQueue.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                commandQueue.Add(new CommandQueueEntry(KnownCommands.SY, dLevel.CreateCommand(KnownCommands.SY.ToString(), false), false));
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.Reconnect, commandQueue, eventWaiter));
                eventQueueAdded.Set();
            }
            else
            {
                // The waiter goes into finishedEvents only on this path; the connected path passes
                // it inside the queue entry instead.
                if (!blAsync && !finishedEvents.ContainsKey(CommandType.Reconnect))
                {
                    finishedEvents.Add(CommandType.Reconnect, eventWaiter);
                }

                deviceState = new DeviceState();
                supportedNotes = new List<Currency>();
                availableNotes = new List<Currency>();
                cashUnits = new List<CashUnit>();

                usErrorCode = 0;

                blFirstConnect = true;
                blConnectedOK = false;
                executingCommand = CommandType.Reconnect;
                kcIssued = KnownCommands.None;

                dLevel.Reconnect();
            }
            // Both branches block here for a synchronous call.
            if (eventWaiter!=null)
            {
                eventWaiter.WaitOne();
            }
        }

        public override bool IsConnected
        {
            get
            {
                // Both conditions must hold. blConnectFinished is cleared by Disconnect and
                // Reconnect while dLevel may still report a live link.
                return dLevel.IsConnected && blConnectFinished;
            }
        }

        protected override object GetDeviceState(bool blAsync = true)
        {
            usErrorCode = 0;

            List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();

            AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.GetState))
            {
                syncFlags.Add(CommandType.GetState, blAsync);
            }

            // The state query is a single ST command.
            commandQueue.Add(new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString(), false), false));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetState, commandQueue, eventWaiter));
            eventQueueAdded.Set();
            if (eventWaiter != null)
            {
                eventWaiter.WaitOne();
            }

            // Only a synchronous call returns the state, read after the wait. An asynchronous call
            // returns null.
            if (!blAsync)
            {
                return (DeviceState)deviceState;
            }
            return null;
        }

        protected override object GetDeviceCashUnits(bool blAsync = true)
        {
            usErrorCode = 0;
            // The device is queried with SI only when the units are flagged as changed. Otherwise
            // the cached cashUnits are reported through the event straight away.
            if (blUnitsChanded)
            {
                List<CommandQueueEntry> commandQueue = new List<CommandQueueEntry>();
                AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
                if (!syncFlags.ContainsKey(CommandType.GetDeviceCashUnits))
                {
                    syncFlags.Add(CommandType.GetDeviceCashUnits, blAsync);
                }

                DCommand cmd = null;
                cmd = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
                // The A0 request parameter is filled with FillParameterA0(false) and stored back
                // under the same key before the command is queued.
                DParameter param = cmd.requestParams["A0"];
                FillParameterA0(false, ref param);
                cmd.requestParams["A0"] = param;
                
                commandQueue.Add(new CommandQueueEntry(KnownCommands.SI, cmd, false));
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetDeviceCashUnits, commandQueue, eventWaiter));
                eventQueueAdded.Set();
                if (eventWaiter != null)
                {
                    eventWaiter.WaitOne();
                }
                // Cleared after queueing, and for a synchronous call after the wait, so the next
                // call is served from the cache.
                blUnitsChanded = false;
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetDeviceCashUnits, cashUnits.ToArray(), (uint)usErrorCode, blAsync));
            }

            // A synchronous call returns a new array of the cached units. An asynchronous call
            // returns null.
            if (!blAsync)
            {
                if (cashUnits != null)
                {
                    return cashUnits.ToArray();
                }
                else
                {
                    return null;
                }
            }
            return null;
        }

        protected override void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {
            usErrorCode = 0;
            // Only bill units are validated and sent; units of any other device type are dropped.
            CashUnit[] billUnits = cashUnits.Where((u) => u.CashUnitDeviceType == ControllerDeviceType.Bill).ToArray();

            bool blUnknownCurrency = false;

            foreach (Currency cur in billUnits.Select((c) => c.Currency).ToArray())
            {
                // && binds tighter than ||, so a note is rejected when its code is non-empty and
                // unknown, or its denomination is non-zero and unknown. An empty code with
                // denomination 0 passes both tests.
                if (!String.IsNullOrEmpty(cur.CurrencyCode) && !listCurrencyToCode.ContainsKey(cur.CurrencyCode) || cur.Denomination != 0 && !listDenominationToCode.ContainsKey((float)cur.Denomination))
                {
                    blUnknownCurrency = true;
                    break;
                }
            }

            // Collects positions of bill units that are not listed in presentUnits.
            CashUnitPosition[] unknownPositions = billUnits.Where((p) => !presentUnits.Contains(p.Position)).Select((p) => p.Position).ToArray();

            // Positions are checked before currencies, so a request failing both reports
            // UNSUPPORTED_POSITION. Both throws happen before anything is queued or recorded in
            // syncFlags.
            if (unknownPositions != null && unknownPositions.Length != 0)
            {
                throw new Exception(Resources.UNSUPPORTED_POSITION);
            }

            if (blUnknownCurrency)
            {
                throw new Exception(Resources.UNSUPPORTED_CURRENCY);
            }


            AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.SetDeviceCashUnits))
            {
                syncFlags.Add(CommandType.SetDeviceCashUnits, blAsync);
            }

            // Refreshes unitSettings before the configuration is built.
            unitSettings.ReadSettings();
            usErrorCode = 0;
            ExecuteSetConfiguration(CommandType.SetDeviceCashUnits, billUnits, eventWaiter);

            if (eventWaiter!=null)
            {
                eventWaiter.WaitOne();
            }

        }

        protected override void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {
            AutoResetEvent eventWaiter = blAsync ? null : new AutoResetEvent(false);
            if (!syncFlags.ContainsKey(CommandType.SetAcceptedNotes))
            {
                syncFlags.Add(CommandType.SetAcceptedNotes, blAsync);
            }

            // Keeps the supportedNotes whose NoteID appears in notes, in supportedNotes order;
            // requested IDs that are not supported are dropped without error. For example,
            // supported IDs 1, 2, 3 and requested IDs 3, 9 give a list holding only 3.
            List<Currency> listAcceptA0 = supportedNotes.Where((n) => notes.Select((e) => e.NoteID).Contains(n.NoteID)).ToList();

            availableNotes = listAcceptA0;

            usErrorCode = 0;
            // Applies the new note list together with the currently cached cash units.
            ExecuteSetConfiguration(CommandType.SetAcceptedNotes, cashUnits.ToArray(), eventWaiter);
            if (eventWaiter!=null)
            {
                eventWaiter.WaitOne();
            }
        }
    }
}
