/*
 * Turns a flat byte buffer holding a CIM or CDM cash unit report into readable text lines appended
 * to the caller's list. Each decoder starts its running offset j at the header struct's marshalled
 * size. It then walks j through every unit record, note number table, physical unit, note ID list
 * and fixed-width name, adjusting j where pointer fields or counters fail plausibility checks.
 * Decoded records go into parallel lists keyed by unit number and are formatted only after the
 * walk, one output line per field across all units. AppendNoteNumbers and AppendNoteIDs lay out
 * variable-length per-unit lists as tab-separated columns, one column per unit.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using DLib;
using System.Drawing.Imaging;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using BelvaNia.Properties;
using static WFSImplementation.WFSCIM;

namespace BelvaNia
{
    using static WFSImplementation.WFSCDM;

    public partial class Maintenance : IMaintenance
    {
        #region CIM CASH UNIT DECODING
        /// <summary>
        /// Reads usCount WFSCIMCASHIN records from data starting right after the WFSCIMCASHINFO
        /// header. Each advance of j depends on the layout of every earlier record, so a wrong step
        /// shifts all later units. Nothing is added to lstDecoded when usCount is zero.
        /// </summary>
        void DecodeCIMCashUnitInfos(byte[] data, WFSCIMCASHINFO wfsUInfoCIM, ref List<string> lstDecoded)
        {
            if (wfsUInfoCIM.usCount > 0)
            {
                // Blank line separating this block from earlier output in lstDecoded.
                lstDecoded.Add(string.Empty);
                // WFSCIMCASHIN fields
                var lstWFSCIMCashIn = new List<WFSCIMCASHIN>();
                // A name is appended only for a unit with a non-zero name pointer, so this list
                // can be shorter than lstWFSCIMCashIn and its positions need not match unit
                // positions.
                var lstCashUnitName = new List<string>();
                // These keyed lists pair a unit's usNumber with its extra data, so a unit without
                // that data simply has no entry.
                var lstAcceptedNotes = new List<KeyValuePair<ushort, List<WFSCIMNOTENUMBER>>>();
                var lstUnitPhysicalUnits = new List<KeyValuePair<ushort, List<WFSCIMPHCU>>>();
                var lstUnitPositionNames = new List<KeyValuePair<ushort, List<string>>>();
                var lstUnitAcceptedNotes = new List<KeyValuePair<ushort, List<ushort>>>();

                // Everything after the header is read sequentially from this offset.
                int j = Marshal.SizeOf(wfsUInfoCIM);
                for (int i = 0; i < wfsUInfoCIM.usCount; i++)
                {
                    // bReset marks a record whose pointer fields fail the test below; it changes
                    // how far j advances for this unit's physical units, note IDs and name.
                    bool bReset = false;
                    WFSCIMCASHIN cimCashIn = Utilities.BytesToStructure<WFSCIMCASHIN>(data, j);
                    
                    j += Marshal.SizeOf(cimCashIn);
                    // A record is treated as unusable when its name pointer is non-zero but below
                    // 1000000, or when the note ID, note number list or physical pointer is
                    // negative once cast to int.
                    if (((int)cimCashIn.lpszCashUnitName < 1000000 && cimCashIn.lpszCashUnitName != IntPtr.Zero) ||
                        ((int)cimCashIn.lpusNoteIDs < 0) ||
                        ((int)cimCashIn.lpNoteNumberList < 0) || ((int)cimCashIn.lppPhysical < 0))
                    {
                        bReset = true;
                        // The counters of such a record are zeroed and both pointers are cleared,
                        // so no note ID list or name is read for this unit further down.
                        cimCashIn.ulInitialCount = cimCashIn.ulDispensedCount = cimCashIn.ulPresentedCount = cimCashIn.ulRetractedCount = cimCashIn.ulRejectCount = cimCashIn.ulMinimum = 0;
                        cimCashIn.lpszCashUnitName = IntPtr.Zero;
                        cimCashIn.lpusNoteIDs = IntPtr.Zero;
                        // After a reset, the note number list is read 34 bytes earlier than it
                        // would be after a full WFSCIMCASHIN.
                        j -= 34;
                    }

                    lstWFSCIMCashIn.Add(cimCashIn);
                    // The note number list header is read whether or not the unit was reset; its
                    // table follows only when both its pointer and its count are non-zero.
                    WFSCIMNOTENUMBERLIST noteNumberList = Utilities.BytesToStructure<WFSCIMNOTENUMBERLIST>(data, j);
                    
                    j += Marshal.SizeOf(noteNumberList);
                    if (noteNumberList.lppNoteNumber != IntPtr.Zero && noteNumberList.usNumOfNoteNumbers > 0)
                    {
                        // Example: usNumOfNoteNumbers 3 reads three consecutive WFSCIMNOTENUMBER
                        // entries, and j then moves by three times that struct's size.
                        WFSCIMNOTENUMBER[] noteNumberTable = Utilities.BytesToStructureArray<WFSCIMNOTENUMBER>(data, j, noteNumberList.usNumOfNoteNumbers);
                        lstAcceptedNotes.Add(new KeyValuePair<ushort, List<WFSCIMNOTENUMBER>>(cimCashIn.usNumber, noteNumberTable.ToList()));
                        j += Marshal.SizeOf(typeof(WFSCIMNOTENUMBER)) * noteNumberList.usNumOfNoteNumbers;
                    }

                    if (cimCashIn.usNumPhysicalCUs > 0)
                    {
                        // To storage in case of CIM there are physical units - Querying status
                        List<WFSCIMPHCU> lstPhysicalUnits = new List<WFSCIMPHCU>();
                        List<string> lstPositionNames = new List<string>();
                        // Each physical unit struct is followed directly by its 16-byte position
                        // name, provided its name pointer is set and at least 16 bytes remain.
                        for (int d = 0; d < cimCashIn.usNumPhysicalCUs; d++)
                        {
                            WFSCIMPHCU structPHCU = Utilities.BytesToStructure<WFSCIMPHCU>(data, j);
                            if (bReset)
                            {
                                // The physical counters of a reset unit are zeroed as well,
                                // matching the zeroed parent record.
                                structPHCU.ulDispensedCount = structPHCU.ulInitialCount = structPHCU.ulPresentedCount = structPHCU.ulRetractedCount = structPHCU.ulRejectCount = 0;
                            }
                            lstPhysicalUnits.Add(structPHCU);
                            
                            j += Marshal.SizeOf(structPHCU);
                            if (bReset)
                            {
                                // For a reset unit, each physical record is taken as 20 bytes
                                // shorter than WFSCIMPHCU before the position name is looked for.
                                j -= 20;
                            }
                            // The bound check keeps the 16-byte copy inside data. When it fails,
                            // the name is skipped and lstPositionNames ends up shorter than
                            // lstPhysicalUnits.
                            if (structPHCU.lpPhysicalPositionName != IntPtr.Zero && j <= data.Length - 16)
                            {
                                // Reading each physical position name
                                byte[] positionName = new byte[16];
                                Buffer.BlockCopy(data, j, positionName, 0, 16);
                                // Removes every NUL in the fixed-width buffer, not only the
                                // trailing padding, so text on both sides of an embedded NUL is
                                // joined.
                                string strName = Encoding.ASCII.GetString(positionName).Replace("\0", string.Empty);
                                lstPositionNames.Add(strName);
                                j += 16;
                            }
                        }
                        lstUnitPhysicalUnits.Add(new KeyValuePair<ushort, List<WFSCIMPHCU>>(cimCashIn.usNumber, lstPhysicalUnits));
                        lstUnitPositionNames.Add(new KeyValuePair<ushort, List<string>>(cimCashIn.usNumber, lstPositionNames));
                    }

                    // Note IDs are read as a signed 16-bit count followed by that many 16-bit IDs;
                    // a zero or negative count reads none.
                    if (cimCashIn.lpusNoteIDs != IntPtr.Zero)
                    {
                        List<ushort> acceptedNote = new List<ushort>();
                        short usNumOfNoteIDsField = Utilities.BytesToStructure<short>(data, j);
                        j += 2;
                        for (short m = 0; m < usNumOfNoteIDsField; m++)
                        {
                            acceptedNote.Add(Utilities.BytesToStructure<ushort>(data, j));
                            j += 2;
                        }
                        lstUnitAcceptedNotes.Add(new KeyValuePair<ushort, List<ushort>>(cimCashIn.usNumber, acceptedNote));
                        // Skips two further bytes after the last ID before the name block.
                        j += 2;
                    }
                    else if (!bReset)
                    {
                        // With no note ID pointer and no reset, four bytes are skipped in place of
                        // the list. A reset unit skips nothing here.
                        j += 4;
                    }

                    // A set name pointer means a 32-byte name block sits at j. An unset pointer on
                    // a non-reset unit still skips 32 bytes, while a reset unit skips none, so its
                    // next record is read directly after the preceding data.
                    if (cimCashIn.lpszCashUnitName != IntPtr.Zero)
                    {
                        // Reading unit name
                        byte[] unitName = new byte[32];
                        Buffer.BlockCopy(data, j, unitName, 0, 32);
                        string strCashUnitName = Encoding.ASCII.GetString(unitName).Replace("\0", string.Empty);
                        lstCashUnitName.Add(strCashUnitName);
                        j += 32;
                    }
                    else if (!bReset)
                    {
                        j += 32;
                    }
                }

                //Agrega as listagens e fecha estruturas
                lstDecoded.Add(string.Format("usCount = {0}", wfsUInfoCIM.usCount));
                // Output order is fixed: scalar fields first, then the note number table, the note
                // IDs, the physical unit count and the physical unit details.
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, ushort>(lstWFSCIMCashIn, "usNumber"));
                lstDecoded.Add(GetListValues(lstCashUnitName, "lpszCashUnitName"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint, CIM_TYPE>(lstWFSCIMCashIn, "fwType"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint, WFS_CIM_ITEM_TYPE>(lstWFSCIMCashIn, "fwItemType"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, ushort, CDM_TYPE>(lstWFSCIMCashIn, "usCDMType"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, ushort, WFS_CIM_STATE>(lstWFSCIMCashIn, "usStatus"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, int>(lstWFSCIMCashIn, "bAppLock"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN>(lstWFSCIMCashIn, "cUnitID"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN>(lstWFSCIMCashIn, "cCurrencyID"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulValues"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulCashInCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulInitialCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulDispensedCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulPresentedCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulRetractedCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulRejectCount"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulMaximum"));
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, uint>(lstWFSCIMCashIn, "ulMinimum"));
                // Only units that had a note number table contribute a column here.
                AppendNoteNumbers(lstAcceptedNotes, ref lstDecoded);
                AppendNoteIDs(lstUnitAcceptedNotes, ref lstDecoded);
                lstDecoded.Add(GetPropertyString<WFSCIMCASHIN, ushort>(lstWFSCIMCashIn, "usNumPhysicalCUs"));
                AppendCIMPhysical(lstUnitPhysicalUnits, lstUnitPositionNames, ref lstDecoded);
            }
        }
        #endregion CIM CASH UNIT DECODING

        #region CDM CASH UNIT DECODING

        /// <summary>
        /// A second CDM decoder producing the same output as DecodeCDMCashUnitInfos but walking the
        /// buffer differently. It repairs the offset with a per-unit fix value and a zero-byte
        /// search instead of a size ratio. It runs only when lppList is non-zero and usCount is
        /// positive.
        /// </summary>
        void DecodeCDMCashUnitInfos1(byte[] data, WFSCDMCUINFO wfsUInfoCDM, ref List<string> lstDecoded)
        {
            if ((wfsUInfoCDM.lppList != IntPtr.Zero) && wfsUInfoCDM.usCount > 0)
            {
                lstDecoded.Add(string.Empty);
                
                // Disclosure structure content
                //WFSCDMCASHUNIT fields
                List<WFSCDMCASHUNIT> lstWFSCDMCashUnit = new List<WFSCDMCASHUNIT>();
                List<string> lstCashUnitName = new List<string>();
                List<KeyValuePair<ushort, List<WFSCDMPHCU>>> lstUnitPhysicalUnits = new List<KeyValuePair<ushort, List<WFSCDMPHCU>>>();
                List<KeyValuePair<ushort, List<string>>> lstUnitPositionNames = new List<KeyValuePair<ushort, List<string>>>();

                int j = Marshal.SizeOf(wfsUInfoCDM);

                for (int i = 0; i < wfsUInfoCDM.usCount; i++)
                {
                    // fix is added to each physical unit's size for the current unit. It stays
                    // zero unless the gap search below finds data closer than 32 bytes.
                    int fix = 0;

                    WFSCDMCASHUNIT cdmCashUnit = Utilities.BytesToStructure<WFSCDMCASHUNIT>(data, j);
                    // A negative lppPhysical ends decoding of all remaining units. The usCount
                    // line still prints the header's count, so that count can exceed the number of
                    // units listed.
                    if ((int)cdmCashUnit.lppPhysical < 0)
                    {
                        break;
                    }
                    lstWFSCDMCashUnit.Add(cdmCashUnit);
                    j += Marshal.SizeOf(typeof(WFSCDMCASHUNIT));

                    // Indexing by i matches the record just added, because each pass either adds
                    // exactly one record or leaves the loop.
                    if (lstWFSCDMCashUnit[i].lpszCashUnitName != IntPtr.Zero)
                    {
                        // Reading cash unit name
                        byte[] cashUnitName = new byte[16];
                        // Only 16 bytes are taken as the name, but j moves 32 bytes past the start
                        // of the name block.
                        Buffer.BlockCopy(data, j, cashUnitName, 0, 16);
                        string strCashUnitName = Encoding.ASCII.GetString(cashUnitName).Replace("\0", string.Empty);
                        lstCashUnitName.Add(strCashUnitName);
                        j += 32; // 16 bytes equals to a WFS_CDM_CU_NAME_SIZE; added here to th structure offset control respective the sequence of data
                    }
                    else
                    {
                        // Cash unit name not defined
                        for (int k = (j + 1); k < data.Length; k++)
                        {
                            if (data[k] != 0)
                            {
                                // Example: with j = 200, a first non-zero byte at 210 gives a gap
                                // of 10, so j jumps to 210 and fix is set. A first non-zero byte
                                // at 240 gives a gap of 40, so j advances 32 to 232. If no
                                // non-zero byte follows, j stays where it was.
                                if ((k - j) < 32)// 16 bytes equals to a WFS_CDM_CU_NAME_SIZE
                                {
                                    // in case of "lpszCashUnitName" field has some NULL field then "lpPhysical" field will come NULL. Scenario knowed as "dual nulls"
                                    fix = (lstWFSCDMCashUnit[i].lpszCashUnitName != IntPtr.Zero) ? 0 : (-1 * (16 - 4)); // nulls correction considering the sequence of Pointer Type fields on the structure (4 bytes)
                                    // Inside this branch the name pointer is always zero, so fix
                                    // is always -12, shortening each physical unit read for this
                                    // unit by 12 bytes.
                                    j = k;
                                    break;
                                }
                                else
                                {
                                    // Reading unit name through pointer assumed as null
                                    j += 32; // 16 bytes equals to a WFS_CDM_CU_NAME_SIZE; added here to th structure offset control respective the sequence of data
                                    break;
                                }
                            }
                        }
                    }

                    if (lstWFSCDMCashUnit[i].usNumPhysicalCUs > 0)
                    {
                        // To storage in case of CDM there are physical units - Querying status
                        List<WFSCDMPHCU> lstPhysicalUnits = new List<WFSCDMPHCU>();
                        List<string> lstPositionNames = new List<string>();
                        for (int k = 0; k < lstWFSCDMCashUnit[i].usNumPhysicalCUs; k++)
                        {
                            WFSCDMPHCU structPHCU = Utilities.BytesToStructure<WFSCDMPHCU>(data, j);
                            // When fix is set, the presented, dispensed and retracted counters are
                            // zeroed, since the struct is taken to be shorter than WFSCDMPHCU.
                            if (fix != 0)
                            {
                                // resetting counters of pointer content as non null validates structure content
                                structPHCU.ulPresentedCount = 0;
                                structPHCU.ulDispensedCount = 0;
                                structPHCU.ulRetractedCount = 0;
                            }
                            lstPhysicalUnits.Add(structPHCU);
                            // Example: with fix -12, j moves by the struct size less 12 bytes;
                            // with fix 0, by the full struct size.
                            j += (Marshal.SizeOf(structPHCU) + fix); // 24 bytes equals to a contiguous structure sequence; added here to th structure offset control respective the sequence of data
                            // Same guard as in the CIM walk: the position name is read only when
                            // its pointer is set and 16 bytes remain. Otherwise, nothing is
                            // consumed.
                            if (structPHCU.lpPhysicalPositionName != IntPtr.Zero && j <= data.Length - 16)
                            {
                                // Reading each physical position name
                                byte[] positionName = new byte[16];
                                Buffer.BlockCopy(data, j, positionName, 0, 16);
                                string strName = Encoding.ASCII.GetString(positionName).Replace("\0", string.Empty);
                                lstPositionNames.Add(strName);
                                j += 16; // 16 bytes equals to a WFS_PHYSCL_POS_NAME_SIZE; added here to th structure offset control respective the sequence of data
                            }
                        }
                        lstUnitPhysicalUnits.Add(new KeyValuePair<ushort, List<WFSCDMPHCU>>(lstWFSCDMCashUnit[i].usNumber, lstPhysicalUnits));
                        lstUnitPositionNames.Add(new KeyValuePair<ushort, List<string>>(lstWFSCDMCashUnit[i].usNumber, lstPositionNames));
                    }
                }

                //Fechar estruturas
                lstDecoded.Add(string.Format("usCount = {0}", wfsUInfoCDM.usCount));
                // Same field order as DecodeCDMCashUnitInfos, with no note tables for CDM units.
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort>(lstWFSCDMCashUnit, "usNumber"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort, CDM_TYPE>(lstWFSCDMCashUnit, "usType"));
                lstDecoded.Add(GetListValues(lstCashUnitName, "lpszCashUnitName"));

                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT>(lstWFSCDMCashUnit, "cUnitID"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT>(lstWFSCDMCashUnit, "cCurrencyID"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort, WFS_CDM_STATE>(lstWFSCDMCashUnit, "usStatus"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, int>(lstWFSCDMCashUnit, "bAppLock"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulValues"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulInitialCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulDispensedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulPresentedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulRetractedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulRejectCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulMaximum"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulMinimum"));
                AppendCDMPhysical(lstUnitPhysicalUnits, lstUnitPositionNames, ref lstDecoded);
            }
        }

        /// <summary>
        /// Main CDM decoder. It reads WFSCDMCASHUNIT records after the WFSCDMCUINFO header, each
        /// followed by a 32-byte name block and its physical units with 16-byte position slots.
        /// Requiring a positive usCount also rules out division by zero in the next statement.
        /// </summary>
        void DecodeCDMCashUnitInfos(byte[] data, WFSCDMCUINFO wfsUInfoCDM, ref List<string> lstDecoded)
        {
            if ((wfsUInfoCDM.lppList != IntPtr.Zero) && wfsUInfoCDM.usCount > 0)
            {
                lstDecoded.Add(string.Empty);
                
                // Disclosure structure content
                //WFSCDMCASHUNIT fields
                List<WFSCDMCASHUNIT> lstWFSCDMCashUnit = new List<WFSCDMCASHUNIT>();
                List<string> lstCashUnitName = new List<string>();
                List<KeyValuePair<ushort, List<WFSCDMPHCU>>> lstUnitPhysicalUnits = new List<KeyValuePair<ushort, List<WFSCDMPHCU>>>();
                List<KeyValuePair<ushort, List<string>>> lstUnitPositionNames = new List<KeyValuePair<ushort, List<string>>>();

                int j = Marshal.SizeOf(wfsUInfoCDM);
                // Integer division: with usCount 2, the flag is set when 262 or 263 bytes follow
                // the header. The flag then shortens every record read and zeroes its counters.
                bool bRFIDSupport = ((data.Length - j) / (int)wfsUInfoCDM.usCount == 131); // if this proportion is fullfilled then will asssume RFID is supported

                for (int i = 0; i < wfsUInfoCDM.usCount; i++)
                {
                    WFSCDMCASHUNIT cdmCashUnit = Utilities.BytesToStructure<WFSCDMCASHUNIT>(data, j);
                    
                    // Counters are zeroed when the flag is set or when any of presented, dispensed
                    // or retracted exceeds 1000000, so no counter above that value is reported.
                    if (bRFIDSupport || cdmCashUnit.ulPresentedCount > 1000000 || cdmCashUnit.ulDispensedCount > 1000000 || cdmCashUnit.ulRetractedCount > 1000000)
                    {
                        cdmCashUnit.ulPresentedCount = cdmCashUnit.ulDispensedCount = cdmCashUnit.ulRetractedCount = 0;
                    }

                    lstWFSCDMCashUnit.Add(cdmCashUnit);
                    j += Marshal.SizeOf(typeof(WFSCDMCASHUNIT));

                    if (bRFIDSupport)
                    {
                        // While the flag is set, each unit record is taken as 12 bytes shorter
                        // than WFSCDMCASHUNIT.
                        j -= 12;
                    }

                    if (cdmCashUnit.lpszCashUnitName != IntPtr.Zero)
                    {
                        // Reading cash unit name
                        byte[] cashUnitName = new byte[32];
                        Buffer.BlockCopy(data, j, cashUnitName, 0, 32);
                        string strCashUnitName = Encoding.ASCII.GetString(cashUnitName).Replace("\0", string.Empty);
                        lstCashUnitName.Add(strCashUnitName);
                    }
                    // j always passes the 32-byte name block, so a unit without a name keeps the
                    // same stride, though lstCashUnitName then lacks its entry.
                    j += 32; // 32 bytes equals to a WFS_CDM_CU_NAME_SIZE; added here to th structure offset control respective the sequence of data

                    // Physical units are read only when both count and pointer are set; otherwise,
                    // no bytes are consumed for them.
                    if (cdmCashUnit.usNumPhysicalCUs > 0 && cdmCashUnit.lppPhysical != IntPtr.Zero)
                    {
                        // To storage in case of CDM there are physical units - Querying status
                        List<WFSCDMPHCU> lstPhysicalUnits = new List<WFSCDMPHCU>();
                        List<string> lstPositionNames = new List<string>();
                        for (int k = 0; k < cdmCashUnit.usNumPhysicalCUs; k++)
                        {
                            WFSCDMPHCU structPHCU = Utilities.BytesToStructure<WFSCDMPHCU>(data, j);

                            // Same zeroing rule as for the unit record, applied to each physical
                            // unit.
                            if (bRFIDSupport || structPHCU.ulPresentedCount > 1000000 || structPHCU.ulDispensedCount > 1000000 || structPHCU.ulRetractedCount > 1000000)
                            {
                                structPHCU.ulPresentedCount = structPHCU.ulDispensedCount = structPHCU.ulRetractedCount = 0;
                            }
                            lstPhysicalUnits.Add(structPHCU);
                            
                            j += Marshal.SizeOf(structPHCU); // 36 bytes equals to a contiguous structure sequence; added here to th structure offset control respective the sequence of data
                            if (bRFIDSupport)
                            {
                                // While the flag is set, each physical record is likewise taken as
                                // 12 bytes shorter than WFSCDMPHCU.
                                j -= 12;
                            }
                            if (structPHCU.lpPhysicalPositionName != IntPtr.Zero && j <= data.Length - 16)
                            {
                                // Reading each physical position name
                                byte[] positionName = new byte[16];
                                Buffer.BlockCopy(data, j, positionName, 0, 16);
                                string strName = Encoding.ASCII.GetString(positionName).Replace("\0", string.Empty);
                                lstPositionNames.Add(strName);
                            }
                            // The 16-byte position slot is always skipped, even when the name was
                            // not read, so the stride per physical unit stays fixed.
                            j += 16; // 16 bytes equals to a WFS_PHYSCL_POS_NAME_SIZE; added here to th structure offset control respective the sequence of data
                        }
                        lstUnitPhysicalUnits.Add(new KeyValuePair<ushort, List<WFSCDMPHCU>>(cdmCashUnit.usNumber, lstPhysicalUnits));
                        lstUnitPositionNames.Add(new KeyValuePair<ushort, List<string>>(cdmCashUnit.usNumber, lstPositionNames));
                    }
                }

                //Close structures
                lstDecoded.Add(string.Format("usCount = {0}", wfsUInfoCDM.usCount));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort>(lstWFSCDMCashUnit, "usNumber"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort, CDM_TYPE>(lstWFSCDMCashUnit, "usType"));
                lstDecoded.Add(GetListValues(lstCashUnitName, "lpszCashUnitName"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT>(lstWFSCDMCashUnit, "cUnitID"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT>(lstWFSCDMCashUnit, "cCurrencyID"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, ushort, WFS_CDM_STATE>(lstWFSCDMCashUnit, "usStatus"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, int>(lstWFSCDMCashUnit, "bAppLock"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulValues"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulInitialCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulDispensedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulPresentedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulRetractedCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulRejectCount"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulMaximum"));
                lstDecoded.Add(GetPropertyString<WFSCDMCASHUNIT, uint>(lstWFSCDMCashUnit, "ulMinimum"));
                AppendCDMPhysical(lstUnitPhysicalUnits, lstUnitPositionNames, ref lstDecoded);
            }
        }
        #endregion CDM CASH UNIT DECODING

        #region Decode Cash Unit Infos - PRIVATE

        /// <summary>
        /// Lays out each unit's note number table as columns: row i holds the i-th entry of every
        /// unit, tab-separated. iLength is the longest table, and shorter tables pad with a bare
        /// tab so later columns stay aligned. Example: A [(0x0001,5),(0x0002,3)] and B [(0x0005,7)]
        /// give row 0 "\t0x0001\t0x0005" and "\t5\t7", and row 1 "\t0x0002\t" and "\t3\t". Nothing
        /// is appended when no unit has entries.
        /// </summary>
        private void AppendNoteNumbers(List<KeyValuePair<ushort, List<WFSCIMNOTENUMBER>>> unitNoteNumbers, ref List<string> lstDecoded)
        {
            // Enumerable.Max throws on an empty sequence, so an empty list yields zero before it
            // is called.
            int iLength = unitNoteNumbers.Count > 0 ? unitNoteNumbers.Max(n => n.Value.Count) : 0;
            if (iLength > 0)
            {
                string[] StringIndex = new string[iLength];
                string[] StringCountPiece = new string[iLength];
                foreach (KeyValuePair<ushort, List<WFSCIMNOTENUMBER>> kvpTritte in unitNoteNumbers)
                {
                    for (int i = 0; i < iLength; i++)
                    {
                        if (i < kvpTritte.Value.Count)
                        {
                            // Appending to a still-null array element works because string
                            // concatenation treats null as empty. IDs are written as four-digit
                            // hex.
                            StringIndex[i] += string.Format("\t0x{0:X4}", Utilities.GetStructureMemberValue<ushort>(kvpTritte.Value[i], "usNoteID"));
                            StringCountPiece[i] += string.Format("\t{0}", Utilities.GetStructureMemberValue<uint>(kvpTritte.Value[i], "ulCount"));
                        }
                        else
                        {
                            StringIndex[i] += "\t";
                            StringCountPiece[i] += "\t";
                        }
                    }
                }
                for (int i = 0; i < iLength; i++)
                {
                    // Each row produces three lines: an index header, the IDs and the counts.
                    lstDecoded.Add(string.Format(" NoteCount[{0}]", i));
                    lstDecoded.Add(string.Format("  usNoteID{0}", StringIndex[i]));
                    lstDecoded.Add(string.Format("  ulCount{0}", StringCountPiece[i]));
                }
            }
        }

        /// <summary>
        /// Same column layout for the note ID lists, with one output line per index. Example: A
        /// [0x0001,0x0002] and B [0x0003] give " lpusNoteIDs[0]\t0x0001\t0x0003" and "
        /// lpusNoteIDs[1]\t0x0002\t".
        /// </summary>
        private void AppendNoteIDs(List<KeyValuePair<ushort, List<ushort>>> unitAcceptedNotes, ref List<string> lstDecoded)
        {
            // The empty case is handled before Max, which would otherwise throw.
            int iLength = unitAcceptedNotes.Count > 0 ? unitAcceptedNotes.Max(n => n.Value.Count) : 0;
            if (iLength > 0)
            {
                string[] StringList = new string[iLength];
                foreach (KeyValuePair<ushort, List<ushort>> kvpNotes in unitAcceptedNotes)
                {
                    for (int i = 0; i < iLength; i++)
                    {
                        if (i < kvpNotes.Value.Count)
                        {
                            StringList[i] += string.Format("\t0x{0:X4}", kvpNotes.Value[i]);
                        }
                        else
                        {
                            // Pads a unit with fewer IDs so each column keeps its position in
                            // later rows.
                            StringList[i] += "\t";
                        }
                    }
                }
                for (int i = 0; i < iLength; i++)
                {
                    lstDecoded.Add(string.Format(" lpusNoteIDs[{0}]{1}", i, StringList[i]));
                }
            }
        }

        #endregion Decode Cash Unit Infos - PRIVATE
    }
}
