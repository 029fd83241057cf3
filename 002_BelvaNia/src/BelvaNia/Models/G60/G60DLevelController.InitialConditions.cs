/*
 * Decides whether the G60 device may start a given command by reading its current sensor states
 * and its storing and feeding priority settings, and reports a refusal through the error event.
 * When the unit-state event is signaled, the raw sensor bytes from the cached unit state are
 * decoded and split into insert, dispense and transport groups. Each command type then applies its
 * own mix of sensor, device-status and setting checks. Failures are recorded in the shared
 * usErrorCode field, which the AcceptCash and DispenseCash cases read back to decide success. If
 * no unit state is available yet, every command is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DLib;
using BelvaNia.ModelEnums.G60;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {

        /// <summary>
        /// Returns true when the command may run. blSilent suppresses only the error event;
        /// usErrorCode is still written. Precondition: usErrorCode should hold ERROR_NOERROR on
        /// entry. The method never clears it, and the AcceptCash and DispenseCash cases treat any
        /// other value as a failure even when no check in this call set it.
        /// </summary>
        private bool VerifyInitialConditionsForCommand(CommandType cType, bool blSilent = false)
        {
            // Stays false unless a case sets it, so command types without a case in the switch
            // fail.
            bool blReturnValue = false;

            // WaitOne(0) tests the event without blocking. A missing or unsignaled event skips
            // every check and returns true.
            if (eventUnitStateAvailable != null && eventUnitStateAvailable.WaitOne(0))
            {
                // Sensor codes grouped by location. The group a code belongs to decides which rule
                // it triggers below.
                string[] insertSensors = { "PH_A7", "PH_A1", "PH_A2" };
                string[] dispenseSensors = { "PH_A6", "PH_A8", "PH_A5" };
                string[] transportSensors = { "PH_E1", "PH_E2", "PH_E3", "PH_E4", "PH_B1", "PH_B2", "BV_IN", "BV_OUT", "PH_F1", "PH_G1" };

                // Joins the three groups in order into one list of codes, so they can be decoded
                // in a single call.
                string[] allSensors = new List<string>()
                    .Concat(insertSensors.ToList())
                    .Concat(dispenseSensors.ToList())
                    .Concat(transportSensors.ToList()).ToArray();

                // The element at index 0x12 of the cached unit state holds the raw sensor bytes
                // that DecodeSensorData maps onto the requested codes.
                SensorInfo[] allSensorInfo = unitMaintenance.DecodeSensorData(allSensors, (byte[])f0UnitState.Elements[0x12].Value);

                #region Below are a few arrays which group the different sensor types
                // Keeps only the sensors of each group that currently report On. An empty array
                // means that group is clear.
                SensorInfo[] activeInsertSensors = allSensorInfo.Where(s => insertSensors.Contains(s.PartInfo.Code) && s.CurrentState == SensorState.On).ToArray();
                SensorInfo[] activeDispenseSensors = allSensorInfo.Where(s => dispenseSensors.Contains(s.PartInfo.Code) && s.CurrentState == SensorState.On).ToArray();
                SensorInfo[] activeTransportSensors = allSensorInfo.Where(s => transportSensors.Contains(s.PartInfo.Code) && s.CurrentState == SensorState.On).ToArray();
                #endregion Below are a few arrays which group the different sensor types

                // Each case either sets blReturnValue directly or sets usErrorCode and derives the
                // result from it.
                switch (cType)
                {
                    // AcceptCash allows insert sensors on their own. With only PH_A1 On, none of
                    // the three sensor branches match, so the storing settings are checked next.
                    case CommandType.AcceptCash:
                        #region Note only transport sensors can be active (except for rollback)  

                        //  Insert Sensors and Dispense Sensors may not be active
                        if (activeInsertSensors != null && activeInsertSensors.Length > 0 && activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            // Needs both groups On. Dispense alone falls to the next branch, and
                            // insert alone passes.
                            usErrorCode = (int)ErrorCodes.INITIAL_CONDITIONS_ID_TRANSPORT_DI;  // Insert sensor and dispense sensor Active
                        }
                        else if (activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            usErrorCode = (int)ErrorCodes.INITIAL_CONDITIONS_ID_TRANSPORT_D;  // Dispense sensor Active
                        }
                        else if (activeTransportSensors != null && activeTransportSensors.Length > 0)
                        {
                            usErrorCode = (int)ErrorCodes.INITIAL_CONDITIONS_ID_TRANSPORT_T;  // Transport sensor Active
                        }
                        else
                        {
                            // Picks every PriorityofStoring entry whose value is not None; entries
                            // set to None are not checked at all. The settings object is accessed
                            // dynamically, so a missing CurrentSettings member fails only at run
                            // time.
                            var storingSettings = ((SettingEntry[])((dynamic)unitSettings).CurrentSettings).Where(s => s.Name.StartsWith("PriorityofStoring") && (StoringPosition)s.Value != StoringPosition.None).ToArray();
                            foreach (SettingEntry setting in storingSettings)
                            {
                                // The stored value is turned into a cash unit position through its
                                // enum name. That name must also exist in CashUnitPosition, or
                                // Enum.Parse throws.
                                CashUnitPosition targetMem = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), setting.Value.ToString());
                                // A present unit whose mode is neither Dispense nor None is
                                // accepted for storing. An absent unit, or one in Dispense or None
                                // mode, falls through to the error switch. First throws if a
                                // present position has no entry in cashUnits.
                                if (presentUnits.Contains(targetMem))
                                {
                                    if (!cashUnits.First(cu => cu.Position.Equals(targetMem)).Mode.Equals(CashUnitMode.Dispense)
                                        && !cashUnits.First(cu => cu.Position.Equals(targetMem)).Mode.Equals(CashUnitMode.None))
                                    {
                                        continue;
                                    }
                                }
                                // Each failing entry overwrites usErrorCode, so when several
                                // priorities fail, the last one in CurrentSettings order is
                                // reported. Names other than the four listed are skipped.
                                switch (setting.Name)
                                {
                                    case "PriorityofStoring0":
                                        usErrorCode = 23041;  //The set up of the 1st storing is not correct.
                                        break;
                                    case "PriorityofStoring1":
                                        usErrorCode = 23042;  //The set up of the 2nd storing is not correct.
                                        break;
                                    case "PriorityofStoring2":
                                        usErrorCode = 23043;  //The set up of the 3rd storing is not correct.
                                        break;
                                    case "PriorityofStoring3":
                                        usErrorCode = 23044;  //The set up of the 4th storing is not correct.
                                        break;
                                    default:
                                        continue;
                                }
                            }
                        }

                        // Sensors OK
                        if (usErrorCode == (int)ErrorCodes.ERROR_NOERROR)
                        {
                            blReturnValue = true;
                        }
                        #endregion Note only transport sensors can be active (except for rollback)  
                        break;

                    // Rollback refuses only when a dispense sensor is On; insert and transport
                    // sensors may be active.
                    case CommandType.RollbackAcceptCash:
                        #region Note only transport sensors can be active (except for rollback)  

                        //  Dispense Sensors may not be active
                        if (activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            usErrorCode = 263;  // Dispense sensor Active
                        }
                        // Sensors OK
                        else
                        {
                            blReturnValue = true;
                        }
                        #endregion Note only transport sensors can be active (except for rollback)  
                        break;

                    // ScanMedia checks in a fixed order and stops at the first failure: dispense
                    // sensors, device status, transport sensors, then the four storing priorities.
                    case CommandType.ScanMedia:

                        #region Note only "InsertSensors" can be active (except for rollback)  

                        //  Insert Sensors and Dispense Sensors may not be active
                        if (activeInsertSensors != null && activeInsertSensors.Length > 0 && activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            // This branch and the next give the same code, so the combined check
                            // only affects ordering, not the reported result.
                            usErrorCode = (int)ErrorCodes.G60_START_SCANNING_IN_ERROR_INSERT_TRANSPORT_DISPENSE;  // Insert sensor and dispense sensor Active
                        }
                        else if (activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            usErrorCode = (int)ErrorCodes.G60_START_SCANNING_IN_ERROR_INSERT_TRANSPORT_DISPENSE;  // Dispense sensor Active
                        }
                        else if (!deviceState.Status.Status.Equals(DeviceComponentStatus.Normal.ToString()))
                        {
                            usErrorCode = (int)ErrorCodes.G60_DEVICE_ERROR;  // Device Error
                        }
                        else if (activeTransportSensors != null && activeTransportSensors.Length > 0)
                        {
                            usErrorCode = (int)ErrorCodes.G60_START_SCANNING_IN_ERROR_TRANSPORT;  // Transport sensor Active
                        }
                        else if ((StoringPosition)((dynamic)unitSettings).PriorityStoring0 == StoringPosition.None)
                        {
                            usErrorCode = 23053;  //The set up of the 1st storing is not correct.
                        }
                        else if ((StoringPosition)((dynamic)unitSettings).PriorityStoring1 == StoringPosition.None)
                        {
                            usErrorCode = 23054;  //The set up of the 2nd storing is not correct.
                        }
                        else if ((StoringPosition)((dynamic)unitSettings).PriorityStoring2 == StoringPosition.None)
                        {
                            usErrorCode = 23055;  //The set up of the 3rd storing is not correct.
                        }
                        else if ((StoringPosition)((dynamic)unitSettings).PriorityStoring3 == StoringPosition.None)
                        {
                            usErrorCode = 23056;  //The set up of the 4th storing is not correct.
                        }
                        // Sensors OK
                        else
                        {
                            blReturnValue = true;
                        }
                        #endregion Note only "InsertSensors" can be active (except for rollback)

                        break;

                    // DispenseCash runs no sensor checks; it validates only the feeding
                    // priorities.
                    case CommandType.DispenseCash:

                        #region Note only transport sensors can be active (except for rollback)  

                        // Same rule as storing but mirrored: a present unit passes when its mode
                        // is neither CashIn nor None. Only the six slots 0 to 5 are recognized.
                        var feedingSettings = ((SettingEntry[])((dynamic)unitSettings).CurrentSettings).Where(s => s.Name.StartsWith("PriorityofFeeding") && (FeedingPosition)s.Value != FeedingPosition.None).ToArray();
                        foreach (SettingEntry setting in feedingSettings)
                        {
                            // As with storing, the setting value must name a CashUnitPosition
                            // member or parsing throws.
                            CashUnitPosition targetMem = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), setting.Value.ToString());
                            if (presentUnits.Contains(targetMem))
                            {
                                if (!cashUnits.First(cu => cu.Position.Equals(targetMem)).Mode.Equals(CashUnitMode.CashIn) &&
                                    !cashUnits.First(cu => cu.Position.Equals(targetMem)).Mode.Equals(CashUnitMode.None))
                                {
                                    continue;
                                }
                            }
                            // The last failing slot overwrites the earlier ones, as with storing.
                            switch (setting.Name)
                            {
                                case "PriorityofFeeding0":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_1st_DISPENSE;  //The set up of the 1st feeding is not correct.
                                    break;
                                case "PriorityofFeeding1":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_2nd_DISPENSE;  //The set up of the 2nd feeding is not correct.
                                    break;
                                case "PriorityofFeeding2":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_3rd_DISPENSE;  //The set up of the 3rd feeding is not correct.
                                    break;
                                case "PriorityofFeeding3":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_4th_DISPENSE;  //The set up of the 4th feeding is not correct.
                                    break;
                                case "PriorityofFeeding4":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_5th_DISPENSE;  //The set up of the 5th feeding is not correct.
                                    break;
                                case "PriorityofFeeding5":
                                    usErrorCode = (int)ErrorCodes.G60_CONFIGURED_SET_UP_ERROR_6th_DISPENSE;  //The set up of the 6th feeding is not correct.
                                    break;
                                default:
                                    continue;
                            }
                        }

                        // Sensors OK
                        if (usErrorCode == (int)ErrorCodes.ERROR_NOERROR)
                        {
                            blReturnValue = true;
                        }
                        #endregion Note only transport sensors can be active (except for rollback)  
                        break;

                    // Same rule as rollback, with its own error code.
                    case CommandType.EmptyUnit:
                        #region Note only transport sensors can be active (except for rollback)  

                        //  Dispense Sensors may not be active
                        if (activeDispenseSensors != null && activeDispenseSensors.Length > 0)
                        {
                            usErrorCode = 266;  // Dispense sensor Active
                        }
                        // Sensors OK
                        else
                        {
                            blReturnValue = true;
                        }
                        #endregion Note only transport sensors can be active (except for rollback)  

                        break;

                    // Refill has no sensor or setting conditions here.
                    case CommandType.RefillUnit:
                        #region Note Upper PH_A6 and PH_E1 shutter sensors cannot be active, because shutter must open first

						blReturnValue = true;	// only unit mutex

                    #endregion
                        break;

                    // Reset always passes once the unit state is available.
                    case CommandType.ResetUnit:    //no initial Condition  
                           blReturnValue = true;                           
                        break;
                }

                // Reports the failure with the current usErrorCode. With blSilent set, the caller
                // only sees the false result.
                if(!blReturnValue && !blSilent)
                {
                    InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usErrorCode, string.Empty, 0));
                }
            }
            else
            {
                blReturnValue = true;   // device initialization
            }
            return blReturnValue;
        }
    }
}
