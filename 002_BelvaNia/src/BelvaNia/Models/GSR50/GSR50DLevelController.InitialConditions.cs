/*
 * Checks whether the cash device is in a state that lets a given command start, and records a
 * numeric reason in usErrorCode when it is not. When the unit state is available, the method
 * decodes twelve sensors from element 0x14 of the cached unit state and groups the ones in a
 * blocking state. It then applies per-command rules that combine those groups with unit settings,
 * the present cash units and their modes. A failed check raises the error event unless the caller
 * asks for silence, and usErrorCode stays set after return so silent callers can read it.
 */
using DLib;
using BelvaNia.ModelEnums.GSR50;
using Microsoft.PointOfService;
using System;
using System.Linq;
using System.Messaging;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Returns true when the command may proceed. blSilent suppresses only the error event, not
        /// the update of usErrorCode.
        /// </summary>
        private bool VerifyInitialConditionsForCommand(CommandType cType, bool blSilent = false)
        {
            bool result = false;
            // Cleared first because the storing and feeding checks decide success by whether any
            // rule set a non-zero code, so a code left from an earlier call would make them fail.
            usErrorCode = 0;
            // Tests the unit-state event without blocking. If the event is null or not signalled,
            // no sensor data is read and the command is allowed.
            bool flag = eventUnitStateAvailable != null && eventUnitStateAvailable.WaitOne(0);
            if (flag)
            {
                // These codes are passed to the decoder together with the raw bytes, and the
                // grouping below matches on them, so renaming one here drops it from its group.
                string[] sensors = new string[]
                {
                                "TIN1",
                                "TIN2",
                                "TIN3",
                                "TOUT1",
                                "TOUT2",
                                "TOPN1",
                                "TOPN2",
                                "TNCK",
                                "TTAG",
                                "BVOUT",
                                "BVIN",
                                "TPIC"
                };

                // Element 0x14 of the cached unit state must hold a byte array, because the cast
                // throws if it holds anything else.
                SensorInfo[] m_clampingMechanismSensors = unitMaintenance.DecodeSensorData(
                    sensors,
                    (byte[])f0UnitState.Elements[0x14].Value
                    );

                // Holds the codes beginning TIN that read On. This group only fails a check
                // together with a non-empty TOUT group under StopOnOutputSlotBlock.
                SensorInfo[] m_SafeBoxSensors = m_clampingMechanismSensors.Where(s => s.PartInfo.Code.StartsWith("TIN") && s.CurrentState == SensorState.On).ToArray<SensorInfo>();
                // Holds the codes beginning TOUT that read On. Every sensor rule except the
                // transport one checks this group only when StopOnOutputSlotBlock is set.
                SensorInfo[] m_CashBoxSensors = m_clampingMechanismSensors.Where(s => s.PartInfo.Code.StartsWith("TOUT") && s.CurrentState == SensorState.On).ToArray<SensorInfo>();
                // The transport group inverts the sense for TOPN codes: they count when Off, while
                // TNCK, TTAG, BVOUT, BVIN and TPIC count when On. Any member fails AcceptCash and
                // ScanMedia regardless of settings.
                SensorInfo[] m_TransportSensors = m_clampingMechanismSensors.Where<SensorInfo>(s => ((int)s.CurrentState == (int)SensorState.Off && s.PartInfo.Code.StartsWith("TOPN")) || (s.CurrentState == SensorState.On && (s.PartInfo.Code.Equals("TNCK") || s.PartInfo.Code.Equals("TTAG") || s.PartInfo.Code.Equals("BVOUT") || s.PartInfo.Code.Equals("BVIN") || s.PartInfo.Code.Equals("TPIC")))).ToArray<SensorInfo>();

                // Each case sets at most one code, chosen by the first rule in its chain that
                // fails, except the priority loops, where later failures overwrite earlier ones.
                switch (cType)
                {
                    case CommandType.AcceptCash:
                        {
                            // Rules run in order, so the combined block wins over the TOUT-only
                            // one: TIN1 On with TOUT2 On gives 257, while TOUT2 On alone gives
                            // 258.
                            if (this.unitSettings.StopOnOutputSlotBlock && m_SafeBoxSensors != null && m_SafeBoxSensors.Length != 0 && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                            {
                                this.usErrorCode = 257;
                            }
                            else
                            {
                                if (this.unitSettings.StopOnOutputSlotBlock && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                                {
                                    this.usErrorCode = 258;
                                }
                                else
                                {
                                    // Checked whether or not StopOnOutputSlotBlock is set.
                                    if (m_TransportSensors != null && m_TransportSensors.Length != 0)
                                    {
                                        this.usErrorCode = 259;
                                    }
                                    else
                                    {
                                        // With DirectDeposit on, any of the four destination
                                        // settings set to Escrow yields 23048, and the
                                        // storing-priority checks below are not reached.
                                        if (this.unitSettings.DirectDeposit)
                                        {
                                            if (this.unitSettings.NotClearlyDestIV == NotClearDestinationIV.Escrow || this.unitSettings.DamagedDestIV == DamageDestinationIV.Escrow || this.unitSettings.CounterfeitDestIV == CounterfeitDestinationIV.Escrow || this.unitSettings.UnRecognizeDestIV == UnrecognizedDestinationIV.Escrow)
                                            {
                                                this.usErrorCode = 23048;
                                            }
                                            else
                                            {
                                                result = true;
                                            }
                                        }
                                        else
                                        {
                                            // Collects every storing-priority setting that names a
                                            // position. Entries set to None are dropped here and
                                            // never checked.
                                            SettingEntry[] array = (from s in (SettingEntry[])this.unitSettings.CurrentSettings
                                                                    where s.Name.StartsWith("PriorityofStoring") && (StoringPosition)s.Value != StoringPosition.None
                                                                    select s).ToArray<SettingEntry>();
                                            for (int i = 0; i < array.Length; i++)
                                            {
                                                SettingEntry settingEntry = array[i];
                                                // The stored position is converted by its enum name,
                                                // so StoringPosition and CashUnitPosition names have
                                                // to match. Enum.Parse throws for a name with no
                                                // match.
                                                CashUnitPosition cashUnitPosition = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), settingEntry.Value.ToString());
                                                // Positions without a present unit are skipped
                                                // without any error.
                                                if (this.presentUnits.Contains(cashUnitPosition))
                                                {
                                                    // First throws when cashUnits has no unit at a
                                                    // position listed in presentUnits.
                                                    CashUnit cashUnit = this.cashUnits.First((CashUnit cu) => cu.Position.Equals(cashUnitPosition));
                                                    // A unit in any mode other than Dispense or None is
                                                    // acceptable and skipped. Dispense or None falls
                                                    // through and records an error for this priority
                                                    // slot.
                                                    if (!cashUnit.Mode.Equals(CashUnitMode.Dispense))
                                                    {
                                                        cashUnit = this.cashUnits.First((CashUnit cu) => cu.Position.Equals(cashUnitPosition));
                                                        if (!cashUnit.Mode.Equals(CashUnitMode.None))
                                                        {
                                                            continue;
                                                        }
                                                    }
                                                    // Each failing slot overwrites the code, so the last
                                                    // failing entry in settings order is reported. For
                                                    // example, if slots 0 and 2 both fail, the code goes
                                                    // 23041 then 23043 and ends at 23043. A failing
                                                    // setting whose name is not listed here leaves the
                                                    // code unchanged and so does not fail the check.
                                                    switch (settingEntry.Name)
                                                    {
                                                        case "PriorityofStoring0":
                                                            this.usErrorCode = 23041;
                                                            break;
                                                        case "PriorityofStoring1":
                                                            this.usErrorCode = 23042;
                                                            break;
                                                        case "PriorityofStoring2":
                                                            this.usErrorCode = 23043;
                                                            break;
                                                        case "PriorityofStoring3":
                                                            this.usErrorCode = 23044;
                                                            break;
                                                        case "PriorityofStoring4":
                                                            this.usErrorCode = 23123;
                                                            break;
                                                        case "PriorityofStoring5":
                                                            this.usErrorCode = 23124;
                                                            break;
                                                    }
                                                }
                                            }
                                            // Success depends only on no slot having set a code.
                                            if (this.usErrorCode == 0)
                                            {
                                                result = true;
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    case CommandType.RollbackAcceptCash:
                        {
                            // Rollback fails when TOUT sensors block under StopOnOutputSlotBlock.
                            // Transport sensors are not consulted here.
                            if (this.unitSettings.StopOnOutputSlotBlock && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                            {
                                this.usErrorCode = 263;
                            }
                            else
                            {
                                // In direct-deposit mode, rollback is refused with 20742 whatever
                                // the sensors show.
                                if (this.unitSettings.DirectDeposit)
                                {
                                    this.usErrorCode = 20742;
                                }
                                else
                                {
                                    result = true;
                                }
                            }
                            break;
                        }
                    case CommandType.DispenseCash:
                        {
                            // Mirrors the storing check with feeding priorities, but no sensor
                            // rule applies first. The units that fail here are those in CashIn or
                            // None mode.
                            SettingEntry[] array2 = (from s in (SettingEntry[])this.unitSettings.CurrentSettings
                                                     where s.Name.StartsWith("PriorityofFeeding") && (FeedingPosition)s.Value != FeedingPosition.None
                                                     select s).ToArray<SettingEntry>();
                            for (int j = 0; j < array2.Length; j++)
                            {
                                SettingEntry settingEntry2 = array2[j];
                                CashUnitPosition cashUnitPosition2 = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), settingEntry2.Value.ToString());
                                if (this.presentUnits.Contains(cashUnitPosition2))
                                {
                                    CashUnit cashUnit2 = this.cashUnits.First((CashUnit cu) => cu.Position.Equals(cashUnitPosition2));
                                    if (!cashUnit2.Mode.Equals(CashUnitMode.CashIn))
                                    {
                                        cashUnit2 = this.cashUnits.First((CashUnit cu) => cu.Position.Equals(cashUnitPosition2));
                                        if (!cashUnit2.Mode.Equals(CashUnitMode.None))
                                        {
                                            continue;
                                        }
                                    }
                                    // As with storing, the last failing slot in settings order
                                    // sets the final code. Slots 5 to 7 map to 23120 to 23122,
                                    // following slot 4's 23113.
                                    switch (settingEntry2.Name)
                                    {
                                        case "PriorityofFeeding0":
                                            this.usErrorCode = 23109;
                                            break;
                                        case "PriorityofFeeding1":
                                            this.usErrorCode = 23110;
                                            break;
                                        case "PriorityofFeeding2":
                                            this.usErrorCode = 23111;
                                            break;
                                        case "PriorityofFeeding3":
                                            this.usErrorCode = 23112;
                                            break;
                                        case "PriorityofFeeding4":
                                            this.usErrorCode = 23113;
                                            break;
                                        case "PriorityofFeeding5":
                                            this.usErrorCode = 23120;
                                            break;
                                        case "PriorityofFeeding6":
                                            this.usErrorCode = 23121;
                                            break;
                                        case "PriorityofFeeding7":
                                            this.usErrorCode = 23122;
                                            break;
                                    }
                                }
                            }
                            if (this.usErrorCode == 0)
                            {
                                result = true;
                            }
                            break;
                        }
                    case CommandType.EmptyUnit:
                        {
                            // EmptyUnit and SelfAudit share this TOUT rule but report distinct
                            // codes, 266 and 267.
                            if (this.unitSettings.StopOnOutputSlotBlock && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                            {
                                this.usErrorCode = 266;
                            }
                            else
                            {
                                result = true;
                            }
                            break;
                        }
                    case CommandType.SelfAudit:
                        {
                            if (this.unitSettings.StopOnOutputSlotBlock && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                            {
                                this.usErrorCode = 267;
                            }
                            else
                            {
                                result = true;
                            }
                            break;
                        }
                    case CommandType.ScanMedia:
                        {
                            // Uses the same combined TIN and TOUT rule as AcceptCash but reports
                            // it as 2563. A TOUT block alone does not fail ScanMedia.
                            if (this.unitSettings.StopOnOutputSlotBlock && m_SafeBoxSensors != null && m_SafeBoxSensors.Length != 0 && m_CashBoxSensors != null && m_CashBoxSensors.Length != 0)
                            {
                                this.usErrorCode = 2563;
                            }
                            else
                            {
                                // Compares the status text with the enum name, so any status
                                // string other than exactly Normal fails with 20745. This rule is
                                // checked before the transport sensors.
                                if (this.deviceState.Status.Status != DeviceComponentStatus.Normal.ToString())
                                {
                                    this.usErrorCode = 20745;
                                }
                                else
                                {
                                    if (m_TransportSensors != null && m_TransportSensors.Length != 0)
                                    {
                                        this.usErrorCode = 25602;
                                    }
                                    else
                                    {
                                        result = true;
                                    }
                                }
                            }
                            break;
                        }
                    // Any other command type passes once the unit state is available.
                    default:
                        {
                            result = true;
                            break;
                        }
                }
                // Only failed checks raise the event. It carries the final code with an empty
                // message.
                if(!result && !blSilent)
                {
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0L));
                }
            }
            else
            {
                // Without current unit state the method returns true and leaves usErrorCode at 0,
                // so callers cannot tell a skipped check from a passed one.
                result = true;
            }
            return result;
        }
    }
}
