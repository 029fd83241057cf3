/*
 * Turns a requested set of cash units into a batch of device commands and queues the batch for
 * execution. A single FP command carries the note table, plus one parameter for each position the
 * caller configured. Each unit can also add MW commands when its count or notes change, or when
 * the request type always calls for them. Exception boxes and stackers share one CR command, and
 * new serial numbers share one SS command. Along the way the stored cashUnits entries and
 * listMouduleIDs are updated, and appliedCashUnits is set to the requested array. The batch is
 * ordered FP, then the MW commands, then CR and SS, and is added to configurationQueue under a
 * lock.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using DLib;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region ExecuteConfiguration Method

        /// <summary>
        /// Set Device CashUnits
        /// CashUnits：設定する入出金庫情報
        /// </summary>
        /// <param name="cus">設定する入出金庫情報</param>
        private void ExecuteSetConfiguration(CommandType type, CashUnit[] cus, AutoResetEvent are = null)
        {
            // Holds this request's commands in send order. FP is inserted at the front after the
            // loop and CR and SS are appended last, so every MW built in the loop sits between
            // them.
            List<CommandQueueEntry> cce = new List<CommandQueueEntry>();

            // The FP command is always queued. Its parameters start from dLevel's template and are
            // filled or removed per position below.
            DCommand fp_cmd = dLevel.CreateCommand(KnownCommands.FP.ToString(), false);
            // CR and SS stay null until a unit needs them, so each is created at most once and
            // queued only when used.
            DCommand cr_cmd = null;
            DCommand ss_cmd = null;

            // FP
            DParameter pA1 = fp_cmd.requestParams["A1"];
            // A1 is filled from the full requested array, including units that have no currency
            // code.
            FillParameterA1(cus, ref pA1);
            fp_cmd.requestParams["A1"] = pA1;

            // Only notes with a nonzero denomination go into the B0 table; zero-denomination
            // entries in availableNotes are left out.
            List<Currency> currencyAvailables = availableNotes.Where(n => n.Denomination > 0).ToList();

            DParameter pB0 = fp_cmd.requestParams["B0"];
            // B0 is rebuilt from empty on every call, so its element count always follows the
            // current note list.
            pB0.Elements.Clear();

            Element e = null;

            // Elements 1 to 3 are one-byte reserved slots with no value set.
            for (int nCount = 0; nCount < 3; ++nCount)
            {
                e = new Element((uint)(1 + nCount), "Reserved", DataType.BYTE, 1);
                pB0.Elements.Add((uint)(1 + nCount), e);
            }

            e = new Element(4, "Num denoms", DataType.BYTE, 1);
            // The value is the number of denominations plus the two fixed trailing entries, BV
            // Check and Cheque. For example, 5 notes give 7: keys 5 to 9 hold the notes, 10 holds
            // BV Check and 11 holds Cheque.
            e.Value = (byte)(currencyAvailables.Count + 2);
            pB0.Elements.Add(4, e);

            for (int nCount = 0; nCount < currencyAvailables.Count; ++nCount)
            {
                // Each key is the current element count plus one, so the denominations follow
                // element 4 without gaps, in the order of availableNotes.
                e = new Element((uint)(pB0.Elements.Count + 1), string.Format("Denom {0}", nCount + 1), DataType.BYTE, 4);
                e.Value = GetDenominationCode(currencyAvailables[nCount]);
                pB0.Elements.Add((uint)(pB0.Elements.Count + 1), e);
            }

            // The dictionary key and the element id are both computed before Add runs, so they
            // agree. These two fixed 4-byte entries must stay last to match the +2 in the count
            // above.
            pB0.Elements.Add((uint)(pB0.Elements.Count + 1), new Element((uint)(pB0.Elements.Count + 1), "BV Check", DataType.BYTE, 4, null,
                                                                         new byte[] { 0x70, 0x07, 0x1f, 0x1f }));
            pB0.Elements.Add((uint)(pB0.Elements.Count + 1), new Element((uint)(pB0.Elements.Count + 1), "Cheque", DataType.BYTE, 4, null,
                                                                         new byte[] { 0x00, 0x00, 0x20, 0x01 }));

            // The rebuilt B0 is stored back into the FP request, as is done for every parameter
            // edited in this method.
            fp_cmd.requestParams["B0"] = pB0;

            // Units without a currency code skip the per-unit loop. Their FP parameter is neither
            // filled nor removed, because removal below only covers positions missing from cus.
            CashUnit[] cusAvailable = cus.Where(c => !string.IsNullOrEmpty(c.Currency.CurrencyCode)).ToArray();

            for (int nCount = 0; nCount < cusAvailable.Length; ++nCount)
            {
                #region Getting Specific CUs Info

                // Before any command is built, each unit picks its FP parameter name, the byte
                // passed on as ssDoRP, and routing flags from unitSettings.
                CashUnit cu = cusAvailable[nCount];

                // doRP2NC, doRP2C, doRP2D and doRP2Det become true when
                // NotClearlyCassettePosition, CounterfeitCassettePosition, DamagedCassettePosition
                // or RejectCassettePosition, respectively, match this unit's position.
                bool doRP2NC = false;

                bool doRP2C = false;
                bool doRP2D = false;
                bool doRP2Det = false;

                bool doRP2Acc = false;

                bool doSS2Rep = false;

                string strRPParam = string.Empty;
                byte ssDoRP = 0x00;

                switch (cu.Position)
                {
                    // Stackers, cassettes and exception boxes set ssDoRP to 0x01; cash boxes that
                    // qualify use 0x03.
                    case CashUnitPosition.Stacker1F:
                        strRPParam = "B1";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker1F;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker1F;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker1F;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker1F;
                        break;
                    case CashUnitPosition.Stacker1R:
                        strRPParam = "B2";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker1R;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker1R;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker1R;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker1R;
                        break;
                    case CashUnitPosition.Stacker2F:
                        strRPParam = "B3";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker2F;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker2F;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker2F;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker2F;
                        break;
                    case CashUnitPosition.Stacker2R:
                        strRPParam = "B4";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker2R;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker2R;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker2R;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker2R;
                        break;
                    case CashUnitPosition.Stacker3F:
                        strRPParam = "B5";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker3F;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker3F;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker3F;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker3F;
                        break;
                    case CashUnitPosition.Stacker3R:
                        strRPParam = "B6";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.Stacker3R;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.Stacker3R;
                        doRP2D = (DamagedPositions)unitSettings.DamagedCassettePosition == DamagedPositions.Stacker3R;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.Stacker3R;
                        break;
                    case CashUnitPosition.Cassette1:
                        strRPParam = "B7";
                        ssDoRP = 0x01;
                        // All three cassettes set only this flag, and it is true only when the
                        // replenishment method is UntilNoteDetected. The other four flags stay
                        // false for cassettes.
                        doRP2Acc = (ReplenishmentMethods)unitSettings.ReplenishmentMethod == ReplenishmentMethods.UntilNoteDetected;
                        break;
                    case CashUnitPosition.Cassette2:
                        strRPParam = "B8";
                        ssDoRP = 0x01;
                        doRP2Acc = (ReplenishmentMethods)unitSettings.ReplenishmentMethod == ReplenishmentMethods.UntilNoteDetected;
                        break;
                    case CashUnitPosition.Cassette3:
                        strRPParam = "BD";
                        ssDoRP = 0x01;
                        doRP2Acc = (ReplenishmentMethods)unitSettings.ReplenishmentMethod == ReplenishmentMethods.UntilNoteDetected;
                        break;
                    case CashUnitPosition.ExceptBox1:
                        strRPParam = "B9";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.ExceptBox1;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.ExceptBox1;
                        // doRP2D is always false for an exception box, whatever
                        // DamagedCassettePosition holds.
                        doRP2D = false;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.ExceptBox1;
                        break;
                    case CashUnitPosition.ExceptBox2:
                        strRPParam = "BA";
                        ssDoRP = 0x01;
                        doRP2NC = (NotClearPositions)unitSettings.NotClearlyCassettePosition == NotClearPositions.ExceptBox1;
                        doRP2C = (CounterfeitPositions)unitSettings.CounterfeitCassettePosition == CounterfeitPositions.ExceptBox1;
                        doRP2D = false;
                        doRP2Det = (RejectPositions)unitSettings.RejectCassettePosition == RejectPositions.ExceptBox1;
                        break;
                    case CashUnitPosition.CashBox1:
                        // A cash box gets its FP parameter only when it has a currency code and
                        // either a nonzero denomination or a Currencies list whose length differs
                        // from the number of availableNotes found in it. For example, 3 listed
                        // notes of which 2 are in availableNotes give 3 != 2, so the box
                        // qualifies; 3 of 3 with denomination 0 does not.
                        if (!string.IsNullOrEmpty(cu.Currency.CurrencyCode) &&
                            (cu.Currency.Denomination != 0 || (cu.Currencies != null && cu.Currencies.Length != availableNotes.Where(n => cu.Currencies.Contains(n)).Count())))
                        {
                            strRPParam = "BB";
                            ssDoRP = 0x03;
                        }
                        else
                        {
                            // When the cash box does not qualify, BB is dropped from FP and
                            // strRPParam stays empty. The unit still goes through the MW, reset
                            // and serial steps below.
                            fp_cmd.requestParams.Remove("BB");
                        }
                        break;
                    case CashUnitPosition.CashBox2:
                        if (!string.IsNullOrEmpty(cu.Currency.CurrencyCode) &&
                            (cu.Currency.Denomination != 0 || (cu.Currencies != null && cu.Currencies.Length != availableNotes.Where(n => cu.Currencies.Contains(n)).Count())))
                        {
                            strRPParam = "BC";
                            ssDoRP = 0x03;
                        }
                        else
                        {
                            fp_cmd.requestParams.Remove("BC");
                        }
                        break;
                    case CashUnitPosition.CashBox3:
                        if (!string.IsNullOrEmpty(cu.Currency.CurrencyCode) &&
                            (cu.Currency.Denomination != 0 || (cu.Currencies != null && cu.Currencies.Length != availableNotes.Where(n => cu.Currencies.Contains(n)).Count())))
                        {
                            strRPParam = "BE";
                            ssDoRP = 0x03;
                        }
                        else
                        {
                            fp_cmd.requestParams.Remove("BE");
                        }
                        break;
                    // Any other position skips the rest of the loop body, so it builds no MW, CR,
                    // reset or SS command.
                    default: continue;
                }

                // strRPParam is empty only for a cash box whose parameter was just removed.
                if (!string.IsNullOrEmpty(strRPParam))
                {
                    DParameter pBX = fp_cmd.requestParams[strRPParam];
                    // The parameter is fetched, filled by reference and stored back under the same
                    // name.
                    FillParameterBXForFP(cu, strRPParam, ssDoRP, doRP2Acc, doRP2NC, doRP2C, doRP2D, doRP2Det, ref pBX);
                    fp_cmd.requestParams[strRPParam] = pBX;
                }

                // cuxs is the stored state at the same position. First throws when cashUnits has
                // no unit there, which ends the call before anything is queued.
                CashUnit cuxs = cashUnits.First(c => c.Position.Equals(cu.Position));

                #endregion

                #region MW
                // MW work runs when any of these hold: the count changed; exactly one side has a
                // note list; both lists differ in content or order; or the request type is not
                // SetAcceptedNotes, SetDeviceCashUnits, Connect or Reconnect. For example, a
                // RefillUnit request always reaches the switch, even when nothing changed.
                if (cuxs.Count != cu.Count ||
                    ((cuxs.Notes != null && cu.Notes != null && !cuxs.Notes.SequenceEqual(cu.Notes)) ||
                     ((cuxs.Notes != null && cu.Notes == null) || (cuxs.Notes == null && cu.Notes != null)) ||
                    !(type.Equals(CommandType.SetAcceptedNotes) || type.Equals(CommandType.SetDeviceCashUnits) || type.Equals(CommandType.Connect) || type.Equals(CommandType.Reconnect))))
                {
                    switch (cu.Position)
                    {
                        case CashUnitPosition.CashBox1:
                        case CashUnitPosition.CashBox2:
                        case CashUnitPosition.CashBox3:
                            #region CashBox CashUnit
                            {
                                // Each MW command keeps exactly one of AA, AA2829, AA3031 and
                                // AA3436; the other three are removed so only the filled one
                                // remains.
                                DCommand mw_cmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                // For refill and dispense requests, AA3436 is filled from both the
                                // stored and the requested unit. Other requests fill AA3031 from
                                // the requested unit alone.
                                if (type.Equals(CommandType.RefillUnit) || type.Equals(CommandType.DispenseCash))
                                {
                                    DParameter p3436 = mw_cmd.requestParams["AA3436"];
                                    FillParameterAAForMWCashBox(cuxs, cu, ref p3436);
                                    mw_cmd.requestParams["AA3436"] = p3436;

                                    mw_cmd.requestParams.Remove("AA");
                                    mw_cmd.requestParams.Remove("AA2829");
                                    mw_cmd.requestParams.Remove("AA3031");

                                    cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));
                                }
                                else
                                {
                                    DParameter p3031 = mw_cmd.requestParams["AA3031"];
                                    FillParameterAAForMWCashBox(cu, ref p3031);
                                    mw_cmd.requestParams["AA3031"] = p3031;

                                    mw_cmd.requestParams.Remove("AA");
                                    mw_cmd.requestParams.Remove("AA2829");
                                    mw_cmd.requestParams.Remove("AA3436");

                                    cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));

                                    // A second MW is added when the requested count is positive
                                    // and the notes with denomination 0 and nonzero count have a
                                    // nonzero total. The total is summed as long, so counts that
                                    // add up to zero add nothing.
                                    if (cu.Count > 0 && cu.Notes != null && cu.Notes.Where(n => n.Denomination == 0 && n.Count != 0).Sum(n => (long)n.Count) != 0)
                                    {
                                        // This command is separate from the first and carries only
                                        // AA3436, filled from the requested unit.
                                        DCommand mw_cmd2 = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                        DParameter p34362 = mw_cmd2.requestParams["AA3436"];
                                        FillParameterAAForMWCashBoxUncertain(cu, ref p34362);
                                        mw_cmd2.requestParams["AA3436"] = p34362;

                                        mw_cmd2.requestParams.Remove("AA");
                                        mw_cmd2.requestParams.Remove("AA2829");
                                        mw_cmd2.requestParams.Remove("AA3031");

                                        cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd2));
                                    }
                                }
                                break;
                            }
                            #endregion
                        case CashUnitPosition.Cassette1:
                        case CashUnitPosition.Cassette2:
                        case CashUnitPosition.Cassette3:
                            #region Cassette CashUnit
                            {
                                DCommand mw_cmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                // Cassettes send only AA2829, whatever the request type.
                                DParameter p2829 = mw_cmd.requestParams["AA2829"];
                                FillParameterAAForMWCassette(cu, ref p2829);
                                mw_cmd.requestParams["AA2829"] = p2829;

                                mw_cmd.requestParams.Remove("AA");
                                mw_cmd.requestParams.Remove("AA3031");
                                mw_cmd.requestParams.Remove("AA3436");

                                cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));
                                break;
                            }
                            #endregion
                        // Both exception boxes add their A6 entry to the one shared CR command
                        // instead of queuing a command of their own.
                        case CashUnitPosition.ExceptBox1:
                        case CashUnitPosition.ExceptBox2:
                            #region ExceptBox CashUnit
                            {
                                #region Logical Representation of JCM CR Command
                                //Rejects all notes from cashunit "restbox".
                                //Command to simulate SAP collect:
                                //-remove content of restbox cassette and note it in the SAP collect carefuly (75 and 1000 is equal to 200)
                                //-increment restbox sum of removed notes by using this command
                                //Parameter / Input
                                //A6        Index of restbox
                                #endregion
                                if (cr_cmd == null)
                                {
                                    // CR is created on first use and shared with the stacker
                                    // branch below; it is queued once after the loop.
                                    cr_cmd = dLevel.CreateCommand(KnownCommands.CR.ToString(), false);
                                }

                                // A6 is fetched, filled and stored back for each contributing
                                // unit.
                                DParameter pA6 = cr_cmd.requestParams["A6"];
                                FillParameterA6ForCR(cu, ref pA6);
                                cr_cmd.requestParams["A6"] = pA6;
                                break;
                            }
                            #endregion
                        // Only stackers reach this branch: every other position in cusAvailable
                        // has a case above or already left the loop at the earlier default.
                        default:
                            #region Stacker CashUnit
                            {
                                // With PreventUnconfiguredStackerCount set, a stacker with no
                                // denomination and a nonzero requested count adds nothing to CR.
                                // Instead its requested count is replaced by the stored count.
                                if (cu.Currency.Denomination == 0 && cu.Count != 0 && unitSettings.PreventUnconfiguredStackerCount)
                                {
                                    try
                                    {
                                        // The write goes into the caller's array at the unit's
                                        // index, the same array later stored in appliedCashUnits.
                                        // Any exception here is swallowed and the loop continues.
                                        cus[cus.ToList().IndexOf(cu)].Count = cuxs.Count;
                                    }
                                    catch { }
                                }
                                else
                                {
                                    if (cr_cmd == null)
                                    {
                                        cr_cmd = dLevel.CreateCommand(KnownCommands.CR.ToString(), false);
                                    }

                                    DParameter pA6 = cr_cmd.requestParams["A6"];
                                    FillParameterA6ForCR(cu, ref pA6);
                                    cr_cmd.requestParams["A6"] = pA6;
                                }
                                break;
                            }
                            #endregion
                    }
                }
                #endregion

                #region Reset Mode & Status

                // A change of mode or status copies the requested settings into the stored unit
                // and queues an MW reset. Count and Notes are not copied here.
                if (!cuxs.Mode.Equals(cu.Mode) || !cuxs.Status.Equals(cu.Status))
                {
                    {
                        // The ModuleIDs entry is read, given the new UnitID and written back to
                        // listMouduleIDs.
                        ModuleIDs mod = listMouduleIDs[cu.Position];
                        mod.UnitID = cu.UnitID;
                        listMouduleIDs[cu.Position] = mod;
                    }

                    // The index is taken before cuxs is edited and is used to store the edited
                    // unit back into cashUnits.
                    int id = cashUnits.IndexOf(cuxs);

                    cuxs.Mode = cu.Mode;
                    cuxs.Currency = cu.Currency;
                    cuxs.UnitID = cu.UnitID;
                    cuxs.Status = cu.Status;
                    cuxs.MaximumCount = cu.MaximumCount;
                    cuxs.InitialCount = cu.InitialCount;
                    cuxs.DispensedCount = cu.DispensedCount;
                    cuxs.PresentedCount = cu.PresentedCount;
                    cuxs.RetractedCount = cu.RetractedCount;
                    cuxs.RejectCount = cu.RejectCount;
                    cuxs.CashInCount = cu.CashInCount;
                    cuxs.SerialNumber = cu.SerialNumber;

                    cashUnits[id] = cuxs;

                    // All three branches fill AA from the updated stored unit and remove the other
                    // AA variants, so the reset command is built the same way for every position.
                    switch (cu.Position)
                    {
                        case CashUnitPosition.CashBox1:
                        case CashUnitPosition.CashBox2:
                        case CashUnitPosition.CashBox3:
                            {
                                DCommand mw_cmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                DParameter pAA = mw_cmd.requestParams["AA"];
                                FillParameterAAForMWResetting(cuxs, ref pAA);
                                mw_cmd.requestParams["AA"] = pAA;

                                mw_cmd.requestParams.Remove("AA2829");
                                mw_cmd.requestParams.Remove("AA3031");
                                mw_cmd.requestParams.Remove("AA3436");

                                cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));
                            }
                            break;
                        case CashUnitPosition.Cassette1:
                        case CashUnitPosition.Cassette2:
                        case CashUnitPosition.Cassette3:
                            {
                                DCommand mw_cmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                DParameter pAA = mw_cmd.requestParams["AA"];
                                FillParameterAAForMWResetting(cuxs, ref pAA);
                                mw_cmd.requestParams["AA"] = pAA;

                                mw_cmd.requestParams.Remove("AA2829");
                                mw_cmd.requestParams.Remove("AA3031");
                                mw_cmd.requestParams.Remove("AA3436");

                                cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));
                            }
                            break;
                        default:
                            {
                                DCommand mw_cmd = dLevel.CreateCommand(KnownCommands.MW.ToString(), false);
                                DParameter pAA = mw_cmd.requestParams["AA"];
                                FillParameterAAForMWResetting(cuxs, ref pAA);
                                mw_cmd.requestParams["AA"] = pAA;
                                mw_cmd.requestParams.Remove("AA2829");
                                mw_cmd.requestParams.Remove("AA3031");
                                mw_cmd.requestParams.Remove("AA3436");

                                cce.Add(new CommandQueueEntry(KnownCommands.MW, mw_cmd));
                            }
                            break;
                    }
                }

                #endregion

                #region SerialNumber Supplying

                // The reset step above already copied SerialNumber into cuxs, so a serial change
                // that arrives with a mode or status change sends no SS in this call. A null
                // requested serial never triggers SS.
                if (cu.SerialNumber != null && !cu.SerialNumber.Equals(cuxs.SerialNumber))
                {
                    {
                        // listMouduleIDs records the new serial, while cuxs itself is not changed
                        // in this step.
                        ModuleIDs mod = listMouduleIDs[cu.Position];
                        mod.SerialNumber = cu.SerialNumber;
                        listMouduleIDs[cu.Position] = mod;
                    }

                    // One SS command gathers the A9 entries of every unit with a new serial.
                    if (ss_cmd == null)
                    {
                        ss_cmd = dLevel.CreateCommand(KnownCommands.SS.ToString(), false);
                    }

                    DParameter pA9 = ss_cmd.requestParams["A9"];
                    FillParameterA9(cu, ref pA9);
                    ss_cmd.requestParams["A9"] = pA9;
                }

                #endregion
            }

            // Checks unusable unit positions and modifies fp_cmd
            foreach (CashUnitPosition cup in unitPositions.Where(up => !cus.Select(u => u.Position).Contains(up)).ToList())
            {
                // Positions in unitPositions that are absent from the requested array lose their
                // FP parameter. The names must match the mapping used in the loop above.
                string strParameterName = string.Empty;

                switch (cup)
                {
                    case CashUnitPosition.Stacker1F: strParameterName = "B1"; break;
                    case CashUnitPosition.Stacker1R: strParameterName = "B2"; break;
                    case CashUnitPosition.Stacker2F: strParameterName = "B3"; break;
                    case CashUnitPosition.Stacker2R: strParameterName = "B4"; break;
                    case CashUnitPosition.Stacker3F: strParameterName = "B5"; break;
                    case CashUnitPosition.Stacker3R: strParameterName = "B6"; break;
                    case CashUnitPosition.Cassette1: strParameterName = "B7"; break;
                    case CashUnitPosition.Cassette2: strParameterName = "B8"; break;
                    case CashUnitPosition.Cassette3: strParameterName = "BD"; break;
                    case CashUnitPosition.ExceptBox1: strParameterName = "B9"; break;
                    case CashUnitPosition.ExceptBox2: strParameterName = "BA"; break;
                    case CashUnitPosition.CashBox1: strParameterName = "BB"; break;
                    case CashUnitPosition.CashBox2: strParameterName = "BC"; break;
                    case CashUnitPosition.CashBox3: strParameterName = "BE"; break;
                    // Positions outside this mapping have no FP parameter and are skipped.
                    default: continue;
                }

                fp_cmd.requestParams.Remove(strParameterName);
            }

            // The caller's array itself is stored, including any stacker count rewritten above.
            appliedCashUnits = cus;

            // FP is placed at index 0, ahead of every MW entry added during the loop; CR and SS
            // follow at the end.
            cce.Insert(0, new CommandQueueEntry(KnownCommands.FP, fp_cmd));

            if (cr_cmd != null)
                cce.Add(new CommandQueueEntry(KnownCommands.CR, cr_cmd));

            if (ss_cmd != null)
                cce.Add(new CommandQueueEntry(KnownCommands.SS, ss_cmd));

            // The lock guards the shared queue. The entry keeps the request type, its ordered
            // commands and the optional wait handle from the caller.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(type, cce, are));

            // Only these four types set eventQueueAdded. Other types, such as RefillUnit or
            // DispenseCash, are queued here without the signal.
            if (type == CommandType.SetAcceptedNotes || type == CommandType.SetDeviceCashUnits || type == CommandType.Connect || type == CommandType.Reconnect)
            {
                eventQueueAdded.Set();
            }
        }

        #endregion
    }
}
