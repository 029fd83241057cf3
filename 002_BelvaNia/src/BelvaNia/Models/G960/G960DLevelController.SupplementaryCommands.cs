/*
 * Builds device command queues for the G960 controller's supplementary operations: emptying and
 * refilling units, cancelling the last command, firmware upload, I/O port reading, BV and log
 * extraction, and shutter control. Most operations build a list of command entries, add it under a
 * lock to the shared configurationQueue, and set eventQueueAdded. For synchronous calls they then
 * block on an AutoResetEvent carried by the entry. syncFlags keeps, for each command type, the
 * async flag from the first call only, because an existing key is never overwritten. Result fields
 * such as ioPortReading, logInfo and bvInfo are reset before queuing and read back after the wait.
 */
#region Using directives

using DLib;

using BelvaNia.Models;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

#endregion

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Queues one TC command for each bill unit in cus whose requested Count is below the
        /// matching unit's current count, asking to move the difference. Units at or above their
        /// current count add nothing. If nothing is queued, completion is reported at once with
        /// usErrorCode 0.
        /// </summary>
        protected override void EmptyUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.EmptyUnit))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                processedNotes = new List<ProcessedNote>();
                usErrorCode = 0;

                List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
                // Null for async calls so the caller returns at once; otherwise the event travels
                // with the queue entry and the call blocks at WaitOne below until it is set.
                AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

                // Only the first call per command type records its flag; a later call with a
                // different blAsync leaves the stored value unchanged.
                if (!syncFlags.ContainsKey(CommandType.EmptyUnit))
                {
                    syncFlags.Add(CommandType.EmptyUnit, blAsync);
                }

                // Non-bill units and positions absent from cashUnits are dropped silently here,
                // whereas RefillUnit throws for unknown positions.
                CashUnit[] notePartitions = (from c in cus
                                             where c.CashUnitDeviceType.Equals(ControllerDeviceType.Bill)
                                             && (from u in cashUnits select u.Position).Contains(c.Position)
                                             select c).ToArray();

                for (int j = 0; j < notePartitions.Length; j++)
                {
                    CashUnit cu = notePartitions[j];
                    // First() cannot fail because of the position filter above; if cashUnits holds
                    // the same position twice, the first match supplies the current count.
                    CashUnit current = (from c in cashUnits where (c.Position == cu.Position) select c).First();

                    if (cu.Count < current.Count)
                    {
                        DCommand cmd = dLevel.CreateCommand(KnownCommands.TC.ToString());
                        DParameter p = cmd.requestParams["A4"];
                        FillParameterA4(ref p);
                        // The position's name is parsed as a NoteLocation, so Enum.Parse throws if
                        // that name is not a member of the enum.
                        p.Elements[12].Value = (byte)(NoteLocation)(Enum.Parse(typeof(NoteLocation), cu.Position.ToString()));
                        p.Elements[13].Value = (byte)22;
                        // Example: current count 120 and requested 100 give 20, which is written
                        // byte-reversed; the cast keeps only the low 16 bits of larger
                        // differences.
                        p.Elements[14].Value = Utilities.ReverseNumber((ushort)(current.Count - cu.Count));
                        cmd.requestParams["A4"] = p;
                        DParameter q = cmd.requestParams["AD"];
                        FillParameterADForTC(ref q);
                        cmd.requestParams["AD"] = q;

                        queue.Add(new CommandQueueEntry(KnownCommands.TC, cmd));
                    }
                }

                if (queue.Count > 0)
                {
                    lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.EmptyUnit, queue, syncFlag));

                    eventQueueAdded.Set();

                    if (syncFlag != null)
                    {
                        syncFlag.WaitOne();
                    }
                }
                else
                {
                    // No unit needed emptying, so the event reports success with the usErrorCode
                    // reset to 0 above.
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
                }
            }
            else
            {
                // Verification failed; the event carries usErrorCode as it stands, without the
                // reset done on the success path.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.EmptyUnit, (uint)usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Queues one S1 command per entry in cus, regardless of device type or count. Any unknown
        /// position makes it throw before anything is queued. An empty cus still queues an entry
        /// with an empty command list, unlike EmptyUnit.
        /// </summary>
        protected override void RefillUnit(CashUnit[] cus, bool blAsync = true)
        {
            if (VerifyInitialConditionsForCommand(CommandType.RefillUnit))
            {
                if (bvInfo != null)
                {
                    bvInfo = null;
                }

                processedNotes = new List<ProcessedNote>();

                CashUnit[] invalidPartitions = (from c in cus
                                                where !(from u in cashUnits select u.Position).Contains(c.Position)
                                                select c).ToArray();
                // ToArray never yields null, so only the length matters; the throw happens after
                // processedNotes is replaced but before usErrorCode is reset.
                if (invalidPartitions != null && invalidPartitions.Length > 0)
                {
                    throw new Exception();
                }

                usErrorCode = 0;

                List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
                AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

                if (!syncFlags.ContainsKey(CommandType.RefillUnit))
                {
                    syncFlags.Add(CommandType.RefillUnit, blAsync);
                }

                for (int j = 0; j < cus.Length; j++)
                {
                    DCommand cmd = dLevel.CreateCommand(KnownCommands.S1.ToString());

                    DParameter pA5 = cmd.requestParams["A5"];
                    FillParameterA5ForS3(cus[j], ref pA5);
                    cmd.requestParams["A5"] = pA5;
                    DParameter pAD = cmd.requestParams["AD"];
                    FillParameterADForS3(ref pAD);
                    cmd.requestParams["AD"] = pAD;

                    queue.Add(new CommandQueueEntry(KnownCommands.S1, cmd));
                }

                lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.RefillUnit, queue, syncFlag));

                eventQueueAdded.Set();

                if (syncFlag != null)
                {
                    syncFlag.WaitOne();
                }
            }
            else
            {
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.RefillUnit, (uint)usErrorCode, blAsync));
            }
        }

        /// <summary>
        /// Only when the last issued command is one of the listed kinds does it queue an HT
        /// command, always without waiting. Any other kcIssued reports error 0x4A00 through both
        /// the error event and the executed event.
        /// </summary>
        protected override void CancelLastCommand()
        {
            switch (kcIssued)
            {
                case KnownCommands.ST:
                case KnownCommands.TO:
                case KnownCommands.IV:
                case KnownCommands.WC:
                case KnownCommands.CL:
                case KnownCommands.RS:
                case KnownCommands.PN:
                case KnownCommands.S3:
                case KnownCommands.TC:
                case KnownCommands.WP:
                {
                    if (!syncFlags.ContainsKey(CommandType.CancelLastCommand))
                    {
                        syncFlags.Add(CommandType.CancelLastCommand, true);
                    }

                    List<CommandQueueEntry> queue = new List<CommandQueueEntry>();

                    queue.Add(new CommandQueueEntry(KnownCommands.HT, dLevel.CreateCommand(KnownCommands.HT.ToString())));

                    // Inserting at index 0 puts the HT entry ahead of every entry already waiting
                    // in the queue.
                    lock (configurationQueue) configurationQueue.Insert(0, new CommandExecutionEntry(CommandType.CancelLastCommand, queue));

                    // This sets eventCommandExecuted, whereas the other operations set
                    // eventQueueAdded after queuing.
                    eventCommandExecuted.Set();

                    break;
                }

                default:
                {
                    usErrorCode = 0x4A00;
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty));
                    InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.CancelLastCommand, (uint)usErrorCode, true));
                    break;
                }
            }
        }

        /// <summary>
        /// Proceeds only when GetFirmwareFilesToUpdate returns true and eventCommandExecuted
        /// exists. It marks UpdateFirmware as executing, stops the state watch timer, raises
        /// FWUploadStart and then starts the upload directly without the configuration queue. If
        /// either check fails, no event is raised.
        /// </summary>
        protected override void UpdateFirmware(string strFirmwareFolder)
        {
            if (GetFirmwareFilesToUpdate(deviceState, strFirmwareFolder))
            {
                if (eventCommandExecuted != null)
                {
                    if (!syncFlags.ContainsKey(CommandType.UpdateFirmware))
                    {
                        syncFlags.Add(CommandType.UpdateFirmware, true);
                    }

                    executingCommand = CommandType.UpdateFirmware;
                    StopStateWatchTimer();
                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.FWUploadStart));

                    //  fw upload execute here
                    StartFWUpload();
                }
            }
        }

        /// <summary>
        /// Queues a single ST command. A synchronous call returns ioPortReading after the wait. An
        /// async call returns it right after queuing, so it may still hold the null set here.
        /// </summary>
        protected override object GetIOPortReading(bool blAsync = true)
        {
            usErrorCode = 0;
            bvInfo = new List<byte[]>();
            ioPortReading = null;

            AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.GetIOPort))
            {
                syncFlags.Add(CommandType.GetIOPort, blAsync);
            }

            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();

            queue.Add(new CommandQueueEntry(KnownCommands.ST, dLevel.CreateCommand(KnownCommands.ST.ToString())));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.GetIOPort, queue, syncFlag));

            eventQueueAdded.Set();

            if (syncFlag != null)
            {
                syncFlag.WaitOne();
            }

            return ioPortReading;
        }

        /// <summary>
        /// Queues an SB command under the ExtractTransactions type, always without waiting. bvInfo
        /// and uiBVBlockNumber are reset first so a new extraction starts from an empty list and
        /// block 0.
        /// </summary>
        internal override void GetBVInfo()
        {
            usErrorCode = 0;
            bvInfo = new List<byte[]>();
            uiBVBlockNumber = 0;

            if (!syncFlags.ContainsKey(CommandType.ExtractTransactions))
            {
                syncFlags.Add(CommandType.ExtractTransactions, true);
            }

            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();

            queue.Add(new CommandQueueEntry(KnownCommands.SB, dLevel.CreateCommand(KnownCommands.SB.ToString())));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractTransactions, queue));

            eventQueueAdded.Set();
        }
        
        /// <summary>
        /// Sends nothing to the device and reports completion immediately with the current
        /// usErrorCode, whatever the arguments.
        /// </summary>
        protected override void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration)
        {
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseMotor, (uint)usErrorCode, true));
        }

        /// <summary>
        /// Like ExerciseMotor, it only raises the executed event with the current usErrorCode.
        /// </summary>
        protected override void ExerciseSolenoid(string solenoidCode, long duration)
        {
            InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExerciseSolenoid, (uint)usErrorCode, true));
        }

        /// <summary>
        /// Queues an LG command after clearing logInfo. A synchronous call joins all collected
        /// blocks into one array, wrapped in a one-element array. Example: blocks of 3 and 5 bytes
        /// give a single 8-byte array. Async calls return null.
        /// </summary>
        protected override object ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true)
        {
            usErrorCode = 0;
            logInfo = new List<byte[]>();

            AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.ExtractDeviceLog))
            {
                syncFlags.Add(CommandType.ExtractDeviceLog, blAsync);
            }

            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();

            queue.Add(new CommandQueueEntry(KnownCommands.LG, dLevel.CreateCommand(KnownCommands.LG.ToString())));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.ExtractDeviceLog, queue, syncFlag));

            eventQueueAdded.Set();

            if (syncFlag != null)
            {
                syncFlag.WaitOne();
            }

            if (!blAsync)
            {
                return (new List<byte[]> { (logInfo.SelectMany(b => b).ToArray()) }.ToArray());
            }

            return (null);
        }

        /// <summary>
        /// Queues an SO command. Unlike EmptyUnit and RefillUnit, it neither checks
        /// VerifyInitialConditionsForCommand nor resets usErrorCode before queuing.
        /// </summary>
        protected override void OpenShutter(ShutterMode mode = ShutterMode.CashIn, bool blAsync = true)
        {
            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
            AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.OpenShutter))
            {
                syncFlags.Add(CommandType.OpenShutter, blAsync);
            }

            queue.Add(new CommandQueueEntry(KnownCommands.SO, dLevel.CreateCommand(KnownCommands.SO.ToString())));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.OpenShutter, queue, syncFlag));

            eventQueueAdded.Set();

            if (syncFlag != null)
            {
                syncFlag.WaitOne();
            }
        }

        /// <summary>
        /// Mirrors OpenShutter with an SC command and the CloseShutter sync flag.
        /// </summary>
        protected override void CloseShutter(ShutterMode mode = ShutterMode.CashIn, bool blAsync = true)
        {
            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
            AutoResetEvent syncFlag = blAsync ? null : new AutoResetEvent(false);

            if (!syncFlags.ContainsKey(CommandType.CloseShutter))
            {
                syncFlags.Add(CommandType.CloseShutter, blAsync);
            }

            queue.Add(new CommandQueueEntry(KnownCommands.SC, dLevel.CreateCommand(KnownCommands.SC.ToString())));
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(CommandType.CloseShutter, queue, syncFlag));

            eventQueueAdded.Set();

            if (syncFlag != null)
            {
                syncFlag.WaitOne();
            }
        }

        /// <summary>
        /// A note counts as accepted only if its destination is listed in acceptedDestinations and
        /// is not CashPocket, so CashPocket is rejected even when listed.
        /// </summary>
        private bool IsNoteAccepted(ProcessedNote n)
        {
            return acceptedDestinations.Contains(n.Destination) && n.Destination != NoteLocation.CashPocket;
        }
    }
}
