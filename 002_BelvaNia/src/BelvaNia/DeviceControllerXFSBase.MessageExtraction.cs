/*
 * Reads unmanaged XFS structures behind IntPtr values with Marshal and turns them into managed
 * strings, arrays and models such as CashUnit, CashUnitError and P6SignatureData for the CIM and
 * CDM service classes. None of the extractors frees the memory it reads. Where an extractor checks
 * for a null pointer, it returns an empty string, an empty array or a default object. Some
 * extractors touch controller-wide state: ExtractCIMP6Info rebuilds p6Infos and
 * ExtractCIMCashUnitNoteIDs rebuilds cuNoteIDs on every call. ExtractCIMCashUnitError reads
 * bankNotes and ExtractCDMDispenseCounts reads cashUnitsGet, so the earlier contents of those
 * fields decide the currency and mode details copied in. BeginReconnectRoutine tears down and
 * restarts the XFS session, and FreePointers releases the unmanaged buffers queued in
 * listIPToFree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;

using System.IO;
using System.Windows.Media.Imaging;
using System.Text;

using WFSImplementation;
using BelvaNia.Models.G60;

namespace BelvaNia
{
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase
    {
        #region XFSMessageFunctionality

        /// <summary>
        /// Extracts details from IntPtr for Mesage format
        /// </summary>
        /// <param name="ipMessage">XFS message information</param>
        /// <param name="usMsg">XFS message code</param>
        /// <param name="wfsResult">XFS result</param>
        /// <returns>an array containing the WFSMessage details</returns>
        protected string[] ExtractMessageDetails(IntPtr ipMessage, ref ushort usMsg, ref WFS.WFSRESULT wfsResult)
        {
            // Items are appended only for non-null pointers: logical name, workstation,
            // application id, then the description lines. If an earlier pointer is null, every
            // later item moves up one slot, so callers cannot rely on fixed indexes.
            List<string> lstrMessageDetails = new List<string>();

            try
            {
                if (ipMessage != IntPtr.Zero)
                {
                    // The whole undelivered-message header is copied into a managed struct first,
                    // and every later read goes through its pointer fields.
                    WFS.WFSUNDEVMSG udmMsg = (WFS.WFSUNDEVMSG)Marshal.PtrToStructure(ipMessage, typeof(WFS.WFSUNDEVMSG));

                    if (udmMsg.lpszLogicalName != IntPtr.Zero)
                    {
                        string strLogicalName = Marshal.PtrToStringAnsi(udmMsg.lpszLogicalName);
                        lstrMessageDetails.Add(strLogicalName);
                    }

                    if (udmMsg.lpszWorkstationName != IntPtr.Zero)
                    {
                        string strWorkstation = Marshal.PtrToStringAnsi(udmMsg.lpszWorkstationName);
                        lstrMessageDetails.Add(strWorkstation);
                    }

                    if (udmMsg.lpszAppID != IntPtr.Zero)
                    {
                        string strAppID = Marshal.PtrToStringAnsi(udmMsg.lpszAppID);
                        lstrMessageDetails.Add(strAppID);
                    }

                    // The description is read only when dwSize is positive and the pointer is set.
                    // It is read as an ANSI string up to its first null and split on '\n', so
                    // "A\nB\n" adds "A", "B" and a final empty entry.
                    if (udmMsg.dwSize > 0 && udmMsg.lpbDescription != IntPtr.Zero)
                    {
                        string strTod = Marshal.PtrToStringAnsi(udmMsg.lpbDescription);
                        lstrMessageDetails.AddRange(strTod.Split('\n'));
                    }

                    // dwMsg is narrowed to 16 bits, so any higher bits of the message code are
                    // dropped.
                    usMsg = (ushort)udmMsg.dwMsg;

                    // When there is no result pointer, wfsResult keeps whatever value the caller
                    // passed in by ref.
                    if (udmMsg.lpWFSResult != IntPtr.Zero)
                    {
                        wfsResult = (WFS.WFSRESULT)Marshal.PtrToStructure(udmMsg.lpWFSResult, typeof(WFS.WFSRESULT));
                    }
                }
            }
            catch { }

            // Any exception above is swallowed, so the caller gets whatever strings were gathered
            // before the failure. usMsg and wfsResult keep their incoming values if the failure
            // happened before they were assigned.
            return lstrMessageDetails.ToArray();
        }
        #endregion

        #region CasseteItemInformationCIMFunctionality

        /// <summary>
        /// Extracts P6 information after WFS_INF_CIM_STATUS and extracts serial information if required for description (P7)
        /// </summary>
        /// <param name="ipInfo">Pointer to result</param>
        /// <param name="blKeepLocalCopy">Whether to keep track of full output of P6 information</param>
        /// <returns>P6 collection of P6 information with serial/sector numbers</returns>
        protected P6SignatureData[] ExtractCIMP6Info(IntPtr ipInfo, bool blKeepLocalCopy = false)
        {
            // p6Infos is replaced on every call, even when blKeepLocalCopy is false, so an earlier
            // kept copy is discarded either way.
            p6Infos = new List<WFSCIM.WFSCIMP6INFO>();
            List<P6SignatureData> p6SignaturesData = new List<P6SignatureData>();

            if (ipInfo != IntPtr.Zero)
            {
                int iCount = 0;

                while (true)
                {
                    // ipInfo is a null-terminated array of pointers, and entry n is read at n
                    // times the pointer size. On a 64-bit process the third entry is at byte
                    // offset 16. The loop only stops at a zero entry.
                    IntPtr ipP6Info = Marshal.ReadIntPtr(ipInfo + (iCount) * Marshal.SizeOf(typeof(IntPtr)));

                    if (ipP6Info == IntPtr.Zero)
                    {
                        break;
                    }
                    else
                    {
                        WFSCIM.WFSCIMP6INFO p6ID = (WFSCIM.WFSCIMP6INFO)Marshal.PtrToStructure(ipP6Info, typeof(WFSCIM.WFSCIMP6INFO));
                        P6SignatureData p6SignatureData = new P6SignatureData();

                        // Only levels 2, 3 and 4 are mapped. Any other usLevel leaves Level at the
                        // default value of P6SignatureLevel.
                        switch ((WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL)p6ID.usLevel)
                        {
                            case WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL.WFS_CIM_LEVEL_2:
                                {
                                    p6SignatureData.Level = P6SignatureLevel.Level2;
                                    break;
                                }
                            case WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL.WFS_CIM_LEVEL_3:
                                {
                                    p6SignatureData.Level = P6SignatureLevel.Level3;
                                    break;
                                }
                            case WFSCIM.WFS_CIM_P6SIGNATURE_LEVEL.WFS_CIM_LEVEL_4:
                                {
                                    p6SignatureData.Level = P6SignatureLevel.Level4;
                                    break;
                                }
                        }

                        // Collect P6ID with serial/sector number for future use
                        if (blKeepLocalCopy && p6Levels.Contains(p6SignatureData.Level) && p6ID.usNumOfSignatures > 0)
                        {
                            // The raw struct is kept only when the caller asks for it, its level
                            // is listed in p6Levels and it carries at least one signature. This
                            // lets p6Infos hold fewer entries than the returned array.
                            p6Infos.Add(p6ID);
                        }

                        // Grab note ids
                        List<NoteIDCount> lstNoteIDCounts = new List<NoteIDCount>();
                        if (p6ID.lpNoteNumberList != IntPtr.Zero)
                        {
                            WFSCIM.WFSCIMNOTENUMBERLIST noteIDList = (WFSCIM.WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(p6ID.lpNoteNumberList, typeof(WFSCIM.WFSCIMNOTENUMBERLIST));

                            // Both a list pointer and a positive count are required. Each note
                            // pointer is then read from lppNoteNumber and dereferenced into one
                            // WFSCIMNOTENUMBER.
                            if (noteIDList.lppNoteNumber != IntPtr.Zero && noteIDList.usNumOfNoteNumbers > 0)
                            {
                                for (int i = 0; i < noteIDList.usNumOfNoteNumbers; i++)
                                {
                                    WFSCIM.WFSCIMNOTENUMBER noteID = (WFSCIM.WFSCIMNOTENUMBER)Marshal.PtrToStructure(
                                        Marshal.ReadIntPtr(noteIDList.lppNoteNumber + (Marshal.SizeOf(typeof(Int32)) * i)),
                                        typeof(WFSCIM.WFSCIMNOTENUMBER));

                                    // Note ids with a zero count are dropped, so Notes lists only
                                    // denominations that were actually seen.
                                    if (noteID.ulCount > 0)
                                    {
                                        lstNoteIDCounts.Add(new NoteIDCount()
                                        {
                                            NoteID = noteID.usNoteID,
                                            Count = noteID.ulCount
                                        });
                                    }
                                }
                            }
                        }

                        // A signature entry whose notes all had zero counts is not returned at
                        // all. Positions in the result can therefore differ from positions in the
                        // input pointer array.
                        if (lstNoteIDCounts.Count > 0)
                        {
                            p6SignatureData.Notes = lstNoteIDCounts.ToArray();

                            p6SignaturesData.Add(p6SignatureData);
                        }

                        // The index advances only for non-null entries, and the loop exits at the
                        // terminating zero.
                        iCount++;
                    }
                }
            }

            return p6SignaturesData.ToArray();
        }

        /// <summary>
        /// Extracts P6 signature information from result after WFS_CMD_CIM_GET_P6_SIGNATURE
        /// </summary>
        /// <param name="ipResult">Pointer to result</param>
        /// <param name="idx">Index in local record</param>
        /// <returns>Serial bitmp as collection of bytes</returns>
        protected byte[][] ExtractCIMP6Signature(IntPtr ipResult, int idx)
        {
            List<byte[]> bitmaps = new List<byte[]>();
            if (ipResult != IntPtr.Zero)
            {
                WFSCIM.WFSCIMP6SIGNATURE p6Sig = (WFSCIM.WFSCIMP6SIGNATURE)Marshal.PtrToStructure(ipResult, typeof(WFSCIM.WFSCIMP6SIGNATURE));
                // The signature buffer is decoded only when it is present and exactly 32768 bytes
                // long. Any other length returns an empty array.
                if (p6Sig.lpSignature != IntPtr.Zero && p6Sig.ulLength == 32768)
                {
                    try
                    {
                        byte[] arPhoto = new byte[p6Sig.ulLength];
                        // The unmanaged buffer is copied into managed memory before it is overlaid
                        // with NoteSignatureData starting at offset 0.
                        Marshal.Copy(p6Sig.lpSignature, arPhoto, 0, (int)p6Sig.ulLength);

                        NoteSignatureData signatureData = Utilities.BytesToStructure<NoteSignatureData>(arPhoto, 0);

                        byte[] bytes = new byte[sizeof(UInt16)];
                        // The width and height are two-byte values stored high byte first at
                        // offsets 696 and 698 of Header.Various. Reversing the bytes lets
                        // BitConverter read them on a little-endian machine: stored 0x01,0x40
                        // becomes 0x40,0x01, which is read as 0x0140 = 320.
                        System.Buffer.BlockCopy(signatureData.Header.Various, 696, bytes, 0, 2);
                        Array.Reverse(bytes);
                        int width = BitConverter.ToUInt16(bytes, 0);
                        System.Buffer.BlockCopy(signatureData.Header.Various, 698, bytes, 0, 2);
                        Array.Reverse(bytes);
                        int height = BitConverter.ToUInt16(bytes, 0);
                        // A zero width or height means there is no image, and the method returns
                        // an empty array without any exception.
                        if (height != 0 && width != 0)
                        {
                            // The image takes exactly height*width bytes, one byte per grey pixel,
                            // taken from the start of ImageSerial. If ImageSerial is shorter than
                            // that, BlockCopy throws and the catch leaves the result empty.
                            byte[] arImg = new byte[height * width];
                            System.Buffer.BlockCopy(signatureData.ImageSerial, 0, arImg, 0, arImg.Length);

                            int bitsPerPixel = 8;
                            // At 8 bits per pixel the stride works out to the width itself:
                            // (320*8+7)/8 = 320 bytes per row.
                            int stride = (width * bitsPerPixel + 7) / 8;
                            // The raw bytes become a 96 dpi Gray8 bitmap with no palette.
                            // BitmapSource.Create expects exactly stride*height bytes, which arImg
                            // provides.
                            System.Windows.Media.Imaging.BitmapSource bitmapSource = BitmapSource.Create(width, height, 96, 96,
                                System.Windows.Media.PixelFormats.Gray8, null, arImg, stride);

                            BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                            using (MemoryStream stream = new MemoryStream())
                            {
                                // The encoder writes a complete BMP file, header included, so each
                                // byte array returned can be saved or shown directly.
                                encoder.Save(stream);
                                bitmaps.Add(stream.ToArray());
                            }
                        }
                    }
                    catch { }
                }
            }
            // The result holds at most one bitmap, and it is empty if the pointer is null, the
            // length does not match, the size is zero or any step threw.
            return bitmaps.ToArray();
        }

        /// <summary>
        /// Extracts position information from after WFS_INF_CIM_STATUS and extracts error information if required
        /// </summary>
        /// <param name="ipCUError">Pointer to result</param>
        /// <returns>position information</returns>
        protected string ExtractCIMPositionInfo(IntPtr ipCUError)
        {
            string strPosition = String.Empty;
            if (ipCUError != IntPtr.Zero)
            {
                WFSCIM.WFSCIMPOSITIONINFO cmCIMPOS = (WFSCIM.WFSCIMPOSITIONINFO)Marshal.PtrToStructure(ipCUError, typeof(WFSCIM.WFSCIMPOSITIONINFO));
                // wPosition is cast to the position enum and rendered by name. A value with no
                // matching member comes out as its number in text, for example "99".
                strPosition = ((WFSCIM.WFS_CIM_POS_TYPE)cmCIMPOS.wPosition).ToString();
            }
            return strPosition;
        }

        /// <summary>
        /// Extracts position information after WFS_INF_CDM_STATUS and extracts item position information
        /// </summary>
        /// <param name="ipPos">Pointer to result</param>
        /// <returns>position information</returns>
        protected string ExtractCDMItemPosition(IntPtr ipPos)
        {
            string strPos = String.Empty;
            if (ipPos != IntPtr.Zero)
            {
                WFSCDM.WFSCDMITEMPOSITION cdmPos = (WFSCDM.WFSCDMITEMPOSITION)Marshal.PtrToStructure(ipPos, typeof(WFSCDM.WFSCDMITEMPOSITION));
                // fwOutputPosition is rendered by enum name in the same way, and an undefined
                // value yields its digits.
                strPos = ((WFS_CDM_POSITION)cdmPos.fwOutputPosition).ToString();
            }
            return strPos;
        }

        /// <summary>
        /// Extracts position information after WFS_INF_CDM_STATUS or WFS_INF_CIM_STATUS and extracts position information
        /// </summary>
        /// <param name="ipPos">Pointer to result</param>
        /// <returns>position information</returns>
        protected string ExtractCDMDevicePosition(IntPtr ipPos)
        {
            string strPos = String.Empty;
            if (ipPos != IntPtr.Zero)
            {
                WFSCDM.WFSCDMDEVICEPOSITION cdmDevice = (WFSCDM.WFSCDMDEVICEPOSITION)Marshal.PtrToStructure(ipPos, typeof(WFSCDM.WFSCDMDEVICEPOSITION));
                // The device position uses the CDM device-position enum even when the data came
                // from a CIM status, as the summary notes.
                strPos = ((WFSCDM.WFS_CDM_DEVICE_POS)cdmDevice.wPosition).ToString();
            }
            return strPos;
        }

        /// <summary>
        /// Extracts cash unit from after WFS_INF_CIM_STATUS and extracts cash unit information if required
        /// </summary>
        /// <param name="ipCU">Pointer to cash information</param>
        /// <returns>cash unit information</returns>
        protected CashUnit[] ExtractCIMCashUnit(IntPtr ipCU)
        {
            List<CashUnit> cashUnits = new List<CashUnit>();
            // The ref overload fills the fresh list, and the list is then copied into an array, so
            // the caller never shares the list.
            ExtractCIMCashUnit(ipCU, ref cashUnits);
            return cashUnits.ToArray();
        }

        /// <summary>
        /// Extracts cash unit after WFS_INF_CDM_STATUS and extracts cash unit information if required
        /// </summary>
        /// <param name="ipCU">Pointer to cash information</param>
        /// <returns>cash unit information</returns>
        protected CashUnit[] ExtractCDMCashUnit(IntPtr ipCU)
        {
            List<CashUnit> cashUnits = new List<CashUnit>();
            // This works the same as the CIM wrapper but goes through the CDM ref overload.
            ExtractCDMCashUnit(ipCU, ref cashUnits);
            return cashUnits.ToArray();
        }

        /// <summary>
        /// Extracts cash unit note id information after WFS_INF_CIM_CASH_UNIT_INFO
        /// </summary>
        /// <param name="ipCUs">Pointer to stack information</param>
        protected void ExtractCIMCashUnitNoteIDs(IntPtr ipCUs)
        {
            // cuNoteIDs is rebuilt from scratch on each call, so earlier pairs are lost even when
            // ipCUs is null.
            cuNoteIDs = new List<KeyValuePair<CashUnitPosition, WFSCIM.WFSCIMNOTENUMBER[]>>();

            if (ipCUs != IntPtr.Zero)
            {
                WFSCIM.WFSCIMCASHINFO ipCashInfo = (WFSCIM.WFSCIMCASHINFO)Marshal.PtrToStructure(ipCUs, typeof(WFSCIM.WFSCIMCASHINFO));
                // usCount logical cash-in units are read from the lppCashIn pointer array into a
                // list.
                List<WFSCIM.WFSCIMCASHIN> lstCashIn = Utilities.PtrToArray<WFSCIM.WFSCIMCASHIN>(ipCashInfo.usCount, ipCashInfo.lppCashIn).ToList();
                foreach (WFSCIM.WFSCIMCASHIN cashIn in lstCashIn)
                {
                    // Logical units without a note list add nothing, so their physical units get
                    // no entry in cuNoteIDs.
                    if (cashIn.lpNoteNumberList != IntPtr.Zero)
                    {
                        List<WFSCIM.WFSCIMNOTENUMBER> lstCashInNoteIDs = new List<WFSCIM.WFSCIMNOTENUMBER>();

                        // Grab note ids
                        WFSCIM.WFSCIMNOTENUMBERLIST noteIDList = (WFSCIM.WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(cashIn.lpNoteNumberList, typeof(WFSCIM.WFSCIMNOTENUMBERLIST));
                        // When the note list is empty, lstCashInNoteIDs stays an empty list and
                        // the physical units are still recorded with an empty array.
                        if (noteIDList.lppNoteNumber != IntPtr.Zero && noteIDList.usNumOfNoteNumbers > 0)
                        {
                            // kind of confusing here.. IntPtr* is an array of IntPtr which points to single WFSCIMNOTENUMBER struct array
                            lstCashInNoteIDs = Utilities.PtrToArray<WFSCIM.WFSCIMNOTENUMBER>(noteIDList.usNumOfNoteNumbers, noteIDList.lppNoteNumber).ToList();
                        }

                        // Physical CUs in list
                        WFSCIM.WFSCIMPHCU[] physicals = Utilities.PtrToArray<WFSCIM.WFSCIMPHCU>(cashIn.usNumPhysicalCUs, cashIn.lppPhysical);
                        for (int j = 0; j < physicals.Length; j++)
                        {
                            // The physical position name is parsed as a CashUnitPosition member
                            // name. An unknown or null name makes Enum.Parse throw, and nothing in
                            // this method catches it, so the caller sees the exception.
                            string strPosition = Marshal.PtrToStringAnsi(physicals[j].lpPhysicalPositionName);
                            CashUnitPosition position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), strPosition);

                            // Every physical unit of one logical unit gets its own copy of the
                            // same note array. Two physicals under one logical unit therefore
                            // produce two pairs with equal contents.
                            cuNoteIDs.Add(new KeyValuePair<CashUnitPosition, WFSCIM.WFSCIMNOTENUMBER[]>(position, lstCashInNoteIDs.ToArray()));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Extracts cash unit error information after WFS_INF_CIM_STATUS and extracts cash unit information if required
        /// </summary>
        /// <param name="ipCUError">Pointer to result</param>
        /// <returns>cash unit error information with + cash unit information</returns>
        protected CashUnitError ExtractCIMCashUnitError(IntPtr ipCUError)
        {
            // A default CashUnitError is returned when the pointer is null, leaving Error and
            // CashUnits unset by this method.
            CashUnitError cuError = new CashUnitError();

            if (ipCUError != IntPtr.Zero)
            {
                WFSCIM.WFSCIMCUERROR cmCIMCUE = (WFSCIM.WFSCIMCUERROR)Marshal.PtrToStructure(ipCUError, typeof(WFSCIM.WFSCIMCUERROR));
                // wFailure is turned into text through the CIM cash-unit error enum. An undefined
                // value appears as its number.
                cuError.Error = ((WFSCIM.WFS_CIM_CUERROR)cmCIMCUE.wFailure).ToString();

                // If list of cash unit is returned
                if (cmCIMCUE.lpCashUnit != IntPtr.Zero)
                {
                    List<CashUnit> cashUnits = new List<CashUnit>();

                    // Only one logical cash-in unit is read from lpCashUnit, and the CashUnit list
                    // is built from its physical units.
                    WFSCIM.WFSCIMCASHIN cmCIMIN = (WFSCIM.WFSCIMCASHIN)Marshal.PtrToStructure(cmCIMCUE.lpCashUnit, typeof(WFSCIM.WFSCIMCASHIN));
                    List<NoteIDCount> noteComposition = new List<NoteIDCount>();

                    // Grab note ids
                    if (cmCIMIN.lpNoteNumberList != IntPtr.Zero)
                    {
                        List<WFSCIM.WFSCIMNOTENUMBER> note_list = new List<WFSCIM.WFSCIMNOTENUMBER>();

                        WFSCIM.WFSCIMNOTENUMBERLIST noteIDList = (WFSCIM.WFSCIMNOTENUMBERLIST)Marshal.PtrToStructure(cmCIMIN.lpNoteNumberList, typeof(WFSCIM.WFSCIMNOTENUMBERLIST));
                        if (noteIDList.lppNoteNumber != IntPtr.Zero && noteIDList.usNumOfNoteNumbers > 0)
                        {
                            // The note ids are read as an array of usNumOfNoteNumbers structs
                            // through the pointer list. A null pointer or a zero count leaves the
                            // composition empty.
                            note_list = Utilities.PtrToArray<WFSCIM.WFSCIMNOTENUMBER>(noteIDList.usNumOfNoteNumbers, noteIDList.lppNoteNumber).ToList();
                        }

                        // Build list
                        if (note_list != null)
                        {
                            foreach (WFSCIM.WFSCIMNOTENUMBER noteID in note_list)
                            {
                                noteComposition.Add(new NoteIDCount()
                                {
                                    NoteID = noteID.usNoteID,
                                    Count = noteID.ulCount
                                });
                            }
                        }
                    }
                    
                    // Physical CUs in list
                    WFSCIM.WFSCIMPHCU[] physicals = Utilities.PtrToArray<WFSCIM.WFSCIMPHCU>(cmCIMIN.usNumPhysicalCUs, cmCIMIN.lppPhysical);
                    // One CashUnit is made for each physical unit. Logical fields such as
                    // currency, number and minimum are copied into every one, while the counts
                    // come from that physical unit.
                    for (int j = 0; j < physicals.Length; j++)
                    {
                        string strPosition = Marshal.PtrToStringAnsi(physicals[j].lpPhysicalPositionName);

                        CashUnit cashUnit = new CashUnit();
                        // The currency id bytes are decoded as ASCII, then null characters are
                        // removed and surrounding spaces trimmed. Three letters padded with nulls
                        // therefore become a clean three-letter code.
                        cashUnit.Currency.CurrencyCode = System.Text.Encoding.ASCII.GetString(cmCIMIN.cCurrencyID).Replace("\0", string.Empty).Trim();
                        cashUnit.Currency.Denomination = cmCIMIN.ulValues;

                        // Let's map currencies; we don't have this
                        List<Currency> currencies = new List<Currency>();
                        // A Currency entry is built for each note id in the composition, whatever
                        // its count.
                        foreach (NoteIDCount ncID in noteComposition)
                        {
                            // NoteID bytes one side & low bytes other side
                            byte[] noteIDBytes = BitConverter.GetBytes(ncID.NoteID);
                            // The first four bytes from BitConverter.GetBytes are recombined with
                            // byte 0 as the most significant. On a little-endian machine the value
                            // 0x00000102 gives bytes 02 01 00 00, which become 0x02010000.
                            UInt32 noteID = ((UInt32)(noteIDBytes[0]) << 24 | (UInt32)(noteIDBytes[1]) << 16) |
                                            (UInt32)((Convert.ToUInt16(noteIDBytes[2]) << 8) |
                                            (Convert.ToUInt16(noteIDBytes[3])));

                            // The currency code and denomination come from the first bankNotes
                            // entry whose usNoteID matches. When no entry matches, they fall back
                            // to an empty string and 0.
                            currencies.Add(new Currency()
                            {
                                NoteID = noteID,
                                CurrencyCode = (bankNotes.Count(s => s.usNoteID == ncID.NoteID) > 0 ? System.Text.Encoding.ASCII.GetString(bankNotes.First(s => s.usNoteID == ncID.NoteID).cCurrencyID) : string.Empty),
                                Denomination = (uint)(bankNotes.Count(s => s.usNoteID == ncID.NoteID) > 0 ? (int)bankNotes.First(s => s.usNoteID == ncID.NoteID).ulValues : 0)
                            });
                        }

                        cashUnit.Currencies = currencies.ToArray();

                        cashUnit.Number = cmCIMIN.usNumber;
                        cashUnit.CashUnitDeviceType = ControllerDeviceType.Bill;
                        // Counts, limits and status come from the physical unit, but LowLimitCount
                        // uses the logical unit's minimum.
                        cashUnit.Count = physicals[j].ulCount;
                        cashUnit.LowLimitCount = cmCIMIN.ulMinimum;
                        cashUnit.MaximumCount = physicals[j].ulMaximum;
                        cashUnit.InitialCount = physicals[j].ulInitialCount;
                        cashUnit.CashInCount = physicals[j].ulCashInCount;
                        cashUnit.DispensedCount = physicals[j].ulDispensedCount;
                        cashUnit.PresentedCount = physicals[j].ulPresentedCount;
                        cashUnit.RetractedCount = physicals[j].ulRetractedCount;
                        cashUnit.RejectCount = physicals[j].ulRejectCount;
                        // Both Status and Capacity are decoded from the same usPStatus value by
                        // two separate helpers.
                        cashUnit.Status = DecodeUnitStatus(physicals[j].usPStatus);
                        cashUnit.Capacity = DecodeUnitCapacityStatus(physicals[j].usPStatus);
                        // The position name is parsed the same way as in
                        // ExtractCIMCashUnitNoteIDs, and an unknown name throws out of this
                        // method.
                        cashUnit.Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), strPosition);
                        // Null characters are removed from UnitID, but unlike the currency code it
                        // is not trimmed.
                        cashUnit.UnitID = System.Text.Encoding.ASCII.GetString(physicals[j].cUnitID).Replace("\0", string.Empty);
                        cashUnit.HardwareSensors = physicals[j].bHardwareSensors;
                        // Every unit read from a CIM error is marked CashIn, whatever its logical
                        // type.
                        cashUnit.Mode = CashUnitMode.CashIn;

                        cashUnits.Add(cashUnit);
                    }

                    // CashUnits is set only when the error carried a cash-unit pointer. Otherwise
                    // it keeps the default value of CashUnitError.
                    cuError.CashUnits = cashUnits.ToArray();
                }
            }

            return cuError;
        }

        /// <summary>
        /// Extracts cash unit error information after WFS_INF_CDM_STATUS and extracts cash unit information if required
        /// </summary>
        /// <param name="ipCUError">Pointer to result</param>
        /// <returns>cash unit error information with + cash unit information</returns>
        protected CashUnitError ExtractCDMCashUnitError(IntPtr ipCUError)
        {
            CashUnitError cuError = new CashUnitError();

            if (ipCUError != IntPtr.Zero)
            {
                cuError = new CashUnitError();
                WFSCDM.WFSCDMCUERROR cmCDMCUE = (WFSCDM.WFSCDMCUERROR)Marshal.PtrToStructure(ipCUError, typeof(WFSCDM.WFSCDMCUERROR));
                // wFailure is rendered through the CDM cash-unit error enum, and an undefined
                // value shows as digits.
                cuError.Error = ((WFSCDM.WFS_CDM_CUERROR)cmCDMCUE.wFailure).ToString();

                // If list of cash unit is returned
                if (cmCDMCUE.lpCashUnit != IntPtr.Zero)
                {
                    List<CashUnit> cashUnits = new List<CashUnit>();

                    WFSCDM.WFSCDMCASHUNIT cmCDMU = (WFSCDM.WFSCDMCASHUNIT)Marshal.PtrToStructure(cmCDMCUE.lpCashUnit, typeof(WFSCDM.WFSCDMCASHUNIT));
                    
                    // Physical units are read from the one logical dispenser unit, and there is
                    // one CashUnit per physical unit.
                    WFSCDM.WFSCDMPHCU[] physicals = Utilities.PtrToArray<WFSCDM.WFSCDMPHCU>(cmCDMU.usNumPhysicalCUs, cmCDMU.lppPhysical);
                    for (int j = 0; j < physicals.Length; j++)
                    {
                        string strPosition = Marshal.PtrToStringAnsi(physicals[j].lpPhysicalPositionName);

                        CashUnit cashUnit = new CashUnit();
                        // The currency code is cleaned the same way as in the CIM path: nulls
                        // removed, then trimmed.
                        cashUnit.Currency.CurrencyCode = System.Text.Encoding.ASCII.GetString(cmCDMU.cCurrencyID).Replace("\0", string.Empty).Trim();
                        cashUnit.Currency.Denomination = cmCDMU.ulValues;
                        cashUnit.Number = cmCDMU.usNumber;
                        cashUnit.CashUnitDeviceType = ControllerDeviceType.Bill;
                        cashUnit.Count = physicals[j].ulCount;
                        cashUnit.LowLimitCount = cmCDMU.ulMinimum;
                        cashUnit.MaximumCount = physicals[j].ulMaximum;
                        cashUnit.InitialCount = physicals[j].ulInitialCount;
                        // The CDM physical struct supplies no cash-in count here, so CashInCount
                        // keeps the default value of CashUnit.
                        cashUnit.DispensedCount = physicals[j].ulDispensedCount;
                        cashUnit.PresentedCount = physicals[j].ulPresentedCount;
                        cashUnit.RetractedCount = physicals[j].ulRetractedCount;
                        cashUnit.RejectCount = physicals[j].ulRejectCount;
                        cashUnit.Status = DecodeUnitStatus(physicals[j].usPStatus);
                        cashUnit.Capacity = DecodeUnitCapacityStatus(physicals[j].usPStatus);
                        cashUnit.Position = (CashUnitPosition)Enum.Parse(typeof(CashUnitPosition), strPosition);
                        cashUnit.UnitID = System.Text.Encoding.ASCII.GetString(physicals[j].cUnitID).Replace("\0", string.Empty);
                        cashUnit.HardwareSensors = physicals[j].bHardwareSensor;

                        // This is just guesswork; because returned information does not specify mode of
                        // original cash unit. However, sense on this is less as CIM unregisters CDM. Just used for testing HP NDC Desktop.
                        if (cmCDMU.usType != (ushort)WFSCDM.CDM_TYPE.WFS_CDM_TYPEREJECTCASSETTE &&
                            cmCDMU.usType != (ushort)WFSCDM.CDM_TYPE.WFS_CDM_TYPERETRACTCASSETTE)
                        {
                            cashUnit.Mode = CashUnitMode.Dispense;
                        }

                        cashUnits.Add(cashUnit);
                    }

                    // CashUnits stays at its default unless a cash-unit pointer was present.
                    cuError.CashUnits = cashUnits.ToArray();
                }
            }
            return cuError;
        }

        /// <summary>
        /// Extract cash/cash in count changed
        /// </summary>
        /// <param name="ipCounts">Pointer to changed counts message data</param>
        /// <returns>cash unit numbers</returns>
        protected uint[] ExtractCIMCounts(IntPtr ipCounts)
        {
            // The changed-unit numbers are a plain array of 16-bit values.
            List<uint> lstCashUnitNumbers = new List<uint>();
            if (ipCounts != IntPtr.Zero)
            {
                WFSCIM.WFSCIMCOUNTSCHANGED cmCIMCC = (WFSCIM.WFSCIMCOUNTSCHANGED)Marshal.PtrToStructure(ipCounts, typeof(WFSCIM.WFSCIMCOUNTSCHANGED));
                // Both a non-null list pointer and a positive count are needed. Otherwise the
                // result is empty.
                if (cmCIMCC.lpusCUNumList != IntPtr.Zero && cmCIMCC.usCount > 0)
                {
                    int iCount = 0;
                    for (int j = 0; j < cmCIMCC.usCount; j++)
                    {
                        // Each value is read at a byte offset that grows by two, so with usCount 3
                        // the reads are at offsets 0, 2 and 4. Each value is read as a signed
                        // 16-bit integer and then cast to uint.
                        lstCashUnitNumbers.Add((uint)Marshal.ReadInt16(cmCIMCC.lpusCUNumList + iCount));
                        iCount += Marshal.SizeOf(typeof(Int16));
                    }
                }
            }
            return lstCashUnitNumbers.ToArray();
        }

        /// <summary>
        /// Extract cash/cash in count changed
        /// </summary>
        /// <param name="ipCounts">Pointer to changed counts message data</param>
        /// <returns>cash unit numbers</returns>
        protected uint[] ExtractCDMCounts(IntPtr ipCounts)
        {
            List<uint> lstCashUnitNumbers = new List<uint>();
            if (ipCounts != IntPtr.Zero)
            {
                WFSCDM.WFSCDMCOUNTSCHANGED cmCDMCC = (WFSCDM.WFSCDMCOUNTSCHANGED)Marshal.PtrToStructure(ipCounts, typeof(WFSCDM.WFSCDMCOUNTSCHANGED));
                if (cmCDMCC.lpusCUNumList != IntPtr.Zero && cmCDMCC.usCount > 0)
                {
                    int iCount = 0;
                    for (int j = 0; j < cmCDMCC.usCount; j++)
                    {
                        // This reads the same 16-bit layout as the CIM counts, stepping two bytes
                        // per cash-unit number.
                        lstCashUnitNumbers.Add((uint)Marshal.ReadInt16(cmCDMCC.lpusCUNumList + iCount));
                        iCount += Marshal.SizeOf(typeof(Int16));
                    }
                }
            }
            return lstCashUnitNumbers.ToArray();
        }

        /// <summary>
        /// Extract dispensed counts per cash unit
        /// </summary>
        /// <param name="ipCounts">Pointer to dispensed counts message data</param>
        /// <returns>cash units with dispensed counts</returns>
        protected CashUnit[] ExtractCDMDispenseCounts(IntPtr ipCounts)
        {
            List<CashUnit> cashUnits = new List<CashUnit>();

            if (ipCounts != IntPtr.Zero)
            {
                // The denomination struct carries one dispensed value per cash unit, in cash-unit
                // order.
                WFSCDM.WFSCDMDENOMINATION cmCDMDC = (WFSCDM.WFSCDMDENOMINATION)Marshal.PtrToStructure(ipCounts, typeof(WFSCDM.WFSCDMDENOMINATION));
                if (cmCDMDC.lpulValues != IntPtr.Zero && cmCDMDC.usCount > 0)
                {
                    // usCount 32-bit values are read directly from lpulValues, not through a
                    // pointer array.
                    uint[] arulDispensed = Utilities.PtrToArrayStraight<uint>(cmCDMDC.usCount, cmCDMDC.lpulValues);

                    for (uint j = 0; j < arulDispensed.Length; j++)
                    {
                        CashUnit cu = new CashUnit();

                        // Zero entries are skipped, so the result holds only units that dispensed
                        // something.
                        if (arulDispensed[j] > 0)
                        {
                            cu.CashUnitDeviceType = ControllerDeviceType.Bill;
                            // The array position sets the unit number: values [0,5,2] give unit 2
                            // with 5 notes and unit 3 with 2 notes.
                            cu.Number = j + 1; // Index-based in XFS
                            cu.DispensedCount = arulDispensed[j];
                            // Count is set to the dispensed amount as well, so it reflects this
                            // dispense rather than the unit's fill level.
                            cu.Count = arulDispensed[j];

                            // If cash unit previously requested for info remove previous volatile information (Mode)
                            if (cashUnitsGet != null
                                && cashUnitsGet.Where(c => c.Number == cu.Number && (c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense)).Count() > 0)
                            {
                                // In the case of dispensed, such information is probably matching as the attempt was allowed to process.
                                // In the case of mixed recycling setup, this cannot be determined as USB recyclers normally do not tie with
                                // Physical cash unit info.
                                CashUnit cutmp = cashUnitsGet.Where(c => c.Number == cu.Number && (c.Mode == CashUnitMode.Recycle || c.Mode == CashUnitMode.Dispense)).First();
                                // A new Currency is built from the earlier values, so changing
                                // cu.Currency later does not touch the entry in cashUnitsGet.
                                cu.Currency = new Currency(cutmp.Currency.CurrencyCode, cutmp.Currency.Denomination, cutmp.Currency.NoteID);
                                cu.Position = cutmp.Position;
                                cu.Status = cutmp.Status;
                                cu.Mode = cutmp.Mode;
                                cu.Capacity = cutmp.Capacity;
                                cu.MaximumCount = cutmp.MaximumCount;
                            }

                            cashUnits.Add(cu);
                        }
                    }
                }
            }

            return cashUnits.ToArray();
        }

        #endregion

        /// <summary>
        /// Gets note category of fit sorter information by category code in XFS
        /// </summary>
        /// <param name="ct">category code in XFS</param>
        /// <returns>category</returns>
        NoteCategory AssignCategory(ushort ct)
        {
            NoteCategory nc = NoteCategory.None;
            // Category codes other than the four mapped ones give NoteCategory.None.
            switch ((WFSCIM.WFS_CIM_NOTE_CATEGORY)ct)
            {
                case WFSCIM.WFS_CIM_NOTE_CATEGORY.WFS_CIM_NC_GENUINE:
                    {
                        nc = NoteCategory.Genuine;
                        break;
                    }
                case WFSCIM.WFS_CIM_NOTE_CATEGORY.WFS_CIM_NC_DAMAGED:
                    {
                        nc = NoteCategory.Damaged;
                        break;
                    }
                case WFSCIM.WFS_CIM_NOTE_CATEGORY.WFS_CIM_NC_3RD_CATEGORY:
                    {
                        nc = NoteCategory.Category3;
                        break;
                    }
                case WFSCIM.WFS_CIM_NOTE_CATEGORY.WFS_CIM_NC_2ND_CATEGORY:
                    {
                        nc = NoteCategory.Category2;
                        break;
                    }
            }
            return nc;
        }

        /// <summary>
        /// Reconnect routine intended for any XFS Controller that it should follow before attempting to reconnect
        /// </summary>
        /// <param name="blAsync">Asynchronous command?</param>
        protected void BeginReconnectRoutine(bool blAsync = true)
        {
            // The steps run in order: deregister events, WFSCleanUp, WFSStartUp, then Connect.
            // Deregistration has to happen while the sessions are still up, so it comes before the
            // cleanup call.
            try
            {
                // Unregister for events before disconnecting
                if (hServiceCIM != 0)
                {
                    // A handle of 0 counts as not open, so only services that were opened are
                    // deregistered.
                    RegisterForEvents(hServiceCIM, false, blAsync);
                }
                if (hServiceCDM != 0)
                {
                    RegisterForEvents(hServiceCDM, false, blAsync);
                }

                // Disconnect
                WFS.WFSCleanUp();

                // Now start connection again
                WFS.WFSVERSION wfsVersion = new WFS.WFSVERSION();
                // The session is restarted at the version in VER_XFS_REQUIRE before Connect opens
                // the services again.
                WFS.WFSStartUp(VER_XFS_REQUIRE, ref wfsVersion);

                // Connect again.
                Connect(blAsync);
            }
            catch (Exception ex)
            {
                // Any exception in the sequence is recorded as error 1045 along with the exception
                // message.
                usLastError = 1045;
                strLastError = ex.Message;
                // The error event is raised first, then a Reconnect command-completion event with
                // the same code, so listeners waiting on the command still get an answer.
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.Reconnect, usLastError, blAsync));
            }
        }

        /// <summary>
        /// Frees memory for Pointers, typically call after receiving an event or executing the CloseCommand method.
        /// </summary>
        protected void FreePointers()
        {
            // Each queued pointer is released with FreeHGlobal, so every entry must have been
            // allocated with Marshal.AllocHGlobal.
            foreach (IntPtr ip in listIPToFree)
            {
                Marshal.FreeHGlobal(ip);
            }
            // The list is cleared after freeing, so a second call does not free the same pointers
            // again.
            listIPToFree.Clear();
        }
    }
}
