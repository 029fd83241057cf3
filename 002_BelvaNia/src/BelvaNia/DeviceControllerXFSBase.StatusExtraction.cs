/*
 * Turns native XFS status, capability and cash-unit structures into the controller's managed
 * DeviceState and CashUnit objects, reading each one from an unmanaged pointer with
 * Marshal.PtrToStructure. ExtractCIMStatus fills the device status fields and passes the raw
 * sensor bytes to pelverexMaintenance. When the set of parts needing service changes, it stores
 * the new set in partsRequiringService and raises a maintenance event, then passes each position
 * record to ExtractCIMDevicePositionState. The CDM extractors build CashUnit entries using
 * DecodeUnitStatus, DecodeUnitCapacityStatus and DecodeHWDenomination; DecodeHWDenomination reads
 * the strCassetteRegister1 and strCassetteRegister2 fields and yields 0 while they are blank. Each
 * protected extractor does nothing when given a zero pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// XFS3 Controller Implementation.
    /// </summary>
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        /// <summary>
        /// Fills state from a native CIM status block. Name, device status, position, safe door and
        /// hardware error are written only while still empty, so values already set by the caller
        /// win. The stacker, acceptor, reader, drop box, sensor and slot fields are overwritten on
        /// every call.
        /// </summary>
        protected void ExtractCIMStatus(IntPtr ipCIMSTATUS, ref DeviceState state)
        {
            if (ipCIMSTATUS != IntPtr.Zero)
            {
                WFSImplementation.WFSCIM.WFSCIMSTATUS objCIMSTATUS =
                    (WFSImplementation.WFSCIM.WFSCIMSTATUS)Marshal.PtrToStructure(ipCIMSTATUS, typeof(WFSImplementation.WFSCIM.WFSCIMSTATUS));

                // The extra properties are parsed once here for the name and the hardware error,
                // and parsed again below for the sensor values.
                string[] extraProperties = Utilities.PtrExtraToArrayWithNulls(objCIMSTATUS.lpszExtra);
                string hardErrorCode = Utilities.ReadProperty(extraProperties, "Hardware Error Code");
                string hardErrorDate = Utilities.ReadProperty(extraProperties, "Hardware Error Date");

                if (String.IsNullOrEmpty(state.Name))
                {
                    state.Name = Utilities.ReadProperty(extraProperties, "Device");
                }
                if (String.IsNullOrEmpty(state.Status.Status))
                {
                    // Enum.Parse is given the numeric text of the raw field. A number with no
                    // matching member still parses, and ToString then gives the number itself
                    // (e.g. "7") instead of a member name.
                    state.Status.Status = Enum.Parse(typeof(WFSImplementation.WFS.WFS_DEVICE_STATE), objCIMSTATUS.fwDevice.ToString()).ToString();
                }
                if (String.IsNullOrEmpty(state.Status.DevicePosition))
                {
                    state.Status.DevicePosition = Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_DEVICE_POSITION), objCIMSTATUS.wDevicePosition.ToString()).ToString();
                }
                if (String.IsNullOrEmpty(state.Status.SafeDoor))
                {
                    state.Status.SafeDoor = Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_SAFE_DOOR_STATUS), objCIMSTATUS.fwSafeDoor.ToString()).ToString();
                }
                state.Status.IntermediateStacker = Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_IM_STACKER_STATUS), objCIMSTATUS.fwIntermediateStacker.ToString()).ToString();
                if (String.IsNullOrEmpty(state.Status.HWError))
                {
                    // A missing code or the literal "none" counts as no error, and the error
                    // fields are cleared to empty and category 0.
                    if (!String.IsNullOrEmpty(hardErrorCode) && !hardErrorCode.Equals("none"))
                    {
                        state.Status.HWError = hardErrorCode;
                        state.Status.HWErrorTimestamp = hardErrorDate;
                    }
                    else
                    {
                        state.Status.HWError = String.Empty;
                        state.Status.HWErrorTimestamp = String.Empty;
                        state.Status.HWErrorCategory = 0;
                    }
                }
                state.Status.Acceptor = Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_ACCEPTOR_STATUS), objCIMSTATUS.fwAcceptor.ToString()).ToString();
                state.Status.BanknoteReader = Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_NOTE_READER_STATUS), objCIMSTATUS.fwBanknoteReader.ToString()).ToString();
                // The native BOOL is converted through Int32, so any nonzero value gives "True"
                // and zero gives "False".
                state.Status.DropBox = Convert.ToBoolean(Convert.ToInt32(objCIMSTATUS.bDropBox)).ToString();

                string[] extraProps = Utilities.PtrExtraToArrayWithNulls(objCIMSTATUS.lpszExtra);
                byte[] IOPortStatus = null;
                byte[] MaintReq = null;
                byte[] SensorData = null;

                // For this model, the extra properties hold text of space-separated hex tokens
                // that is split here directly. Other models go through ReadPropertyToBytes. Each
                // token passes through UInt16 before Byte, so a token above FF makes
                // Convert.ToByte throw an OverflowException.
                if (model == SupportedModel.GSR50_SP)
                {
                    List<String> lstSensLvl = Utilities.ReadProperty(extraProps, "Sensor Level").Split(' ').ToList();

                    // The first two tokens of "Sensor Level" are dropped and only the rest become
                    // sensor bytes. For example, "AA BB 01 FF" gives [0x01, 0xFF]. With two or
                    // fewer tokens, SensorData stays null.
                    if (lstSensLvl.Count > 2)
                    {
                        lstSensLvl.RemoveRange(0, 2);
                        SensorData = lstSensLvl.Select((l) => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                    }

                    MaintReq = Utilities.ReadProperty(extraProps, "Maintenance Request").Split(' ').Select((l) => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                    IOPortStatus = Utilities.ReadProperty(extraProps, "I/O port status").Split(' ').Select((l) => Convert.ToByte(Convert.ToUInt16(l, 16))).ToArray();
                }
                else
                {
                    SensorData = Utilities.ReadPropertyToBytes(extraProps, "Sensor Level");
                    MaintReq = Utilities.ReadPropertyToBytes(extraProps, "Maintenance Request");
                    IOPortStatus = Utilities.ReadPropertyToBytes(extraProps, "I/O port status");
                }

                // ToArray hands btPortInfo its own copy, so later changes to IOPortStatus do not
                // reach it. A null status stays null.
                btPortInfo = IOPortStatus != null ? IOPortStatus.ToArray() : null;

                state.Status.Sensors = pelverexMaintenance.DecodeSensorData(IOPortStatus,
                                                                        MaintReq,
                                                                        SensorData,
                                                                        Utilities.ReadPropertyToBytes(extraProps, "Media remain status"),
                                                                        null).SensorInfos;

                // Collects the parts of every sensor whose maintenance level is neither None nor
                // NA.
                List<PartInfo> lReqParts = state.Status.Sensors.Where((s) => s.MaintenanceLevel != SensorMaintenanceLevel.None && s.MaintenanceLevel != SensorMaintenanceLevel.NA).Select((s) => s.PartInfo).ToList();

                // The current and new parts are compared as sorted code sequences, so order does
                // not matter. For example, stored [A, B] and new [B, A] match and no event fires.
                // An empty new list never fires and leaves the stored list unchanged.
                if (lReqParts.Count > 0 &&
                    !partsRequiringService.Select((p) => p.Code).OrderBy((p) => p).SequenceEqual(lReqParts.Select((p) => p.Code).OrderBy((p) => p).ToList()))
                {
                    partsRequiringService = lReqParts.OrderBy((p) => p.Code).ToList();
                    // The stored list is kept sorted by code, while the event carries the parts in
                    // sensor order.
                    InvokeUnitEvent(new UnitEventArgs(EventClass.System, EventType.MaintenanceRequired, lReqParts.ToArray()));
                }

                // The input slot defaults to empty and its shutter to closed, and these values
                // stay when the block has no position list. The output slot fields are not reset
                // here.
                state.Status.InputSlotState = SlotState.Empty;
                state.Status.InputShutterState = ShutterState.Closed;
                if (objCIMSTATUS.lppPositions != IntPtr.Zero)
                {
                    // Positions are applied in array order, so when two records target the same
                    // slot, the later one overwrites the earlier.
                    foreach (WFSImplementation.WFSCIM.WFSCIMINPOS objPos in Utilities.PtrToArray<WFSImplementation.WFSCIM.WFSCIMINPOS>(objCIMSTATUS.lppPositions))
                    {
                        ExtractCIMDevicePositionState(objPos, ref state);
                    }
                }
            }
        }

        /// <summary>
        /// Maps one CDM output position onto the output slot and shutter fields and skips positions
        /// marked as unsupported.
        /// </summary>
        private void ExtractCDMDevicePositionState(WFSImplementation.WFSCDM.WFSCDMOUTPOS pos, ref DeviceState state)
        {
            var devpos = (WFSImplementation.WFS_CDM_POSITION)pos.fwPosition;
            if (devpos != WFSImplementation.WFS_CDM_POSITION.WFS_CDM_POSNOTSUPP)
            {
                // The slot state is 1 when the position reports WFS_PSEMPTY and 2 for any other
                // status.
                state.Status.OutputSlotState = (SlotState)(pos.fwPositionStatus == (ushort)WFSImplementation.WFS_POSITION_STATUS.WFS_PSEMPTY ? 1 : 2);
                switch ((WFSImplementation.WFS_SHUTTER_STATE)pos.fwShutter)
                {
                    case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTCLOSED:
                        state.Status.OutputShutterState = ShutterState.Closed;
                        break;
                    case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTOPEN:
                        state.Status.OutputShutterState = ShutterState.Open;
                        break;
                    case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTJAMMED:
                        state.Status.OutputShutterState = ShutterState.Jammed;
                        break;
                    default:
                        state.Status.OutputShutterState = ShutterState.Unknown;
                        break;
                }
            }
        }

        /// <summary>
        /// Maps one CIM position record. The output-front position goes to the output slot fields,
        /// and every other supported position goes to the input slot fields.
        /// </summary>
        private void ExtractCIMDevicePositionState(WFSImplementation.WFSCIM.WFSCIMINPOS pos, ref DeviceState state)
        {
            var devpos = (WFSImplementation.WFS_CIM_POSITION)pos.fwPosition;
            if (devpos != WFSImplementation.WFS_CIM_POSITION.WFS_CIM_POSNOTSUPP)
            {
                if (devpos == WFSImplementation.WFS_CIM_POSITION.WFS_CIM_POSOUTFRONT)
                {
                    state.Status.OutputSlotState = (SlotState)(pos.fwPositionStatus == (ushort)WFSImplementation.WFS_POSITION_STATUS.WFS_PSEMPTY ? 1 : 2);
                    switch ((WFSImplementation.WFS_SHUTTER_STATE)pos.fwShutter)
                    {
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTCLOSED:
                            state.Status.OutputShutterState = ShutterState.Closed;
                            break;
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTOPEN:
                            state.Status.OutputShutterState = ShutterState.Open;
                            break;
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTJAMMED:
                            state.Status.OutputShutterState = ShutterState.Jammed;
                            break;
                        default:
                            state.Status.OutputShutterState = ShutterState.Unknown;
                            break;
                    }

                }
                else
                {
                    // Every non-front position writes the same input fields, so with several such
                    // positions, the last one processed decides.
                    state.Status.InputSlotState = (SlotState)(pos.fwPositionStatus == (ushort)WFSImplementation.WFS_POSITION_STATUS.WFS_PSEMPTY ? 1 : 2);
                    switch ((WFSImplementation.WFS_SHUTTER_STATE)pos.fwShutter)
                    {
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTCLOSED:
                            state.Status.InputShutterState = ShutterState.Closed;
                            break;
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTOPEN:
                            state.Status.InputShutterState = ShutterState.Open;
                            break;
                        case WFSImplementation.WFS_SHUTTER_STATE.WFS_SHTJAMMED:
                            state.Status.InputShutterState = ShutterState.Jammed;
                            break;
                        default:
                            state.Status.InputShutterState = ShutterState.Unknown;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the CIM capability flags into state.Capabilities. A zero pointer leaves the
        /// capabilities unchanged.
        /// </summary>
        protected void ExtractCIMCapabilities(IntPtr ipCIMCAPS, ref DeviceState state)
        {
            if (ipCIMCAPS != IntPtr.Zero)
            {
                WFSImplementation.WFSCIM.WFSCIMCAPS objCIMCAPS =
                    (WFSImplementation.WFSCIM.WFSCIMCAPS)Marshal.PtrToStructure(ipCIMCAPS, typeof(WFSImplementation.WFSCIM.WFSCIMCAPS));

                // Each native BOOL goes through Int32, so any nonzero value becomes true.
                state.Capabilities.Shutter = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bShutter));
                state.Capabilities.ShutterControl = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bShutterControl));
                state.Capabilities.CashBox = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bCashBox));
                state.Capabilities.IntermediateStacker = Convert.ToUInt32(objCIMCAPS.fwIntermediateStacker);
                state.Capabilities.InsertedSensor = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bItemsInsertedSensor));
                state.Capabilities.TakenSensor = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bItemsTakenSensor));
                state.Capabilities.PowerSaveControl = Convert.ToBoolean(Convert.ToInt32(objCIMCAPS.bPowerSaveControl));
            }
        }

        /// <summary>
        /// Builds one CashUnit per logical CDM unit, choosing its position by the controller's
        /// priority order. It then reorders the whole list, including any entries present before
        /// the call, so units at priority positions come first in priority order.
        /// </summary>
        protected void ExtractCDMCashUnitsForDispenseByPriority(IntPtr ipCDMCASHINFO, ref List<CashUnit> cUnits)
        {
            if (ipCDMCASHINFO != IntPtr.Zero)
            {
                // Used below with Contains and with ToList().IndexOf, so a position's index in
                // this sequence is its rank: a lower index means higher priority.
                var priority = GetPositionsByPriority();

                // A null list is replaced with a new one. Otherwise units are appended to the
                // caller's existing entries.
                if (cUnits == null)
                {
                    cUnits = new List<CashUnit>();
                }
                WFSImplementation.WFSCDM.WFSCDMCUINFO objCDMCASHINFO =
                    (WFSImplementation.WFSCDM.WFSCDMCUINFO)Marshal.PtrToStructure(ipCDMCASHINFO, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));

                WFSImplementation.WFSCDM.WFSCDMCASHUNIT[] ptrCASHUNIT =
                    Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(Convert.ToInt32(objCDMCASHINFO.usCount), objCDMCASHINFO.lppList);

                foreach (WFSImplementation.WFSCDM.WFSCDMCASHUNIT cash in ptrCASHUNIT)
                {
                    var unit = new CashUnit();
                    // The fixed-length ASCII currency field is stripped of NUL padding and
                    // trimmed. For example, "EUR\0" gives "EUR".
                    unit.Currency.CurrencyCode = System.Text.Encoding.ASCII.GetString(cash.cCurrencyID).Replace("\0", string.Empty).Trim();
                    unit.Currency.Denomination = cash.ulValues;
                    // These units carry no currency list, only the single Currency above.
                    unit.Currencies = new List<Currency>().ToArray();
                    unit.Number = cash.usNumber;
                    unit.CashUnitDeviceType = ControllerDeviceType.Bill;
                    WFSImplementation.WFSCDM.WFSCDMPHCU[] ptrPHCU =
                        Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(Convert.ToInt32(cash.usNumPhysicalCUs), cash.lppPhysical);

                    foreach (WFSImplementation.WFSCDM.WFSCDMPHCU phys in ptrPHCU)
                    {
                        // The logical unit's count is the sum of all its physical units' counts.
                        unit.Count += phys.ulCount;
                        string position = Marshal.PtrToStringAnsi(phys.lpPhysicalPositionName);
                        // The physical position name must match a CashUnitPosition member by name;
                        // any other text makes Enum.Parse throw.
                        CashUnitPosition pos = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), position);

                        // The first physical unit sets the position. A later physical unit
                        // replaces it when it ranks higher in priority, or when the current
                        // position is absent from the priority list. For example, with priority
                        // [Cassette2, Cassette1] and physical units Cassette1, Cassette3,
                        // Cassette2, the steps give Cassette1, then Cassette3 is skipped, then
                        // Cassette2 wins because its index 0 is below 1.
                        if (unit.Position == CashUnitPosition.None)
                        {
                            unit.Position = pos;
                        }
                        else if (priority.Contains(pos))
                        {
                            if (!priority.Contains(unit.Position))
                            {
                                unit.Position = pos;
                            }
                            else if (priority.ToList().IndexOf(pos) < priority.ToList().IndexOf(unit.Position))
                            {
                                unit.Position = pos;
                            }
                        }
                    }
                    cUnits.Add(unit);
                }

                var sorted = new List<CashUnit>();
                var unsorted = new List<CashUnit>();

                // For each priority position, only the first unit at that position is taken, and
                // only when its Number is nonzero.
                foreach (CashUnitPosition cup in priority)
                {
                    var cu = cUnits.FirstOrDefault((c) => c.Position.Equals(cup));
                    if (cu.Number != 0)
                    {
                        sorted.Add(cu);
                    }
                }

                // Units not picked above keep their original relative order and go after the
                // sorted ones.
                unsorted = cUnits.Where((c) => !sorted.Contains(c)).ToList();
                // The ref parameter lets the caller's variable receive the new reordered list.
                cUnits = sorted;
                cUnits.AddRange(unsorted);
            }
        }

        /// <summary>
        /// Unlike the priority variant, this creates one CashUnit per physical unit. A logical unit
        /// with three physical units therefore adds three entries sharing Number, currency and low
        /// limit but holding their own counts and positions.
        /// </summary>
        protected void ExtractCDMCashUnits(IntPtr ipCDMCASHINFO, ref List<CashUnit> cUnits)
        {
            if (ipCDMCASHINFO != IntPtr.Zero)
            {
                if (cUnits == null)
                {
                    cUnits = new List<CashUnit>();
                }
                WFSImplementation.WFSCDM.WFSCDMCUINFO objCDMCASHINFO =
                    (WFSImplementation.WFSCDM.WFSCDMCUINFO)Marshal.PtrToStructure(ipCDMCASHINFO, typeof(WFSImplementation.WFSCDM.WFSCDMCUINFO));

                WFSImplementation.WFSCDM.WFSCDMCASHUNIT[] ptrCASHUNIT =
                    Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMCASHUNIT>(Convert.ToInt32(objCDMCASHINFO.usCount), objCDMCASHINFO.lppList);

                foreach (WFSImplementation.WFSCDM.WFSCDMCASHUNIT cash in ptrCASHUNIT)
                {
                    // Notes always receives an empty array here, because nothing is added to this
                    // list.
                    List<NoteIDCount> noteIDs = new List<NoteIDCount>();

                    WFSImplementation.WFSCDM.WFSCDMPHCU[] ptrPHCU =
                        Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(Convert.ToInt32(cash.usNumPhysicalCUs), cash.lppPhysical);

                    foreach (WFSImplementation.WFSCDM.WFSCDMPHCU phys in ptrPHCU)
                    {
                        string position = Marshal.PtrToStringAnsi(phys.lpPhysicalPositionName);
                        var unit = new CashUnit();
                        unit.Currency.CurrencyCode = System.Text.Encoding.ASCII.GetString(cash.cCurrencyID).Replace("\0", string.Empty).Trim();
                        unit.Currency.Denomination = cash.ulValues;
                        unit.Currencies = new List<Currency>().ToArray();
                        unit.Number = cash.usNumber;
                        unit.CashUnitDeviceType = ControllerDeviceType.Bill;
                        unit.Notes = noteIDs.ToArray();
                        unit.Count = phys.ulCount;
                        // The low limit comes from the logical unit, while the maximum and the
                        // running counts come from each physical unit.
                        unit.LowLimitCount = cash.ulMinimum;
                        unit.MaximumCount = phys.ulMaximum;
                        unit.InitialCount = phys.ulInitialCount;
                        unit.DispensedCount = phys.ulDispensedCount;
                        unit.PresentedCount = phys.ulPresentedCount;
                        unit.RetractedCount = phys.ulRetractedCount;
                        unit.RejectCount = phys.ulRejectCount;
                        // The same physical status word feeds both the status decode and the
                        // capacity decode.
                        unit.Status = DecodeUnitStatus(phys.usPStatus);
                        unit.Capacity = DecodeUnitCapacityStatus(phys.usPStatus);
                        // A position name with no matching CashUnitPosition member makes
                        // Enum.Parse throw.
                        unit.Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), position);
                        unit.UnitID = System.Text.Encoding.ASCII.GetString(phys.cUnitID).Replace("\0", string.Empty);
                        unit.HardwareSensors = phys.bHardwareSensor;
                        // Mode is set to Dispense for every logical type except 2 and 6. For those
                        // two types, Mode keeps whatever value the new CashUnit starts with.
                        if (cash.usType != 2 &&
                            cash.usType != 6)
                        {
                            unit.Mode = CashUnitMode.Dispense;
                        }

                        // Position is assigned above, so the hardware denomination lookup receives
                        // the parsed position.
                        unit.HWDenomination = DecodeHWDenomination(unit.Position);

                        cUnits.Add(unit);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same as ExtractCDMCashUnits for a single native logical unit, appending one
        /// CashUnit per physical unit to the list.
        /// </summary>
        protected void ExtractCDMCashUnit(IntPtr ipCDMCASHUNIT, ref List<CashUnit> cUnits)
        {
            if (ipCDMCASHUNIT != IntPtr.Zero)
            {
                if (cUnits == null)
                {
                    cUnits = new List<CashUnit>();
                }
                WFSImplementation.WFSCDM.WFSCDMCASHUNIT cash =
                    (WFSImplementation.WFSCDM.WFSCDMCASHUNIT)Marshal.PtrToStructure(ipCDMCASHUNIT, typeof(WFSImplementation.WFSCDM.WFSCDMCASHUNIT));

                List<NoteIDCount> noteIDs = new List<NoteIDCount>();

                WFSImplementation.WFSCDM.WFSCDMPHCU[] ptrPHCU =
                    Utilities.PtrToArray<WFSImplementation.WFSCDM.WFSCDMPHCU>(Convert.ToInt32(cash.usNumPhysicalCUs), cash.lppPhysical);

                foreach (WFSImplementation.WFSCDM.WFSCDMPHCU phys in ptrPHCU)
                {
                    string position = Marshal.PtrToStringAnsi(phys.lpPhysicalPositionName);
                    var unit = new CashUnit();
                    unit.Currency.CurrencyCode = System.Text.Encoding.ASCII.GetString(cash.cCurrencyID).Replace("\0", string.Empty).Trim();
                    unit.Currency.Denomination = cash.ulValues;
                    unit.Currencies = new List<Currency>().ToArray();
                    unit.Number = cash.usNumber;
                    unit.CashUnitDeviceType = ControllerDeviceType.Bill;
                    unit.Notes = noteIDs.ToArray();
                    unit.Count = phys.ulCount;
                    unit.LowLimitCount = cash.ulMinimum;
                    unit.MaximumCount = phys.ulMaximum;
                    unit.InitialCount = phys.ulInitialCount;
                    unit.DispensedCount = phys.ulDispensedCount;
                    unit.PresentedCount = phys.ulPresentedCount;
                    unit.RetractedCount = phys.ulRetractedCount;
                    unit.RejectCount = phys.ulRejectCount;
                    unit.Status = DecodeUnitStatus(phys.usPStatus);
                    unit.Capacity = DecodeUnitCapacityStatus(phys.usPStatus);
                    unit.Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), position);
                    unit.UnitID = System.Text.Encoding.ASCII.GetString(phys.cUnitID).Replace("\0", string.Empty);
                    unit.HardwareSensors = phys.bHardwareSensor;
                    if (cash.usType != 2 &&
                        cash.usType != 6)
                    {
                        unit.Mode = CashUnitMode.Dispense;
                    }

                    unit.HWDenomination = DecodeHWDenomination(unit.Position);

                    cUnits.Add(unit);
                }
            }
        }

        /// <summary>
        /// Each register string is space-separated hex bytes, and only the low four bits of each
        /// byte are kept. Cassettes 1–4 index into register 1 and cassettes 5–8 into register 2.
        /// For example, register 1 "13 2F" gives [0x03, 0x0F], so Cassette2 yields 15.
        /// </summary>
        private double DecodeHWDenomination(CashUnitPosition position)
        {
            double HWDenomination = 0;

            byte[] r1sensors = new byte[0];
            byte[] r2sensors = new byte[0];

            // A parse failure is swallowed. An array parsed before the failure keeps its values,
            // and an array not yet parsed stays empty and yields 0.
            try
            {
                if (!string.IsNullOrWhiteSpace(strCassetteRegister1))
                {
                    r1sensors = strCassetteRegister1.Split(' ').Select((r) => (byte)(Convert.ToUInt16(r, 16) & 0x0F)).ToArray();
                }
                if (!string.IsNullOrWhiteSpace(strCassetteRegister2))
                {
                    r2sensors = strCassetteRegister2.Split(' ').Select((r) => (byte)(Convert.ToUInt16(r, 16) & 0x0F)).ToArray();
                }
            }
            catch
            {
            }

            // Positions other than Cassette1–8, and indexes past the parsed byte count, leave the
            // result at 0.
            switch (position)
            {
                case CashUnitPosition.Cassette1:
                    HWDenomination = r1sensors.Length > 0 ? r1sensors[0] : 0;
                    break;
                case CashUnitPosition.Cassette2:
                    HWDenomination = r1sensors.Length > 1 ? r1sensors[1] : 0;
                    break;
                case CashUnitPosition.Cassette3:
                    HWDenomination = r1sensors.Length > 2 ? r1sensors[2] : 0;
                    break;
                case CashUnitPosition.Cassette4:
                    HWDenomination = r1sensors.Length > 3 ? r1sensors[3] : 0;
                    break;
                case CashUnitPosition.Cassette5:
                    HWDenomination = r2sensors.Length > 0 ? r2sensors[0] : 0;
                    break;
                case CashUnitPosition.Cassette6:
                    HWDenomination = r2sensors.Length > 1 ? r2sensors[1] : 0;
                    break;
                case CashUnitPosition.Cassette7:
                    HWDenomination = r2sensors.Length > 2 ? r2sensors[2] : 0;
                    break;
                case CashUnitPosition.Cassette8:
                    HWDenomination = r2sensors.Length > 3 ? r2sensors[3] : 0;
                    break;
            }

            return HWDenomination;
        }

        /// <summary>
        /// True for zero or for a value with exactly one of the low four bits set; 0x03, for
        /// example, gives false.
        /// </summary>
        private bool IsSingleBitDenomination(byte sensor)
        {
            return (sensor == 0 ||
                    sensor == 0x01 ||
                    sensor == 0x02 ||
                    sensor == 0x04 ||
                    sensor == 0x08);

        }

        /// <summary>
        /// Maps each single set bit to a denomination. Zero and any other value give 0.
        /// </summary>
        private double DecodeSingleBitDenominiation(byte sensor)
        {
            double denom = 0;

            if (sensor == 0x08)
            {
                denom = 1;
            }
            else if (sensor == 0x04)
            {
                denom = 5;
            }
            else if (sensor == 0x02)
            {
                denom = 10;
            }
            else if (sensor == 0x01)
            {
                denom = 20;
            }

            return denom;
        }

        /// <summary>
        /// Tests bit pairs in a fixed order, and the first pair fully present wins. For example,
        /// 0x0E matches 0x0C first and gives 1, although 0x0A and 0x06 are also present. A value
        /// with no full pair gives 0.
        /// </summary>
        private double DecodeDoubleBitDenominiation(byte sensor)
        {
            double denom = 0;

            if ((sensor & 0x0C) == 0x0C)
            {
                denom = 1;
            }
            else if ((sensor & 0x0A) == 0x0A)
            {
                denom = 5;
            }
            else if ((sensor & 0x09) == 0x09)
            {
                denom = 10;
            }
            else if ((sensor & 0x06) == 0x06)
            {
                denom = 20;
            }
            else if ((sensor & 0x05) == 0x05)
            {
                denom = 50;
            }
            else if ((sensor & 0x03) == 0x03)
            {
                denom = 100;
            }

            return denom;
        }
    }
}
