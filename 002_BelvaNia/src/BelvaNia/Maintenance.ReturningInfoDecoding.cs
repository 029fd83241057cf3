/*
 * Turns a WFS result record and its byte buffer into readable text lines for the CDM and CIM
 * device services. DecodeReturningCommand writes the common header fields and timestamp, names the
 * command from its code, and passes the buffer to a decoder chosen by service and entry kind. The
 * info and execute decoders overlay structures onto the buffer at offset 0, then read referenced
 * arrays and strings at offsets built from structure sizes, so they expect those pieces to be laid
 * out one after another in the buffer. Capability structures are flattened into name/value pairs
 * and formatted by field name, with flag fields expanded into the names of their set bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.CSharp;
using System.Reflection;
using System.Windows.Forms;

namespace BelvaNia
{
    public partial class Maintenance : BelvaNia.IMaintenance
    {
        /// <summary>
        /// Builds the full decoded listing for one result: the header lines first, then the command
        /// name, then whatever the service- and entry-specific decoder appends. Besides the
        /// returned array, the formatted timestamp and the command name are handed back to the
        /// caller through the two ref strings.
        /// </summary>
        private string[] DecodeReturningCommand(ServiceType serviceType, EntryType entryType, WFSImplementation.WFS.WFSRESULT wfsResult, byte[] data, ref string strTimestamp, ref string strCommand)
        {
            List<String> returnMessage = new List<string>();
            // Any exception from a cast, structure read or enum parse ends decoding silently; the
            // lines collected up to that point are still returned, and the ref strings keep
            // whatever was assigned before the failure.
            try
            {
                // Casting to WFS_CALL_ERROR makes known result codes print by enum name; a code
                // with no matching member prints as its number.
                returnMessage.Add(string.Format("hResult = {0}", (WFSImplementation.WFS.WFS_CALL_ERROR)wfsResult.hResult));
                returnMessage.Add(string.Format("hService = {0}", wfsResult.hService));
                returnMessage.Add(string.Format("RequestID = {0}", wfsResult.RequestID));
                // Month, day, hour, minute and second are zero-padded to two digits and
                // milliseconds to three, so month 3 prints as "03" and 7 ms as "007"; the year is
                // printed unpadded. The same string is added as a line and returned through
                // strTimestamp.
                strTimestamp = string.Format("{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}.{6:D3}", wfsResult.tsTimestamp.wYear, wfsResult.tsTimestamp.wMonth, wfsResult.tsTimestamp.wDay, wfsResult.tsTimestamp.wHour, wfsResult.tsTimestamp.wMinute, wfsResult.tsTimestamp.wSecond, wfsResult.tsTimestamp.wMilliseconds);
                returnMessage.Add(strTimestamp);
                // Only CDM and CIM are decoded; any other service type yields just the four header
                // lines and leaves strCommand unchanged.
                switch (serviceType)
                {
                    case BelvaNia.ServiceType.CDM:
                        // An entry type other than Info, Exe or Event adds nothing here and leaves
                        // strCommand as it was.
                        switch (entryType)
                        {
                            case BelvaNia.EntryType.Info:
                                // The command code is read through the enum that matches the entry
                                // kind, because info, execute and event codes are separate enums;
                                // a code with no member prints as its number. The same text goes
                                // to strCommand and to the listing.
                                strCommand = ((WFSImplementation.WFSCDM.CDMInfoCommands)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCDMInfo(wfsResult, data));
                                break;
                            case BelvaNia.EntryType.Exe:
                                strCommand = ((WFSImplementation.WFSCDM.CDMExecuteCommands)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCDMCommand(wfsResult, data));
                                break;
                            case BelvaNia.EntryType.Event:
                                strCommand = ((WFSImplementation.WFSCDM.CDMMessages)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCDMEvent(wfsResult, data));
                                break;
                        }
                        break;
                    // Same dispatch as the CDM branch, using the CIM enums and decoders.
                    case BelvaNia.ServiceType.CIM:
                        switch (entryType)
                        {
                            case BelvaNia.EntryType.Info:
                                strCommand = ((WFSImplementation.WFSCIM.CIMInfoCommands)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCIMInfo(wfsResult, data));
                                break;
                            case BelvaNia.EntryType.Exe:
                                strCommand = ((WFSImplementation.WFSCIM.CIMExecuteCommands)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCIMCommand(wfsResult, data));
                                break;
                            case BelvaNia.EntryType.Event:
                                strCommand = ((WFSImplementation.WFSCIM.CIMMessages)wfsResult.dwCommandCode).ToString();
                                returnMessage.Add(string.Format("{0}", strCommand));
                                returnMessage.AddRange(DecodeReturningCIMEvent(wfsResult, data));
                                break;
                        }
                        break;
                }
            }
            catch {}
            // Reached on success and after a swallowed exception alike, so the caller always gets
            // an array, possibly holding only the header lines.
            return returnMessage.ToArray();
        }

        /// <summary>
        /// Selects a layout by the CIM info command code and formats its fields; codes with no case
        /// here return an empty list, which leaves the caller's listing with only header and
        /// command lines.
        /// </summary>
        private List<string> DecodeReturningCIMInfo(WFSImplementation.WFS.WFSRESULT wfsResult, byte[] data)
        {
            List<String> returnMessage = new List<string>();
            switch ((WFSImplementation.WFSCIM.CIMInfoCommands)wfsResult.dwCommandCode)
            {
                #region WFS_INF_CIM_STATUS
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_STATUS:
                    // The status structure is expected at the very start of the buffer.
                    WFSImplementation.WFSCIM.WFSCIMSTATUS status = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMSTATUS>(data, 0);
                    // The structure is treated as the extended form only when wDevicePosition
                    // holds a defined WFS_CIM_DEVICE_POSITION value; this flag decides both the
                    // lpszExtra offset and whether the trailing fields are printed.
                    bool isWFSCIMSTATUS_EX = Enum.IsDefined(typeof(WFSImplementation.WFSCIM.WFS_CIM_DEVICE_POSITION), (int)status.wDevicePosition);
                    returnMessage.Add(string.Empty);
                    returnMessage.Add(String.Format("fwDevice = {0}", (WFSImplementation.WFS.WFS_DEVICE_STATE)status.fwDevice));
                    returnMessage.Add(String.Format("fwSafeDoor = {0}", (WFSImplementation.WFSCIM.WFS_CIM_SAFE_DOOR_STATUS)status.fwSafeDoor));
                    returnMessage.Add(String.Format("fwAcceptor = {0}", (WFSImplementation.WFSCIM.WFS_CIM_ACCEPTOR_STATUS)status.fwAcceptor));
                    returnMessage.Add(String.Format("fwIntermediateStacker = {0}", (WFSImplementation.WFSCIM.WFS_CIM_IM_STACKER_STATUS)status.fwIntermediateStacker));
                    returnMessage.Add(String.Format("fwStackerItems = {0}", (WFSImplementation.WFSCIM.WFS_CIM_STACKER_ITEMS_STATUS)status.fwStackerItems));
                    returnMessage.Add(String.Format("fwBanknoteReader = {0}", (WFSImplementation.WFSCIM.WFS_CIM_NOTE_READER_STATUS)status.fwBanknoteReader));
                    // Any nonzero value of bDropBox prints "Yes", zero prints "No".
                    returnMessage.Add(String.Format("bDropBox = {0}", Convert.ToBoolean(Convert.ToInt32(status.bDropBox)) == true ? "Yes" : "No"));
                    if (status.lppPositions != IntPtr.Zero)
                    {
                        // Exactly two position entries are read, starting right after the status
                        // structure, whenever the positions pointer is nonzero; the pointer value
                        // itself is used only as a presence flag.
                        WFSImplementation.WFSCIM.WFSCIMINPOS[] inPositions = Utilities.BytesToStructureArray<WFSImplementation.WFSCIM.WFSCIMINPOS>(data, Marshal.SizeOf(status), 2);
                        for (int i = 0; i < inPositions.Length; i++)
                        {
                            returnMessage.Add(String.Format("fwPosition[{0}] = {1}", i, (WFSImplementation.WFS_CIM_POSITION)inPositions[i].fwPosition));
                            returnMessage.Add(String.Format("fwShutter[{0}] = {1}", i, (WFSImplementation.WFS_SHUTTER_STATE)inPositions[i].fwShutter));
                            returnMessage.Add(String.Format("fwPositionStatus[{0}] = {1}", i, (WFSImplementation.WFS_POSITION_STATUS)inPositions[i].fwPositionStatus));
                            returnMessage.Add(String.Format("fwTransport[{0}] = {1}", i, (WFSImplementation.WFS_TRANSPORT)inPositions[i].fwTransport));
                            returnMessage.Add(String.Format("fwTransportStatus[{0}] = {1}", i, (WFSImplementation.WFS_TRANSPORT_STATUS)inPositions[i].fwTransportStatus));
                        }
                    }
                    if (status.lpszExtra != IntPtr.Zero)
                    {
                        returnMessage.Add("lpszExtra=");
                        // With the extended form the strings start after the status structure plus
                        // the two position entries; otherwise the start is the WFSCIMSTATUS size
                        // minus 112 bytes.
                        int offset = (isWFSCIMSTATUS_EX ? Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTATUS)) + Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMINPOS)) * 2 : Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMSTATUS)) - 112);
                        string[] status_lpszExtra = Utilities.BytesToStringArray(data, offset, 0);
                        // A null result adds nothing beyond the "lpszExtra=" header line already
                        // written.
                        if (status_lpszExtra != null)
                            foreach (string lpszExtra in status_lpszExtra)
                                returnMessage.Add(lpszExtra);
                    }
                    // Guide lights, device position and power-save recovery time are printed only
                    // for the extended form, because the earlier check found their field holding a
                    // meaningful value.
                    if (isWFSCIMSTATUS_EX)
                    {
                        for (int i = 0; i < status.dwGuidLights.Length; i++)
                        {
                            // Each guide light is printed as eight hex digits, so a value of 255
                            // prints as 0x000000FF.
                            returnMessage.Add(string.Format("dwGuidLights[{0}] = 0x{1:X8}", i, status.dwGuidLights[i]));
                        }
                        returnMessage.Add(string.Format("wDevicePosition = {0}", (WFSImplementation.WFSCIM.WFS_CIM_DEVICE_POSITION)status.wDevicePosition));
                        returnMessage.Add(string.Format("usPowerSaveRecoveryTime = {0}", status.usPowerSaveRecoveryTime));
                    }
                    break;
                #endregion
                #region WFS_INF_CIM_BANKNOTE_TYPES
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_BANKNOTE_TYPES:
                    // The list header sits at offset 0; its count says how many note type entries
                    // follow it.
                    WFSImplementation.WFSCIM.WFSCIMNOTETYPELIST notetypelist = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMNOTETYPELIST>(data, 0);
                    returnMessage.Add(string.Format("usNumOfNoteTypes = {0}", notetypelist.usNumOfNoteTypes));
                    // With a count of zero only the count line is written and no table header
                    // appears.
                    if (notetypelist.usNumOfNoteTypes > 0)
                    {
                        returnMessage.Add("NoteID\tCurrencyID\tValue\tConfigured");
                        // Reads usNumOfNoteTypes entries packed directly after the list header.
                        WFSImplementation.WFSCIM.WFSCIMNOTETYPE[] NoteTypes = Utilities.BytesToStructureArray<WFSImplementation.WFSCIM.WFSCIMNOTETYPE>(data, Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTETYPELIST)), notetypelist.usNumOfNoteTypes);
                        foreach (WFSImplementation.WFSCIM.WFSCIMNOTETYPE noteType in NoteTypes)
                        {
                            // Note ID prints as four hex digits, the currency bytes are decoded as
                            // ASCII text, and bConfigured prints as True or False.
                            returnMessage.Add(string.Format("0x{0:X4}\t{1}\t{2}\t{3}", noteType.usNoteID, Encoding.ASCII.GetString(noteType.cCurrencyID), noteType.ulValues, Convert.ToBoolean(noteType.bConfigured)));
                        }
                    }
                    break;
                #endregion
                #region WFS_INF_CIM_CASH_UNIT_INFO
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_CASH_UNIT_INFO:
                    WFSImplementation.WFSCIM.WFSCIMCASHINFO cashunitinfo = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMCASHINFO>(data, 0);
                    // The list is passed by ref so the cash-unit lines are appended to the same
                    // list this method returns.
                    DecodeCIMCashUnitInfos(data, cashunitinfo, ref returnMessage);
                    break;
                #endregion
                #region WFS_INF_CIM_CAPABILITIES
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_CAPABILITIES:
                    WFSImplementation.WFSCIM.WFSCIMCAPS cimcaps = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMCAPS>(data, 0);
                    // The capability structure is flattened into field-name/value-string pairs;
                    // the switch below chooses formatting by field name, so renaming a structure
                    // field silently drops it to the default branch.
                    List<KeyValuePair<string, string>> cap_properties = Utilities.GetAllProperties(cimcaps);
                    returnMessage.Add("");
                    foreach (KeyValuePair<string, string> property in cap_properties)
                    {
                        string field_name = property.Key;
                        switch(field_name)
                        {
                            // These fields are boolean flags: any nonzero value prints "Yes", zero
                            // prints "No".
                            case "bCompound":
                            case "bShutter":
                            case "bShutterControl":
                            case "bSafeDoor":
                            case "bCashBox":
                            case "bRefill":
                            case "bItemsTakenSensor":
                            case "bItemsInsertedSensor":
                            case "bCompareSignatures":
                            case "bPowerSaveControl":
                            case "bReplenish":
                            case "bDeviceLockControl":
                            case "bMixedDepositAndRollback":
                            case "bAntiFraudModule":
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, (Convert.ToBoolean(Convert.ToInt32(property.Value)) ? "Yes" : "No")));
                                break;
                            case "fwType":
                                // Enum.Parse accepts the numeric string, so a defined value prints
                                // by name and an undefined one prints as the number.
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_DEVICE_TYPE), property.Value).ToString()));
                                break;
                            case "fwRetractAreas":
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS), property.Value)));
                                break;
                            case "wMixMode":
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_CAPS_MIX_MODE), property.Value)));
                                break;
                            case "dwItemInfoTypes":
                                // Each enum member whose bits overlap the field is listed,
                                // comma-separated. For example, with members 1, 2 and 4 and a
                                // field value of 5, the first and third names are printed.
                                UInt32 dwItemInfoTypes = Convert.ToUInt32(property.Value);
                                string strItemInfoTypes = string.Empty;
                                foreach (object value in Enum.GetValues(typeof(WFSImplementation.WFSCIM.WFS_CIM_ITEM_INFO_TYPE)))
                                {
                                    // A member whose value is zero can never match, so a field of
                                    // 0 prints an empty value.
                                    if ((Convert.ToUInt32(value) & dwItemInfoTypes) > 0)
                                        strItemInfoTypes += (string.IsNullOrEmpty(strItemInfoTypes) ? value.ToString() : string.Format(", {0}", value.ToString()));
                                }
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, strItemInfoTypes));
                                break;
                            case "fwExchangeType":
                                UInt32 fwExchangeType = Convert.ToUInt32(property.Value);
                                string str_fwExchangeType = string.Empty;
                                foreach (object value in Enum.GetValues(typeof(WFSImplementation.WFSCIM.WFS_CIM_EXCHANGE_TYPE)))
                                {
                                    if ((Convert.ToUInt32(value) & fwExchangeType) > 0)
                                        str_fwExchangeType += (string.IsNullOrEmpty(str_fwExchangeType) ? value.ToString() : string.Format(", {0}", value.ToString()));
                                }
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, str_fwExchangeType));
                                break;
                            case "fwPositions":
                                uint fwPositions = Convert.ToUInt32(property.Value);
                                string str_fwPositions = string.Empty;
                                foreach (object value in Enum.GetValues(typeof(WFSImplementation.WFS_CIM_POSITION)))
                                {
                                    if ((Convert.ToUInt32(value) & fwPositions) > 0)
                                        str_fwPositions += (string.IsNullOrEmpty(str_fwPositions) ? value.ToString() : string.Format(", {0}", value.ToString()));
                                }
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, str_fwPositions));
                                break;
                            // Both retract-action fields share one enum, so they are formatted
                            // identically.
                            case "fwRetractTransportActions":
                            case "fwRetractStackerActions":
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_RETRACT_ACTIONS), property.Value)));
                                break;
                            // The "lpszExtra = " line is always written; the strings are read only
                            // when the pointer is nonzero, starting right after the capability
                            // structure, and each is indented with a tab.
                            case "lpszExtra":
                                returnMessage.Add("lpszExtra = ");
                                if (cimcaps.lpszExtra != IntPtr.Zero)
                                {
                                    string[] lpszExtra = Utilities.BytesToStringArray(data, Marshal.SizeOf(cimcaps), 0);
                                    if (lpszExtra != null)
                                    {
                                        foreach (string extra in lpszExtra)
                                            returnMessage.Add(string.Format("\t{0}", extra));
                                    }
                                }
                                break;
                            // The flattened property value is ignored here; each array element is
                            // read straight from the structure.
                            case "dwGuidLights":
                                for (int i = 0; i < cimcaps.dwGuidLights.Length; i++)
                                {
                                    returnMessage.Add(string.Format("dwGuidLights[{0}] = 0x{1:X8}", i, cimcaps.dwGuidLights[i]));
                                }
                                break;
                            case "wClass":
                                // The device class is parsed from its numeric string, so unknown
                                // classes print as numbers.
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFS_DEVICE_CLASS), property.Value).ToString()));
                                break;
                            // Fields without a dedicated case are printed exactly as
                            // GetAllProperties rendered them.
                            default:
                                returnMessage.Add(string.Format("{0} = {1}", property.Key, property.Value));
                                break;
                        }
                    }
                    break;
                #endregion
                #region WFS_INF_CIM_POSITION_CAPABILITIES
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_POSITION_CAPABILITIES:
                    // The header is at offset 0, and its pointer field is checked only to see
                    // whether entries follow.
                    WFSImplementation.WFSCIM.WFSCIMPOSCAPABILITIES poscaps = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMPOSCAPABILITIES>(data, 0);
                    if (poscaps.lppPosCapabilities != IntPtr.Zero)
                    {
                        returnMessage.Add("");
                        // Exactly two position-capability entries are read right after the header.
                        WFSImplementation.WFSCIM.WFSCIMPOSCAPS[] poscpas = Utilities.BytesToStructureArray<WFSImplementation.WFSCIM.WFSCIMPOSCAPS>(data, Marshal.SizeOf(
                                    typeof(WFSImplementation.WFSCIM.WFSCIMPOSCAPABILITIES)), 2);
                        foreach (WFSImplementation.WFSCIM.WFSCIMPOSCAPS poscap in poscpas)
                        {
                            // Each entry is flattened and printed separately; the lines of one
                            // entry directly follow those of the previous one with no separator.
                            List<KeyValuePair<string, string>> poscpas_properties = Utilities.GetAllProperties(poscap);
                            foreach (KeyValuePair<string, string> property in poscpas_properties)
                            {
                                string field_name = property.Key;
                                switch (field_name)
                                {
                                    case "bShutterControl":
                                    case "bItemsTakenSensor":
                                    case "bItemsInsertedSensor":
                                        returnMessage.Add(string.Format("{0} = {1}", property.Key, (Convert.ToBoolean(Convert.ToInt32(property.Value)) ? "Yes" : "No")));
                                        break;
                                    case "fwPosition":
                                        returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFS_CIM_POSITION), property.Value)));
                                        break;
                                    case "fwUsage":
                                        // Set usage bits are joined as "Name, " each, and the
                                        // trailing separator is removed below. For example, two
                                        // matching members give "A, B, " trimmed to "A, B".
                                        ushort fwUsage = Convert.ToUInt16(property.Value);
                                        string strUsage = string.Empty;
                                        foreach (object value in Enum.GetValues(typeof(WFSImplementation.WFSCIM.WFS_CIM_POS_CAP_USAGE)))
                                        {
                                            if (((ushort)((WFSImplementation.WFSCIM.WFS_CIM_POS_CAP_USAGE)value) & fwUsage) > 0)
                                                strUsage += string.Format("{0}, ", value.ToString());
                                        }
                                        // The guard keeps Substring from running on an empty
                                        // string when no usage bit matched.
                                        if (strUsage.Length > 0)
                                            strUsage = strUsage.Substring(0, strUsage.Length - 2);
                                        returnMessage.Add(string.Format("{0} = {1}", property.Key, strUsage));
                                        break;
                                    case "fwRetractAreas":
                                        returnMessage.Add(string.Format("{0} = {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCIM.WFS_CIM_RETRACT_AREAS), property.Value)));
                                        break;
                                    // Extra strings are not printed for position capabilities.
                                    case "lpszExtra":
                                        break;
                                    default:
                                        returnMessage.Add(string.Format("{0} = {1}", property.Key, property.Value));
                                        break;
                                }

                            }
                        }
                    }
                    break;
                #endregion
                #region WFS_INF_CIM_CASH_IN_STATUS
                case WFSImplementation.WFSCIM.CIMInfoCommands.WFS_INF_CIM_CASH_IN_STATUS:
                    // The cash-in status structure is at offset 0; a nonzero note-number list is
                    // then read from the bytes after it.
                    WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS cashInStatus = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS>(data, 0);
                    returnMessage.Add(string.Empty);
                    returnMessage.Add(string.Format("wStatus = {0}", (WFSImplementation.WFSCIM.WFS_CIM_CASHIN_STATUS)cashInStatus.wStatus));
                    returnMessage.Add(string.Format("usNumOfRefused = {0}", cashInStatus.usNumOfRefused));
                    // A positive pointer value is taken to mean that a note-number list follows
                    // the status structure.
                    if (cashInStatus.lpNoteNumberList > 0)
                    {
                        // The list header is read immediately after the cash-in status structure.
                        WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST notesNumberList = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST>(data, Marshal.SizeOf(
                                                                                            typeof(WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS)));
                        if (notesNumberList.usNumOfNoteNumbers > 0)
                        {
                            returnMessage.Add("NoteID\tCount");
                            // The entries are read at an offset equal to the WFSCIMNOTETYPELIST
                            // size plus the WFSCIMCASHINSTATUS size, and usNumOfNoteNumbers of
                            // them are read.
                            WFSImplementation.WFSCIM.WFSCIMNOTENUMBER[] notesNumber = Utilities.BytesToStructureArray<WFSImplementation.WFSCIM.WFSCIMNOTENUMBER>(data,
                                                                                            Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMNOTETYPELIST)) +
                                                                                            Marshal.SizeOf(typeof(WFSImplementation.WFSCIM.WFSCIMCASHINSTATUS)), notesNumberList.usNumOfNoteNumbers);
                            foreach (WFSImplementation.WFSCIM.WFSCIMNOTENUMBER notesNum in notesNumber)
                                returnMessage.Add(string.Format("0x{0:X4}\t{1}", notesNum.usNoteID, notesNum.ulCount));
                        }
                    }
                    break;
                #endregion
            }
            return returnMessage;
        }

        /// <summary>
        /// Selects a layout by the CDM info command code; codes with no case return an empty list.
        /// </summary>
        private List<string> DecodeReturningCDMInfo(WFSImplementation.WFS.WFSRESULT wfsResult, byte[] data)
        {
            List<String> returnMessage = new List<string>();
            switch ((WFSImplementation.WFSCDM.CDMInfoCommands)wfsResult.dwCommandCode)
            {
                #region WFS_INF_CDM_STATUS
                // Unlike the CIM status, device position, power-save time and guide lights are
                // always printed here, with no extended-form check.
                case WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_STATUS:
                    WFSImplementation.WFSCDM.WFSCDMSTATUS cdmstatus = Utilities.BytesToStructure<WFSImplementation.WFSCDM.WFSCDMSTATUS>(data, 0);
                    returnMessage.Add(string.Empty);
                    returnMessage.Add(String.Format("fwDevice = {0}", (WFSImplementation.WFS.WFS_DEVICE_STATE)cdmstatus.fwDevice));
                    returnMessage.Add(String.Format("fwSafeDoor = {0}", (WFSImplementation.WFS_SAFE_DOOR)cdmstatus.fwSafeDoor));
                    returnMessage.Add(String.Format("fwDispenser = {0}", (WFSImplementation.WFS_DISPENSER)cdmstatus.fwDispenser));
                    returnMessage.Add(String.Format("fwIntermediateStacker = {0}", (WFSImplementation.WFSCDM.WFS_CDM_IM_STACKER)cdmstatus.fwIntermediateStacker));
                    returnMessage.Add(String.Format("wDevicePosition = {0}", (WFSImplementation.WFSCDM.WFS_CDM_DEVICE_POS)cdmstatus.wDevicePosition));
                    returnMessage.Add(String.Format("usPowerSaveRecoveryTime = {0}", cdmstatus.usPowerSaveRecoveryTime));
                    if (cdmstatus.lppPositions != IntPtr.Zero)
                    {
                        // One output position entry is read right after the status structure when
                        // the positions pointer is nonzero.
                        WFSImplementation.WFSCDM.WFSCDMOUTPOS[] outPositions = Utilities.BytesToStructureArray<WFSImplementation.WFSCDM.WFSCDMOUTPOS>(data, Marshal.SizeOf(cdmstatus), 1);
                        for (int i = 0; i < outPositions.Length; i++)
                        {
                            returnMessage.Add(String.Format("fwPosition[{0}] = {1}", i, (WFSImplementation.WFS_CDM_POSITION)outPositions[i].fwPosition));
                            returnMessage.Add(String.Format("fwShutter[{0}] = {1}", i, (WFSImplementation.WFS_SHUTTER_STATE)outPositions[i].fwShutter));
                            returnMessage.Add(String.Format("fwPositionStatus[{0}] = {1}", i, (WFSImplementation.WFS_POSITION_STATUS)outPositions[i].fwPositionStatus));
                            returnMessage.Add(String.Format("fwTransport[{0}] = {1}", i, (WFSImplementation.WFS_TRANSPORT)outPositions[i].fwTransport));
                            returnMessage.Add(String.Format("fwTransportStatus[{0}] = {1}", i, (WFSImplementation.WFS_TRANSPORT_STATUS)outPositions[i].fwTransportStatus));
                        }
                    }
                    if (cdmstatus.lpszExtra != IntPtr.Zero)
                    {
                        returnMessage.Add("lpszExtra=");
                        // The extra strings are expected after the status structure and one output
                        // position entry; this offset is used even when the positions pointer was
                        // zero.
                        string[] status_lpszExtra = Utilities.BytesToStringArray(data, Marshal.SizeOf(cdmstatus) + Marshal.SizeOf(typeof(WFSImplementation.WFSCDM.WFSCDMOUTPOS)), 0);
                        if (status_lpszExtra != null)
                            foreach (string lpszExtra in status_lpszExtra)
                                returnMessage.Add(lpszExtra);
                    }
                    // Every guide light is printed as eight hex digits, in array order.
                    for (int i = 0; i < cdmstatus.dwGuidLights.Length; i++)
                    {
                        returnMessage.Add(string.Format("dwGuidLights[{0}] = 0x{1:X8}", i, cdmstatus.dwGuidLights[i]));
                    }
                    break;
                #endregion
                #region WFS_INF_CDM_CAPABILITIES
                case WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_CAPABILITIES:
                    // Formatted like the CIM capabilities, but with "name: value" lines instead of
                    // "name = value".
                    WFSImplementation.WFSCDM.WFSCDMCAPS cdmcaps = Utilities.BytesToStructure<WFSImplementation.WFSCDM.WFSCDMCAPS>(data, 0);
                    List<KeyValuePair<string, string>> cap_properties = Utilities.GetAllProperties(cdmcaps);
                    returnMessage.Add("");
                    foreach (KeyValuePair<string, string> property in cap_properties)
                    {
                        string field_name = property.Key;
                        switch(field_name)
                        {
                            // These flags print "Yes" for any nonzero value and "No" for zero.
                            case "bCompound":
                            case "bShutter":
                            case "bShutterControl":
                            case "bSafeDoor":
                            case "bCashBox":
                            case "bItemsTakenSensor":
                            case "bIntermediateStacker":
                            case "bPowerSaveControl":
                            case "bPrepareDispense":
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, (Convert.ToBoolean(Convert.ToInt32(property.Value)) ? "Yes" : "No")));
                                break;
                            case "fwType":
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCDM.WFS_CDM_DEVICE_TYPE), property.Value).ToString()));
                                break;
                            case "fwRetractAreas":
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCDM.WFS_CDM_RETRACT_AREAS), property.Value).ToString()));
                                break;
                            case "fwRetractTransportActions":
                            case "fwRetractStackerActions":
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFSCDM.WFS_CDM_RETRACT_ACTIONS), property.Value).ToString()));
                                break;
                            case "fwExchangeType":
                                UInt32 fwExchangeType = Convert.ToUInt32(property.Value);
                                string str_fwExchangeType = string.Empty;
                                // Matching exchange-type members are joined with ", "; a value
                                // with no matching nonzero member prints empty.
                                foreach(object value in Enum.GetValues(typeof(WFSImplementation.WFSCDM.WFS_CDM_EXCHANGE_TYPE)))
                                {
                                    if ((Convert.ToUInt32(value) & fwExchangeType) > 0)
                                        str_fwExchangeType += (string.IsNullOrEmpty(str_fwExchangeType) ? value.ToString() : string.Format(", {0}", value.ToString()));
                                }
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, str_fwExchangeType));
                                break;
                            case "fwPositions":
                                UInt32 fwPositions = Convert.ToUInt32(property.Value);
                                string str_fwPositions = string.Empty;
                                // Positions are expanded through WFS_CDM_POSITION, so each set bit
                                // matching a member contributes its name.
                                foreach(object value in Enum.GetValues(typeof(WFSImplementation.WFS_CDM_POSITION)))
                                {
                                    if ((Convert.ToUInt32(value) & fwPositions) > 0)
                                        str_fwPositions += (string.IsNullOrEmpty(str_fwPositions) ? value.ToString() : string.Format(", {0}", value.ToString()));
                                }
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, str_fwPositions));
                                break;
                            case "lpszExtra":
                                returnMessage.Add("lpszExtra = ");
                                if (cdmcaps.lpszExtra != IntPtr.Zero)
                                {
                                    // The strings are read right after the capability structure,
                                    // only when the pointer is nonzero.
                                    string[] lpszExtra = Utilities.BytesToStringArray(data, Marshal.SizeOf(cdmcaps), 0);
                                    if (lpszExtra != null)
                                    {
                                        foreach (string extra in lpszExtra)
                                            returnMessage.Add(string.Format("\t{0}", extra));
                                    }
                                }
                                break;
                            case "dwGuidLights":
                                for (int i = 0; i < cdmcaps.dwGuidLights.Length; i++)
                                {
                                    returnMessage.Add(string.Format("dwGuidLights[{0}] = 0x{1:X8}", i, cdmcaps.dwGuidLights[i]));
                                }
                                break;
                            case "wClass":
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, Enum.Parse(typeof(WFSImplementation.WFS_DEVICE_CLASS), property.Value).ToString()));
                                break;
                            default:
                                returnMessage.Add(string.Format("{0}: {1}", property.Key, property.Value));
                                break;
                        }
                    }
                    break;
                #endregion
                #region WFS_INF_CDM_CASH_UNIT_INFO
                case WFSImplementation.WFSCDM.CDMInfoCommands.WFS_INF_CDM_CASH_UNIT_INFO:
                    WFSImplementation.WFSCDM.WFSCDMCUINFO cashunitinfo = Utilities.BytesToStructure<WFSImplementation.WFSCDM.WFSCDMCUINFO>(data, 0);
                    // The list is passed by ref so the cash-unit lines land in the list returned
                    // below.
                    DecodeCDMCashUnitInfos(data, cashunitinfo, ref returnMessage);
                    break;
                #endregion
            }
            return returnMessage;
        }

        /// <summary>
        /// Decodes the output data of CIM execute commands; commands without a case return an empty
        /// list.
        /// </summary>
        private List<string> DecodeReturningCIMCommand(WFSImplementation.WFS.WFSRESULT wfsResult, byte[] data)
        { List<String> returnMessage = new List<string>();
            switch ((WFSImplementation.WFSCIM.CIMExecuteCommands)wfsResult.dwCommandCode)
            {
                #region WFS_CMD_CIM_CASH_IN
                case WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN:
                    // The note-number list header is at offset 0, and a count of zero produces no
                    // lines at all.
                    WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST notesNumberList = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMNOTENUMBERLIST>(data, 0);
                    if (notesNumberList.usNumOfNoteNumbers > 0)
                    {
                        returnMessage.Add(string.Empty);
                        returnMessage.Add("NoteID\tCount");
                        // The entries are read starting at the size of WFSCIMNOTETYPELIST, and
                        // usNumOfNoteNumbers of them are read.
                        WFSImplementation.WFSCIM.WFSCIMNOTENUMBER[] notesNumber = Utilities.BytesToStructureArray<WFSImplementation.WFSCIM.WFSCIMNOTENUMBER>(data, Marshal.SizeOf(
                            typeof(WFSImplementation.WFSCIM.WFSCIMNOTETYPELIST)), notesNumberList.usNumOfNoteNumbers);
                        foreach (WFSImplementation.WFSCIM.WFSCIMNOTENUMBER notesNum in notesNumber)
                            returnMessage.Add(string.Format("0x{0:X4}\t{1}", notesNum.usNoteID, notesNum.ulCount));
                    }
                    break;
                #endregion
                #region WFS_CMD_CIM_CASH_IN_END
                case WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_CASH_IN_END:
                // Cash-in end and start exchange both return cash-unit information, so they share
                // one decoding path.
                case WFSImplementation.WFSCIM.CIMExecuteCommands.WFS_CMD_CIM_START_EXCHANGE:
                    WFSImplementation.WFSCIM.WFSCIMCASHINFO cashunitinfo = Utilities.BytesToStructure<WFSImplementation.WFSCIM.WFSCIMCASHINFO>(data, 0);
                    DecodeCIMCashUnitInfos(data, cashunitinfo, ref returnMessage);
                    break;
                    #endregion
            }
            return returnMessage;
        }
    }
}
