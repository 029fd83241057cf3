/*
 * Decides whether the device is in a state to run a given cash command before that command is
 * sent. When the unit-state event is signalled, the sensor bitmap in element 18 of the unit state
 * is decoded into sensor readings. These are grouped into cassette-removed, cassette-missing and
 * hardware-interlock sets. Each command type then checks these sets, the device status and the
 * unit settings in a fixed order. The first failing check, or the last invalid entry in a priority
 * loop, sets usErrorCode, and a failure raises the error event unless the caller asked for
 * silence.
 */
using DLib;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {

        /// <summary>
        /// Returns true when the command may proceed. blSilent suppresses only the error event;
        /// usErrorCode is still set on failure, so callers can read it either way.
        /// </summary>
        private bool VerifyInitialConditionsForCommand(CommandType cType, bool blSilent = false)
        {
            bool flag = false;
            // WaitOne(0) polls the event without blocking. If no unit state has been signalled
            // yet, or the event was never created, the command is allowed through with no checks
            // at all and no error event is raised.
            if (eventUnitStateAvailable == null || !eventUnitStateAvailable.WaitOne(0))
                flag = true;
            else
            {
                // Sensor codes handed to the decoder; every code tested by the filters below
                // appears in this list.
                string[] sensorMaps = new string[]
                {
                    "FNTS",
                    "FLCS",
                    "UTDS",
                    "UTRS",
                    "JNRS",
                    "LT1S",
                    "LTSS",
                    "JNFS",
                    "BVOUT",
                    "BVIN",
                    "URLS",
                    "CTDS"
                };
                // The raw sensor bitmap is taken from element 18 of the stored unit state and must
                // be a byte array, or the cast throws.
                SensorInfo[] units = this.unitMaintenance.DecodeSensorData(sensorMaps, (byte[])f0UnitState.Elements[18].Value);
                // Any sensor whose code begins with FNTS and reads On counts as a removed
                // cassette; FLCS below is handled the same way for a missing cassette.
                SensorInfo[] cassetteRemoved = units.Where(s => s.PartInfo.Code.StartsWith("FNTS") &&
                        s.CurrentState == SensorState.On).ToArray();
                SensorInfo[] cassetteMissing = units.Where(s => s.PartInfo.Code.StartsWith("FLCS") &&
                        s.CurrentState == SensorState.On).ToArray();
                // Unlike the two sets above, these codes must match exactly. One or more of these
                // sensors reading On blocks AcceptCash and ScanMedia with a hardware error.
                SensorInfo[] physicalySafe = units.Where(s => s.CurrentState == SensorState.On && (s.PartInfo.Code.Equals("UTDS") ||
                        s.PartInfo.Code.Equals("UTRS") ||
                        s.PartInfo.Code.Equals("JNRS") ||
                        s.PartInfo.Code.Equals("LT1S") ||
                        s.PartInfo.Code.Equals("LTSS") ||
                        s.PartInfo.Code.Equals("JNFS") ||
                        s.PartInfo.Code.Equals("BVOUT") ||
                        s.PartInfo.Code.Equals("BVIN") ||
                        s.PartInfo.Code.Equals("URLS") ||
                        s.PartInfo.Code.Equals("CTDS"))).ToArray();
                // Shared by the AcceptCash and DispenseCash branches, each of which fills it using
                // its own setting-name prefix.
                SettingEntry[] priorities;
                switch (cType)
                {
                    case CommandType.AcceptCash:
                        // Order matters: FNTS and FLCS both On is reported as an inconsistency
                        // before the missing-cassette case is tested. A removed cassette alone
                        // (FNTS On, FLCS Off) does not stop a deposit; it falls through to the
                        // hardware and priority checks.
                        if (cassetteRemoved != null && cassetteRemoved.Length > 0 && cassetteMissing != null && cassetteMissing.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.Inconsistency;
                            break;
                        }
                        if (cassetteMissing != null && cassetteMissing.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.CashUnitRemoved;
                            break;
                        }
                        if (physicalySafe != null && physicalySafe.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.HardwareError;
                            break;
                        }
                        // Only storing priorities that point at a real position take part; entries
                        // set to None are skipped, so an unused priority slot never raises an
                        // error.
                        priorities = ((SettingEntry[])unitSettings.CurrentSettings).Where(s => s.Name.StartsWith("PriorityofStoring")&& (BelvaNia.ModelEnums.G960DL.StoringPosition)s.Value != BelvaNia.ModelEnums.G960DL.StoringPosition.None).ToArray();
                        foreach (SettingEntry priority in priorities)
                        {
                            // The storing position is mapped to a cash unit position by enum name.
                            // Each StoringPosition value used here must therefore have a
                            // CashUnitPosition member of the same name, or Enum.Parse throws
                            // ArgumentException.
                            CashUnitPosition position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), priority.Value.ToString());
                            // A priority is invalid when its unit is absent, or is configured only
                            // for dispensing or for no mode. The presence test runs first; a
                            // position listed in presentUnits but not in cashUnits makes First
                            // throw InvalidOperationException.
                            if (!presentUnits.Contains(position) || cashUnits.First(cu => cu.Position.Equals(position)).Mode.Equals(CashUnitMode.Dispense) || cashUnits.First(cu => cu.Position.Equals(position)).Mode.Equals(CashUnitMode.None))
                            {
                                // Each invalid entry overwrites usErrorCode, so with several bad
                                // entries the one latest in the settings array is reported. For
                                // example, if slots 1 and 3 both point at a dispense-only unit and
                                // slot 3 comes later, StoringPriority3Invalid is reported.
                                switch (priority.Name)
                                {
                                    case "PriorityofStoring0":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority0Invalid;
                                        continue;
                                    case "PriorityofStoring1":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority1Invalid;
                                        continue;
                                    case "PriorityofStoring2":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority2Invalid;
                                        continue;
                                    case "PriorityofStoring3":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority3Invalid;
                                        continue;
                                    case "PriorityofStoring4":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority4Invalid;
                                        continue;
                                    case "PriorityofStoring5":
                                        this.usErrorCode = (ushort)ControllerError.StoringPriority5Invalid;
                                        continue;
                                    // A matching name outside 0 to 5 is invalid but leaves
                                    // usErrorCode unchanged, so it does not block the command.
                                    default:
                                        continue;
                                }
                            }
                        }
                        // Success depends on usErrorCode still being OK. This method never assigns
                        // OK itself, so the code must already be OK on entry for AcceptCash to
                        // pass.
                        if (this.usErrorCode == (ushort)ControllerError.OK)
                            flag = true;
                        break;
                    case CommandType.RollbackAcceptCash:
                        // A rollback is refused when a cassette is missing or when the
                        // DirectDeposit setting is on; sensor interlocks and priorities are not
                        // checked here.
                        if (cassetteMissing != null && cassetteMissing.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.CassetteRemovedForServicing;
                            break;
                        }
                        if ((bool)unitSettings.CurrentSettings.DirectDeposit)
                        {
                            this.usErrorCode = (ushort)ControllerError.SafeDoorAlreadyOpen;
                            break;
                        }
                        flag = true;
                        break;
                    case CommandType.ScanMedia:
                        // Unlike AcceptCash, a missing cassette alone does not block scanning;
                        // only FNTS and FLCS both On does.
                        if (cassetteRemoved != null && cassetteRemoved.Length > 0 && cassetteMissing != null && cassetteMissing.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.CashUnitMissingAndOpenR;
                            break;
                        }
                        // The device status is held as text and compared with the name of the
                        // Normal enum member, so any other status string fails the check.
                        if (!this.deviceState.Status.Status.Equals(DeviceComponentStatus.Normal.ToString()))
                        {
                            this.usErrorCode = (ushort)ControllerError.DeviceNotOperational;
                            break;
                        }
                        if (physicalySafe != null && physicalySafe.Length > 0)
                        {
                            this.usErrorCode = (ushort)ControllerError.HardwareErrorOpenR;
                            break;
                        }
                        // The first four storing priorities must each name a position; the first
                        // slot set to None decides the error and later slots are not examined.
                        // Slots 4 and 5 are not checked for this command.
                        if ((BelvaNia.ModelEnums.G960DL.StoringPosition)unitSettings.CurrentSettings.PriorityStoring0 == BelvaNia.ModelEnums.G960DL.StoringPosition.None)
                        {
                            this.usErrorCode = (ushort)ControllerError.DirectDepositPriority0Incorrect;
                            break;
                        }
                        if ((BelvaNia.ModelEnums.G960DL.StoringPosition)unitSettings.CurrentSettings.PriorityStoring1 == BelvaNia.ModelEnums.G960DL.StoringPosition.None)
                        {
                            this.usErrorCode = (ushort)ControllerError.DirectDepositPriority1Incorrect;
                            break;
                        }
                        if ((BelvaNia.ModelEnums.G960DL.StoringPosition)unitSettings.CurrentSettings.PriorityStoring2 == BelvaNia.ModelEnums.G960DL.StoringPosition.None)
                        {
                            this.usErrorCode = (ushort)ControllerError.DirectDepositPriority2Incorrect;
                            break;
                        }
                        if ((BelvaNia.ModelEnums.G960DL.StoringPosition)unitSettings.CurrentSettings.PriorityStoring3 == BelvaNia.ModelEnums.G960DL.StoringPosition.None)
                        {
                            this.usErrorCode = (ushort)ControllerError.DirectDepositPriority3Incorrect;
                            break;
                        }
                        flag = true;
                        break;
                    case CommandType.DispenseCash:
                        // Mirrors the storing check, but runs over the feeding priorities, which
                        // have eight slots, 0 to 7.
                        priorities = ((SettingEntry[])unitSettings.CurrentSettings).Where(s => s.Name.StartsWith("PriorityofFeeding")&& (BelvaNia.ModelEnums.G960DL.FeedingPosition)s.Value!= BelvaNia.ModelEnums.G960DL.FeedingPosition.None).ToArray();
                        foreach (SettingEntry priority in priorities)
                        {
                            CashUnitPosition position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), priority.Value.ToString());
                            // For feeding, a unit configured only for cash-in or for no mode is
                            // the invalid case, the reverse of the storing rule.
                            if (!presentUnits.Contains(position) || cashUnits.First(cu => cu.Position.Equals(position)).Mode.Equals(CashUnitMode.CashIn) || cashUnits.First(cu => cu.Position.Equals(position)).Mode.Equals(CashUnitMode.None))
                            {
                                switch (priority.Name)
                                {
                                    case "PriorityofFeeding0":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority0Invalid;
                                        continue;
                                    case "PriorityofFeeding1":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority1Invalid;
                                        continue;
                                    case "PriorityofFeeding2":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority2Invalid;
                                        continue;
                                    case "PriorityofFeeding3":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority3Invalid;
                                        continue;
                                    case "PriorityofFeeding4":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority4Invalid;
                                        continue;
                                    case "PriorityofFeeding5":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority5Invalid;
                                        continue;
                                    case "PriorityofFeeding6":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority6Invalid;
                                        continue;
                                    case "PriorityofFeeding7":
                                        this.usErrorCode = (ushort)ControllerError.FeedingPriority7Invalid;
                                        continue;
                                    default:
                                        continue;
                                }
                            }
                        }
                        // As with AcceptCash, passing requires usErrorCode to be OK on entry as
                        // well as no invalid feeding priority.
                        if (this.usErrorCode == (ushort)ControllerError.OK)
                            flag = true;
                        break;
                    case CommandType.EmptyUnit:
                        // Emptying needs only the FLCS sensor to be off; the other sensor sets are
                        // ignored.
                        if (cassetteMissing != null && cassetteMissing.Length > 0)
                            this.usErrorCode = (ushort)ControllerError.CashUnitMissing;
                        else
                            flag = true;
                        break;
                    case CommandType.RefillUnit:
                        flag = true;
                        break;
                    // Refill and reset are allowed whenever the unit state is available. A command
                    // type without a case leaves flag false and reaches the error event with
                    // whatever usErrorCode already holds.
                    case CommandType.ResetUnit:
                        flag = true;
                        break;
                }
                // The event carries usErrorCode with an empty message and a zero value.
                if (!flag && !blSilent)
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(this.usErrorCode, string.Empty, 0L));
            }
            return flag;
        }
    }

}
