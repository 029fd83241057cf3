/*
 * Reads two kinds of service log files from a folder and keeps only the entries whose timestamps
 * fall in a tick range. GetParsedCXLogEntries reads text CX25 logs line by line into
 * LogFileEntryInfo records, naming each sent command from its function byte. GetServiceErrorCodes
 * scans binary trace files for failed WFS command results that are followed by a text packet, and
 * returns them as LogFileErrorInfo records. Both methods report progress through
 * InvokeLogParseProgressEvent as a percentage of the total bytes of the matched files, raising the
 * event only when that percentage changes. Both swallow exceptions and return whatever they have
 * collected so far.
 */
using BelvaNia.Models.CX25;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using WFSImplementation;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        #region Server Wrapper Section

        /// <summary>
        /// Reads every CX25Log*.dat file in the folder, oldest first, and turns each line whose
        /// timestamp is in range into one LogFileEntryInfo. A zero tick value means no bound on
        /// that side. A null or empty path, or a folder that does not exist, gives an empty list.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedCXLogEntries(string strLogFolderPath, long lFromTicks, long lToTicks)
        {
            List<LogFileEntryInfo> logFileEntryInfos = new List<LogFileEntryInfo>();

            try
            {
                if (!string.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo diLogFolder = new DirectoryInfo(strLogFolderPath);

                    if (diLogFolder.Exists)
                    {
                        long lTotalSize = 0;
                        long lCount = 0;
                        ushort uiOldPercentComplete = 0;
                        ushort uiPercentComplete = 0;

                        CultureInfo culInfo = new CultureInfo("en-US");

                        // A zero lToTicks makes the upper bound one year past the current local
                        // time, so future-stamped lines are still kept.
                        DateTime dtFrom = (lFromTicks == 0) ? new DateTime(0) : new DateTime(lFromTicks);
                        DateTime dtTo = (lToTicks == 0) ? (DateTime.Now.AddYears(1)) : new DateTime(lToTicks);
                        // dtMsg is declared outside the loops, so it keeps its last value when a
                        // line throws before it is parsed again.
                        DateTime dtMsg = new DateTime();

                        string strFilter = "CX25Log*.dat";
                        int headerSize = Marshal.SizeOf(typeof(CCTLogHeader));

                        // Oldest files come first, so entries are appended in roughly
                        // chronological order, which the early stop at the end of the line loop
                        // relies on.
                        FileInfo[] logFiles = diLogFolder.GetFiles(strFilter).OrderBy(r => r.LastWriteTimeUtc).ToArray();

                        // The total byte count is the denominator for the progress percentage. It
                        // is not zero whenever any line is read, because a line can only come from
                        // a non-empty file.
                        lTotalSize = logFiles.Sum(f => f.Length);//calculate total size of the given log files

                        foreach (var logFile in logFiles)//for each log file
                        {
                            // command is reset only per file, so a Recv line, or a Send line
                            // without an "ASCII:" token, is tagged with the command most recently
                            // decoded from a Send line in the same file.
                            string command = string.Empty;
                            long logFileSize = logFile.Length;

                            // FileShare.ReadWrite lets the file be read while another process
                            // still has it open for writing.
                            StreamReader fileReader = new StreamReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                            string strLine = string.Empty;
                            while ((strLine = fileReader.ReadLine()) != null)
                            {
                                if (!string.IsNullOrEmpty(strLine))
                                {
                                    // Each line is parsed in its own try block, so a short or
                                    // badly formed line is skipped without ending the file or the
                                    // whole parse.
                                    try
                                    {
                                    #region Evaluate Timestamp
                                    // The line uses fixed columns: the 23 characters after the
                                    // first character hold the timestamp. A line shorter than 24
                                    // characters throws here and is skipped.
                                    string strTimeStamp = strLine.Substring(1, 23);
                                    int ix = strTimeStamp.ToCharArray().ToList<char>().IndexOf(':');
                                    // The first colon in the timestamp slice becomes a space, and
                                    // the rest is kept unchanged, so the text can be parsed with
                                    // the en-US culture.
                                    strTimeStamp = strTimeStamp.Substring(0, ix) + " " + strTimeStamp.Substring(ix + 1);
                                    #endregion
                                    #region Evaluate Send or Recv
                                    // Columns 34 to 37 hold the direction word ("Send" or "Recv"),
                                    // and everything from column 46 to the end of the line is the
                                    // message text.
                                    string strCXCom = strLine.Substring(34, 4);
                                    string strCXMsg = strLine.Substring(46, strLine.Length - 46);
                                    #endregion
                                    #region Check Timestamp In Range
                                    // With DateTimeStyles.None and no offset in the text, the
                                    // parsed value is Unspecified, and ToLocalTime treats it as
                                    // UTC. The range test therefore compares the converted local
                                    // time against the bounds.
                                    if (DateTime.TryParse(strTimeStamp, culInfo, DateTimeStyles.None, out dtMsg) &&
                                        dtMsg.ToLocalTime() >= dtFrom && dtMsg.ToLocalTime() <= dtTo)
                                    {
                                        if (strCXCom.Equals("Send"))
                                        {
                                            // The message is split on single spaces, and the empty
                                            // tokens left by repeated spaces are dropped, so
                                            // indexes count only real tokens.
                                            List<string> strCXMsgCmds = strCXMsg.Split(' ').ToList();
                                            strCXMsgCmds.RemoveAll(b => string.IsNullOrEmpty(b));

                                            int ixFunctionCode = strCXMsgCmds.IndexOf("ASCII:");
                                            // The check requires at least one token before
                                            // "ASCII:". That token is the function code that picks
                                            // which enum names the command.
                                            if (ixFunctionCode > 0)
                                            {
                                                if (strCXMsgCmds[ixFunctionCode - 1].Equals("05") || strCXMsgCmds[ixFunctionCode - 1].Equals("18"))//if is Status Command
                                                {
                                                    // Status commands take the command byte from the
                                                    // third token, parsed as hex. For example, "1A"
                                                    // becomes 26, which is then cast to
                                                    // CX25StatusCommands.
                                                    CX25StatusCommands statusCommand = (CX25StatusCommands)Convert.ToInt32(strCXMsgCmds[2], 16);
                                                    command = statusCommand.ToString();
                                                }
                                                else if (strCXMsgCmds[ixFunctionCode - 1].Equals("03"))//if is Audit Command
                                                {
                                                    // Audit and execute commands take the command byte
                                                    // from the second token instead, also parsed as hex.
                                                    CX25AuditCommands auditCommand = (CX25AuditCommands)Convert.ToInt32(strCXMsgCmds[1], 16);
                                                    command = auditCommand.ToString();
                                                }
                                                else//Exe Command
                                                {
                                                    CX25ExeCommands exeCommand = (CX25ExeCommands)Convert.ToInt32(strCXMsgCmds[1], 16);
                                                    command = exeCommand.ToString();
                                                }
                                            }


                                        }
                                        // Every in-range line is added, whatever its direction.
                                        // Any direction word other than "Recv" is recorded as
                                        // Send, and EntryType is always Exe.
                                        logFileEntryInfos.Add(new LogFileEntryInfo()
                                        {
                                            HeaderInfo = new LogFileHeaderInfo()
                                            {
                                                TimeStamp = dtMsg.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                Service = "CX25",
                                                Direction = strCXCom.Equals("Recv") ? OperationDirection.Recieve : OperationDirection.Send,
                                                EntryType = EntryType.Exe,
                                                WFSCommand=command
                                            },
                                            LogEntries = new string[]
                                            {
                                                        strCXMsg,
                                            }
                                        });

                                        //Report Progress Indicator
                                        uiPercentComplete = (ushort)((lCount + strLine.Length) * 100 / lTotalSize);
                                        // The percentage counts the bytes of earlier files plus
                                        // the current line's length. For example, 5000 earlier
                                        // bytes plus a 100-character line out of 10000 gives 51.
                                        // The event fires only when the value changes.
                                        if (uiPercentComplete != uiOldPercentComplete)
                                        {
                                            InvokeLogParseProgressEvent(new LogParseProgressEventArgs(uiPercentComplete));
                                            uiOldPercentComplete = uiPercentComplete;
                                        }

                                    }
                                    #endregion
                                    // A zero Ticks value means TryParse failed, so only a
                                    // successfully parsed line past the upper bound stops the
                                    // reading of this file. The loop then moves on to the next
                                    // file.
                                    if (dtMsg.Ticks > 0 && dtMsg.ToLocalTime() > dtTo)
                                        break;
                                    }
                                    catch (Exception)
                                    {
                                        // malformed line, skip it
                                    }
                                }

                            }
                            fileReader.Close();
                            // The full file length is added after each file, so the next file's
                            // progress starts from the bytes already read.
                            lCount += logFile.Length;
                        }
                    }
                }
            }
            catch
            {
            }
            // When an exception escapes, the entries collected before it are still returned.
            return logFileEntryInfos;
        }


        /// <summary>
        /// Scans each {serviceType}BinaryTrace*.log file, newest first, for "// "-marked packets in
        /// range. Each must be an Out result with a nonzero hResult other than -4, followed closely
        /// by a Text packet whose payload starts with a known two-character code. blModel is not
        /// read here.
        /// </summary>
        private List<LogFileErrorInfo> GetServiceErrorCodes(string strLogFolderPath, ServiceType serviceType, long lFromTicks, long lToTicks, bool blModel = false)
        {
            List<LogFileErrorInfo> lstLogFileErrorInfo = new List<LogFileErrorInfo>();

            try
            {
                if (!string.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo diLogFolder = new DirectoryInfo(strLogFolderPath);

                    if (diLogFolder.Exists)
                    {
                        long lTotalSize = 0;
                        long lCount = 0;
                        ushort uiOldPercentComplete = 0;
                        ushort uiPercentComplete = 0;

                        CultureInfo culInfo = new CultureInfo("en-US");

                        DateTime dtFrom = (lFromTicks == 0) ? new DateTime(0) : new DateTime(lFromTicks);
                        // Unlike the CX25 parser, a zero lToTicks bounds the range at the current
                        // time. Timestamps are compared exactly as parsed, with no local-time
                        // conversion.
                        DateTime dtTo = (lToTicks == 0) ? (DateTime.Now) : new DateTime(lToTicks);
                        DateTime dtMsg = new DateTime();

                        string strFilter = string.Empty;

                        // Each logged packet starts with this three-byte marker, and the 23-byte
                        // ASCII timestamp follows it directly.
                        byte[] lookup = { 0x2F, 0x2F, 0x20/*'// '*/ };

                        int sizeOfHeader = Marshal.SizeOf(typeof(PACKET_HEADER));
                        int sizeOfLogStopLeading = Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING));
                        int sizeOfLogErrorLeading = Marshal.SizeOf(typeof(LOG_FILE_ERROR_LEADING));

                        strFilter = string.Format("{0}BinaryTrace*.log", serviceType);

                        // Files are read newest first. The early stop on a timestamp past dtTo
                        // applies only within the current file.
                        FileInfo[] logFiles = diLogFolder.GetFiles(strFilter).OrderByDescending(r => r.LastWriteTimeUtc).ToArray();

                        lTotalSize = logFiles.Sum(f => f.Length);//calculate total size of the given log files

                        byte[] btLogFileBytes = new byte[0];

                        foreach (var logFile in logFiles)//for each log file
                        {
                            #region Copy Binary File Contents Into Byte[] And Read Log Entries
                            int iSize = (int)logFile.Length;

                            // One buffer is resized to each file's length and reused across files
                            // instead of being allocated anew each time.
                            Array.Resize(ref btLogFileBytes, iSize);

                            BinaryReader br = new BinaryReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                            br.Read(btLogFileBytes, 0, iSize);
                            br.Close();

                            for (int i = 0; i < iSize - lookup.Length; i++)
                            {
                                byte[] temp = new byte[lookup.Length];
                                Buffer.BlockCopy(btLogFileBytes, i, temp, 0, lookup.Length);
                                // A marker counts only when the full 23-byte timestamp after it
                                // lies inside the buffer.
                                if (temp.SequenceEqual(lookup) && i + lookup.Length + 23 <= iSize)
                                {
                                    i += lookup.Length;

                                    string strTimeStamp = Encoding.ASCII.GetString(btLogFileBytes, i, 23);

                                    if (DateTime.TryParse(strTimeStamp, culInfo, DateTimeStyles.None, out dtMsg))
                                    {
                                        if (dtMsg >= dtFrom && dtMsg <= dtTo)
                                        {
                                            // The packet header is read from the same offset as
                                            // the timestamp, the first byte after the marker, not
                                            // from after the timestamp.
                                            if (i + sizeOfHeader < iSize)
                                            {
                                                byte[] LogFileInfoHeader = new byte[sizeOfHeader];

                                                Buffer.BlockCopy(btLogFileBytes, i, LogFileInfoHeader, 0, sizeOfHeader);
                                                PACKET_HEADER packetInfoHeader = LogFileInfoHeader.BytesToStructure<PACKET_HEADER>();
                                                i += sizeOfHeader;
                                                PacketType pt = (PacketType)packetInfoHeader.sPacketType;

                                                // Only Out packets carry the stop record with the
                                                // WFS result. Any other packet type is passed over.
                                                if (pt.Equals(PacketType.Out) && i + sizeOfLogStopLeading < iSize)
                                                {
                                                    byte[] logFileInfoStopLeading = new byte[sizeOfLogStopLeading];
                                                    Buffer.BlockCopy(btLogFileBytes, i, logFileInfoStopLeading, 0, sizeOfLogStopLeading);

                                                    LOG_FILE_INFO_STOP_LEADING fileStopInfo = logFileInfoStopLeading.BytesToStructure<LOG_FILE_INFO_STOP_LEADING>();


                                                    // Info entries must match the info-command enum of
                                                    // the requested service. An Exe entry passes if its
                                                    // command code is defined in either the CIM or the
                                                    // CDM execute enum. Results of 0 and -4 are left
                                                    // out.
                                                    if ((((serviceType == ServiceType.CIM) && fileStopInfo.sEntryType == (int)EntryType.Info && Enum.IsDefined(typeof(WFSCIM.CIMInfoCommands), (int)fileStopInfo.wfsResult.dwCommandCode)) ||
                                                        (fileStopInfo.sEntryType == (int)EntryType.Exe && Enum.IsDefined(typeof(WFSCIM.CIMExecuteCommands), (int)fileStopInfo.wfsResult.dwCommandCode)) ||
                                                        //Check if CDM Commands are also there.
                                                        ((serviceType == ServiceType.CDM) && fileStopInfo.sEntryType == (int)EntryType.Info && Enum.IsDefined(typeof(WFSCDM.CDMInfoCommands), (int)fileStopInfo.wfsResult.dwCommandCode)) ||
                                                        (fileStopInfo.sEntryType == (int)EntryType.Exe && Enum.IsDefined(typeof(WFSCDM.CDMExecuteCommands), (int)fileStopInfo.wfsResult.dwCommandCode)))
                                                    &&
                                                    ((fileStopInfo.wfsResult.hResult != 0) && (fileStopInfo.wfsResult.hResult != -4)))
                                                    {
                                                        string strCommand = string.Empty;

                                                        // strCommand stays empty for a service type other
                                                        // than CDM or CIM.
                                                        switch (serviceType)
                                                        {
                                                            case ServiceType.CDM:
                                                                switch ((EntryType)fileStopInfo.sEntryType)
                                                                {
                                                                    case EntryType.Info:
                                                                        strCommand = ((WFSCDM.CDMInfoCommands)fileStopInfo.wfsResult.dwCommandCode).ToString();
                                                                        break;

                                                                    case EntryType.Exe:
                                                                        strCommand = ((WFSCDM.CDMExecuteCommands)fileStopInfo.wfsResult.dwCommandCode).ToString();
                                                                        break;
                                                                }
                                                                break;
                                                            case ServiceType.CIM:
                                                                switch ((EntryType)fileStopInfo.sEntryType)
                                                                {
                                                                    case EntryType.Info:
                                                                        strCommand = ((WFSCIM.CIMInfoCommands)fileStopInfo.wfsResult.dwCommandCode).ToString();
                                                                        break;

                                                                    case EntryType.Exe:
                                                                        strCommand = ((WFSCIM.CIMExecuteCommands)fileStopInfo.wfsResult.dwCommandCode).ToString();
                                                                        break;
                                                                }
                                                                break;
                                                        }

                                                        temp = new byte[lookup.Length];

                                                        // The result data length is the packet's data size
                                                        // minus the WFS result structure and 8 more bytes.
                                                        // The index then jumps past the stop record and that
                                                        // data.
                                                        int dataSize = (int)fileStopInfo.uiDataSize - Marshal.SizeOf(fileStopInfo.wfsResult) - 8; // size of resultData, Excluding the first 8 bytes 
                                                        i += sizeOfLogStopLeading + dataSize;

                                                        // The next marker is looked for only in the 20 bytes
                                                        // after the result data. If none is found there, the
                                                        // outer scan resumes from the current index.
                                                        for (int j = i; j < i + 20; j++)
                                                        {

                                                            // The bound keeps the marker and the 18 bytes after
                                                            // it inside the buffer before the bytes are copied.
                                                            if (j >= 0 && j < iSize - (lookup.Length + 18))
                                                            {
                                                                Buffer.BlockCopy(btLogFileBytes, j, temp, 0, lookup.Length);
                                                                if (temp.SequenceEqual(lookup))
                                                                {
                                                                    i = j + lookup.Length;
                                                                    // An error record that would run past the end of the
                                                                    // buffer ends the search for this packet.
                                                                    if (i + sizeOfLogErrorLeading > iSize)
                                                                        break;
                                                                    byte[] LogFileErrorLeading = new byte[sizeOfLogErrorLeading];
                                                                    Buffer.BlockCopy(btLogFileBytes, i, LogFileErrorLeading, 0, sizeOfLogErrorLeading);

                                                                    LOG_FILE_ERROR_LEADING fileErrorLeading = LogFileErrorLeading.BytesToStructure<LOG_FILE_ERROR_LEADING>();

                                                                    // Only a Text packet following the result is taken
                                                                    // as the error text. Any other packet type ends the
                                                                    // search.
                                                                    if (fileErrorLeading.pHeader.sPacketType != (short)PacketType.Text)
                                                                        break;

                                                                    i += sizeOfLogErrorLeading;
                                                                    if (i + (long)fileErrorLeading.uiDataSize > iSize)
                                                                        break;

                                                                    byte[] errorBytes = new byte[fileErrorLeading.uiDataSize];
                                                                    Buffer.BlockCopy(btLogFileBytes, i, errorBytes, 0, (int)fileErrorLeading.uiDataSize);

                                                                    // The first two ASCII characters of the text must be
                                                                    // one of knownCommands, and the text must be at
                                                                    // least 6 bytes long.
                                                                    string strCommandCode = Encoding.ASCII.GetString(errorBytes.Take(2).ToArray());

                                                                    if (knownCommands.Contains(strCommandCode) && errorBytes.Length >= 6)
                                                                    {
                                                                        // ErrorCode holds the whole upper-cased text, and
                                                                        // Error holds characters 2 to 5. For example,
                                                                        // "xy1234 rest" gives ErrorCode "XY1234 REST" and
                                                                        // Error "1234".
                                                                        lstLogFileErrorInfo.Add(new LogFileErrorInfo()
                                                                        {
                                                                            TimeStamp = dtMsg.ToString("yyyy/MM/dd HH:mm:ss.fff"),
                                                                            Service = serviceType.ToString(),
                                                                            WFSCommand = strCommand,
                                                                            ErrorCode = Encoding.ASCII.GetString(errorBytes).ToUpper(),
                                                                            Error = Encoding.ASCII.GetString(errorBytes).ToUpper().Substring(2, 4),
                                                                        });
                                                                    }
                                                                    // Only the first marker found in the window is
                                                                    // examined, whether or not it produced a record.
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                #endregion Read Log With Full Details.
                                            }
                                        }
                                        else
                                            i += strTimeStamp.Length; // incorrect date time
                                        #region Check Timestamp In Range

                                        // The scan of this file stops early only when an explicit
                                        // upper bound was given and a parsed timestamp passes it.
                                        if (lToTicks > 0 && dtMsg > dtTo)
                                            break;
                                        #endregion
                                    }//incorrect date time

                                }
                                i++;

                                // Progress is the bytes of earlier files plus the current index,
                                // as a share of all files' bytes. The event fires only when the
                                // percentage changes.
                                uiPercentComplete = (ushort)((lCount + i) * 100 / lTotalSize);
                                if (uiPercentComplete != uiOldPercentComplete)
                                {
                                    InvokeLogParseProgressEvent(new LogParseProgressEventArgs(uiPercentComplete));
                                    uiOldPercentComplete = uiPercentComplete;
                                }
                            }
                            // The whole file length is counted once its scan ends, including after
                            // an early stop.
                            lCount += logFile.Length;
                        }
                    }
                }
            }
            catch
            { }
            // When an exception is swallowed, the records found before it are returned.
            return lstLogFileErrorInfo;
        }

        #endregion
    }
}
