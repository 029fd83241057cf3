/*
 * Watches the device's unit state on a one-second timer and turns changes into unit events and
 * queued commands. StartStateWatchTimer lazily creates the heartbeat entry, wait handles, refresh
 * list and timer, and seeds the two TOPN sensors; StopStateWatchTimer disposes the timer and nulls
 * those fields so a later start rebuilds them. Each tick processes a state snapshot only when
 * eventUnitStateAvailable is signalled, comparing decoded sensors and elements 8, 9 and 10 of
 * f0UnitState with the previous copies. The extract and validate helpers then raise events or put
 * command lists on configurationQueue and wake its consumer through eventQueueAdded. The remaining
 * helpers queue SI/SB, HT and RT commands, or report whether entries of a given kind are still
 * queued.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Each member is created only when it is still null, so a repeated call keeps the running
        /// timer and handles. eventSuspendTimer starts signalled, which blocks heartbeat pushes
        /// until something resets it. eventUnitStateAvailable starts unsignalled, so no state is
        /// processed before the first snapshot is flagged.
        /// </summary>
        private void StartStateWatchTimer()
        {
            if (cqeHeartbeat == null)
                cqeHeartbeat = new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString(), true), false);
            
            if (eventSuspendTimer == null)
                eventSuspendTimer =  new ManualResetEvent(true);

            if(eventUnitStateAvailable == null)
                eventUnitStateAvailable = new ManualResetEvent(false);

            if(eventRefreshingCashUnitInfo == null)
                eventRefreshingCashUnitInfo = new ManualResetEvent(false);

            if (refreshingPositions == null)
                refreshingPositions = new List<CashUnitPosition>();

            // First tick after 1000 ms, then one tick every 1000 ms on a thread-pool thread.
            if (timerUnitStateWatch == null)
                timerUnitStateWatch = new Timer(UnitStateWatchTimer, null, 1000, 1000);

            // The shutter sensors are seeded as On. A first decoded Off reading therefore counts
            // as a change and raises ShutterStuckOpen.
            if (!sensorsToWatch.ContainsKey("TOPN1"))
                sensorsToWatch.Add("TOPN1", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOPN1" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });

            if (!sensorsToWatch.ContainsKey("TOPN2"))
                sensorsToWatch.Add("TOPN2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOPN2" }, CurrentState = SensorState.On, MaintenanceLevel = SensorMaintenanceLevel.NA });

        }

        /// <summary>
        /// Signals the suspend event first, so a tick that is still running ends without pushing
        /// the heartbeat.
        /// </summary>
        private void StopStateWatchTimer()
        {
            if (timerUnitStateWatch != null)
            {
                //stop state watch timer 
                eventSuspendTimer.Set();
                timerUnitStateWatch.Change(0, 0);
                timerUnitStateWatch.Dispose();

                // Nulling these fields makes the null checks in StartStateWatchTimer create fresh
                // instances on the next start. Running ticks are unaffected because they work on
                // local copies.
                timerUnitStateWatch = null;
                refreshingPositions = null;
                eventRefreshingCashUnitInfo = null;
                eventUnitStateAvailable = null;
                eventSuspendTimer = null;
                // Clearing the dictionary lets the next start seed TOPN1 and TOPN2 as On again.
                sensorsToWatch.Clear();

                
            }

            //Reset Configuration Queue
            if (configurationQueue != null)
            {
                // Drops only entries typed CommandType.None, which are the internal refresh and
                // log-extraction lists built in this class. Typed command entries stay queued. The
                // lock guards against other threads adding entries at the same time.
                lock (configurationQueue) configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
            }
        }

        /// <summary>
        /// Runs on every timer tick. Snapshot work happens only when the availability event is set;
        /// the heartbeat push at the end does not depend on it.
        /// </summary>
        private void UnitStateWatchTimer(object state)
        {
            // Local copies keep the handles usable even if StopStateWatchTimer nulls the fields
            // during this tick.
            var stateAvailable = eventUnitStateAvailable;
            var suspendTimer = eventSuspendTimer;
            // WaitOne(0) only tests the event and never blocks the timer thread.
            if(stateAvailable != null && stateAvailable.WaitOne(0))
            {
                try
                {
                    // Resetting at once means each snapshot is processed a single time. The next
                    // pass needs the event to be set again.
                    stateAvailable.Reset();
                    //Check if any of the tracked sensors has changed
                    if (sensorsToWatch.Keys.Count > 0)
                    {
                        // The keys are copied to an array because the loop below removes and
                        // re-adds dictionary entries.
                        var sensorsArray = sensorsToWatch.Keys.ToArray();

                        // Element 20 of the F0 state holds the raw sensor bytes, decoded here for
                        // the watched codes only.
                        foreach (var sensor in unitMaintenance.DecodeSensorData(sensorsArray, (byte[])f0UnitState.Elements[20].Value))
                        {
                            var info = sensor;

                            var f = info.CurrentState;
                            // Only sensors whose decoded state differs from the stored one are
                            // handled. Unchanged sensors raise nothing.
                            if (!f.Equals(sensorsToWatch[info.PartInfo.Code].CurrentState))
                            {
                                switch (info.PartInfo.Code)
                                {
                                    //top shutter sensor 1
                                    case "TIN1":
                                        // TIN1 is removed after its ItemsTaken event, so it
                                        // reports once and is not tracked afterwards.
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ItemsTaken, "Top"));
                                        sensorsToWatch.Remove(info.PartInfo.Code);
                                        break;
                                    //bottom shutter sensor 2
                                    case "TOUT2":
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ItemsTaken, "Bottom"));
                                        sensorsToWatch.Remove(info.PartInfo.Code);
                                        //If a self-audit is running, queue its commands again after the bottom shutter has been closed
                                        if ((executingCommand & CommandType.SelfAudit) > 0)
                                        {
                                            // The self-audit command list is copied into a new
                                            // List. The requeued entry therefore does not share
                                            // its list with cmdSelfAuditEntry.
                                            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(cmdSelfAuditEntry.CommandType, new List<CommandQueueEntry>(cmdSelfAuditEntry.Queue), cmdSelfAuditEntry.FinishedEvent));

                                            // Wakes the queue consumer so the requeued self-audit
                                            // runs without waiting for another trigger.
                                            eventQueueAdded.Set();
                                        }
                                        break;
                                    // TOPN entries are replaced with the new state rather than
                                    // dropped, so they stay watched and report each transition
                                    // once. Example: stored On, decoded Off gives ShutterStuckOpen
                                    // and stores Off; a later On gives ShutterClosed.
                                    case "TOPN1":
                                        if (info.CurrentState == SensorState.On)
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ShutterClosed, string.Empty));
                                        else
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ShutterStuckOpen, string.Empty));

                                        sensorsToWatch.Remove(info.PartInfo.Code);

                                        sensorsToWatch.Add("TOPN1", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOPN1" }, CurrentState = info.CurrentState, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                        break;
                                    case "TOPN2":
                                        if (info.CurrentState == SensorState.On)
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ShutterClosed, string.Empty));
                                        else
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.User, EventType.ShutterStuckOpen, string.Empty));

                                        sensorsToWatch.Remove(info.PartInfo.Code);

                                        sensorsToWatch.Add("TOPN2", new SensorInfo() { PartInfo = new PartInfo() { Code = "TOPN2" }, CurrentState = info.CurrentState, MaintenanceLevel = SensorMaintenanceLevel.NA });
                                        break;

                                }
                            }

                        }
                    }

                    //check changes in Near-End state
                    byte[] newModuleState = (byte[])f0UnitState.Elements[10].Value;
                    // Element 8 holds near-end bytes, element 9 remaining bytes, and element 10
                    // (read above) module bytes.
                    byte[] newNearEndState = (byte[])f0UnitState.Elements[8].Value;
                    byte[] newRemainingState = (byte[])f0UnitState.Elements[9].Value;

                    bool isDeviceStateChanged = false;

                    // On the first snapshot the previous module state becomes the new one.
                    // ExtractCashUnitPresence then compares the bytes with themselves, so no
                    // presence transition shows up on that pass.
                    if (previousModuleState == null)
                    {
                        previousModuleState = newModuleState;
                        // The 24 V check runs here and again below. The second call sees
                        // bl24VConnected already updated, so it raises no duplicate event.
                        Validate24V(newModuleState);
                        isDeviceStateChanged = true;
                    }


                    // ExtractCashUnitCapacity runs before previousNearEndState is assigned. On the
                    // first pass that field is still null, so no threshold event is raised.
                    if (previousNearEndState == null
                        || !newNearEndState.SequenceEqual(previousNearEndState)
                        || !newModuleState.SequenceEqual(previousModuleState))
                    {
                        ExtractCashUnitCapacity(newNearEndState);
                        ExtractCashUnitPresence(newModuleState);
                        Validate24V(newModuleState);

                        previousModuleState = newModuleState;
                        previousNearEndState = newNearEndState;

                        isDeviceStateChanged = true;
                    }

                    // Acceptor/dispenser status is refreshed on the first pass, after any module
                    // or near-end change, or when the remaining bytes differ.
                    if (isDeviceStateChanged || previousRemainingState == null
                       || !newRemainingState.SequenceEqual(previousRemainingState))
                    {
                        ExtractAcceptorDispenserStatus(f0UnitState, cashUnits, ref deviceState);
                        previousRemainingState = newRemainingState;
                    }
                }
                catch { }

            }

            // While the suspend event is unsignalled, the heartbeat is pushed on every tick, even
            // when no new state was processed.
            if(suspendTimer != null && !suspendTimer.WaitOne(0))
                //push the Heartbeat thread 
                eventHeartbeat.Set();
        }
        /// <summary>
        /// Maps each unit position to its near-end byte and lets CheckCapacityStatus update the
        /// unit and collect threshold units. The index order is not sequential: Cassette3 reads
        /// byte 7, CashBox3 byte 8, Cassette1 and Cassette2 bytes 9 and 10. Positions not listed
        /// are written back unchanged.
        /// </summary>
        private void ExtractCashUnitCapacity(byte[] newNearEndState)
        {
            List<CashUnit> tickets = new List<CashUnit>();
            for (int i = 0; i < cashUnits.Count; i++)
            {
                CashUnit unit = cashUnits[i];

                switch (cashUnits[i].Position)
                {
                    case CashUnitPosition.Stacker1F:
                        CheckCapacityStatus(newNearEndState[1], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Stacker1R:
                        CheckCapacityStatus(newNearEndState[2], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Stacker2F:
                        CheckCapacityStatus(newNearEndState[3], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Stacker2R:
                        CheckCapacityStatus(newNearEndState[4], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Stacker3F:
                        CheckCapacityStatus(newNearEndState[5], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.Stacker3R:
                        CheckCapacityStatus(newNearEndState[6], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.Cassette1:
                        CheckCapacityStatus(newNearEndState[9], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Cassette2:
                        CheckCapacityStatus(newNearEndState[10], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.Cassette3:
                        CheckCapacityStatus(newNearEndState[7], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.CashBox1:
                        CheckCapacityStatus(newNearEndState[11], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.CashBox2:
                        CheckCapacityStatus(newNearEndState[12], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.CashBox3:
                        CheckCapacityStatus(newNearEndState[8], ref unit, ref tickets);
                        break;

                    case CashUnitPosition.ExceptBox1:
                        CheckCapacityStatus(newNearEndState[13], ref unit, ref tickets);
                        break;
                    case CashUnitPosition.ExceptBox2:
                        CheckCapacityStatus(newNearEndState[14], ref unit, ref tickets);
                        break;

                }

                // The unit was passed by ref and may be modified, so it is stored back at the same
                // index.
                cashUnits[i] = unit;
            }

            // Requires a previous near-end state, so the first snapshot after start never raises
            // CashUnitThreshold.
            if (tickets.Count > 0 && previousNearEndState != null)
            {
                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.CashUnitThreshold, tickets.ToArray()));
                
            }

        }
        /// <summary>
        /// Tests one presence bit per position against the previous module bytes, so it needs
        /// previousModuleState to be set; the caller does that first. Front and rear stackers share
        /// a mask: Stacker1F and Stacker1R both test 0x80 of byte 0. Cassette3, CashBox3 and both
        /// exception boxes use byte 1.
        /// </summary>
        private void ExtractCashUnitPresence(byte[] newModuleState)
        {
            List<CashUnit> cashUnitStatuses = new List<CashUnit>();
            List<CashUnit> ejectedCashUnits = new List<CashUnit>();

            for (int i = 0; i < cashUnits.Count; i++)
            {
                CashUnit unit = cashUnits[i];

                switch (cashUnits[i].Position)
                {
                    case CashUnitPosition.Stacker1F:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x80, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Stacker1R:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x80, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Stacker2F:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x40, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Stacker2R:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x40, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Stacker3F:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x20, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.Stacker3R:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x20, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.Cassette1:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x08, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Cassette2:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x04, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;
                    case CashUnitPosition.Cassette3:
                        CheckPresenceStatus(newModuleState[1], previousModuleState[1], 0x20, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.CashBox1:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x02, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.CashBox2:
                        CheckPresenceStatus(newModuleState[0], previousModuleState[0], 0x01, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.CashBox3:
                        CheckPresenceStatus(newModuleState[1], previousModuleState[1], 0x10, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.ExceptBox1:
                        CheckPresenceStatus(newModuleState[1], previousModuleState[1], 0x80, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                    case CashUnitPosition.ExceptBox2:
                        CheckPresenceStatus(newModuleState[1], previousModuleState[1], 0x40, ref unit, ref cashUnitStatuses, ref ejectedCashUnits);
                        break;

                }

                cashUnits[i] = unit;
            }

            // All ejected units are reported in one CashUnitEjected event rather than one event
            // per unit.
            if (ejectedCashUnits.Count > 0)
            {
                InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.CashUnitEjected, ejectedCashUnits.ToArray()));                
            }

            //update cash unit status
            UpdateCashUnitStatus(cashUnitStatuses);
        }
        /// <summary>
        /// Tracks bit 0x01 of module byte 3 and raises an event only on a transition. Example: the
        /// flag is false and byte 3 is 0x05; 0x05 &amp; 0x01 is 1, so Power24VAdded is raised and
        /// the flag becomes true. Arrays of four bytes or fewer are ignored.
        /// </summary>
        private void Validate24V(byte[] newModuleState)
        {
            if(newModuleState != null && newModuleState.Length > 3)
            {
                //check if 24 V power is going down
                if (!bl24VConnected && (newModuleState[3] & 0x01) > 0)
                {
                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.Power24VAdded));
                }
                else if (bl24VConnected && (newModuleState[3] & 0x01) == 0)
                {
                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.Power24VLost));
                }

                bl24VConnected = (newModuleState[3] & 0x01) > 0;
            }
        }

        /// <summary>
        /// Prepares log extraction before the base implementation runs. It clears the buffers, then
        /// queues an SI request followed by SB as one None-typed entry. Because the entry is
        /// untyped, the parameterless IsLastCommandInQueue ignores it and StopStateWatchTimer can
        /// remove it.
        /// </summary>
        protected override void LogExtractionTimer(object state)
        {
            try
            {
                //suspend timer, until log extraction will finish
                eventExtractingMaintenanceLogs.Set();

                //prepare variables for Log extraction
                logInfo = new List<byte[]>();
                bvInfo = new List<byte[]>();
                // The block counter restarts at zero for each extraction, together with the new
                // buffers above.
                uiBVBlockNumber = 0;

                List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
                DCommand SICmd = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
                DParameter SIA0Param = SICmd.requestParams["A0"];

                SIA0Param.Elements.Clear();
                // A0 is cleared first, so the SI request carries only this single two-character
                // ALPHA element with the value "JZ".
                SIA0Param.Elements.Add(1, new Element(1, string.Empty, DataType.ALPHA, 2, null, "JZ"));
                SICmd.requestParams["A0"] = SIA0Param;
                queue.Add(new CommandQueueEntry(KnownCommands.SI, SICmd, false));

                //Stop F0 State transmission
                queue.Add(new CommandQueueEntry(KnownCommands.SB, dLevel.CreateCommand(KnownCommands.SB.ToString(), false), false));


                //Execute Log Extraction command, only after the queue has been completed
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.None, queue, default(AutoResetEvent)));

                // Wakes the queue consumer before the base method runs, so the SI/SB list is
                // already queued.
                eventQueueAdded.Set();

                //Execute base method for the Log Extraction command
                base.LogExtractionTimer(state);
            }
            catch { }
            
            
        }

        /// <summary>
        /// The timer state must be a ManualResetEvent. Only when it is signalled is an HT command
        /// queued, under the current executingCommand type, and both the queue and command-executed
        /// events set.
        /// </summary>
        private void RASCommandControlTimer(object state)
        {
            if(state!=null && ((ManualResetEvent)state).WaitOne(0))
            {
                //peform a connect command to restore RAS connection
                List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
                queue.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, queue, default(AutoResetEvent)));

                eventQueueAdded.Set();
                eventCommandExecuted.Set();
            }

            // The timer is disposed after its first callback whether or not HT was queued, so it
            // acts as a one-shot.
            if (timerRASControl != null)
            {
                timerRASControl.Dispose();
            }
            timerRASControl = null;
        }

        /// <summary>
        /// Queues an RT command with I2 filled by FillParameterI2, typed as the current
        /// executingCommand. IsLastCommandInQueue therefore counts it as pending work of that type.
        /// </summary>
        private void SendRTCommand()
        {
            //perfom an RT command, for setting normal CDM behaviour
            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
            DCommand RTCmd = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);
            DParameter RTI2Param = RTCmd.requestParams["I2"];

            FillParameterI2(ref RTI2Param);

            RTCmd.requestParams["I2"] = RTI2Param;
            queue.Add(new CommandQueueEntry(KnownCommands.RT, RTCmd, false));

            //Throw RT Command 
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, queue, default(AutoResetEvent)));

            eventQueueAdded.Set();
        }

        /// <summary>
        /// Returns true when the queue is empty or holds only None-typed entries. Example: a queue
        /// holding just an MW/ID/SI refresh entry returns true. The lock gives a consistent view
        /// while other threads add entries.
        /// </summary>
        private Boolean IsLastCommandInQueue()
        {
            Boolean retVal = true;


            lock (configurationQueue)
            if (configurationQueue.Count > 0)
            {
                if (configurationQueue.Where(q => q.CommandType != CommandType.None).Count() > 0)
                    retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Returns false while any entry has exactly the given type. The test is equality, not a
        /// flag test, so an entry with combined flags does not match a single flag. Example: after
        /// a self-audit is requeued, passing CommandType.SelfAudit returns false.
        /// </summary>
        private Boolean IsLastCommandInQueue(CommandType tpe)
        {
            Boolean retVal = true;

            lock (configurationQueue)
            if (configurationQueue.Count > 0)
            {
                if (configurationQueue.Where(q => q.CommandType == tpe).Count() > 0)
                    retVal = false;
            }

            return retVal;
        }
        

        /// <summary>
        /// Empty or null lists queue nothing. Otherwise each unit gets its own None-typed entry, in
        /// order: MW reset, ID and SI, so the cash unit data is re-read after the reset.
        /// </summary>
        private void UpdateCashUnitStatus(List<CashUnit> cus)
        {
            if (cus != null && cus.Count > 0)
            {
                List<CommandQueueEntry> queue = new List<CommandQueueEntry>();

                foreach (CashUnit cu in cus)
                {
                    // A fresh list per unit keeps each unit's MW/ID/SI sequence in its own queue
                    // entry.
                    queue = new List<CommandQueueEntry>();
                    //throw MW command to reset configuration for specified cash unit
                    DCommand MWCmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                    DParameter MWAAParam = MWCmd.requestParams["AA"];

                    FillParameterAAForMWResetting(cu, ref MWAAParam);

                    MWCmd.requestParams["AA"] = MWAAParam;
                    //Keep only command information for refreshing self-identification, as discovery can't be resetted
                    MWCmd.requestParams.Remove("AA2829");
                    MWCmd.requestParams.Remove("AA3031");
                    MWCmd.requestParams.Remove("AA3436");

                    queue.Add(new CommandQueueEntry(KnownCommands.MW, MWCmd, false));

                    //signal to the timer to start refreshing cash unit information
                    refreshingPositions = cus.Select(i => i.Position).ToList();
                    eventRefreshingCashUnitInfo.Set();

                    //throw ID + SI commands to refresh cash unit information
                    DCommand IDCmd = null;
                    IDCmd = dLevel.CreateCommand(KnownCommands.ID.ToString(), false);

                    DParameter IDI2Param = IDCmd.requestParams["I2"];
                    FillParameterI2(ref IDI2Param);

                    IDCmd.requestParams["I2"] = IDI2Param;
                    queue.Add(new CommandQueueEntry(KnownCommands.ID, IDCmd, false));


                    DCommand SICmd = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);
                    DParameter SIA0Param = SICmd.requestParams["A0"];

                    // A0 is filled from the whole unit list rather than the current unit.
                    FillParameterA0(cus, ref SIA0Param);

                    SICmd.requestParams["A0"] = SIA0Param;
                    queue.Add(new CommandQueueEntry(KnownCommands.SI, SICmd, false));

                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.None, queue, default(AutoResetEvent)));

                    // Wakes the queue consumer once per queued unit entry.
                    eventQueueAdded.Set();
                }


            
            }
        }
    }
}
