/*
 * Reads binary device log files from a folder and turns them into LogFileEntryInfo records
 * filtered by a time window, with one parser each for control-library logs, ccTalk-style logs and
 * alarm-board logs. Each parser lists the matching files, orders them oldest first by last write
 * time and reads each file whole into memory. It then walks the bytes record by record from a
 * fixed-size header, converting the header ticks to local time and keeping only records inside the
 * window. All three report percentage progress through InvokeLogParseProgressEvent and swallow
 * exceptions, so a failure yields whatever was collected up to that point. The control parser
 * decodes a different payload per packet type and uses a version-derived flag to choose how an
 * embedded DeviceState object is deserialized, with DeviceStateTypeBinder limiting which types
 * that deserialization may create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.PointOfService;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Decodes every ControlLibLog*.dat file in the folder into display entries, one per log
        /// record, tagged with service "CLIB". Each record is a CLLogHeader followed by a payload
        /// whose layout depends on the header's packet type. The offset advances past exactly the
        /// bytes each layout consumes, so a wrong size in any branch misaligns every later record
        /// in that file. A zero tick bound means "no bound" on that side of the window.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedControlLogEntries(string strLogFolderPath, long lFromTicks, long lToTicks)
        {
            // Collects the results across all files; it is returned even when parsing stops early,
            // so callers get a partial list rather than an exception.
            List<LogFileEntryInfo> lFileInfo = new List<LogFileEntryInfo>();
            try
            {
                // A null or empty path, or a folder that does not exist, skips all work and
                // returns the empty list.
                if (!String.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo ldInfo = new DirectoryInfo(strLogFolderPath);
                    if (ldInfo.Exists)
                    {
                        long lFileSize = 0, lCurFilesSize = 0;
                        ushort cProgress = 0, cProcessedProgress = 0;
                        bool bProtocolV2 = false;
                        // Zero from-ticks gives DateTime's default (year 1), so no record is too
                        // early.
                        DateTime dtFromTime = lFromTicks == 0 ? new DateTime() : new DateTime(lFromTicks);
                        // Zero to-ticks puts the upper bound one year after the current local
                        // time, which in practice admits every record up to now.
                        DateTime dtToTime = lToTicks == 0 ? DateTime.Now.AddYears(1) : new DateTime(lToTicks);
                        DateTime dtLogTime = new DateTime();
                        string strSearchPattern = "ControlLibLog*.dat";
                        // These marshalled struct sizes are how far the offset moves past each
                        // fixed-size block; they must match the on-disk layout exactly.
                        int lippHeaderSize = Marshal.SizeOf(typeof(CLLogHeader));
                        int lcchHeaderSize = Marshal.SizeOf(typeof(CLCommandLogHeader));
                        int lcuiHeaderSize = Marshal.SizeOf(typeof(CLCUHeader));
                        int lndaHeaderSize = Marshal.SizeOf(typeof(CLNDAHeader));
                        LogFileHeaderInfo lFileEntryHeaderInfo = new LogFileHeaderInfo();
                        // Oldest files come first, so a ComponentVersion record in an earlier file
                        // sets bProtocolV2 for records in later files, and progress moves forward
                        // in time.
                        FileInfo[] lszFileInfo = ldInfo.GetFiles(strSearchPattern).OrderBy(r => r.LastWriteTimeUtc).ToArray();
                        // The total byte count of all matched files is the denominator for the
                        // progress percentage.
                        lFileSize = lszFileInfo.Sum(f => f.Length);
                        // One buffer is reused for every file and resized to each file's length
                        // before reading.
                        byte[] lBuffer = new byte[0];
                        foreach (var fi in lszFileInfo)
                        {
                            // The try is per file: a malformed record (for example an offset
                            // running past the buffer) abandons only the rest of this file, and
                            // its size is still added to the progress base afterwards.
                            try
                            {
                                int lFileLen = (int)fi.Length;
                                // The resize leaves the buffer exactly the file's length, so the
                                // loop bound and the buffer end agree.
                                Array.Resize(ref lBuffer, lFileLen);
                                FileStream log_file = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                BinaryReader binReader = new BinaryReader(log_file);
                                binReader.Read(lBuffer, 0, lFileLen);
                                binReader.Close();
                                // The offset i is advanced only inside the body, by the header
                                // size plus whatever the payload branch consumes; the loop ends
                                // when i reaches the file length.
                                for (int i = 0; i < lFileLen; )
                                {
                                    // The header is read at the current offset before any payload,
                                    // and its timestamp and packet type drive the rest of this
                                    // pass.
                                    CLLogHeader lLogHeader = Utilities.BytesToStructure<CLLogHeader>(lBuffer, i);
                                    i += lippHeaderSize;

                                    // A DateTime built from raw ticks has Unspecified kind, which
                                    // ToLocalTime treats as UTC, so stored ticks are read as UTC
                                    // and shown in local time.
                                    dtLogTime = new DateTime(lLogHeader.Timestamp).ToLocalTime();
                                    // Each string added here becomes one detail line of the entry;
                                    // tab characters separate label and value for display.
                                    List<string> lEntryInfo = new List<string>();
                                    switch ((LogEntryType)lLogHeader.PacketType)
                                    {
                                        // The payload is a fixed 20-byte ASCII version string; the
                                        // record also decides, for all following records, which
                                        // serialization format GetState payloads use.
                                        case LogEntryType.ComponentVersion:
                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.In,
                                                EntryType = EntryType.Exe,
                                                WFSCommand = "Init"
                                            };

                                            byte[] lComponentNameBuffer = new byte[20];
                                            System.Buffer.BlockCopy(lBuffer, i, lComponentNameBuffer, 0, 20);
                                            i += 20;
                                            // NUL padding inside the 20-byte field is stripped so
                                            // the string can be split into numeric parts.
                                            String strVersion = Encoding.ASCII.GetString(lComponentNameBuffer).Trim().Replace("\0", String.Empty);
                                            lEntryInfo.Add(String.Format("Version:\t{0}", strVersion));

                                            // Only a four-part dotted version is evaluated; any
                                            // other shape leaves bProtocolV2 at its previous
                                            // value.
                                            string[] lVersion = strVersion.Split('.');
                                            if (lVersion != null && lVersion.Length == 4)
                                            {
                                                bProtocolV2 = Convert.ToInt16(lVersion[0]) * 100000 + Convert.ToInt16(lVersion[1]) * 1000 + Convert.ToInt16(lVersion[2]) * 100 + Convert.ToInt16(lVersion[3]) >= 300715;
                                            }
                                            break;

                                        // The payload is a CLCommandLogHeader followed by
                                        // CashUnitCount CLCUHeader blocks; the command name comes
                                        // from casting its command type to CommandType.
                                        case LogEntryType.Command:
                                            CLCommandLogHeader lCommandLogHeader = Utilities.BytesToStructure<CLCommandLogHeader>(lBuffer, i);
                                            i += lcchHeaderSize;

                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.In,
                                                EntryType = EntryType.Exe,
                                                WFSCommand = ((CommandType)lCommandLogHeader.CommandType).ToString()
                                            };

                                            // The stored async value is rendered as a boolean, so
                                            // any nonzero value shows as True.
                                            lEntryInfo.Add(String.Format("Async:\t{0}", Convert.ToBoolean(lCommandLogHeader.Async)));
                                            // Only command type 64 logs its amount and only 128
                                            // logs its finish flag; other command types log
                                            // neither.
                                            if (lCommandLogHeader.CommandType == 64)
                                            {
                                                lEntryInfo.Add(String.Format("Amount:\t{0}", lCommandLogHeader.Amount));
                                            }
                                            else if (lCommandLogHeader.CommandType == 128)
                                            {
                                                lEntryInfo.Add(String.Format("Finish:\t{0}", Convert.ToBoolean(lCommandLogHeader.Finish)));
                                            }
                                            if (lCommandLogHeader.CashUnitCount > 0)
                                            {
                                                // Each cash unit block produces one position line
                                                // followed by tab-indented fields; this loop reads
                                                // the blocks but does not move the offset.
                                                foreach (CLCUHeader lCUHeader in Utilities.BytesToStructureArray<CLCUHeader>(lBuffer, i, lCommandLogHeader.CashUnitCount))
                                                {
                                                    lEntryInfo.Add(String.Format("{0}", (CashUnitPosition)lCUHeader.Position));
                                                    lEntryInfo.Add(String.Format("\tDevice Type:\t{0}", (ControllerDeviceType)lCUHeader.DeviceType));
                                                    lEntryInfo.Add(String.Format("\tStatus:\t{0}", (CashUnitStatus)lCUHeader.Status));
                                                    lEntryInfo.Add(String.Format("\tMode:\t{0}", (CashUnitMode)lCUHeader.Mode));
                                                    lEntryInfo.Add(String.Format("\tCapacity:\t{0}", (CashUnitCapacityStatus)lCUHeader.Capacity));
                                                    // The currency code is a raw byte array decoded as
                                                    // ASCII as is, without trimming.
                                                    lEntryInfo.Add(String.Format("\tCurrency:\t{0}", Encoding.ASCII.GetString(lCUHeader.CurrencyCode)));
                                                    lEntryInfo.Add(String.Format("\tDenomination:\t{0}", lCUHeader.Denomination));
                                                    lEntryInfo.Add(String.Format("\tCount:\t{0}", lCUHeader.Count));
                                                    lEntryInfo.Add(String.Format("\tMaximum:\t{0}", lCUHeader.MaximumCount));
                                                    lEntryInfo.Add(String.Format("\tDispensed:\t{0}", lCUHeader.DispensedCount));
                                                    lEntryInfo.Add(String.Format("\tCash In:\t{0}", lCUHeader.CashInCount));
                                                    lEntryInfo.Add(String.Format("\tPresented:\t{0}", lCUHeader.PresentedCount));
                                                    lEntryInfo.Add(String.Format("\tRejected:\t{0}", lCUHeader.RejectCount));
                                                    lEntryInfo.Add(String.Format("\tRetracted:\t{0}", lCUHeader.RetractedCount));
                                                }
                                            }
                                            // The offset skips all cash unit blocks at once; this
                                            // runs even when the count is zero, adding nothing.
                                            i += lCommandLogHeader.CashUnitCount * lcuiHeaderSize;
                                            break;

                                        // The payload is two 32-bit integers, an event class and
                                        // an event type, each cast to its enum.
                                        case LogEntryType.UnitEvent:
                                            //Event Class
                                            byte[] lEventClassBuffer = new byte[4];
                                            System.Buffer.BlockCopy(lBuffer, i, lEventClassBuffer, 0, 4);
                                            // The class and type names are concatenated with no
                                            // separator, for example a class name "Unit" and type
                                            // name "Jam" would yield "UnitJam"; an undefined value
                                            // prints as its number.
                                            String strEvent = ((EventClass)BitConverter.ToInt32(lEventClassBuffer, 0)).ToString();
                                            i += 4;

                                            //Event Type
                                            System.Buffer.BlockCopy(lBuffer, i, lEventClassBuffer, 0, 4);
                                            strEvent += ((EventType)BitConverter.ToInt32(lEventClassBuffer, 0)).ToString();
                                            i += 4;

                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.Out,
                                                EntryType = EntryType.Event,
                                                WFSCommand = strEvent
                                            };
                                            break;

                                        // The payload is an 8-byte double, then a 32-bit length,
                                        // then that many ASCII bytes of optional text.
                                        case LogEntryType.NoteProcessedEvent:
                                            //Detail
                                            string strDetail = String.Empty;
                                            byte[] lDetailBuffer = new byte[8];
                                            System.Buffer.BlockCopy(lBuffer, i, lDetailBuffer, 0, 8);
                                            // The double is rounded to two decimals before
                                            // formatting, so 7.5 prints as "7.5" and trailing
                                            // zeros are not added.
                                            strDetail = String.Format("{0}", Math.Round(BitConverter.ToDouble(lDetailBuffer, 0), 2));
                                            i += 8;

                                            //Check if there is more detail
                                            byte[] lNoteProcessDetailSizeBuffer = new byte[4];
                                            System.Buffer.BlockCopy(lBuffer, i, lNoteProcessDetailSizeBuffer, 0, 4);
                                            i += 4;
                                            // When the length is positive the text is placed
                                            // before the number, so text "X" with value 7.5 gives
                                            // "X 7.5"; otherwise only the number is shown.
                                            int lNoteProcessDetailSize = BitConverter.ToInt32(lNoteProcessDetailSizeBuffer, 0);
                                            if (lNoteProcessDetailSize > 0)
                                            {
                                                byte[] lNoteDetailBuffer = new byte[lNoteProcessDetailSize];
                                                System.Buffer.BlockCopy(lBuffer, i, lNoteDetailBuffer, 0, lNoteProcessDetailSize);
                                                strDetail = String.Format("{0} {1}", Encoding.ASCII.GetString(lNoteDetailBuffer).Trim(), strDetail);
                                            }
                                            // Adding the length even when it is zero keeps the
                                            // offset at the start of the next record.
                                            i += lNoteProcessDetailSize;

                                            lEntryInfo.Add(strDetail);
                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.Out,
                                                EntryType = EntryType.Event,
                                                WFSCommand = "NoteProcessed"
                                            };
                                            break;

                                        // The payload is a 32-bit error code, a 32-bit description
                                        // length and that many ASCII bytes.
                                        case LogEntryType.ErrorEvent:
                                            byte[] lErrorCodeBuffer = new byte[4];
                                            System.Buffer.BlockCopy(lBuffer, i, lErrorCodeBuffer, 0, 4);
                                            // The code is shown as at least four hex digits, so 26
                                            // becomes "0x001A" and larger values print more
                                            // digits.
                                            lEntryInfo.Add(String.Format("Error Code:\t0x{0:X4}", BitConverter.ToInt32(lErrorCodeBuffer, 0)));
                                            i += 4;

                                            //Check if there is any error description
                                            System.Buffer.BlockCopy(lBuffer, i, lErrorCodeBuffer, 0, 4);
                                            i += 4;
                                            // The same four-byte buffer is reused to read the
                                            // description length after the code has been
                                            // formatted.
                                            int lErrorDescriptionSize = BitConverter.ToInt32(lErrorCodeBuffer, 0);
                                            if (lErrorDescriptionSize > 0)
                                            {
                                                byte[] lErrorDescBuffer = new byte[lErrorDescriptionSize];
                                                System.Buffer.BlockCopy(lBuffer, i, lErrorDescBuffer, 0, lErrorDescriptionSize);
                                                lEntryInfo.Add(Encoding.ASCII.GetString(lErrorDescBuffer).Trim());
                                            }
                                            i += lErrorDescriptionSize;

                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.Out,
                                                EntryType = EntryType.Event,
                                                WFSCommand = "Error"
                                            };
                                            break;

                                        // The payload is a 32-bit command type, a 32-bit error
                                        // code, a 32-bit unit count with that many CLCUHeader
                                        // blocks, then extra data that depends on the command type
                                        // and on bProtocolV2.
                                        case LogEntryType.CommandEvent:
                                            //Command Class
                                            byte[] lCommandClassBuffer = new byte[4];
                                            byte[] lErrorCodeEventBuffer = new byte[4];
                                            System.Buffer.BlockCopy(lBuffer, i, lCommandClassBuffer, 0, 4);
                                            i += 4;

                                            //Error Code
                                            System.Buffer.BlockCopy(lBuffer, i, lErrorCodeEventBuffer, 0, 4);
                                            i += 4;
                                            // A nonzero error code goes into the header's
                                            // ErrorCode field as hex, while zero leaves that field
                                            // empty.
                                            int lErrorCode = BitConverter.ToInt32(lErrorCodeEventBuffer, 0);
                                            CommandType lCommandType = (CommandType)BitConverter.ToInt32(lCommandClassBuffer, 0);
                                            lFileEntryHeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CLIB",
                                                Direction = OperationDirection.Out,
                                                EntryType = EntryType.Exe,
                                                ErrorCode = lErrorCode != 0 ? String.Format("0x{0:X4}", lErrorCode) : String.Empty,
                                                WFSCommand = lCommandType.ToString()
                                            };

                                            // The "Error Code" detail line is only added when the
                                            // code is zero, so it then always reads "0x0000".
                                            if (lErrorCode == 0)
                                            {
                                                lEntryInfo.Add(String.Format("Error Code:\t0x{0:X4}", BitConverter.ToInt32(lErrorCodeEventBuffer, 0)));
                                            }

                                            //Unit information (for Get State)
                                            System.Buffer.BlockCopy(lBuffer, i, lCommandClassBuffer, 0, 4);
                                            i += 4;
                                            // The unit count reuses the command-class buffer,
                                            // which already holds the command type in
                                            // lCommandType, so reusing it loses nothing.
                                            int lUnitCount = BitConverter.ToInt32(lCommandClassBuffer, 0);
                                            if (lUnitCount > 0)
                                            {
                                                foreach (CLCUHeader lCUHeader in Utilities.BytesToStructureArray<CLCUHeader>(lBuffer, i, lUnitCount))
                                                {
                                                    lEntryInfo.Add(String.Format("{0}", (CashUnitPosition)lCUHeader.Position));
                                                    lEntryInfo.Add(String.Format("\tDevice Type:\t{0}", (ControllerDeviceType)lCUHeader.DeviceType));
                                                    lEntryInfo.Add(String.Format("\tStatus:\t{0}", (CashUnitStatus)lCUHeader.Status));
                                                    lEntryInfo.Add(String.Format("\tMode:\t{0}", (CashUnitMode)lCUHeader.Mode));
                                                    lEntryInfo.Add(String.Format("\tCapacity:\t{0}", (CashUnitCapacityStatus)lCUHeader.Capacity));
                                                    lEntryInfo.Add(String.Format("\tCurrency:\t{0}", Encoding.ASCII.GetString(lCUHeader.CurrencyCode)));
                                                    lEntryInfo.Add(String.Format("\tDenomination:\t{0}", lCUHeader.Denomination));
                                                    lEntryInfo.Add(String.Format("\tCount:\t{0}", lCUHeader.Count));
                                                    lEntryInfo.Add(String.Format("\tMaximum:\t{0}", lCUHeader.MaximumCount));
                                                    lEntryInfo.Add(String.Format("\tDispensed:\t{0}", lCUHeader.DispensedCount));
                                                    lEntryInfo.Add(String.Format("\tCash In:\t{0}", lCUHeader.CashInCount));
                                                    lEntryInfo.Add(String.Format("\tPresented:\t{0}", lCUHeader.PresentedCount));
                                                    lEntryInfo.Add(String.Format("\tRejected:\t{0}", lCUHeader.RejectCount));
                                                    lEntryInfo.Add(String.Format("\tRetracted:\t{0}", lCUHeader.RetractedCount));
                                                }
                                                // Unlike the Command branch, the skip sits inside
                                                // the if, so a zero or negative count moves nothing.
                                                i += lUnitCount * lcuiHeaderSize;
                                            }

                                            //Get State output
                                            if (lCommandType == CommandType.GetState)
                                            {
                                                // Only GetState results carry a length-prefixed
                                                // serialized DeviceState object after the unit
                                                // blocks.
                                                System.Buffer.BlockCopy(lBuffer, i, lCommandClassBuffer, 0, 4);
                                                i += 4;
                                                int lDeviceStateSize = BitConverter.ToInt32(lCommandClassBuffer, 0);
                                                if (lDeviceStateSize > 0)
                                                {
                                                    byte[] lDeviceStateBuffer = new byte[lDeviceStateSize];
                                                    System.Buffer.BlockCopy(lBuffer, i, lDeviceStateBuffer, 0, lDeviceStateSize);
                                                    // The offset moves past the blob before
                                                    // deserializing, so a failed deserialization still
                                                    // leaves parsing aligned on the next record.
                                                    i += lDeviceStateSize;
                                                    MemoryStream deviceStateObjectStream = new MemoryStream(lDeviceStateBuffer);
                                                    IFormatter deviceStateFormatter;
                                                    // bProtocolV2, set by the latest ComponentVersion
                                                    // record, picks BinaryFormatter when true and
                                                    // SoapFormatter otherwise; the wrong choice makes
                                                    // deserialization fail and drops the device-state
                                                    // lines.
                                                    if (bProtocolV2) deviceStateFormatter = new BinaryFormatter();
                                                    else deviceStateFormatter = new SoapFormatter();
                                                    // Simple assembly format lets types resolve without
                                                    // an exact assembly version match.
                                                    if (bProtocolV2) ((BinaryFormatter)deviceStateFormatter).AssemblyFormat = FormatterAssemblyStyle.Simple;
                                                    else ((SoapFormatter)deviceStateFormatter).AssemblyFormat = FormatterAssemblyStyle.Simple;
                                                    // The binder decides which types the stream may
                                                    // instantiate; a rejected type throws
                                                    // SerializationException, which the catch below
                                                    // absorbs.
                                                    deviceStateFormatter.Binder = new DeviceStateTypeBinder();
                                                    // Any failure here, including a rejected type or an
                                                    // object that is not a DeviceState, stops adding
                                                    // device-state lines; lines already added stay in
                                                    // the entry.
                                                    try
                                                    {
                                                        DeviceState lDeviceState = (DeviceState)deviceStateFormatter.Deserialize(deviceStateObjectStream);
                                                        lEntryInfo.Add(String.Format("Name:\t{0}", lDeviceState.Name));
                                                        lEntryInfo.Add(String.Format("\tIdentifier:\t{0}", lDeviceState.Identifier));
                                                        lEntryInfo.Add(String.Format("\tStatus:\t{0}", lDeviceState.Status.Status));
                                                        lEntryInfo.Add(String.Format("\tHW Error:\t{0}", lDeviceState.Status.HWError));
                                                        lEntryInfo.Add(String.Format("\tHW Timestamp:\t{0}", lDeviceState.Status.HWErrorTimestamp));
                                                        lEntryInfo.Add(String.Format("\tInt. Stacker:\t{0}", lDeviceState.Status.IntermediateStacker));
                                                        lEntryInfo.Add(String.Format("\tPick Count:\t{0}", lDeviceState.Status.PickCount));

                                                        // The "Versions:" and "Currencies:" headings are
                                                        // written even when their collections are null, then
                                                        // left without children.
                                                        lEntryInfo.Add("\tVersions:");
                                                        if (lDeviceState.Versions != null)
                                                        {
                                                            foreach (VersionInfo lDevInfo in lDeviceState.Versions)
                                                            {
                                                                lEntryInfo.Add(String.Format("\t\tComponent:\t{0}", lDevInfo.Name));
                                                                lEntryInfo.Add(String.Format("\t\tVersion:\t{0}", lDevInfo.Version));
                                                                lEntryInfo.Add(String.Format("\t\tDate:\t{0}", lDevInfo.Date));
                                                            }
                                                        }

                                                        lEntryInfo.Add("\tCurrencies:");
                                                        if (lDeviceState.SupportedCurrencies != null)
                                                        {
                                                            foreach (Currency lCurInfo in lDeviceState.SupportedCurrencies)
                                                            {
                                                                lEntryInfo.Add(String.Format("\t\tCurrency:\t{0}", lCurInfo.CurrencyCode));
                                                                lEntryInfo.Add(String.Format("\t\tDenomination:\t{0}", lCurInfo.Denomination));
                                                                // Note IDs are shown as eight hex digits, so 255
                                                                // becomes "0x000000FF".
                                                                lEntryInfo.Add(String.Format("\t\tNote ID:\t0x{0:X8}", lCurInfo.NoteID));
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }

                                            //Get note processed output
                                            if (lCommandType == CommandType.DispenseCash || lCommandType == CommandType.AcceptCash)
                                            {
                                                // Note details after a dispense or accept exist only
                                                // in protocol V2 logs; otherwise nothing more is
                                                // read for this record.
                                                if (bProtocolV2)
                                                {
                                                    System.Buffer.BlockCopy(lBuffer, i, lCommandClassBuffer, 0, 4);
                                                    i += 4;
                                                    int lNoteDetailSize = BitConverter.ToInt32(lCommandClassBuffer, 0);
                                                    if (lNoteDetailSize > 0)
                                                    {
                                                        // Each CLNDAHeader yields one line of currency and
                                                        // denomination joined without a space, then the
                                                        // amount, for example "EUR" and 20 with amount 3
                                                        // give "EUR20:\t3".
                                                        foreach (CLNDAHeader lCUHeader in Utilities.BytesToStructureArray<CLNDAHeader>(lBuffer, i, lNoteDetailSize))
                                                        {
                                                            lEntryInfo.Add(String.Format("{0}{1}:\t{2}", Encoding.ASCII.GetString(lCUHeader.Currency), lCUHeader.Denomination, lCUHeader.Amount));
                                                        }
                                                        i += lNoteDetailSize * lndaHeaderSize;
                                                    }
                                                    // The rejected note count follows the note detail
                                                    // blocks and is read whether or not any blocks were
                                                    // present.
                                                    System.Buffer.BlockCopy(lBuffer, i, lCommandClassBuffer, 0, 4);
                                                    i += 4;
                                                    int lNoteRejected = BitConverter.ToInt32(lCommandClassBuffer, 0);
                                                    lEntryInfo.Add(String.Format("Rejected:\t{0}", lNoteRejected));
                                                }
                                            }
                                            break;
                                    }
                                    // The window test runs after the payload is consumed, so
                                    // out-of-window records still move the offset correctly; both
                                    // bounds are inclusive.
                                    if (dtLogTime >= dtFromTime && dtLogTime <= dtToTime)
                                    {
                                        lFileInfo.Add(new LogFileEntryInfo() { HeaderInfo = lFileEntryHeaderInfo, LogEntries = lEntryInfo.ToArray() });
                                    }

                                    // Progress counts bytes of earlier files plus the offset in
                                    // this one: with files of 1000 and 3000 bytes, offset 1000 in
                                    // the second gives (1000 + 1000) * 100 / 4000 = 50.
                                    cProgress = (UInt16)(((lCurFilesSize + i) * 100) / lFileSize);
                                    // The event is raised only when the whole-number percentage
                                    // changes, so at most about a hundred events fire per parse.
                                    if (cProgress != cProcessedProgress)
                                    {
                                        InvokeLogParseProgressEvent(new LogParseProgressEventArgs(cProgress));
                                        cProcessedProgress = cProgress;
                                    }

                                    // A record with a real timestamp past the upper bound stops
                                    // reading this file, since later records in it are assumed
                                    // newer; the next file is still read.
                                    if (lLogHeader.Timestamp > 0 && dtLogTime > dtToTime)
                                        break;
                                }
                            }
                            catch { }
                            // Placed after the per-file catch, this keeps the progress base
                            // correct even when a file fails part way.
                            lCurFilesSize += fi.Length;
                        }
                    }
                }
            }
            catch { }
            // Exceptions outside the per-file try, such as from listing the folder, are swallowed
            // here and the list built so far is returned.
            return lFileInfo;
        }
        /// <summary>
        /// Limits GetState deserialization to DeviceState's own assembly and a fixed set of
        /// framework types, throwing for anything else.
        /// </summary>
        private sealed class DeviceStateTypeBinder : SerializationBinder
        {
            /// <summary>
            /// Name mapping is delegated to this binder first, so its mappings take precedence over
            /// normal type resolution.
            /// </summary>
            private readonly SerializationBinder mInner = new Version1ToVersion2DeserializationBinder();

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolution tries three sources in order: the inner binder, then the
                // assembly-qualified name via Type.GetType, then a bare name lookup in
                // DeviceState's assembly.
                Type lType = mInner.BindToType(assemblyName, typeName) ?? Type.GetType(String.Format("{0}, {1}", typeName, assemblyName)) ?? typeof(DeviceState).Assembly.GetType(typeName);
                // Whatever source resolved the type, it must still pass IsAllowed; an unresolved
                // type is rejected the same way.
                if (lType == null || !IsAllowed(lType))
                    throw new SerializationException(String.Format("Type not permitted: {0}", typeName));
                return lType;
            }

            /// <summary>
            /// Decides recursively whether a resolved type may be created during deserialization.
            /// </summary>
            private static bool IsAllowed(Type t)
            {
                // An array is allowed exactly when its element type is, so DeviceState[] passes
                // and object[] does not.
                if (t.IsArray) return IsAllowed(t.GetElementType());
                // Only List<T> and Nullable<T> are accepted as generics, and only when every type
                // argument also passes; a Dictionary is rejected even with allowed arguments.
                if (t.IsGenericType)
                    return (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(Nullable<>)) && t.GetGenericArguments().All(IsAllowed);
                // Plain values allowed are primitives, enums, string, decimal, DateTime, TimeSpan
                // and Guid; any other type must come from the assembly that defines DeviceState.
                return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(Guid) || t.Assembly == typeof(DeviceState).Assembly;
            }
        }
        /// <summary>
        /// Decodes files matching fileBase into entries tagged with the caller's service name,
        /// searching byte by byte for plausible CCTLogHeader records instead of assuming records
        /// are contiguous. Unlike the control parser there is no per-file try, so an exception in
        /// any file ends the whole parse and returns the entries gathered so far.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedCCTalkLogEntries(string strLogFolderPath, string fileBase, string strService, long lFromTicks, long lToTicks)
        {
            List<LogFileEntryInfo> lFileInfo = new List<LogFileEntryInfo>();
            try
            {
                if (!String.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo ldInfo = new DirectoryInfo(strLogFolderPath);
                    if (ldInfo.Exists)
                    {
                        long lFileSize = 0, lCurFilesSize = 0;
                        ushort cProgress = 0, cProcessedProgress = 0;
                        DateTime dtFromTime = lFromTicks == 0 ? new DateTime() : new DateTime(lFromTicks);
                        DateTime dtToTime = lToTicks == 0 ? DateTime.Now.AddYears(1) : new DateTime(lToTicks);
                        DateTime dtLogTime = new DateTime();
                        // The caller's fileBase is passed straight to GetFiles, so it may contain
                        // wildcards.
                        string strSearchPattern = fileBase;
                        // The numeric values of every defined CCTCommandType form the set of
                        // command codes a header must carry to be accepted.
                        List<ushort> cctCommands = Enum.GetValues(typeof(CCTCommandType)).Cast<CCTCommandType>().Select(c => (ushort)c).ToList();
                        // Dropping zero keeps zero-filled stretches of a file from matching as
                        // headers.
                        cctCommands.Remove((ushort)0);
                        int lcctHeaderSize = Marshal.SizeOf(typeof(CCTLogHeader));
                        FileInfo[] lszFileInfo = ldInfo.GetFiles(strSearchPattern).OrderBy(r => r.LastWriteTimeUtc).ToArray();
                        lFileSize = lszFileInfo.Sum(f => f.Length);
                        foreach (var fi in lszFileInfo)
                        {
                            int lFileLen = (int)fi.Length;
                            // A fresh buffer is allocated per file, sized to the file length.
                            byte[] lBuffer = new byte[lFileLen];
                            FileStream log_file = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            BinaryReader binReader = new BinaryReader(log_file);
                            binReader.Read(lBuffer, 0, lFileLen);
                            binReader.Close();
                            // The bound ensures a whole header still fits at offset i, so reading
                            // it never runs past the buffer end.
                            for (int i = 0; i <= (lFileLen - lcctHeaderSize); )
                            {
                                CCTLogHeader lLogHeader = Utilities.BytesToStructure<CCTLogHeader>(lBuffer, i);
                                // A header is accepted only if its command is a known nonzero code
                                // and its timestamp lies between two years ago and now in UTC
                                // ticks; older valid records are skipped like noise.
                                if (cctCommands.Contains(lLogHeader.Command) && lLogHeader.Timestamp >= DateTime.MinValue.Ticks && lLogHeader.Timestamp <= DateTime.UtcNow.Ticks && lLogHeader.Timestamp >= DateTime.UtcNow.AddYears(-2).Ticks)
                                {
                                    i += lcctHeaderSize;
                                    dtLogTime = new DateTime(lLogHeader.Timestamp).ToLocalTime();
                                    // The payload length is stored as a byte array in the header
                                    // and read as a 32-bit integer.
                                    int lDataSize = BitConverter.ToInt32(lLogHeader.DataLength, 0);
                                    if (dtLogTime >= dtFromTime && dtLogTime <= dtToTime)
                                    {
                                        string strLogData = String.Empty;
                                        if (lDataSize > 0)
                                        {
                                            byte[] lLogDataBuffer = new byte[lDataSize];
                                            System.Buffer.BlockCopy(lBuffer, i, lLogDataBuffer, 0, lDataSize);
                                            // Payload bytes are shown as space-separated hex
                                            // pairs, so bytes 0x01 and 0xAB become "01 AB".
                                            strLogData = BitConverter.ToString(lLogDataBuffer).Replace("-", " ");
                                            i += lDataSize;
                                        }
                                        // LogEntries is null when there is no payload, whereas the
                                        // alarm parser always gives a one-element array.
                                        lFileInfo.Add(new LogFileEntryInfo()
                                        {
                                            HeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = strService,
                                                Direction = lLogHeader.PacketType == 0 ? OperationDirection.In : OperationDirection.Out,
                                                EntryType = EntryType.Exe,
                                                WFSCommand = ((CCTCommandType)lLogHeader.Command).ToString()
                                            },
                                            LogEntries = String.IsNullOrEmpty(strLogData) ? null : new List<string>() { strLogData }.ToArray()
                                        });
                                    }
                                    else
                                    {
                                        // Out-of-window records still skip their payload so
                                        // scanning resumes at the next header rather than inside
                                        // the data.
                                        i += lDataSize;
                                    }
                                }
                                else
                                {
                                    // A failed plausibility test moves one byte forward, which
                                    // resynchronizes on the next real header after corrupt or
                                    // padding bytes.
                                    i++;
                                }

                                // Progress uses the same byte-based percentage as the control
                                // parser, including while scanning byte by byte.
                                cProgress = (UInt16)(((lCurFilesSize + i) * 100) / lFileSize);
                                if (cProgress != cProcessedProgress)
                                {
                                    InvokeLogParseProgressEvent(new LogParseProgressEventArgs(cProgress));
                                    cProcessedProgress = cProgress;
                                }
                                // dtLogTime keeps the last accepted record's time, so this stops
                                // the file once an accepted record is later than the upper bound.
                                if (lLogHeader.Timestamp > 0 && dtLogTime > dtToTime)
                                    break;
                            }
                            // Each file's full size is added after its loop, so progress for the
                            // next file starts from the end of this one.
                            lCurFilesSize += fi.Length;
                        }
                    }
                }
            }
            catch { }
            return lFileInfo;
        }
        /// <summary>
        /// Decodes AlarmBoardLog*.dat files, which use the same CCTLogHeader layout, into entries
        /// named "Alarm" under service "CCT". Records are taken back to back with no validation of
        /// command or timestamp, so the file must consist of whole records from its first byte.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedAlarmLogEntries(string strLogFolderPath, long lFromTicks, long lToTicks)
        {
            List<LogFileEntryInfo> lFileInfo = new List<LogFileEntryInfo>();
            try
            {
                if (!String.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo ldInfo = new DirectoryInfo(strLogFolderPath);
                    if (ldInfo.Exists)
                    {
                        long lFileSize = 0, lCurFilesSize = 0;
                        ushort cProgress = 0, cProcessedProgress = 0;
                        DateTime dtFromTime = lFromTicks == 0 ? new DateTime() : new DateTime(lFromTicks);
                        DateTime dtToTime = lToTicks == 0 ? DateTime.Now.AddYears(1) : new DateTime(lToTicks);
                        DateTime dtLogTime = new DateTime();
                        string strSearchPattern = "AlarmBoardLog*.dat";
                        // The header size is the step past each record's fixed part before its
                        // payload.
                        int lcctHeaderSize = Marshal.SizeOf(typeof(CCTLogHeader));
                        FileInfo[] lszFileInfo = ldInfo.GetFiles(strSearchPattern).OrderBy(r => r.LastWriteTimeUtc).ToArray();
                        lFileSize = lszFileInfo.Sum(f => f.Length);
                        foreach (var fi in lszFileInfo)
                        {
                            int lFileLen = (int)fi.Length;
                            byte[] lBuffer = new byte[lFileLen];
                            FileStream log_file = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            BinaryReader binReader = new BinaryReader(log_file);
                            binReader.Read(lBuffer, 0, lFileLen);
                            binReader.Close();
                            // Each pass consumes one header and its payload; unlike the ccTalk
                            // parser there is no byte-by-byte resync.
                            for (int i = 0; i < lFileLen; )
                            {
                                CCTLogHeader lLogHeader = Utilities.BytesToStructure<CCTLogHeader>(lBuffer, i);
                                i += lcctHeaderSize;

                                // The timestamp is converted the same way as in the other parsers:
                                // raw ticks read as UTC and shown in local time.
                                dtLogTime = new DateTime(lLogHeader.Timestamp).ToLocalTime();
                                int lDataSize = BitConverter.ToInt32(lLogHeader.DataLength, 0);
                                // Both window bounds are inclusive, matching the other two
                                // parsers.
                                if (dtLogTime >= dtFromTime && dtLogTime <= dtToTime)
                                {
                                    string strLogData = String.Empty;
                                    if (lDataSize > 0)
                                    {
                                        byte[] lLogDataBuffer = new byte[lDataSize];
                                        System.Buffer.BlockCopy(lBuffer, i, lLogDataBuffer, 0, lDataSize);
                                        // Payload bytes become space-separated hex pairs, for
                                        // example 0x10 and 0x02 give "10 02".
                                        strLogData = BitConverter.ToString(lLogDataBuffer).Replace("-", " ");
                                        i += lDataSize;
                                    }
                                    // Every in-window record yields a one-element entry array,
                                    // holding an empty string when the payload is empty.
                                    lFileInfo.Add(new LogFileEntryInfo()
                                    {
                                        HeaderInfo = new LogFileHeaderInfo()
                                        {
                                            TimeStamp = dtLogTime.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                            Service = "CCT",
                                            Direction = lLogHeader.PacketType == 0 ? OperationDirection.In : OperationDirection.Out,
                                            EntryType = EntryType.Exe,
                                            WFSCommand = "Alarm"
                                        },
                                        LogEntries = new List<string>() { strLogData }.ToArray()
                                    });
                                }
                                else
                                {
                                    // Skipping the payload keeps the offset on the next header for
                                    // records outside the window.
                                    i += lDataSize;
                                }

                                // Progress is the same byte-based percentage over all alarm files,
                                // fired only when the whole-number value changes.
                                cProgress = (UInt16)(((lCurFilesSize + i) * 100) / lFileSize);
                                if (cProgress != cProcessedProgress)
                                {
                                    InvokeLogParseProgressEvent(new LogParseProgressEventArgs(cProgress));
                                    cProcessedProgress = cProgress;
                                }
                                // Once a record with a nonzero timestamp is past the upper bound,
                                // the rest of this file is skipped and the next file is read.
                                if (lLogHeader.Timestamp > 0 && dtLogTime > dtToTime)
                                    break;
                            }
                            lCurFilesSize += fi.Length;
                        }
                    }
                }
            }
            catch { }
            // Any exception, including a record whose payload runs past the buffer, ends parsing
            // of all files and returns the entries collected so far.
            return lFileInfo;
        }
    }
}
