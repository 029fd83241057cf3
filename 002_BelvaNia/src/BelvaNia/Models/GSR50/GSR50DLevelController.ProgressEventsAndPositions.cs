/*
 * Turns the progress and error notifications raised by the DLib layer into controller state, unit
 * events and binary log entries. It also holds the position, currency and denomination tables and
 * the byte conversions used when building device parameters. ProcessProgressReceivedEvent maps
 * each notification's command name onto KnownCommands and, per command, fills shared fields such
 * as cashUnits, deviceState, processedNotes, bvInfo and logInfo. Around the blocks that other
 * threads collect, it resets and then sets wait handles. CheckForReValidation packages the result
 * of the last queued command into event arguments and hands back its completion handle. The
 * conversions fall back to zero codes or None when a table lacks an entry, so the Initialize
 * methods must fill the tables first.
 */
using DLib;
using BX = BelvaNia.Models.G60.BX;
using BelvaNia.ModelEnums.GSR50;
using BelvaNia.ModelEnums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Builds the completion arguments and wait handle only when cmd is the last command in the
        /// queue; otherwise cea and are keep whatever the caller passed in. Both are ref so the
        /// caller can raise the event and signal the handle afterwards.
        /// </summary>
        private void CheckForReValidation(CommandType cmd, ref CommandExecutedEventArgs cea, ref AutoResetEvent are)
        {
            // Count revalidation runs for every command, before the queue check, so it happens
            // even when no completion is reported yet.
            ExecuteCountRevalidation(cmd);
            // Only the final queued command reports completion, so intermediate commands of a
            // multi-step operation do not finish the caller's wait early.
            if (IsLastCommandInQueue(cmd))
            {
                if (cmd == CommandType.DispenseCash)
                {
                    // A dispense reports snapshot arrays of the dispensed cash units and notes.
                    // Other commands report deviceState instead. The sync flag is true only when
                    // cmd has an entry in syncFlags and that entry is true.
                    cea = new CommandExecutedEventArgs(cmd,
                        cashUnitsDispensed.ToArray(),
                        dispensedNotes.ToArray(),
                        (UInt32)usErrorCode,
                        syncFlags.ContainsKey(cmd) && syncFlags[cmd]);
                }
                else
                {
                    cea = new CommandExecutedEventArgs(cmd,
                        deviceState,
                        (UInt32)usErrorCode,
                        syncFlags.ContainsKey(cmd) && syncFlags[cmd]);
                }
                // When no finished event is registered for cmd, TryGetValue sets are to null, so
                // the caller receives no handle to signal.
                finishedEvents.TryGetValue(cmd, out are);
            }
        }

        /// <summary>
        /// Dispatches one progress notification by command name and then, in a separate try, writes
        /// all its parameters to the binary log. A failure in the dispatch is swallowed and does
        /// not stop the logging.
        /// </summary>
        private void ProcessProgressReceivedEvent(DLib.ProgressReceivedEventArgs e)
        {
            // A notification without a progress map is neither processed nor logged.
            if (e.Progress != null)
            {
                try
                {
                    // Enum.Parse throws for a command name that is not a KnownCommands member; the
                    // empty catch below then skips dispatch for that notification.
                    KnownCommands command = (KnownCommands)Enum.Parse(typeof(KnownCommands), e.CommandName);

                    switch (command)
                    {
                        case KnownCommands.SI: //Get MCU Progress             
                            // WaitOne(0) only tests the extraction handle without blocking.
                            // Statistics are copied into logInfo only while maintenance log
                            // extraction is signalled and a log buffer exists.
                            if (eventExtractingMaintenanceLogs != null
                                && eventExtractingMaintenanceLogs.WaitOne(0)
                                && logInfo != null)
                            {
                                // eventStatsReceived is reset before the append and set after it,
                                // so a thread waiting on it sees the complete set of key and value
                                // byte pairs. Keys starting with F are left out.
                                eventStatsReceived.Reset();
                                foreach (KeyValuePair<string, DParameter> kvp in e.Progress)
                                {
                                    if (!kvp.Key.StartsWith("F"))
                                    {
                                        logInfo.Add(Encoding.ASCII.GetBytes(kvp.Key));
                                        logInfo.Add(kvp.Value.ToBytes());
                                    }
                                }
                                eventStatsReceived.Set();
                            }
                            // These checks form a single else-if chain, so one SI notification
                            // updates only the first matching block, in the order J7, J0, J1, J2,
                            // JE. Any other map without FX is read as cash unit data.
                            if (e.Progress.ContainsKey("J7"))
                            {
                                BX bxcount = Utilities.BytesToStructure<BX>((byte[])e.Progress["J7"].Elements[2].Value, 0);
                                ExtractAvailableDenominations(bxcount, ref availableNotes);
                                // When the device reports no available denominations, every
                                // supported note is offered instead, except those whose currency
                                // code is BVCHK or CHQE.
                                if (availableNotes.Count == 0)
                                    availableNotes = supportedNotes.Where(s => !s.CurrencyCode.Equals("BVCHK") && !s.CurrencyCode.Equals("CHQE")).ToList();
                            }
                            else if (e.Progress.ContainsKey("J0"))
                                sensorlLevelValue = ((byte[])e.Progress["J0"].Elements[2].Value).ToList();
                            else if (e.Progress.ContainsKey("J1"))
                                ExtractMotorData(e.Progress["J1"], ref deviceState);
                            else if (e.Progress.ContainsKey("J2"))
                                ExtractSolenoidData(e.Progress["J2"], ref deviceState);
                            else if (e.Progress.ContainsKey("JE"))
                                ExtractFWDownloadHistory(e.Progress["JE"], ref deviceState);
                            else if (!e.Progress.ContainsKey("FX"))
                                ExtractDeviceCashUnits(e.Progress, ref cashUnits);
                            break;

                        // Insert progress records any transported note first and then raises
                        // InsertItems or ItemsInserted, depending on the send factor byte in
                        // element 2 of F0. Other factors raise nothing.
                        case KnownCommands.IV: //Insert Notes                    
                            ProcessNoteTransportationProgress(e.Progress);
                            DParameter paramF0 = null;
                            if (e.Progress.TryGetValue("F0", out paramF0))
                            {
                                switch ((SendFactor)(byte)paramF0.Elements[2].Value)
                                {
                                    case SendFactor.InsertNotes:
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InsertItems));
                                        break;
                                    case SendFactor.NotesInserted:
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsInserted));
                                        break;
                                }
                            }
                            break;

                        // Retraction, dispense and single note payout share the same handling: one
                        // ProcessedNote is added per FT parameter.
                        case KnownCommands.HT: //Cash Retraction
                        case KnownCommands.WC: //Dispense Cash                 
                        case KnownCommands.S1: //Single Note Payout
                            ProcessNoteTransportationProgress(e.Progress);
                            break;

                        case KnownCommands.MR: //Move Rejection Bin
                        case KnownCommands.JR: //Jam Recovery
                        case KnownCommands.RJ: //Dispense Rejected Notes
                            // When G0 reports at least one exited note, ItemsPresented is raised
                            // and TOUT2 is added to the watched sensors in the On state. The
                            // ContainsKey check keeps repeated notifications from adding it twice.
                            if (e.Progress.ContainsKey("G0"))
                            {
                                bool isPresented = ExtractExitedNotes(e.Progress["G0"]) > 0;
                                if (isPresented)
                                {
                                    InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsPresented));
                                    if (!sensorsToWatch.ContainsKey("TOUT2"))
                                        sensorsToWatch.Add("TOUT2", new SensorInfo()
                                        {
                                            PartInfo = new PartInfo() { Code = "TOUT2" },
                                            CurrentState = SensorState.On,
                                            MaintenanceLevel = SensorMaintenanceLevel.NA
                                        });
                                }
                            }
                            break;

                        // Image blocks arrive one per notification. Each S0 block increments the
                        // block counter and appends element 1 to bvInfo, which is created on first
                        // use. eventBVReceived is reset while the block is added and set
                        // afterwards.
                        case KnownCommands.SB: //BV Image
                            eventBVReceived.Reset();
                            DParameter paramS0 = null;
                            if (e.Progress.TryGetValue("S0", out paramS0))
                            {
                                uiBVBlockNumber++;
                                if (bvInfo == null)
                                    bvInfo = new List<byte[]>();
                                bvInfo.Add((byte[])paramS0.Elements[1].Value);
                            }
                            eventBVReceived.Set();
                            break;

                        // Front and rear images are appended only to a bvInfo list that already
                        // exists; if no block has started the list, the S3 or S4 data is dropped.
                        case KnownCommands.PI: //Get Front Image                       
                            DParameter paramS3 = null;
                            if (e.Progress.TryGetValue("S3", out paramS3) && bvInfo != null)
                                bvInfo.Add((byte[])paramS3.Elements[1].Value);
                            break;

                        case KnownCommands.PN: //Get Rear Image                        
                            DParameter paramS4 = null;
                            if (e.Progress.TryGetValue("S4", out paramS4) && bvInfo != null)
                                bvInfo.Add((byte[])paramS4.Elements[1].Value);
                            break;

                        // Clear session refreshes the cash units from G0 and then raises the same
                        // insert events as IV. ChangeDirection is matched but raises nothing.
                        case KnownCommands.CL: //Clear Session                        
                            if (e.Progress.ContainsKey("G0"))
                                RefreshDeviceCashUnits(e.Progress, ref cashUnits);
                            if (e.Progress.ContainsKey("F0"))
                            {
                                switch ((SendFactor)(byte)e.Progress["F0"].Elements[2].Value)
                                {
                                    case SendFactor.ChangeDirection:
                                        break;
                                    case SendFactor.InsertNotes:
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InsertItems));
                                        break;
                                    case SendFactor.NotesInserted:
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsInserted));
                                        break;
                                }
                            }
                            break;

                        // Decodes a signature from T0. Element 1 holds four code bytes: the first
                        // two become the top 16 bits of NoteID, and the last two select the
                        // currency and the denomination.
                        case KnownCommands.SG: //Get Signature
                            DParameter paramT0 = null;
                            if (e.Progress.TryGetValue("T0", out paramT0))
                            {
                                processedSignature = new NoteSignature();

                                byte[] code = (byte[])paramT0.Elements[1].Value;
                                // Currency is set only when both codes are known. For example, the
                                // bytes AA BB 02 05 give NoteID 0xAABB0205, currency USD and
                                // denomination 20. With an unknown code, Currency stays unset, but
                                // Direction is still read.
                                if (listCodeToCurrency.ContainsKey(code[2]) &&
                                    listCodeToDenomination.ContainsKey(code[3]))
                                    processedSignature.Currency = new Currency()
                                    {
                                        NoteID = (UInt32)code[0] << 24 |
                                                (UInt32)code[1] << 16 |
                                                (UInt32)Convert.ToUInt16(code[2]) << 8 |
                                                (UInt32)Convert.ToUInt16(code[3]),
                                        CurrencyCode = listCodeToCurrency[code[2]],
                                        Denomination = (UInt32)listCodeToDenomination[code[3]]
                                    };
                                processedSignature.Direction = (NoteDirection)Convert.ToByte(paramT0.Elements[2].Value);
                            }
                            // paramT0 is reused here for the T1 parameter, whose element 1 is
                            // appended to bvInfo.
                            if (e.Progress.TryGetValue("T1", out paramT0))
                                bvInfo.Add((byte[])paramT0.Elements[1].Value);
                            break;

                        // Maintenance log data arrives in O0 blocks. eventLogReceived brackets
                        // each append so that a waiting reader sees whole blocks.
                        case KnownCommands.LG: //Get Maintenance Logs
                            DParameter paramO0 = null;
                            if (e.Progress.TryGetValue("O0", out paramO0))
                            {
                                eventLogReceived.Reset();
                                if (logInfo != null && paramO0.Elements[1].Value != null)
                                {
                                    byte[] bytes = (byte[])paramO0.Elements[1].Value;
                                    // The first block has its first 4 bytes dropped. A first block
                                    // of 4 bytes or fewer is discarded, which leaves logInfo
                                    // empty, so the next block is again treated as the first.
                                    if (logInfo.Count == 0 && bytes.Length > 4)
                                        logInfo.Add(bytes.Skip(4).ToArray());
                                    else if (logInfo.Count != 0)
                                        logInfo.Add(bytes);
                                }
                                eventLogReceived.Set();
                            }
                            break;

                        // These commands are recognised but their progress carries nothing this
                        // controller keeps; only the logging below applies to them.
                        case KnownCommands.IC: //Set Configuration
                            break;
                        case KnownCommands.SN: //Get BV Image                        
                            break;
                        case KnownCommands.SY: //Dtect Device                        
                            break;
                        case KnownCommands.SO: //Set MCU Progress   
                            break;
                        case KnownCommands.SC: //Get Configuration                        
                            break;
                        case KnownCommands.TO: //Teach Mode                       
                            break;
                        case KnownCommands.DP: //Download From Patch File    
                            break;
                        case KnownCommands.BK: //Download From Stt File
                            break;
                        case KnownCommands.RS: //Reset    
                            break;
                        case KnownCommands.DB: //Open BV    
                            break;
                        case KnownCommands.W1: //Get Protocol Version
                            break;
                    }
                }
                catch
                {
                }
                // Each parameter is logged as its ASCII name, then its payload length as 4 bytes
                // in BitConverter's platform byte order, then the payload. For example, a 3-byte
                // parameter named G0 gives 2 + 4 + 3 = 9 bytes.
                try
                {
                    DLevelLogEntry packet = new DLevelLogEntry(
                        BinaryLogPacketType.Out,
                        BinaryLogDataType.Param,
                        e.Progress.Values.SelectMany(
                            p => Encoding.ASCII.GetBytes(p.Name).Concat(BitConverter.GetBytes(p.ToBytes().Length)).Concat(p.ToBytes())).ToArray());
                    logger.LogData(packet);
                }
                catch { }
            }
        }

        /// <summary>
        /// Forwards DLib errors as controller errors, except error 32000, which is ignored
        /// entirely. The error number is cast to ushort, so values above 65535 are truncated.
        /// </summary>
        private void ProcessErrorOccurredEvent(DLib.ErrorOccurredEventArgs e)
        {
            if (e.DLibError.Error != 32000)
            {
                InvokeErrorOccurredEvent(new BelvaNia.ErrorOccurredEventArgs((ushort)e.DLibError.Error, e.DLibError.Description, 0));
                // Error 4 also tears the connection down: the state timer and the main control
                // thread stop before the disconnect. VerifyQueue is then called with
                // KnownCommands.None and the error description.
                if (e.DLibError.Error == 4)
                {
                    StopStateWatchTimer();
                    StopMainControlThread();
                    dLevel.Disconnect();
                    VerifyQueue(KnownCommands.None, e.DLibError.Description);
                }
            }
        }

        /// <summary>
        /// Adds one ProcessedNote per progress map that carries FT. Maps without FT leave
        /// processedNotes unchanged.
        /// </summary>
        private void ProcessNoteTransportationProgress(Dictionary<string, DParameter> progress)
        {
            DParameter paramFT = null;
            if (progress.TryGetValue("FT", out paramFT))
            {
                ProcessedNote noteinfo = new ProcessedNote();
                ExtractNoteTransportation(paramFT, ref noteinfo);
                processedNotes.Add(noteinfo);
            }
        }

        /// <summary>
        /// Builds a 4-byte note code whose first two bytes are 0xFF. For example, USD 20 gives FF
        /// FF 02 05.
        /// </summary>
        private byte[] GetDenominationCode(NoteDenominationAmount nda)
        {
            // Codes that are not found become 0. The denomination is cast to float and must match
            // a map key exactly, so 0.1 matches only if it converts to the same float as the
            // stored 0.1f.
            return new byte[]{0xFF, 0xFF,
                listCurrencyToCode.ContainsKey(nda.Currency) ? listCurrencyToCode[nda.Currency] : (byte)0,
                listDenominationToCode.ContainsKey((float)nda.Denomination) ? listDenominationToCode[(float)nda.Denomination] : (byte)0};
        }

        /// <summary>
        /// Builds the 4-byte code of a specific note. The top two bytes of NoteID come first, and
        /// then the currency and denomination codes, with 0 for codes that are not found.
        /// </summary>
        private byte[] GetDenominationCode(Currency cur)
        {
            // Shifting left by 8 and then right by 24 isolates the second-highest byte. For
            // example, NoteID 0x12345678 gives 0x12 followed by 0x34.
            return new byte[]{(byte)(cur.NoteID>>24),
                (byte)(cur.NoteID<<8>>24),
                listCurrencyToCode.ContainsKey(cur.CurrencyCode) ? listCurrencyToCode[cur.CurrencyCode] : (byte)0,
                listDenominationToCode.ContainsKey((float)cur.Denomination) ? listDenominationToCode[(float)cur.Denomination] : (byte)0};
        }

        /// <summary>
        /// Converts the configured escrow position into the byte sent to the device. Positions
        /// outside the four listed cases give 0.
        /// </summary>
        private byte GetEscrowModeGSR50()
        {
            byte response = 0;
            switch ((EscrowPositions)unitSettings.EscrowPosition)
            {
                case EscrowPositions.Stacker1F:
                    // RecycleEscrow chooses between each stacker's pair of values. For example,
                    // Stacker2F gives 0x12 when recycling and 0x02 otherwise. FullEscrow1 ignores
                    // the flag.
                    response = (byte)((bool)unitSettings.RecycleEscrow ? 0x11 : 0x01);
                    break;
                case EscrowPositions.Stacker2F:
                    response = (byte)((bool)unitSettings.RecycleEscrow ? 0x12 : 0x02);
                    break;
                case EscrowPositions.Stacker3F:
                    response = (byte)((bool)unitSettings.RecycleEscrow ? 0x13 : 0x03);
                    break;
                case EscrowPositions.FullEscrow1:
                    response = 0x21;
                    break;
                default:
                    break;
            }
            return response;
        }

        /// <summary>
        /// Returns the textual error code from an F0 parameter and, as a side effect, stores the
        /// numeric part in usErrorCode. A null parameter or a null Elements array returns an empty
        /// string and leaves usErrorCode unchanged.
        /// </summary>
        private string GetErrorCode(DParameter f0)
        {
            string code = string.Empty;
            if (f0 != null && f0.Elements != null)
            {
                // Only an E status carries an error. Any other status clears usErrorCode and
                // returns an empty string.
                if (f0.Elements[1].Value.Equals("E"))
                {
                    byte[] errorBytes = (byte[])f0.Elements[4].Value;
                    // The code is built from two ASCII characters followed by the next two bytes
                    // in hex. For example, the bytes 'A' 'B' 0x01 0x2F give "AB012F".
                    code = string.Format("{0}{1:X2}{2:X2}",
                        Encoding.ASCII.GetString(errorBytes, 0, 2), errorBytes[2], errorBytes[3]);
                    // The same two bytes, taken high byte first, give the numeric code, so 0x01
                    // 0x2F stores 0x012F, which is 303.
                    usErrorCode = (UInt16)(errorBytes[2] << 8 | errorBytes[3]);
                }
                else
                    usErrorCode = 0;
            }
            return code;
        }

        /// <summary>
        /// Gives each of the eight listed positions its own single bit, so several positions can be
        /// combined with OR. For example, Stacker2F with Cassette1 gives 0x44. Any other position
        /// gives 0.
        /// </summary>
        private byte GetMaskForWithdraw21(CashUnitPosition pos)
        {
            byte response = 0;
            switch (pos)
            {
                case CashUnitPosition.Stacker1F:
                    response = 0x01;
                    break;
                case CashUnitPosition.Stacker1R:
                    response = 0x02;
                    break;
                case CashUnitPosition.Stacker2F:
                    response = 0x04;
                    break;
                case CashUnitPosition.Stacker2R:
                    response = 0x08;
                    break;
                case CashUnitPosition.Stacker3F:
                    response = 0x10;
                    break;
                case CashUnitPosition.Stacker3R:
                    response = 0x20;
                    break;
                case CashUnitPosition.Cassette1:
                    response = 0x40;
                    break;
                case CashUnitPosition.Cassette2:
                    response = 0x80;
                    break;
                default:
                    break;
            }
            return response;
        }

        /// <summary>
        /// Only Cassette3 has a bit in this second mask byte. Every other position gives 0.
        /// </summary>
        private byte GetMaskForWithdraw51(CashUnitPosition pos)
        {
            byte response = 0;
            if (pos == CashUnitPosition.Cassette3)
                response = 0x01;
            return response;
        }

        /// <summary>
        /// Converts a feeding position to its byte by matching the enum member name against
        /// CashUnitPosition. When the name has no counterpart, or that unit is not in presentUnits,
        /// the result is the byte of FeedingPosition.None.
        /// </summary>
        private byte GetFeedingPosition(FeedingPosition pos)
        {
            CashUnitPosition targetPosition = CashUnitPosition.None;
            if (!Enum.TryParse(pos.ToString(), out targetPosition) ||
                !presentUnits.Contains(targetPosition))
                pos = FeedingPosition.None;
            return (byte)pos;
        }

        /// <summary>
        /// Unlike the overload above, this one does not check presentUnits.
        /// </summary>
        private byte GetFeedingPosition(CashUnitPosition pos)
        {
            FeedingPosition targetPosition = FeedingPosition.None;
            // When the name has no FeedingPosition counterpart, TryParse leaves targetPosition at
            // the enum's zero value, which is what is then returned.
            Enum.TryParse(pos.ToString(), out targetPosition);
            return (byte)targetPosition;
        }

        /// <summary>
        /// Works like GetFeedingPosition: a storing position is kept only when a CashUnitPosition
        /// member of the same name is present in presentUnits; otherwise the byte of
        /// StoringPosition.None is returned.
        /// </summary>
        private byte GetStoringPosition(StoringPosition pos)
        {
            CashUnitPosition targetPosition = CashUnitPosition.None;
            if (!Enum.TryParse(pos.ToString(), out targetPosition) ||
                !presentUnits.Contains(targetPosition))
                pos = StoringPosition.None;
            return (byte)pos;
        }

        /// <summary>
        /// Fills the three position tables: six stacker positions, fourteen unit positions and nine
        /// accepted note destinations.
        /// </summary>
        private void InitializePositions()
        {
            stackerPositions = new List<CashUnitPosition>()
            {
                CashUnitPosition.Stacker1F,
                CashUnitPosition.Stacker1R,
                CashUnitPosition.Stacker2F,
                CashUnitPosition.Stacker2R,
                CashUnitPosition.Stacker3F,
                CashUnitPosition.Stacker3R
            };
            // Besides the stackers, this list adds the cassettes, cash boxes and except boxes.
            List<CashUnitPosition> positions = new List<CashUnitPosition>()
            {
                CashUnitPosition.Stacker1F,
                CashUnitPosition.Stacker1R,
                CashUnitPosition.Stacker2F,
                CashUnitPosition.Stacker2R,
                CashUnitPosition.Stacker3F,
                CashUnitPosition.Stacker3R,
                CashUnitPosition.Cassette1,
                CashUnitPosition.Cassette2,
                CashUnitPosition.CashBox1,
                CashUnitPosition.CashBox2,
                CashUnitPosition.ExceptBox1,
                CashUnitPosition.ExceptBox2,
                CashUnitPosition.Cassette3,
                CashUnitPosition.CashBox3
            };
            unitPositions = positions.ToArray();

            // The accepted destinations are the six drum sides and three cash boxes; cassettes and
            // except boxes are not included.
            List<NoteLocation> locations = new List<NoteLocation>()
            {
                NoteLocation.DRM1Front,
                NoteLocation.DRM1Rear,
                NoteLocation.DRM2Front,
                NoteLocation.DRM2Rear,
                NoteLocation.DRM3Front,
                NoteLocation.DRM3Rear,
                NoteLocation.CashBox1,
                NoteLocation.CashBox2,
                NoteLocation.CashBox3
            };
            acceptedDestinations = locations.ToArray();
        }

        /// <summary>
        /// Fills the currency and denomination maps and builds the reverse maps from them. The
        /// reverse maps are filled only from the entries present here, so each code must appear
        /// only once in each forward map.
        /// </summary>
        private void InitializeCurrencyMaps()
        {
            // The byte codes are not consecutive; for example, NOK jumps to 0x24 after AED at
            // 0x1E. Lookups go only through these entries.
            listCurrencyToCode.Add("EUR", 0x01);
            listCurrencyToCode.Add("USD", 0x02);
            listCurrencyToCode.Add("CNY", 0x03);
            listCurrencyToCode.Add("HKD", 0x04);
            listCurrencyToCode.Add("SGD", 0x05);
            listCurrencyToCode.Add("CHF", 0x06);
            listCurrencyToCode.Add("MYR", 0x07);
            listCurrencyToCode.Add("THB", 0x08);
            listCurrencyToCode.Add("TWD", 0x09);
            listCurrencyToCode.Add("IDR", 0x0A);
            listCurrencyToCode.Add("GBP", 0x0B);
            listCurrencyToCode.Add("JOD", 0x0C);
            listCurrencyToCode.Add("JPY", 0x0D);
            listCurrencyToCode.Add("EGP", 0x0E);
            listCurrencyToCode.Add("RUB", 0x0F);
            listCurrencyToCode.Add("TRL", 0x10);
            listCurrencyToCode.Add("PLN", 0x11);
            listCurrencyToCode.Add("SAR", 0x12);
            listCurrencyToCode.Add("ZAR", 0x13);
            listCurrencyToCode.Add("MXN", 0x14);
            listCurrencyToCode.Add("AUD", 0x15);
            listCurrencyToCode.Add("NZD", 0x16);
            listCurrencyToCode.Add("CZK", 0x17);
            listCurrencyToCode.Add("CAD", 0x18);
            listCurrencyToCode.Add("QAR", 0x19);
            listCurrencyToCode.Add("KWD", 0x1A);
            listCurrencyToCode.Add("OMR", 0x1B);
            listCurrencyToCode.Add("PHP", 0x1C);
            listCurrencyToCode.Add("IRR", 0x1D);
            listCurrencyToCode.Add("AED", 0x1E);
            listCurrencyToCode.Add("NOK", 0x24);
            listCurrencyToCode.Add("CLP", 0x25);
            listCurrencyToCode.Add("EEK", 0x26);
            listCurrencyToCode.Add("INR", 0x27);
            listCurrencyToCode.Add("MOP", 0x28);
            listCurrencyToCode.Add("MAD", 0x29);
            listCurrencyToCode.Add("TND", 0x2A);
            listCurrencyToCode.Add("BND", 0x2B);
            listCurrencyToCode.Add("PEI", 0x2C);
            listCurrencyToCode.Add("VEB", 0x2D);
            listCurrencyToCode.Add("COP", 0x2E);
            listCurrencyToCode.Add("KRW", 0x2F);
            listCurrencyToCode.Add("RON", 0x30);
            listCurrencyToCode.Add("HBD", 0x31);
            listCurrencyToCode.Add("DKK", 0x32);
            listCurrencyToCode.Add("SEK", 0x33);
            listCurrencyToCode.Add("PKR", 0x34);
            listCurrencyToCode.Add("HRD", 0x35);
            listCurrencyToCode.Add("HUF", 0x36);
            listCurrencyToCode.Add("VND", 0x37);
            listCurrencyToCode.Add("BRL", 0x38);
            listCurrencyToCode.Add("NGN", 0x39);
            listCurrencyToCode.Add("UAH", 0x3A);
            listCurrencyToCode.Add("KES", 0x3B);
            listCurrencyToCode.Add("LKR", 0x3C);
            listCurrencyToCode.Add("ISK", 0x3D);
            listCurrencyToCode.Add("GHC", 0x3E);
            listCurrencyToCode.Add("LTL", 0x44);
            listCurrencyToCode.Add("ZMK", 0x45);
            listCurrencyToCode.Add("BNG", 0x46);
            listCurrencyToCode.Add("ARS", 0x47);
            listCurrencyToCode.Add("LVL", 0x48);
            listCurrencyToCode.Add("ETB", 0x4C);
            listCurrencyToCode.Add("CRC", 0x5E);
            listCurrencyToCode.Add("LAK", 0x61);
            listCurrencyToCode.Add("LBP", 0x9C);
            listCurrencyToCode.Add("GGP", 0xA3);
            listCurrencyToCode.Add("ILS", 0xAA);
            listCurrencyToCode.Add("DDK2", 0xAD);
            listCurrencyToCode.Add("IMP", 0xAE);
            listCurrencyToCode.Add("JEP", 0xAF);

            // The reverse currency map is what SG decoding uses to turn the third code byte back
            // into a currency string.
            foreach (KeyValuePair<string, byte> kvp in listCurrencyToCode)
            {
                listCodeToCurrency.Add(kvp.Value, kvp.Key);
            }

            // The denomination keys are floats, so fractional values can share the map with whole
            // ones.
            listDenominationToCode.Add(1, 0x01);
            listDenominationToCode.Add(2, 0x02);
            listDenominationToCode.Add(5, 0x03);
            listDenominationToCode.Add(10, 0x04);
            listDenominationToCode.Add(20, 0x05);
            listDenominationToCode.Add(50, 0x06);
            listDenominationToCode.Add(100, 0x07);
            listDenominationToCode.Add(200, 0x08);
            listDenominationToCode.Add(500, 0x09);
            listDenominationToCode.Add(1000, 0x0A);
            listDenominationToCode.Add(2000, 0x0B);
            listDenominationToCode.Add(5000, 0x0C);
            listDenominationToCode.Add(10000, 0x0D);
            listDenominationToCode.Add(20000, 0x0E);
            listDenominationToCode.Add(50000, 0x0F);
            listDenominationToCode.Add(100000, 0x10);
            listDenominationToCode.Add(200000, 0x11);
            listDenominationToCode.Add(500000, 0x12);
            listDenominationToCode.Add(1000000, 0x13);
            listDenominationToCode.Add(2000000, 0x14);
            listDenominationToCode.Add(5000000, 0x15);
            listDenominationToCode.Add(10000000, 0x16);
            listDenominationToCode.Add(20000000, 0x17);
            listDenominationToCode.Add(50000000, 0x18);
            listDenominationToCode.Add(100000000, 0x19);
            // Fractional keys use float literals, so lookups must cast to float to match them, as
            // GetDenominationCode does.
            listDenominationToCode.Add(0.1f, 0x1A);
            listDenominationToCode.Add(0.2f, 0x1B);
            listDenominationToCode.Add(0.5f, 0x1C);
            listDenominationToCode.Add(0.25f, 0x1D);
            listDenominationToCode.Add(3, 0x1E);
            listDenominationToCode.Add(25, 0x1F);
            listDenominationToCode.Add(250, 0x20);
            listDenominationToCode.Add(2500, 0x21);
            listDenominationToCode.Add(25000, 0x22);
            listDenominationToCode.Add(250000, 0x23);
            listDenominationToCode.Add(2500000, 0x24);
            listDenominationToCode.Add(25000000, 0x25);
            listDenominationToCode.Add(300000, 0x26);

            // The reverse map returns floats. For example, code 0x1A gives 0.1f, which the SG case
            // casts to UInt32 when setting Denomination.
            foreach (KeyValuePair<float, byte> kvp in listDenominationToCode)
            {
                listCodeToDenomination.Add(kvp.Value, kvp.Key);
            }
        }

        /// <summary>
        /// Lists the names of four commands, HT, ST, NS and SY, as strings. They are stored under
        /// the name transactionlessCommands.
        /// </summary>
        private void InitializeTransactionlessComands()
        {
            // A new list replaces any earlier one, so calling this again does not add duplicate
            // names.
            transactionlessCommands = new List<string>();
            transactionlessCommands.Add(KnownCommands.HT.ToString());
            transactionlessCommands.Add(KnownCommands.ST.ToString());
            transactionlessCommands.Add(KnownCommands.NS.ToString());
            transactionlessCommands.Add(KnownCommands.SY.ToString());
        }
    }
}
