/*
 * Reads a folder of binary trace log files for one service, scans each file for delimiter-prefixed
 * timestamped packets, and turns the packets inside a time window into LogFileEntryInfo records
 * that hold a header and lines of parameter text. GetParsedLogEntries drives the scan. Setting
 * packets build up one pending group that is added to the results when the next In packet arrives.
 * In packets are kept in a list until an Out packet with the same command code, service handle,
 * request ID and entry type pairs with one and removes it. Progress is reported as a percentage of
 * the bytes of all matched files. GetLogVersionsSP reads fixed-offset ASCII fields from a byte
 * buffer into version records, and DetermineParsedLogModel maps the first of those fields onto a
 * SupportedModel value.
 */
using WFSImplementation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using static BelvaNia.Utilities;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        #region Get parsed log entries
        /// <summary>
        /// Returns the parsed entries in file order, and within each file in byte order. A null,
        /// empty or missing folder gives an empty list. Any exception raised during the scan ends
        /// it, and the entries collected up to that point are returned. blWithSettings controls
        /// whether Setting and Init packets are decoded. lFromTicks and lToTicks bound the accepted
        /// entry times, and zero means that side is unbounded.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedLogEntries<I, E, M>(string strLogFolderPath, long lFromTicks, long lToTicks, ServiceType serviceType, Boolean blWithSettings)
        {
            // Filled by the Init, In and Out cases and by the flush of the settings group; it is
            // returned even after an exception.
            List<LogFileEntryInfo> arrLogFileEntryInfo = new List<LogFileEntryInfo>();
            try
            {
                if (!string.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo diLogFilesPath = new DirectoryInfo(strLogFolderPath);
                    if (diLogFilesPath.Exists)
                    {
                        long lTotalSize = 0;
                        long lDone = 0;
                        // Last reported percentage; the progress event fires only when the newly
                        // computed value differs from it.
                        ushort shOldProgress = 0;
                        ushort shNewProgress = 0;

                        // A fixed en-US culture makes the timestamp text parse the same way
                        // whatever culture the machine is set to.
                        CultureInfo ciUsCulture = new CultureInfo("en-US");
                        // A zero bound means no limit: the start falls back to tick 0, and the
                        // stop falls back to one year after the current time, so with both ticks
                        // zero every entry dated up to a year ahead passes.
                        DateTime dtStart = lFromTicks == 0 ? new DateTime(0) : new DateTime(lFromTicks);
                        DateTime dtStop = lToTicks == 0 ? DateTime.Now.AddYears(1) : new DateTime(lToTicks);
                        DateTime dtEntry;
                        string sSearchPattern = string.Empty;

                        // Every entry starts with this marker; the scanner compares the bytes at
                        // each offset against it to find the next entry.
                        byte[] barrBinaryEntryDelimiter = { 47, 47, 32 }; // //<Space>

                        // These are unmanaged layout sizes. They are used both to copy a struct's
                        // bytes out of the buffer and to move the cursor past that struct, so they
                        // must agree with the on-disk layout.
                        int iHeaderSize = Marshal.SizeOf(typeof(PACKET_HEADER));
                        int iStartSize = Marshal.SizeOf(typeof(LOG_FILE_INFO_START_LEADING));
                        int iStopSize = Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING));
                        int iSettingsSize = Marshal.SizeOf(typeof(LOG_FILE_SETT_LEADING));
                        int iInitialSize = Marshal.SizeOf(typeof(LOG_FILE_INIT_LEADING));
                        int iErrorSize = Marshal.SizeOf(typeof(LOG_FILE_ERROR_LEADING));

                        // Only files whose names start with the service name are read;
                        // ServiceType.CIM, for example, gives the pattern CIMBinaryTrace*.log.
                        sSearchPattern = String.Format("{0}BinaryTrace*.log", serviceType.ToString());

                        // In packets that are still waiting for their matching Out packet. An Out
                        // entry is produced only when one of these matches it, and the match is
                        // then removed.
                        List<LOG_FILE_INFO_START_LEADING> lstWfsStarts = new List<LOG_FILE_INFO_START_LEADING>();
                        // The settings group being collected. An empty TimeStamp means no group is
                        // open; the next Setting packet opens one.
                        LogFileHeaderInfo lfhiSettingHeader = new LogFileHeaderInfo();
                        List<string> lstSettingEntries = new List<string>();
                        // Command codes whose In packets get their parameter bytes decoded. The
                        // CIM service uses the first set and every other service uses the second.
                        List<int> lstAdvertisingDefines = new List<int>();

                        if (serviceType == ServiceType.CIM)
                        {
                            lstAdvertisingDefines.Add(1310);
                            lstAdvertisingDefines.Add(1311);
                            lstAdvertisingDefines.Add(1315);
                            lstAdvertisingDefines.Add(1309);
                            lstAdvertisingDefines.Add(1305);
                            lstAdvertisingDefines.Add(1318);
                        }
                        else
                        {
                            lstAdvertisingDefines.Add(311);
                            lstAdvertisingDefines.Add(312);
                            lstAdvertisingDefines.Add(310);
                            lstAdvertisingDefines.Add(305);
                            lstAdvertisingDefines.Add(301);
                            lstAdvertisingDefines.Add(302);
                            lstAdvertisingDefines.Add(323);
                        }

                        // Oldest last-write time first, so entries from older files are emitted
                        // before those from newer ones.
                        FileInfo[] files = diLogFilesPath.GetFiles(sSearchPattern).OrderBy(r => r.LastWriteTimeUtc).ToArray();
                        // Denominator for the progress percentage; it covers every matched file,
                        // including files whose entries all fall outside the window.
                        lTotalSize = files.Sum(f => f.Length);

                        // One buffer is reused for every file and resized to each file's length
                        // before reading.
                        byte[] barrFileData = new byte[] { };

                        foreach (FileInfo fiCurrent in files)
                        {
                            // The length is narrowed to int because the buffer, Buffer.BlockCopy
                            // and the read call all take int sizes and offsets.
                            int iFileLen = (int)fiCurrent.Length;
                            Array.Resize(ref barrFileData, iFileLen);
                            // FileShare.ReadWrite lets the file be opened even while another
                            // process still holds it open for writing.
                            BinaryReader brSourceData = new BinaryReader(new FileStream(fiCurrent.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                            // The whole file is loaded at once; all parsing below works on this
                            // in-memory copy.
                            brSourceData.Read(barrFileData, 0, iFileLen);
                            brSourceData.Close();

                            // The cursor iLineStart moves through the buffer. Each case below
                            // advances it past what it consumed, and the shared increment at the
                            // bottom then adds one more byte. The bound leaves room for the
                            // three-byte delimiter compare.
                            for (int iLineStart = 0; iLineStart < (iFileLen - barrBinaryEntryDelimiter.Length);)
                            {
                                byte[] barrTime = new byte[barrBinaryEntryDelimiter.Length];
                                // Takes the delimiter-length bytes at the cursor to test whether
                                // an entry starts here.
                                Buffer.BlockCopy(barrFileData, iLineStart, barrTime, 0, barrBinaryEntryDelimiter.Length);
                                if (barrTime.SequenceEqual(barrBinaryEntryDelimiter))
                                {
                                    // The cursor now points at the timestamp text that follows the
                                    // delimiter.
                                    iLineStart += barrBinaryEntryDelimiter.Length;

                                    // The next 23 bytes are read as ASCII timestamp text. The
                                    // cursor is not moved past them, because the packet header is
                                    // read from this same offset below.
                                    string sDate = Encoding.ASCII.GetString(barrFileData, iLineStart, 23);
                                    // If the text does not parse, no packet is read here and the
                                    // scan continues one byte further on.
                                    if (DateTime.TryParse(sDate, ciUsCulture, DateTimeStyles.None, out dtEntry))
                                    {
                                        // Both ends of the window are inclusive.
                                        if ((dtEntry >= dtStart) && (dtEntry <= dtStop))
                                        {
                                            // The header must start strictly inside the file;
                                            // packets cut off at the end of the file are ignored.
                                            if ((iLineStart + iHeaderSize) < iFileLen)
                                            {
                                                byte[] barrHeader = new byte[iHeaderSize];
                                                Buffer.BlockCopy(barrFileData, iLineStart, barrHeader, 0, iHeaderSize);
                                                // PACKET_HEADER is mapped from the offset where the
                                                // timestamp text begins, so the timestamp bytes lie
                                                // inside the header's span.
                                                PACKET_HEADER packetHeader = BytesToStructure<PACKET_HEADER>(barrHeader, 0);
                                                // The cursor now sits at the packet body that
                                                // follows the header.
                                                iLineStart += iHeaderSize;

                                                // The header's packet type chooses the case. A type
                                                // with no case below adds nothing, and the scan
                                                // resumes right after the header.
                                                PacketType ptCurrent = (PacketType)packetHeader.sPacketType;

                                                switch (ptCurrent)
                                                {
                                                    case PacketType.Setting:

                                                        // With settings turned off, the Setting body is not
                                                        // skipped as a block. The byte-by-byte delimiter
                                                        // scan steps over it instead.
                                                        if (!blWithSettings)
                                                            break;

                                                        // The leading struct must start strictly inside the
                                                        // file.
                                                        if ((iLineStart + iSettingsSize) >= iFileLen)
                                                            break;

                                                        // The first Setting packet after a flush opens a new
                                                        // group that takes this entry's time; later Setting
                                                        // packets only add lines to it.
                                                        if (string.IsNullOrEmpty(lfhiSettingHeader.TimeStamp))
                                                        {
                                                            lfhiSettingHeader.TimeStamp = dtEntry.ToString("yyyy/MM/dd HH:mm:ss.fff");
                                                            lfhiSettingHeader.EntryType = EntryType.Setting;
                                                            lfhiSettingHeader.Service = serviceType.ToString();
                                                            lfhiSettingHeader.WFSCommand = "Settings";

                                                            // A new list starts the group's lines, so lines from
                                                            // an earlier flushed group are not carried over.
                                                            lstSettingEntries = new List<string>();
                                                        }

                                                        byte[] barrSettHeader = new byte[iSettingsSize];
                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrSettHeader, 0, iSettingsSize);
                                                        LOG_FILE_SETT_LEADING settLeading = BytesToStructure<LOG_FILE_SETT_LEADING>(barrSettHeader, 0);

                                                        // The text length is the packet size minus the value
                                                        // bytes and two uint fields. For example,
                                                        // uiPacketSize 40 and uiDataSize 4 give 40 - 4 - 8 =
                                                        // 28 bytes of text.
                                                        int iTextSize = (int)(settLeading.uiPacketSize - settLeading.uiDataSize - (2 * Marshal.SizeOf(typeof(uint))));

                                                        byte[] barrValue = new byte[settLeading.uiDataSize];
                                                        byte[] barrText = new byte[iTextSize];

                                                        // Moves past the leading struct to the value bytes.
                                                        iLineStart += Marshal.SizeOf(settLeading);

                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrValue, 0, (int)settLeading.uiDataSize);

                                                        // Skips the value bytes and one uint that sits
                                                        // between the value and the text.
                                                        iLineStart += (int)settLeading.uiDataSize + Marshal.SizeOf(typeof(uint));

                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrText, 0, iTextSize);

                                                        // The text is hex digits, two characters per byte,
                                                        // so 28 text bytes decode to 14 bytes. A pair such
                                                        // as 4A becomes the byte 0x4A.
                                                        byte[] barrStrText = new byte[iTextSize / 2];
                                                        for (int i = 0; i < iTextSize; i += 2)
                                                            barrStrText[i / 2] = Convert.ToByte(Convert.ToUInt16(Encoding.ASCII.GetString(barrText).Substring(i, 2), 16));

                                                        // The decoded bytes form the left side of the "text
                                                        // = value" line.
                                                        string sStrText = Encoding.ASCII.GetString(barrStrText);
                                                        string sStrValue = string.Empty;

                                                        // The value is read by its size: 1 byte as an
                                                        // unsigned number, 2 bytes as Int16 and 4 bytes as
                                                        // Int32, in BitConverter's machine byte order (on
                                                        // little-endian, the bytes FF FF give -1). Any other
                                                        // size is read as ASCII with NUL characters removed.
                                                        switch (settLeading.uiDataSize)
                                                        {
                                                            case 1:
                                                                sStrValue = barrValue[0].ToString();
                                                                break;
                                                            case 2:
                                                                short shValue = BitConverter.ToInt16(barrValue, 0);
                                                                sStrValue = shValue.ToString();
                                                                break;
                                                            case 4:
                                                                int iValue = BitConverter.ToInt32(barrValue, 0);
                                                                sStrValue = iValue.ToString();
                                                                break;
                                                            default:
                                                                sStrValue = Encoding.ASCII.GetString(barrValue);
                                                                sStrValue = sStrValue.Replace("\0", string.Empty);
                                                                break;
                                                        }

                                                        // The cursor stays at the start of the text bytes,
                                                        // and the delimiter scan steps over them to reach
                                                        // the next entry.
                                                        lstSettingEntries.Add(String.Format("{0} = {1}", sStrText, sStrValue));
                                                        break;
                                                    case PacketType.Init:

                                                        // With settings turned off, Init packets are also
                                                        // skipped by the byte scan.
                                                        if (!blWithSettings)
                                                            break;

                                                        if ((iLineStart + iInitialSize) >= iFileLen)
                                                            break;

                                                        byte[] barrInitialHeader = new byte[iInitialSize];
                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrInitialHeader, 0, iInitialSize);
                                                        // Only the leading struct is read here; its
                                                        // uiPacketSize decides both whether the body is
                                                        // decoded and how far the cursor jumps.
                                                        LOG_FILE_INIT_LEADING initialLeading = BytesToStructure<LOG_FILE_INIT_LEADING>(barrInitialHeader, 0);

                                                        // Only packets whose uiPacketSize is 54 are decoded.
                                                        // In that case the 46 bytes after the leading struct
                                                        // are mapped onto WFSLOGFILEINITDATA.
                                                        if (initialLeading.uiPacketSize == 54)
                                                        {
                                                            byte[] barrInitData = new byte[46];
                                                            Buffer.BlockCopy(barrFileData, iLineStart + iInitialSize, barrInitData, 0, barrInitData.Length);

                                                            WFS.WFSLOGFILEINITDATA lfidInitData = BytesToStructure<WFS.WFSLOGFILEINITDATA>(barrInitData, 0);

                                                            List<string> lstInitParams = new List<string>();
                                                            // Reflection turns each public field of the init
                                                            // data into a "name = value" line, so a field added
                                                            // to that struct appears here automatically.
                                                            foreach (FieldInfo info in lfidInitData.GetType().GetFields())
                                                            {
                                                                object oValue = info.GetValue(lfidInitData);
                                                                string value = string.Empty;

                                                                if (oValue != null)
                                                                {
                                                                    // Byte-array fields are shown as ASCII text.
                                                                    if (oValue.GetType().IsArray && oValue.GetType().UnderlyingSystemType == typeof(byte[]))
                                                                    {
                                                                        value = Encoding.ASCII.GetString((byte[])oValue);
                                                                    }
                                                                    else if (oValue.GetType().Name.Equals("IntPtr"))
                                                                    {
                                                                        // Pointer fields whose names contain "Name" are read
                                                                        // as ANSI strings at that address; other pointer
                                                                        // fields show their numeric value.
                                                                        if (info.Name.Contains("Name"))
                                                                        {
                                                                            value = Marshal.PtrToStringAnsi((IntPtr)oValue);
                                                                        }
                                                                        else
                                                                        {
                                                                            value = Convert.ToString(oValue);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        value = Convert.ToString(oValue);
                                                                    }
                                                                }

                                                                lstInitParams.Add(String.Format("{0} = {1}", info.Name, value));
                                                            }
                                                            // The Init entry is added at once with its own
                                                            // header and is not merged into the settings group.
                                                            LogFileHeaderInfo lfhiInitHeader = new LogFileHeaderInfo
                                                            {
                                                                TimeStamp = dtEntry.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                                EntryType = EntryType.Init,
                                                                Service = serviceType.ToString(),
                                                                WFSCommand = "Initialization"
                                                            };
                                                            // Only decoded Init packets produce an entry;
                                                            // packets of any other size add nothing.
                                                            arrLogFileEntryInfo.Add(new LogFileEntryInfo { HeaderInfo = lfhiInitHeader, LogEntries = lstInitParams.ToArray() });
                                                        }
                                                        // The jump happens whether or not the body was
                                                        // decoded. With uiPacketSize 54 the cursor moves
                                                        // iInitialSize + 45 bytes, and the loop then adds 1.
                                                        iLineStart += (int)(iInitialSize + initialLeading.uiPacketSize - 9);
                                                        break;
                                                    case PacketType.In:

                                                        // The start struct must begin strictly inside the
                                                        // file.
                                                        if ((iLineStart + iStartSize) >= iFileLen)
                                                            break;

                                                        // The first In packet after one or more Setting
                                                        // packets closes the settings group and adds it to
                                                        // the results; this is the only place a group is
                                                        // flushed.
                                                        if (blWithSettings)
                                                        {
                                                            if (!string.IsNullOrEmpty(lfhiSettingHeader.TimeStamp))
                                                            {
                                                                arrLogFileEntryInfo.Add(new LogFileEntryInfo { HeaderInfo = lfhiSettingHeader, LogEntries = lstSettingEntries.ToArray() });
                                                                // A new header object, with an empty TimeStamp,
                                                                // marks that no group is open, so the next Setting
                                                                // packet starts a fresh group.
                                                                lfhiSettingHeader = new LogFileHeaderInfo();
                                                            }
                                                        }

                                                        byte[] barrInStartHeader = new byte[iStartSize];
                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrInStartHeader, 0, iStartSize);
                                                        LOG_FILE_INFO_START_LEADING StartCommand = BytesToStructure<LOG_FILE_INFO_START_LEADING>(barrInStartHeader, 0);

                                                        if ((!Enum.IsDefined(typeof(I), (int)(StartCommand.iCommandCode))) && (!Enum.IsDefined(typeof(E), (int)(StartCommand.iCommandCode))))
                                                            break;

                                                        // Kept so that a later Out packet can be paired with
                                                        // this request and then removed.
                                                        lstWfsStarts.Add(StartCommand);

                                                        LogFileHeaderInfo lfhiInHeader = new LogFileHeaderInfo
                                                        {
                                                            TimeStamp = dtEntry.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                            WFSCommand = StartCommand.sEntryType == (int)EntryType.Info ?
                                                                         Enum.Parse(typeof(I), StartCommand.iCommandCode.ToString()).ToString() :
                                                                         Enum.Parse(typeof(E), StartCommand.iCommandCode.ToString()).ToString(),
                                                            EntryType = (EntryType)StartCommand.sEntryType,
                                                            Service = serviceType.ToString(),
                                                            Direction = OperationDirection.In
                                                        };

                                                        // Every In entry starts with the service handle, the
                                                        // request ID and the command name, in that order.
                                                        List<string> lstInParameters = new List<string>
                                                        {
                                                            String.Format("hService = {0}", StartCommand.sServiceID),
                                                            String.Format("RequestID = {0}", StartCommand.iRequestID),
                                                            String.Format("{0}", lfhiInHeader.WFSCommand)
                                                        };

                                                        // Decoded parameters are added only for Exe entries
                                                        // whose command code is in lstAdvertisingDefines for
                                                        // this service.
                                                        if ((StartCommand.sEntryType == (int)EntryType.Exe) && lstAdvertisingDefines.Contains(StartCommand.iCommandCode))
                                                        {
                                                            // The parameter bytes are uiDataSize minus 24 and
                                                            // start 12 bytes after the start struct. For
                                                            // example, uiDataSize 64 gives 40 bytes read from
                                                            // iLineStart + iStartSize + 12.
                                                            int iInParamsSize = (int)StartCommand.uiDataSize - 24;

                                                            // Parameters running past the end of the file are
                                                            // skipped, but the In entry itself is still added.
                                                            if ((iLineStart + iStartSize + 12 + iInParamsSize) < iFileLen)
                                                            {
                                                                byte[] barrInParams = new byte[iInParamsSize];
                                                                Buffer.BlockCopy(barrFileData, iLineStart + iStartSize + 12, barrInParams, 0, iInParamsSize);

                                                                lstInParameters.AddRange(DecodeIncomingCommand(serviceType, (EntryType)StartCommand.sEntryType, StartCommand.iCommandCode, barrInParams));
                                                            }
                                                        }

                                                        arrLogFileEntryInfo.Add(new LogFileEntryInfo { HeaderInfo = lfhiInHeader, LogEntries = lstInParameters.ToArray() });
                                                        // The cursor jumps over the start struct and the
                                                        // packet's full data size.
                                                        iLineStart += iStartSize + (int)StartCommand.uiDataSize;
                                                        break;
                                                    case PacketType.Out:

                                                        // The stop struct must begin strictly inside the
                                                        // file.
                                                        if ((iLineStart + iStopSize) >= iFileLen)
                                                            break;

                                                        byte[] barrOutStartHeader = new byte[iStopSize];
                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrOutStartHeader, 0, iStopSize);
                                                        LOG_FILE_INFO_STOP_LEADING stopLeading = BytesToStructure<LOG_FILE_INFO_STOP_LEADING>(barrOutStartHeader, 0);

                                                        if (((stopLeading.sEntryType == (int)EntryType.Info) && (Enum.IsDefined(typeof(I), (int)(stopLeading.wfsResult.dwCommandCode)))) ||
                                                            ((stopLeading.sEntryType == (int)EntryType.Exe) && (Enum.IsDefined(typeof(E), (int)(stopLeading.wfsResult.dwCommandCode)))))
                                                        {
                                                            // FirstOrDefault on this struct list returns a
                                                            // zeroed struct when nothing matches; the zero
                                                            // command code is what the next check relies on.
                                                            LOG_FILE_INFO_START_LEADING errStr = lstWfsStarts.FirstOrDefault(s => (s.iCommandCode == stopLeading.wfsResult.dwCommandCode) &&
                                                                                                                                  (s.sServiceID == stopLeading.wfsResult.hService) &&
                                                                                                                                  (s.iRequestID == stopLeading.wfsResult.RequestID) &&
                                                                                                                                  (s.sEntryType == stopLeading.sEntryType));

                                                            // An Out packet with no recorded In packet is
                                                            // dropped, and the cursor is left just after its
                                                            // header.
                                                            if (errStr.iCommandCode == 0)
                                                                break;

                                                            // The result payload is uiDataSize minus the
                                                            // marshalled size of wfsResult and 8 bytes. For
                                                            // example, uiDataSize 100 with a 20-byte wfsResult
                                                            // gives 72 bytes.
                                                            int iOutParamsSize = (int)stopLeading.uiDataSize - Marshal.SizeOf(stopLeading.wfsResult) - 8;

                                                            // The payload must end strictly inside the file, or
                                                            // the packet is dropped.
                                                            if ((iLineStart + iStopSize + iOutParamsSize) >= iFileLen)
                                                                break;

                                                            byte[] barrOutParams = new byte[iOutParamsSize];
                                                            Buffer.BlockCopy(barrFileData, iLineStart + iStopSize, barrOutParams, 0, iOutParamsSize);

                                                            string sTimeStamp = string.Empty;
                                                            string sWfsCmd = string.Empty;
                                                            string sCode = string.Empty;

                                                            // DecodeReturningCommand returns the parameter lines
                                                            // and fills in the timestamp and command name
                                                            // through its ref arguments. The header below uses
                                                            // those values, not dtEntry.
                                                            string[] strsOutParams = DecodeReturningCommand(serviceType, (EntryType)stopLeading.sEntryType, stopLeading.wfsResult, barrOutParams, ref sTimeStamp, ref sWfsCmd);

                                                            // List.Remove compares struct values and removes
                                                            // only the first equal element. A second Out packet
                                                            // with the same four keys can therefore still pair
                                                            // with another remaining In packet.
                                                            lstWfsStarts.Remove(errStr);
                                                            iLineStart += iOutParamsSize + iStopSize;

                                                            // A failed result may be followed by an error-info
                                                            // packet. Its delimiter is looked for in the next 20
                                                            // offsets, and the search stops earlier near the end
                                                            // of the file.
                                                            if (stopLeading.wfsResult.hResult != (int)WFS.WFS_CALL_ERROR.WFS_SUCCESS)
                                                            {
                                                                byte[] barrSubHeader = new byte[barrBinaryEntryDelimiter.Length];
                                                                for (int i = iLineStart; i < (iLineStart + 20) && i < (iFileLen - (barrBinaryEntryDelimiter.Length + 18)); i++)
                                                                {
                                                                    Buffer.BlockCopy(barrFileData, i, barrSubHeader, 0, barrBinaryEntryDelimiter.Length);
                                                                    if (barrSubHeader.SequenceEqual(barrBinaryEntryDelimiter))
                                                                    {
                                                                        // The error struct is read from just after the
                                                                        // delimiter, so, like PACKET_HEADER above, it spans
                                                                        // the timestamp text.
                                                                        iLineStart = i + barrBinaryEntryDelimiter.Length;

                                                                        byte[] barrErrHeader = new byte[iErrorSize];
                                                                        Buffer.BlockCopy(barrFileData, iLineStart, barrErrHeader, 0, iErrorSize);
                                                                        LOG_FILE_ERROR_LEADING errHeader = BytesToStructure<LOG_FILE_ERROR_LEADING>(barrErrHeader, 0);

                                                                        // Only a WfsErrInfo packet supplies the error code
                                                                        // text. The search ends at the first delimiter it
                                                                        // finds, whatever that packet's type.
                                                                        if (errHeader.pHeader.sPacketType == (short)PacketType.WfsErrInfo)
                                                                        {
                                                                            iLineStart += iErrorSize;
                                                                            byte[] barrError = new byte[errHeader.uiDataSize];
                                                                            Buffer.BlockCopy(barrFileData, iLineStart, barrError, 0, (int)errHeader.uiDataSize);
                                                                            // The error bytes are taken as ASCII and uppercased
                                                                            // when the header is built. If no error packet is
                                                                            // found, the code stays empty.
                                                                            sCode = Encoding.ASCII.GetString(barrError);
                                                                        }
                                                                        break;
                                                                    }
                                                                }
                                                            }

                                                            // Error shows the name of hResult as a
                                                            // WFS_CALL_ERROR; a value that the enum does not
                                                            // define shows as its number.
                                                            LogFileHeaderInfo lfhiOutHeader = new LogFileHeaderInfo
                                                            {
                                                                TimeStamp = sTimeStamp,
                                                                WFSCommand = sWfsCmd,
                                                                EntryType = (EntryType)stopLeading.sEntryType,
                                                                Service = serviceType.ToString(),
                                                                Error = ((WFS.WFS_CALL_ERROR)(stopLeading.wfsResult.hResult)).ToString(),
                                                                ErrorCode = sCode.ToUpper(),
                                                                Direction = OperationDirection.Out
                                                            };

                                                            arrLogFileEntryInfo.Add(new LogFileEntryInfo { HeaderInfo = lfhiOutHeader, LogEntries = strsOutParams });
                                                            break;
                                                        }
                                                        else if ((Enum.IsDefined(typeof(M), (int)stopLeading.wfsResult.dwCommandCode)))
                                                        {
                                                            int iOutParamsSize = (int)stopLeading.uiDataSize - Marshal.SizeOf(stopLeading.wfsResult) - 8;

                                                            if ((iLineStart + iStopSize + iOutParamsSize) >= iFileLen)
                                                                break;

                                                            byte[] barrOutParams = new byte[iOutParamsSize];
                                                            Buffer.BlockCopy(barrFileData, iLineStart + iStopSize, barrOutParams, 0, iOutParamsSize);

                                                            string sTimeStamp = string.Empty;
                                                            string sWfsCmd = string.Empty;
                                                            string sCode = string.Empty;

                                                            // The entry type is always passed as Event, whatever
                                                            // the stop struct's own entry type is.
                                                            string[] strsOutParams = DecodeReturningCommand(serviceType, EntryType.Event, stopLeading.wfsResult, barrOutParams, ref sTimeStamp, ref sWfsCmd);

                                                            // Only the payload length is added here; the scan
                                                            // continues from that point.
                                                            iLineStart += iOutParamsSize;

                                                            // No error-info search is done for events, so
                                                            // ErrorCode is always empty.
                                                            LogFileHeaderInfo lfhiOutHeader = new LogFileHeaderInfo
                                                            {
                                                                TimeStamp = sTimeStamp,
                                                                WFSCommand = sWfsCmd,
                                                                EntryType = EntryType.Event,
                                                                Service = serviceType.ToString(),
                                                                Error = ((WFS.WFS_CALL_ERROR)(stopLeading.wfsResult.hResult)).ToString(),
                                                                ErrorCode = sCode.ToUpper(),
                                                                Direction = OperationDirection.Out
                                                            };

                                                            arrLogFileEntryInfo.Add(new LogFileEntryInfo { HeaderInfo = lfhiOutHeader, LogEntries = strsOutParams });
                                                        }
                                                        // Out packets whose codes fit none of the three
                                                        // cases produce no entry.
                                                        break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // An entry outside the window is skipped by the length
                                            // of its timestamp text, and the byte scan goes on
                                            // from there.
                                            iLineStart += sDate.Length;
                                        }
                                    }

                                    // With an explicit upper bound, the first entry later than
                                    // dtStop stops the scan of the current file. The outer loop
                                    // still moves on to the next file.
                                    if ((lToTicks > 0) && (dtEntry > dtStop))
                                        break;
                                }

                                // This one-byte step runs on every pass, including passes where a
                                // case has already moved the cursor.
                                iLineStart++;
                                // Percent = (bytes of finished files + cursor) × 100 / total
                                // bytes. For example, 1,000 finished bytes and a cursor at 500 out
                                // of 2,000 total give 75.
                                shNewProgress = (ushort)(((lDone + iLineStart) * 100) / lTotalSize);
                                if (shNewProgress != shOldProgress)
                                {
                                    InvokeLogParseProgressEvent(new LogParseProgressEventArgs(shNewProgress));
                                    shOldProgress = shNewProgress;
                                }
                            }
                            // Adds the whole file's length, even when the scan of this file
                            // stopped early, so the next file's progress starts from the right
                            // base.
                            lDone += fiCurrent.Length;
                        }
                    }
                }
            }
            catch { }

            // On failure this holds the entries collected before the exception.
            return arrLogFileEntryInfo;
        }

        /// <summary>
        /// Reads a fixed layout from the buffer. A 16-byte model name sits at offset 0, 16-byte
        /// fields sit at 32, 48 and 64, and 32-byte fields sit every 32 bytes from 96 to 320. NUL
        /// characters are removed from each field. Empty fields are left out, except the model
        /// entry, which is always added first. An exception outside the inner try blocks, such as a
        /// buffer too short for an offset, returns the entries read so far.
        /// </summary>
        private List<VersionInfo> GetLogVersionsSP(byte[] stream)
        {
            List<VersionInfo> versionInfoList = new List<VersionInfo>();

            try
            {
                string sValue = string.Empty;
                string sDate = string.Empty;
                byte[] barrSection = new byte[16];

                Buffer.BlockCopy(stream, 0, barrSection, 0, 16);
                // The model text must match exactly, since DetermineParsedLogModel compares it
                // case-sensitively with whole strings.
                string sModel = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);

                // The model entry is always added; text that matches nothing falls back to the
                // default model.
                versionInfoList.Add(new VersionInfo { Name = Properties.Resources.SETT_CAP_MODEL, Version = DetermineParsedLogModel(sModel).ToString() });

                barrSection = new byte[16];
                Buffer.BlockCopy(stream, 32, barrSection, 0, 16);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                // A field that was all NULs becomes empty and adds no entry.
                if (!string.IsNullOrEmpty(sValue))
                {
                    versionInfoList.Add(new VersionInfo { Name = "CDM", Version = sValue });
                }

                barrSection = new byte[16];
                Buffer.BlockCopy(stream, 48, barrSection, 0, 16);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                if (!string.IsNullOrEmpty(sValue))
                {
                    versionInfoList.Add(new VersionInfo { Name = "CIM", Version = sValue });
                }

                barrSection = new byte[16];
                Buffer.BlockCopy(stream, 64, barrSection, 0, 16);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                if (!string.IsNullOrEmpty(sValue))
                {
                    versionInfoList.Add(new VersionInfo { Name = "DP1", Version = sValue });
                }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 96, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                // Each dated field has its own try block, so a short or malformed value skips only
                // that field.
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue))
                    {
                        // The first six characters are read as two-digit year, month and day, and
                        // the year is prefixed with "20"; the date is then parsed with en-US
                        // rules.
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "DP2",
                            Version = sValue.Substring(10, sValue.Length - 10),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 128, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BRU Boot",
                            Version = sValue.Substring(6, 4),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 160, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BRU Main",
                            Version = sValue.Substring(6, 4),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 192, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                // This field has no date and no inner try block, so its value must have at least
                // 10 characters. Otherwise the outer catch returns the list without any of the BV
                // fields.
                if (!string.IsNullOrEmpty(sValue))
                {
                    versionInfoList.Add(new VersionInfo { Name = "BRU Sub", Version = sValue.Substring(6, 4) });
                }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 224, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);

                try
                {
                    // The BV fields are also skipped when the value consists only of '0'
                    // characters, since removing the zeros leaves nothing.
                    if (!string.IsNullOrWhiteSpace(sValue) && (sValue.Replace("0", "").Length > 0))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BV Main",
                            Version = sValue.Substring(6, 6),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 256, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue) && (sValue.Replace("0", "").Length > 0))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BV Sub",
                            Version = sValue.Substring(6, 6),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 288, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue) && (sValue.Replace("0", "").Length > 0))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BV Ext1",
                            Version = sValue.Substring(6, 6),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }

                barrSection = new byte[32];
                Buffer.BlockCopy(stream, 320, barrSection, 0, 32);
                sValue = Encoding.ASCII.GetString(barrSection).Replace("\0", string.Empty);
                try
                {
                    if (!string.IsNullOrWhiteSpace(sValue) && (sValue.Replace("0", "").Length > 0))
                    {
                        sDate = string.Format("20{0}/{1}/{2}", sValue.Substring(0, 2), sValue.Substring(2, 2), sValue.Substring(4, 2));
                        versionInfoList.Add(new VersionInfo
                        {
                            Name = "BV Ext2",
                            Version = sValue.Substring(6, 6),
                            Date = DateTime.Parse(sDate, new CultureInfo("en-US"))
                        });
                    }
                }
                catch { }
            }
            catch { }

            return versionInfoList;
        }

        /// <summary>
        /// Maps a service-provider name onto a SupportedModel by exact, case-sensitive comparison.
        /// The first five branches each accept two names and the last accepts one.
        /// </summary>
        private SupportedModel DetermineParsedLogModel(string strSP)
        {
            // The default is the same value as the first branch, so unknown or empty text cannot
            // be told apart from that model.
            SupportedModel model = SupportedModel.G60_SP;

            if (strSP.Equals("FJSERV_G60CIM") || strSP.Equals("FJSERV_G60CDM"))
            {
                model = SupportedModel.G60_SP;
            }
            else if (strSP.Equals("FJSERV_CIM") || strSP.Equals("FJSERV_CDM"))
            {
                model = SupportedModel.G600_SP;
            }
            else if (strSP.Equals("FJSERV_XCIM") || strSP.Equals("FJSERV_XCDM"))
            {
                model = SupportedModel.G750_SP;
            }
            else if (strSP.Equals("FJSERV_GSR50CIM") || strSP.Equals("FJSERV_GSR50CDM"))
            {
                model = SupportedModel.GSR50_SP;
            }
            else if (strSP.Equals("FJSERV_G960CIM") || strSP.Equals("FJSERV_G960CDM"))
            {
                model = SupportedModel.G960_SP;
            }
            else if (strSP.Equals("FJSERV_GCDM"))
            {
                model = SupportedModel.F56_F53_SP;
            }

            // Exactly one value is returned, because the first matching branch decides and the
            // rest are skipped.
            return model;
        }
        #endregion
    }
}
