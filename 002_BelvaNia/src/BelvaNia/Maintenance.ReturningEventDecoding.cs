/*
 * Turns the raw byte payloads returned with XFS cash-in (CIM) and cash-dispenser (CDM) results
 * into lists of readable text lines. Each of the three methods casts wfsResult.dwCommandCode to an
 * enum and switches on it. It reads the leading fixed structure from data with
 * Utilities.BytesToStructure and expects any data that structure points to to sit in data right
 * after it, so pointer fields are only compared with zero and never followed. Most decoded cases
 * start the list with an empty line, then "name = value" lines, indenting nested members by two
 * spaces. Cash-unit details go to the DecodeCIMCashUnitInfo, DecodeCDMCashUnitInfo and
 * DecodeCDMCashUnitInfos helpers, which get the same list by ref.
 */
using DLib;
using BelvaNia.Properties;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WFSImplementation;
using static WFSImplementation.WFS;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Decodes the payload of a CIM event into text. A code with no case, or with an empty case
        /// such as WFS_SRVE_CIM_TELLERINFOCHANGED, returns an empty list rather than throwing.
        /// </summary>
        private List<string> DecodeReturningCIMEvent(WFSRESULT wfsResult, byte[] data)
        {
            List<string> output = new List<string>();

            // Casting a numeric field to a WFSCIM enum inside an interpolated string prints the
            // member name when the value is defined and the plain number otherwise, so unknown
            // values still appear in the output.
            switch ((WFSCIM.CIMMessages)wfsResult.dwCommandCode)
            {
                case WFSCIM.CIMMessages.WFS_USRE_CIM_CASHUNITTHRESHOLD:
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_CASHUNITINFOCHANGED:
                    output.Add(string.Empty);
                    // Both threshold and info-changed events carry cash-unit info at the very
                    // start of data, hence offset 0.
                    DecodeCIMCashUnitInfo(data, ref output, 0);
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_ITEMSTAKEN:
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_ITEMSPRESENTED:
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_ITEMSINSERTED:
                    // The three item events share one position layout, so a single decode serves
                    // all of them.
                    WFSCIMPOSITIONINFO posInfo = Utilities.BytesToStructure<WFSCIMPOSITIONINFO>(data);
                    output.Add(string.Empty);
                    output.Add($"fwDevice = {(WFSCIM.WFS_CIM_POS_TYPE)posInfo.wPosition}");
                    output.Add($"wAdditionalBunches = {(WFSCIM.WFS_CIM_POS_INFO_BUNCH)posInfo.wAdditionalBunches}");
                    output.Add($"usBunchesRemaining = {posInfo.usBunchesRemaining}");
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_INPUTREFUSE:
                    // The payload is a single ushort reason at offset 0, not a structure.
                    ushort reason = Utilities.BytesToStructure<ushort>(data);
                    output.Add(string.Empty);
                    output.Add($"lpusReason = {(WFSCIM.WFS_CIM_INPUTREFUSE_REASON)reason}");
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_CASHUNITERROR:
                    WFSCIMCUERROR cuError = Utilities.BytesToStructure<WFSCIMCUERROR>(data);
                    output.Add(string.Empty);
                    output.Add($"wFailure = {(WFSCIM.WFS_CIM_CUERROR)cuError.wFailure}");
                    // The cash-unit info follows the fixed error structure in data, so the helper
                    // starts reading at Marshal.SizeOf(cuError). The failure line is written first
                    // so it precedes the unit details.
                    DecodeCIMCashUnitInfo(data, ref output, Marshal.SizeOf(cuError));
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_COUNTS_CHANGED:
                    WFSCIMCOUNTSCHANGED countsChanged = Utilities.BytesToStructure<WFSCIMCOUNTSCHANGED>(data);
                    output.Add(string.Empty);
                    output.Add($"usCount = {countsChanged.usCount}");
                    // The unit-number list is stored straight after the fixed structure. For
                    // usCount = 3 it reads three ushorts from that offset and writes lines
                    // "lpusCUNumList[0]\t…" through "lpusCUNumList[2]\t…".
                    int numberListOffset = Marshal.SizeOf(countsChanged);
                    // A zero pointer or zero count means no list was sent, and only the count line
                    // is written.
                    if (countsChanged.lpusCUNumList != IntPtr.Zero && countsChanged.usCount > 0)
                    {
                        ushort[] numberList = Utilities.BytesToStructureArray<ushort>(data, numberListOffset, countsChanged.usCount);
                        for (int i = 0; i < numberList.Length; i++)
                        {
                            output.Add($"lpusCUNumList[{i}]\t{numberList[i]}");
                        }
                    }
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_NOTEERROR:
                    ushort noteError = Utilities.BytesToStructure<ushort>(data);
                    output.Add(string.Empty);
                    output.Add($"lpusReason = {(WFSCIM.WFS_CIM_NOTE_ERROR)noteError}");
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_MEDIADETECTED:
                    WFSCIMITEMPOSITION itemPosition = Utilities.BytesToStructure<WFSCIMITEMPOSITION>(data);
                    output.Add(string.Empty);
                    output.Add($"usNumber = {itemPosition.usNumber}");
                    output.Add($"fwOutputPosition = {(WFSCIM.WFS_CIM_POS_TYPE)itemPosition.fwOutputPosition}");
                    if (itemPosition.lpRetractArea != IntPtr.Zero)
                    {
                        // The retract-area structure is read from the bytes that follow the
                        // item-position structure. It is only read when the pointer field is
                        // non-zero, which marks that it was supplied.
                        WFSCIMRETRACT retractArea = Utilities.BytesToStructure<WFSCIMRETRACT>(data, Marshal.SizeOf(itemPosition));
                        output.Add("lpRetractArea");
                        output.Add($"  fwOutputPosition = {(WFSCIM.WFS_CIM_POS_TYPE)retractArea.fwOutputPosition}");
                        output.Add($"  usRetractArea = {(WFSCIM.WFS_CIM_RETRACT_AREAS)retractArea.usRetractArea}");
                        output.Add($"  usIndex = {retractArea.usIndex}");
                    }
                    else
                    {
                        // A zero pointer is shown explicitly as 0, so the output records that no
                        // retract area came with the event.
                        output.Add($"lpRetractArea = 0");
                    }
                    break;
                // The payload is a run of P6 info records, each optionally followed by a
                // note-number list header and its note-number array. offset walks through them in
                // that order.
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_INPUT_P6:
                    int offset = 0;
                    int summaryIndex = 0;
                    output.Add(string.Empty);
                    // The loop stops as soon as a whole P6 info record no longer fits in the
                    // remaining bytes, so a truncated tail is ignored.
                    while (offset + Marshal.SizeOf(typeof(WFSCIM.WFSCIMP6INFO)) <= data.Length)
                    {
                        WFSCIMP6INFO p6ItemInfoSummary = Utilities.BytesToStructure<WFSCIMP6INFO>(data, offset);
                        // A record with level 0 or a zero list pointer ends the scan.
                        if (p6ItemInfoSummary.usLevel == 0 || p6ItemInfoSummary.lpNoteNumberList == IntPtr.Zero)
                        {
                            break;
                        }

                        // offset now points at the note-number list header, which follows the
                        // record.
                        offset += Marshal.SizeOf(p6ItemInfoSummary);

                        output.Add($"WFSCIMITEMINFOSUMMARY[{summaryIndex}]");
                        output.Add($"usLevel = {(WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL)p6ItemInfoSummary.usLevel}");
                        output.Add($"usNumOfSignatures = {(WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL)p6ItemInfoSummary.usNumOfSignatures}");
                        if (p6ItemInfoSummary.lpNoteNumberList != IntPtr.Zero)
                        {
                            output.Add("lpNoteNumberList");
                            WFSCIMNOTENUMBERLIST noteNumberList = Utilities.BytesToStructure<WFSCIMNOTENUMBERLIST>(data, offset);
                            // After the header, offset points at the array of note numbers.
                            offset += Marshal.SizeOf(noteNumberList);

                            if (noteNumberList.lppNoteNumber != IntPtr.Zero && noteNumberList.usNumOfNoteNumbers > 0)
                            {
                                WFSCIMNOTENUMBER[] noteNumbers = Utilities.BytesToStructureArray<WFSCIMNOTENUMBER>(
                                        data, offset, noteNumberList.usNumOfNoteNumbers);
                                for (int iNoteNumber = 0; iNoteNumber < noteNumbers.Length; iNoteNumber++)
                                {
                                    // Note IDs are printed as four hex digits, so an ID of 26
                                    // appears as 0x001A.
                                    output.Add($"  usNoteID\t0x{noteNumbers[iNoteNumber].usNoteID:X4}");
                                    output.Add($"  ulCount\t{noteNumbers[iNoteNumber].ulCount}");
                                }

                                // Skips the whole array so the next record is read from the right
                                // place. With records of S bytes, list headers of L bytes and two
                                // note numbers of N bytes each, the second record starts at S + L
                                // + 2N.
                                offset += Marshal.SizeOf(typeof(WFSCIM.WFSCIMNOTENUMBER)) *
                                    noteNumberList.usNumOfNoteNumbers;
                            }
                        }
                        else
                        {
                            output.Add($"lpNoteNumberList = 0");
                        }
                        summaryIndex++;
                    }
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_INFO_AVAILABLE:
                    // The payload begins with a short count of summaries. A count of zero or below
                    // writes only the blank line.
                    short p6SummaryCount = Utilities.BytesToStructure<short>(data);
                    // Summaries start right after the count, at offset 2 (the size of a short).
                    // With a count of 2 they are read at 2 and 2 + the summary size.
                    int cimPosition = Marshal.SizeOf(typeof(short));
                    output.Add(string.Empty);
                    for (int i = 0; i < p6SummaryCount; i++)
                    {
                        WFSCIMITEMINFOSUMMARY itemInfoSummary = Utilities.BytesToStructure<WFSCIM.WFSCIMITEMINFOSUMMARY>(data, cimPosition);
                        output.Add($"WFSCIMITEMINFOSUMMARY[{i}]");
                        output.Add($"usLevel = {(WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL)itemInfoSummary.usLevel}");
                        output.Add($"usNumOfItems = {itemInfoSummary.usNumOfItems}");
                        cimPosition += Marshal.SizeOf(itemInfoSummary);
                    }
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_DEVICEPOSITION:
                    WFSCIMDEVICEPOSITION devicePosition = Utilities.BytesToStructure<WFSCIMDEVICEPOSITION>(data);
                    output.Add(string.Empty);
                    output.Add($"wPosition = {(WFSCIM.WFS_CIM_DEVICE_POSITION)devicePosition.wPosition}");
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_POWER_SAVE_CHANGE:
                    WFSCIMPOWERSAVECHANGE powerSaveChange = Utilities.BytesToStructure<WFSCIM.WFSCIMPOWERSAVECHANGE>(data);
                    output.Add(string.Empty);
                    output.Add($"usPowerSaveRecoveryTime = {powerSaveChange.usPowerSaveRecoveryTime}");
                    break;
                case WFSCIM.CIMMessages.WFS_SYSE_HARDWARE_ERROR:
                    // The hardware-error layout is the fixed structure, then an optional
                    // logical-name block, an optional app-ID block and the description bytes, in
                    // that order. offset follows that sequence.
                    WFSSYSEHARDWAREERROR systemHardwareError = Utilities.BytesToStructure<WFSSYSEHARDWAREERROR>(data);
                    output.Add(string.Empty);
                    // offset is declared in the WFS_EXEE_CIM_INPUT_P6 section. Switch sections
                    // share one scope, so it is assigned afresh here before use, and moving or
                    // renaming either section needs care.
                    offset = Marshal.SizeOf(systemHardwareError);
                    if (systemHardwareError.lpszLogicalName != IntPtr.Zero)
                    {
                        byte[] logicalName = new byte[32];
                        Buffer.BlockCopy(data, offset, logicalName, 0, 16);
                        // Null characters are stripped so padding in the fixed-size block does not
                        // reach the text.
                        string logicalNameStr = System.Text.Encoding.ASCII.GetString(logicalName).Replace("\0", string.Empty);
                        output.Add($"lpszLogicalName = {logicalNameStr}");
                        // A block that is present occupies 32 bytes, so the next item starts 32
                        // bytes further on. An absent block takes no space.
                        offset += 32;
                    }
                    if (systemHardwareError.lpszAppID != IntPtr.Zero)
                    {
                        byte[] appId = new byte[32];
                        Buffer.BlockCopy(data, offset, appId, 0, 16);
                        string appIdStr = System.Text.Encoding.ASCII.GetString(appId).Replace("\0", string.Empty);
                        output.Add($"lpszAppID = {appIdStr}");
                        offset += 32;
                    }
                    output.Add($"dwAction = {(WFS_HW_ERROR_ACTIONS)systemHardwareError.dwAction}");
                    output.Add($"dwSize = {systemHardwareError.dwSize}");
                    output.Add("lpbDescription");
                    // Description bytes are copied only when a size is given and the pointer is
                    // non-zero. Buffer.BlockCopy throws ArgumentException if data holds fewer than
                    // dwSize bytes after offset.
                    if (systemHardwareError.dwSize > 0 && systemHardwareError.lpbDescription != IntPtr.Zero)
                    {
                        byte[] descriptionBytes = new byte[systemHardwareError.dwSize];
                        Buffer.BlockCopy(data, offset, descriptionBytes, 0, systemHardwareError.dwSize);
                        string descriptionText = System.Text.Encoding.ASCII.GetString(descriptionBytes);
                        if (!string.IsNullOrEmpty(descriptionText))
                        {
                            // Each line of the description gets its own indented output entry.
                            // Splitting on '\n' alone leaves any '\r' at the end of a line.
                            string[] descriptionTextLines = descriptionText.Split('\n');
                            if (descriptionTextLines != null)
                            {
                                foreach (string descriptionLine in descriptionTextLines)
                                {
                                    output.Add($"  {descriptionLine}");
                                }
                            }
                        }
                    }
                    break;
                case WFSCIM.CIMMessages.WFS_SRVE_CIM_TELLERINFOCHANGED:
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_SUBCASHIN:
                    break;
                case WFSCIM.CIMMessages.WFS_EXEE_CIM_INSERTITEMS:
                    break;
            }

            return output;
        }

        /// <summary>
        /// Decodes the data returned with a CDM execute command. Only dispense and start-exchange
        /// are handled, and any other command yields an empty list.
        /// </summary>
        private List<string> DecodeReturningCDMCommand(WFSRESULT wfsResult, byte[] data)
        {
            List<string> output = new List<string>();
            switch ((WFSCDM.CDMExecuteCommands)wfsResult.dwCommandCode)
            {
                case WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_DISPENSE:
                    WFSCDM.WFSCDMDENOMINATION denomination = Utilities.BytesToStructure<WFSCDM.WFSCDMDENOMINATION>(data);
                    output.Add(string.Empty);
                    // cCurrencyID is a byte array. It is turned into ASCII text with nulls
                    // removed, so padding does not show.
                    output.Add($"cCurrencyID = {System.Text.Encoding.ASCII.GetString(denomination.cCurrencyID).Replace("\0", string.Empty)}");
                    output.Add($"ulCashBox = {denomination.ulCashBox}");
                    output.Add($"ulAmount = {denomination.ulAmount}");
                    output.Add($"usCount = {denomination.usCount}");
                    // usCount uint values follow the denomination structure in data and are listed
                    // as lpulValues[0], lpulValues[1] and so on.
                    uint[] values = Utilities.BytesToStructureArray<uint>(
                        data, Marshal.SizeOf(denomination), denomination.usCount);
                    if (values != null)
                    {
                        for (int iValue = 0; iValue < values.Length; iValue++)
                        {
                            output.Add($"lpulValues[{iValue}] = {values[iValue]}");
                        }
                    }
                    break;
                case WFSCDM.CDMExecuteCommands.WFS_CMD_CDM_START_EXCHANGE:
                    WFSCDM.WFSCDMCUINFO cuInfo = Utilities.BytesToStructure<WFSCDM.WFSCDMCUINFO>(data);
                    // The already-read cash-unit structure and the raw data both go to the helper,
                    // which appends its lines to the same list.
                    DecodeCDMCashUnitInfos(data, cuInfo, ref output);
                    break;
                default:
                    break;
            }

            return output;
        }

        /// <summary>
        /// Decodes the payload of a CDM event into text, mirroring the CIM decoder for the events
        /// the two devices share. Codes with no case or an empty case return an empty list.
        /// </summary>
        private List<string> DecodeReturningCDMEvent(WFSRESULT wfsResult, byte[] data)
        {
            List<string> output = new List<string>();

            switch ((WFSCDM.CDMMessages)wfsResult.dwCommandCode)
            {
                case WFSCDM.CDMMessages.WFS_USRE_CDM_CASHUNITTHRESHOLD:
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_CASHUNITINFOCHANGED:
                    output.Add(string.Empty);
                    // Cash-unit info starts at offset 0 for both the threshold and info-changed
                    // events.
                    DecodeCDMCashUnitInfo(data, ref output, 0);
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_CASHUNITERROR:
                    WFSCDM.WFSCDMCUERROR cuError = Utilities.BytesToStructure<WFSCDM.WFSCDMCUERROR>(data);
                    output.Add(string.Empty);
                    output.Add($"wFailure = {(WFSCDM.WFS_CDM_CUERROR)cuError.wFailure}");
                    // The unit info follows the fixed error structure, so reading starts at its
                    // marshalled size.
                    DecodeCDMCashUnitInfo(data, ref output, Marshal.SizeOf(cuError));
                    break;
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_ITEMSTAKEN:
                    // The payload is a single int holding the position, read from offset 0 and
                    // printed through the WFS_CDM_POSITION enum.
                    int position = Utilities.BytesToStructure<int>(data);
                    output.Add(string.Empty);
                    output.Add($"lpfwPosition = {(WFS_CDM_POSITION)position}");
                    break;
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_COUNTS_CHANGED:
                    WFSCDM.WFSCDMCOUNTSCHANGED countsChanged = Utilities.BytesToStructure<WFSCDM.WFSCDMCOUNTSCHANGED>(data);
                    output.Add(string.Empty);
                    output.Add($"usCount = {countsChanged.usCount}");
                    // offset starts just past the fixed structure, where the unit-number list is
                    // stored. This same variable is reused later in the hardware-error section,
                    // because switch sections share one scope.
                    int offset = Marshal.SizeOf(countsChanged);
                    // Both a non-zero pointer and a positive count are needed before the list is
                    // read. Otherwise only the count line appears.
                    if (countsChanged.lpusCUNumList != IntPtr.Zero && countsChanged.usCount > 0)
                    {
                        ushort[] cuNumbers = Utilities.BytesToStructureArray<ushort>(data, offset, countsChanged.usCount);
                        for (int i = 0; i < cuNumbers.Length; i++)
                        {
                            output.Add($"lpusCUNumList[{i}]\t{cuNumbers[i]}");
                        }
                    }
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_NOTEERROR:
                    ushort errorReason = Utilities.BytesToStructure<ushort>(data);
                    output.Add(string.Empty);
                    output.Add($"lpusReason = {(WFSCDM.WFS_CDM_NOTE_ERROR)errorReason}");
                    break;
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_MEDIADETECTED:
                    WFSCDM.WFSCDMITEMPOSITION itemPosition = Utilities.BytesToStructure<WFSCDM.WFSCDMITEMPOSITION>(data);
                    output.Add(string.Empty);
                    output.Add($"usNumber = {itemPosition.usNumber}");
                    output.Add($"fwOutputPosition = {(WFS_CDM_POSITION)itemPosition.fwOutputPosition}");
                    if (itemPosition.lpRetractArea != IntPtr.Zero)
                    {
                        // Read from just after the item-position structure, and only when the
                        // pointer field says a retract area was supplied.
                        WFSCDM.WFSCDMRETRACT retractArea = Utilities.BytesToStructure<WFSCDM.WFSCDMRETRACT>(
                            data, Marshal.SizeOf(itemPosition));
                        output.Add("lpRetractArea");
                        output.Add($"  fwOutputPosition = {(WFS_CDM_POSITION)retractArea.fwOutputPosition}");
                        output.Add($"  usRetractArea = {(WFSCDM.WFS_CDM_RETRACT_AREAS)retractArea.usRetractArea}");
                        output.Add($"  usIndex = {retractArea.usIndex}");
                    }
                    else
                    {
                        output.Add($"lpRetractArea = 0");
                    }
                    break;
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_DEVICEPOSITION:
                    WFSCDM.WFSCDMDEVICEPOSITION devicePosition = Utilities.BytesToStructure<WFSCDM.WFSCDMDEVICEPOSITION>(data);
                    output.Add(string.Empty);
                    output.Add($"wPosition = {(WFS_CDM_DEVICE_POS)devicePosition.wPosition}");
                    break;
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_POWER_SAVE_CHANGE:
                    WFSCDMPOWERSAVECHANGE powerSaveChange = Utilities.BytesToStructure<WFSCDM.WFSCDMPOWERSAVECHANGE>(data);
                    output.Add(string.Empty);
                    output.Add($"usPowerSaveRecoveryTime = {powerSaveChange.usPowerSaveRecoveryTime}");
                    break;
                case WFSCDM.CDMMessages.WFS_SYSE_HARDWARE_ERROR:
                    WFSSYSEHARDWAREERROR systemHardwareError = Utilities.BytesToStructure<WFSSYSEHARDWAREERROR>(data);
                    output.Add(string.Empty);
                    // Same layout walk as in the CIM decoder: the fixed structure, then optional
                    // 32-byte name and app-ID blocks, then dwSize description bytes.
                    offset = Marshal.SizeOf(systemHardwareError);
                    if (systemHardwareError.lpszLogicalName != IntPtr.Zero)
                    {
                        byte[] logicalName = new byte[32];
                        Buffer.BlockCopy(data, offset, logicalName, 0, 16);
                        string logicalNameStr = System.Text.Encoding.ASCII.GetString(logicalName).Replace("\0", string.Empty);
                        output.Add($"lpszLogicalName = {logicalNameStr}");
                        // Each block that is present advances offset by 32. An absent block takes
                        // no space, so the description can follow directly after the structure.
                        offset += 32;
                    }
                    if (systemHardwareError.lpszAppID != IntPtr.Zero)
                    {
                        byte[] appId = new byte[32];
                        Buffer.BlockCopy(data, offset, appId, 0, 16);
                        string appIdStr = System.Text.Encoding.ASCII.GetString(appId).Replace("\0", string.Empty);
                        output.Add($"lpszAppID = {appIdStr}");
                        offset += 32;
                    }
                    output.Add($"dwAction = {(WFS_HW_ERROR_ACTIONS)systemHardwareError.dwAction}");
                    output.Add($"dwSize = {systemHardwareError.dwSize}");
                    output.Add("lpbDescription");
                    // Nothing but the "lpbDescription" heading is written when the size is zero or
                    // the pointer is zero.
                    if (systemHardwareError.dwSize > 0 && systemHardwareError.lpbDescription != IntPtr.Zero)
                    {
                        byte[] descriptionBytes = new byte[systemHardwareError.dwSize];
                        Buffer.BlockCopy(data, offset, descriptionBytes, 0, systemHardwareError.dwSize);
                        string descriptionText = System.Text.Encoding.ASCII.GetString(descriptionBytes);
                        if (!string.IsNullOrEmpty(descriptionText))
                        {
                            // Each description line is written on its own, indented by two spaces
                            // under the heading.
                            string[] descriptionTextLines = descriptionText.Split('\n');
                            if (descriptionTextLines != null)
                            {
                                foreach (string line in descriptionTextLines)
                                {
                                    output.Add($"  {line}");
                                }
                            }
                        }
                    }
                    break;
                // These events are recognised but add nothing, so they return an empty list, the
                // same as unknown codes.
                case WFSCDM.CDMMessages.WFS_SRVE_CDM_TELLERINFOCHANGED:
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_DELAYEDDISPENSE:
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_STARTDISPENSE:
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_INCOMPLETEDISPENSE:
                    break;
                case WFSCDM.CDMMessages.WFS_EXEE_CDM_INPUT_P6:
                    break;
            }

            return output;
        }
    }
}
