/*
 * Checks dispense requests against the configured note limit. It also runs a one-second timer that
 * compares new unit-state bytes with the last ones seen, raising cash-unit inserted, ejected,
 * threshold and items-taken events. Other methods build device commands and add them to the shared
 * configurationQueue under a lock, then set eventQueueAdded so the queue's consumer wakes.
 * StartStateWatchTimer must run before the timer callback can do anything. The callback acts only
 * while eventUnitStateAvailable is signalled, and it resets that event, so each state snapshot is
 * handled once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Soap;
using System.Xml.Serialization;
using System.Threading;
using System.Reflection;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using DLib;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region Private Methods
        /// <summary>
        /// Returns true if the request fits within unitSettings.MaxNotesOut; otherwise it stores an
        /// error code in usErrorCode and raises an error event. With blByAmount false, the Amount
        /// fields of every entry are summed as note counts: amounts 3 and 4 with a limit of 5 give
        /// 7, which fails. With blByAmount true, only ndaNotes[0].Amount is read, as a money total,
        /// and the note count needed to reach it is estimated.
        /// </summary>
        private bool VerifyNoteLimitForDispense(NoteDenominationAmount[] ndaNotes, bool blByAmount)
        {
            bool bValid = false;

            if (!blByAmount)
            {
                if (ndaNotes.Sum(n => n.Amount) > Convert.ToInt32(unitSettings.MaxNotesOut))
                {
                    usErrorCode = (ushort)DispenserErrorCode.MaxBillLimit;
                }
                else
                {
                    bValid = true;
                }
            }
            else
            {
                double amount = 0;
                int notesCount = 0;

                // Only units in OK status are used, highest denomination first, and whole notes
                // are taken until the running total reaches the target. With a target of 70 and a
                // 50 unit holding 2 notes, the first note gives 50 and the second gives 100, so
                // notesCount is 2 and no lower denomination is reached.
                foreach (CashUnit cu in cashUnits.Where(cu => cu.Status == CashUnitStatus.OK).OrderByDescending(cu => cu.Currency.Denomination))
                {
                    for (int i = 0; i < cu.Count; i++)
                    {
                        amount = amount + cu.Currency.Denomination;
                        notesCount++;

                        if (amount >= ndaNotes[0].Amount)
                        {
                            break;
                        }
                    }

                    // The break above leaves only the inner loop, so the same test is repeated
                    // here to stop the outer foreach.
                    if (amount >= ndaNotes[0].Amount)
                    {
                        break;
                    }
                }

                // If the OK units together cannot reach the target, for example when none are OK,
                // the total stays short and the else branch sets the code.
                if (amount >= ndaNotes[0].Amount)
                {
                    if (notesCount > Convert.ToInt32(unitSettings.MaxNotesOut))
                    {
                        usErrorCode = (ushort)DispenserErrorCode.MaxBillLimit;
                    }
                    else
                    {
                        bValid = true;
                    }
                }
                else
                {
                    // can not meet
                    usErrorCode = 12837;
                }
            }
            // Every failure path has already set usErrorCode, so the event reports the reason for
            // this call.
            if (!bValid)
            {
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
            }
            return bValid;
        }
        /// <summary>
        /// Reads one bit, chosen by usMask, from the current and previous module-state bytes. A
        /// 0-to-1 change marks the unit Manipulated and adds it to inserted. A 1-to-0 change marks
        /// it Missing and adds it to ejected. An unchanged bit leaves the status as it is.
        /// </summary>
        private void CheckPresenceStatus(byte btCurr, byte btPrev, ushort usMask, ref CashUnit cu, ref List<CashUnit> inserted, ref List<CashUnit> ejected)
        {
            if ((btCurr & usMask) > 0 && (btPrev & usMask) == 0)
            {
                cu.Status = CashUnitStatus.Manipulated;
                inserted.Add(cu);
            }
            else
            {
                if ((btCurr & usMask) == 0 && (btPrev & usMask) > 0)
                {
                    cu.Status = CashUnitStatus.Missing;
                    ejected.Add(cu);
                }
            }
        }
        /// <summary>
        /// Maps device level values 0 to 4 onto Empty, Low, OK, High and Full. The unit is added to
        /// threshold only when its level actually changes, so a repeated value raises no event. Any
        /// value above 4 leaves the unit untouched.
        /// </summary>
        private void CheckCapacityStatus(byte btCapacity, ref CashUnit cu, ref List<CashUnit> threshold)
        {
            switch (btCapacity)
            {
                case 0: //empty
                    if (cu.Capacity != CashUnitCapacityStatus.Empty)
                    {
                        threshold.Add(cu);
                    }
                    cu.Capacity = CashUnitCapacityStatus.Empty;
                    break;
                case 1: //low
                    if (cu.Capacity != CashUnitCapacityStatus.Low)
                    {
                        threshold.Add(cu);
                    }
                    cu.Capacity = CashUnitCapacityStatus.Low;
                    break;
                case 2: //ok
                    if (cu.Capacity != CashUnitCapacityStatus.OK)
                    {
                        threshold.Add(cu);
                    }
                    cu.Capacity = CashUnitCapacityStatus.OK;
                    break;
                case 3: //high
                    if (cu.Capacity != CashUnitCapacityStatus.High)
                    {
                        threshold.Add(cu);
                    }
                    cu.Capacity = CashUnitCapacityStatus.High;
                    break;
                case 4: //full
                    if (cu.Capacity != CashUnitCapacityStatus.Full)
                    {
                        threshold.Add(cu);
                    }
                    cu.Capacity = CashUnitCapacityStatus.Full;
                    break;
            }
        }
        /// <summary>
        /// Takes the processed notes of one category, groups them by currency and denomination, and
        /// counts each group. Three notes of one denomination and one of another give two entries,
        /// with counts 3 and 1. Each NoteID comes from GetDenominationCode, and an empty input
        /// gives an empty list.
        /// </summary>
        private List<NoteIDCount> GetAllNotesForCategory(ProcessedNoteCategory cat, List<ProcessedNote> processed)
        {
            List<NoteIDCount> notes = new List<NoteIDCount>();

            foreach (var ggn in processed.Where(p => p.Category == cat).GroupBy(p => new { p.Currency, p.Denomination }))
            {
                notes.Add(new NoteIDCount()
                {
                    NoteID = Convert.ToUInt32(GetDenominationCode(new Currency() { CurrencyCode = ggn.Key.Currency, Denomination = (uint)ggn.Key.Denomination })),
                    Count = (uint)ggn.Count()
                });
            }

            return notes;
        }
        /// <summary>
        /// The entry and exit slots both map to the single INOUT position; any location not listed
        /// returns None.
        /// </summary>
        private CashUnitPosition AssignPosition(NoteLocation location)
        {
            CashUnitPosition pos = CashUnitPosition.None;
            switch (location)
            {
                case NoteLocation.EntrySlot:
                case NoteLocation.ExitSlot:
                    pos = CashUnitPosition.INOUT;
                    break;
                case NoteLocation.Stacker1:
                    pos = CashUnitPosition.Stacker1;
                    break;
                case NoteLocation.Stacker2:
                    pos = CashUnitPosition.Stacker2;
                    break;
                case NoteLocation.Stacker3:
                    pos = CashUnitPosition.Stacker3;
                    break;
                case NoteLocation.Stacker4:
                    pos = CashUnitPosition.Stacker4;
                    break;
                case NoteLocation.Cassette1:
                    pos = CashUnitPosition.Cassette1;
                    break;
                case NoteLocation.Cassette2:
                    pos = CashUnitPosition.Cassette2;
                    break;
                case NoteLocation.CashBox:
                    pos = CashUnitPosition.CashBox;
                    break;
            }
            return pos;
        }
        /// <summary>
        /// Maps parameter names to positions by exact, case-sensitive match; any other name,
        /// including G2 and G8, returns None.
        /// </summary>
        private CashUnitPosition AssignPosition(string paramName)
        {
            CashUnitPosition pos = CashUnitPosition.None;
            switch (paramName)
            {
                case "G1":
                    pos = CashUnitPosition.INOUT;
                    break;
                case "G3":
                    pos = CashUnitPosition.Escrow;
                    break;
                case "G4":
                    pos = CashUnitPosition.Stacker1;
                    break;
                case "G5":
                    pos = CashUnitPosition.Stacker2;
                    break;
                case "G6":
                    pos = CashUnitPosition.Stacker3;
                    break;
                case "G7":
                    pos = CashUnitPosition.Stacker4;
                    break;
                case "G9":
                    pos = CashUnitPosition.CashBox;
                    break;
            }
            return pos;
        }
        /// <summary>
        /// Every object is created only if it is null, so repeated calls do not replace a running
        /// timer. The suspend event starts signalled, which keeps the callback from setting
        /// eventHeartbeat. The state-available event starts unsignalled, so ticks do nothing until
        /// a state snapshot is flagged. The first tick comes after 1000 ms, then one follows every
        /// 1000 ms.
        /// </summary>
        private void StartStateWatchTimer()
        {
            if (cqeHeartbeat == null)
            {
                cqeHeartbeat = new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString(), true), false);
            }
            if (eventSuspendTimer == null)
            {
                eventSuspendTimer = new ManualResetEvent(true);
            }
            if (eventUnitStateAvailable == null)
            {
                eventUnitStateAvailable = new ManualResetEvent(false);
            }
            if (timerUnitStateWatch == null)
            {
                timerUnitStateWatch = new Timer(UnitStateWatchTimer, null, 1000, 1000);
            }
        }
        private void StopStateWatchTimer()
        {
            if (timerUnitStateWatch != null)
            {
                // Setting the suspend event before the fields are cleared stops a callback already
                // in flight from signalling the heartbeat.
                eventSuspendTimer.Set();
                timerUnitStateWatch.Change(0, 0);
                timerUnitStateWatch.Dispose();
                timerUnitStateWatch = null;
                // The callback copies these events into locals first, so clearing the fields here
                // makes later ticks skip their work without a null dereference.
                eventUnitStateAvailable = null;
                eventSuspendTimer = null;
                sensorsToWatch.Clear();
            }
            if (configurationQueue != null)
            {
                // Removes queued entries of CommandType.None, the kind LogExtractionTimer adds,
                // even when no timer was running.
                lock (configurationQueue) configurationQueue.RemoveAll(s => s.CommandType.Equals(CommandType.None));
            }
        }
        private void UnitStateWatchTimer(object state)
        {
            var stateAvailable = eventUnitStateAvailable;
            var suspendTimer = eventSuspendTimer;
            // WaitOne(0) only checks the event without blocking, and the reset just below keeps
            // the same snapshot from being processed on the next tick.
            if (stateAvailable != null && stateAvailable.WaitOne(0))
            {
                stateAvailable.Reset();

                if (sensorsToWatch.Keys.Count > 0)
                {
                    // The names are copied to an array first because matching sensors are removed
                    // from sensorsToWatch inside the loop.
                    string[] names = sensorsToWatch.Keys.ToArray();
                    foreach (SensorInfo s in unitMaintenance.DecodeSensorData(names, (byte[])f0UnitState.Elements[(uint)DeviceState.T_SENSOR_24_DATA_LONG].Value))
                    {
                        // A watched sensor that has changed since it was stored raises one
                        // ItemsTaken event, reported as "Top" for PH_A7 and "Bottom" for any other
                        // code, and is then dropped from the watch list.
                        if (!s.CurrentState.Equals(sensorsToWatch[s.PartInfo.Code].CurrentState))
                        {
                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsTaken, s.PartInfo.Code.Equals("PH_A7") ? "Top" : "Bottom"));
                            sensorsToWatch.Remove(s.PartInfo.Code);
                        }
                    }
                }
                byte[] bState = (byte[])f0UnitState.Elements[(uint)DeviceState.T_MODULE_STATE_BIT_1].Value;
                byte[] nearEnd = (byte[])f0UnitState.Elements[(uint)DeviceState.T_LEVEL_STATE_1].Value;

                // On the first pass the current bytes become the baseline, so no cash-unit events
                // are raised until a later snapshot differs.
                if (previousNearEndState == null)
                {
                    previousNearEndState = nearEnd;
                }
                if (previousModuleState == null)
                {
                    previousModuleState = bState;
                }

                if (!nearEnd.SequenceEqual(previousNearEndState) || !bState.SequenceEqual(previousModuleState))
                {
                    List<CashUnit> inserted = new List<CashUnit>();
                    List<CashUnit> ejected = new List<CashUnit>();
                    List<CashUnit> threshold = new List<CashUnit>();

                    for (int i = 0; i < cashUnits.Count; i++)
                    {
                        CashUnit cu = cashUnits[i];

                        // Each position reads a bit of module-state byte 0 and its own byte of the
                        // level array. Stacker3 and Cassette1 both use mask 0x80, and Stacker4 and
                        // Cassette2 both use 0x40.
                        switch (cashUnits[i].Position)
                        {
                            case CashUnitPosition.CashBox:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x20, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[1], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Stacker1:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x02, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[3], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Stacker2:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x01, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[4], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Stacker3:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x80, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[5], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Stacker4:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x40, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[6], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Cassette1:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x80, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[9], ref cu, ref threshold);
                                break;

                            case CashUnitPosition.Cassette2:
                                CheckPresenceStatus(bState[0], previousModuleState[0], 0x40, ref cu, ref inserted, ref ejected);
                                CheckCapacityStatus(nearEnd[10], ref cu, ref threshold);
                                break;
                        }
                        // The possibly modified unit is written back into the list after both
                        // checks.
                        cashUnits[i] = cu;
                    }


                    // At most one event of each kind is raised per tick, carrying every unit
                    // affected.
                    if (inserted.Count > 0)
                    {
                        InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.CashUnitInserted, inserted.ToArray()));
                    }
                    if (ejected.Count > 0)
                    {
                        InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.CashUnitEjected, ejected.ToArray()));
                    }
                    if (threshold.Count > 0)
                    {
                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.CashUnitThreshold, threshold.ToArray()));
                    }

                    // The baseline moves forward only when something changed, so each change is
                    // reported once.
                    previousModuleState = bState;
                    previousNearEndState = nearEnd;
                }
            }

            // The heartbeat is signalled only while the suspend event is reset.
            if (suspendTimer != null && !suspendTimer.WaitOne(0))
            {
                eventHeartbeat.Set();
            }
        }

        #endregion
        /// <summary>
        /// Flags that log extraction is in progress, resets the collected log blocks and the block
        /// counter, and queues an SI request followed by an SB request as one CommandType.None
        /// entry. It wakes the queue consumer before handing over to the base implementation.
        /// </summary>
        protected override void LogExtractionTimer(object state)
        {
            eventExtractingMaintenanceLogs.Set();
            logInfo = new List<byte[]>();
            uiBVBlockNumber = 0;

            List<CommandQueueEntry> req = new List<CommandQueueEntry>();

            DCommand cmdLINF = dLevel.CreateCommand(KnownCommands.SI.ToString(), false);

            DParameter paramSITargetDevices = cmdLINF.requestParams["A0"];
            // The default target elements are cleared so the request names only the single "JZ"
            // element.
            paramSITargetDevices.Elements.Clear();
            paramSITargetDevices.Elements.Add(1, new Element(1, string.Empty, DataType.A, 2, null, "JZ"));

            cmdLINF.requestParams["A0"] = paramSITargetDevices;
            req.Add(new CommandQueueEntry(KnownCommands.SI, cmdLINF, false));
            req.Add(new CommandQueueEntry(KnownCommands.SB, dLevel.CreateCommand(KnownCommands.SB.ToString(), false), false));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.None, req, null));
            eventQueueAdded.Set();


            base.LogExtractionTimer(state);


        }
        /// <summary>
        /// Runs once. If the ManualResetEvent passed as state is signalled, an HT request is queued
        /// under the current executingCommand, and both the queue and command-executed events are
        /// set. The timer then disposes of itself and clears its field whether or not anything was
        /// sent.
        /// </summary>
        private void RASCommandControlTimer(object state)
        {
            if (state != null && ((ManualResetEvent)state).WaitOne(0))
            {
                List<CommandQueueEntry> req = new List<CommandQueueEntry>();

                req.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString(), false), false));
                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, req, null));
                eventQueueAdded.Set();
                eventCommandExecuted.Set();
            }

            if (timerRASControl != null)
            {
                timerRASControl.Dispose();
            }
            timerRASControl = null;
        }
        /// <summary>
        /// Builds an RT request whose I2 parameter is filled by FillParameterI2, then queues it
        /// under the current executingCommand and wakes the queue consumer.
        /// </summary>
        private void SendRTCommand()
        {
            List<CommandQueueEntry> req = new List<CommandQueueEntry>();

            DCommand cmdSettings = dLevel.CreateCommand(KnownCommands.RT.ToString(), false);

            DParameter paramMode = cmdSettings.requestParams["I2"];
            FillParameterI2(ref paramMode);

            cmdSettings.requestParams["I2"] = paramMode;

            req.Add(new CommandQueueEntry(KnownCommands.RT, cmdSettings, false));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, req, null));

            eventQueueAdded.Set();
        }

        /// <summary>
        /// Returns true when the queue is empty or holds only CommandType.None entries, so queued
        /// background work such as log extraction does not count as a pending command. The lock
        /// covers the whole if statement that follows it.
        /// </summary>
        private bool IsLastCommandInQueue()
        {
            bool bResult = true;
            lock (configurationQueue)
            if (configurationQueue.Count > 0)
            {
                if (configurationQueue.Where(q => !q.CommandType.Equals(CommandType.None)).Count() > 0)
                {
                    bResult = false;
                }
            }
            return bResult;
        }
    }
}
