/*
 * Gathers device log entries and component version data from the files in a log folder.
 * GetLogEntries uses the bits of a model flag set to choose which parsers to run. Before each WFS
 * service parse it re-initialises and re-reads a shared settings object for that model, then
 * merges all results and sorts them by header timestamp. GetComponentVersions picks files by the
 * currentModel field, not a parameter. For SP models it reads a fixed 352-byte trace header. For
 * DL models it walks header and detail records until an "ID" command with an "I3" detail yields
 * versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Data;
using System.Data.SQLite;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Messaging;
using DLib;
using WFSImplementation;
using static WFSImplementation.WFSCDM;
using static WFSImplementation.WFSCIM;
using Microsoft.PointOfService;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Each block below tests one bit of models independently, so several models can be
        /// combined in one call; the tick bounds are passed unchanged to every parser.
        /// </summary>
        public LogFileEntryInfo[] GetLogEntries(SupportedModel models, string strLogPath, long lFromTicks = 0, long lToTicks = 0)
        {
            List<LogFileEntryInfo> lsLogEntries = new List<LogFileEntryInfo>();
            try
            {
                // Declared dynamic, so Init and ReadSettings are bound at run time. Each SP block
                // calls Init then ReadSettings before its parse calls, so every parse follows a
                // settings load for that block's model.
                dynamic stSettings = new Settings();

                // Control log entries are added whatever models holds, even when it is zero, so
                // the result is never limited to device logs alone.
                lsLogEntries.AddRange(GetParsedControlLogEntries(strLogPath, lFromTicks, lToTicks));

                // F56_F53_SP and F510_SP share one block: with either or both bits set, CDM is
                // parsed once and settings are initialised for F56_F53_SP.
                if ((models & SupportedModel.F56_F53_SP) > 0 || (models & SupportedModel.F510_SP) > 0)
                {
                    stSettings.Init(SupportedModel.F56_F53_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                }
                // From here on, the SP blocks parse CIM logs after CDM logs with the same path and
                // tick bounds; only the model passed to Init differs.
                if ((models & SupportedModel.G60_SP) > 0)
                {
                    stSettings.Init(SupportedModel.G60_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }
                if ((models & SupportedModel.G600_SP) > 0)
                {
                    stSettings.Init(SupportedModel.G600_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }
                if ((models & SupportedModel.G730_SP) > 0)
                {
                    stSettings.Init(SupportedModel.G730_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }
                if ((models & SupportedModel.G750_SP) > 0)
                {
                    stSettings.Init(SupportedModel.G750_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }
                if ((models & SupportedModel.G960_SP) > 0)
                {
                    stSettings.Init(SupportedModel.G960_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }
                if ((models & SupportedModel.GSR50_SP) > 0)
                {
                    stSettings.Init(SupportedModel.GSR50_SP);
                    stSettings.ReadSettings();
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCDM.CDMInfoCommands, WFSCDM.CDMExecuteCommands, WFSCDM.CDMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lsLogEntries.AddRange(GetParsedLogEntries<WFSCIM.CIMInfoCommands, WFSCIM.CIMExecuteCommands, WFSCIM.CIMMessages>(strLogPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                }

                // Both ccTalk models use the same parser and differ only in file name pattern and
                // label.
                if ((models & SupportedModel.V2E) > 0)
                    lsLogEntries.AddRange(GetParsedCCTalkLogEntries(strLogPath, "V2EagleLog*.dat", "V2E", lFromTicks, lToTicks));

                if ((models & SupportedModel.CR100) > 0)
                    lsLogEntries.AddRange(GetParsedCCTalkLogEntries(strLogPath, "CR100Log*.dat", "CR100", lFromTicks, lToTicks));

                // CR801 contributes two sets of entries from separate parsers over the same
                // folder.
                if ((models & SupportedModel.CR801) > 0)
                {
                    lsLogEntries.AddRange(GetParsedLogEntries(strLogPath, lFromTicks, lToTicks));
                    lsLogEntries.AddRange(GetParsedFWLogEntries(strLogPath, lFromTicks, lToTicks));
                }

                if ((models & SupportedModel.F510) > 0)
                    lsLogEntries.AddRange(GetParsedCXLogEntries(strLogPath, lFromTicks, lToTicks));

                if ((models & SupportedModel.NDA2001) > 0)
                    lsLogEntries.AddRange(GetParsedAlarmLogEntries(strLogPath, lFromTicks, lToTicks));

                // OrderBy is a stable sort, so entries with equal timestamps keep insertion order:
                // control log first, then the model blocks in the order above.
                lsLogEntries = lsLogEntries.OrderBy(s => s.HeaderInfo.TimeStamp).ToList();
            }
            catch (Exception ex)
            {
                // On any failure the error is raised as UNKNOWN_ERROR with the exception message.
                // Entries gathered before the failure are still returned, unsorted.
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCodes.UNKNOWN_ERROR, ex.Message, 0));
            }

            return lsLogEntries.ToArray();
        }

        /// <summary>
        /// Yields an empty array when the path is null or empty, the folder is missing, no file
        /// matches, no version record is found, or any exception occurs, because the catch below
        /// discards it.
        /// </summary>
        public VersionInfo[] GetComponentVersions(string strLogFolderPath)
        {
            List<VersionInfo> lsVersions = new List<VersionInfo>();
            try
            {
                if (!string.IsNullOrEmpty(strLogFolderPath))
                {
                    DirectoryInfo diLogDir = new DirectoryInfo(strLogFolderPath);
                    if (diLogDir.Exists)
                    {

                        FileInfo[] fiLogFiles = null;

                        // Selection uses the currentModel field; models not listed fall to default
                        // and return no versions.
                        switch (currentModel)
                        {
                            case SupportedModel.G60_SP:
                            case SupportedModel.G600_SP:
                            case SupportedModel.G750_SP:
                            case SupportedModel.F56_F53_SP:
                            case SupportedModel.F510_SP:
                            case SupportedModel.GSR50_SP:
                            case SupportedModel.G730_SP:
                                // Each "?" matches exactly one character, so only names with a
                                // three-character prefix before BinaryTrace match; files are
                                // ordered newest first by last write time.
                                fiLogFiles = diLogDir.GetFiles("???BinaryTrace*.log").OrderByDescending(r => r.LastWriteTimeUtc).ToArray();

                                if (fiLogFiles == null || fiLogFiles.Length == 0)
                                    break;

                                // Takes the newest file holding at least the 352-byte header,
                                // skipping shorter files rather than failing on them.
                                FileInfo fiServiceLogFile = fiLogFiles.FirstOrDefault<FileInfo>(f => f.Length >= 352);
                                if (fiServiceLogFile == null) break;

                                byte[] arrBuffer = new byte[352];

                                BinaryReader brReader = new BinaryReader(new FileStream(fiServiceLogFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                                // Only these first 352 bytes are handed to GetLogVersionsSP.
                                brReader.Read(arrBuffer, 0, 352);
                                brReader.Close();

                                lsVersions = GetLogVersionsSP(arrBuffer);

                                break;

                            case SupportedModel.GSR50_DL:
                            case SupportedModel.G60_DL:
                            case SupportedModel.G960_DL:

                                // Marshalled struct sizes serve as the fixed strides for reading
                                // header and detail records out of the raw buffer.
                                int iLogEntryHeaderSize = Marshal.SizeOf(typeof(LOG_ENTRY_HEADER));
                                int iLogEntryDetailSize = Marshal.SizeOf(typeof(LOG_ENTRY_DETAIL));

                                // The pattern uses the first three characters of the model name,
                                // e.g. G60_DL gives "G60*.dat", GSR50_DL gives "GSR*.dat", G960_DL
                                // gives "G96*.dat"; newest files are searched first.
                                fiLogFiles = diLogDir.GetFiles(string.Format("{0}*.dat", currentModel.ToString().Substring(0,3))).OrderByDescending(r => r.LastWriteTimeUtc).ToArray();

                                foreach (FileInfo fiLogFile in fiLogFiles)
                                {                                    
                                    // The whole file is read into memory; its length is cast to
                                    // int for the buffer size.
                                    int iFileLength = (int)fiLogFile.Length;
                                    byte[] arrBuffer1 = new byte[iFileLength];

                                    BinaryReader brReader1 = new BinaryReader(new FileStream(fiLogFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                                    brReader1.Read(arrBuffer1, 0, iFileLength);
                                    brReader1.Close();

                                    int iIterator = 0;
                                    LOG_ENTRY_HEADER stLogEntryHeader;

                                    // Loops only while more than a header's worth of bytes
                                    // remains: with a 100-byte file and a 20-byte header, headers
                                    // are read at offsets below 80.
                                    while (iIterator < (iFileLength - iLogEntryHeaderSize))
                                    {
                                        stLogEntryHeader = Utilities.BytesToStructure<LOG_ENTRY_HEADER>(arrBuffer1, iIterator);
                                        iIterator += iLogEntryHeaderSize;

                                        // The whole bCmdName array is decoded and compared, so the
                                        // match holds only when the array's bytes decode to
                                        // exactly "ID".
                                        if (Encoding.ASCII.GetString(stLogEntryHeader.bCmdName).Equals("ID"))
                                        {
                                            BinaryLogDataType bltyType = (BinaryLogDataType)stLogEntryHeader.bDataType;
                                            // Only command records with a non-empty payload are
                                            // searched for details; other "ID" records are skipped
                                            // by the advance below.
                                            if (bltyType == BinaryLogDataType.Cmd && stLogEntryHeader.uiTotalSize > 0)
                                            {
                                                LOG_ENTRY_DETAIL stLogEntryDetail;
                                                dLevel.CreateCommand(Encoding.ASCII.GetString(stLogEntryHeader.bCmdName), false);

                                                int iDetailIterator = 0;

                                                // Detail offsets are relative to the payload start
                                                // in iIterator. Each detail is a LOG_ENTRY_DETAIL
                                                // followed by uiDataSize data bytes, and the loop is
                                                // bounded by the header's total size.
                                                while (iDetailIterator < stLogEntryHeader.uiTotalSize)
                                                {
                                                    stLogEntryDetail = Utilities.BytesToStructure<LOG_ENTRY_DETAIL>(arrBuffer1, iIterator + iDetailIterator);;
                                                    iDetailIterator += iLogEntryDetailSize;

                                                    byte[] arrData1 = new byte[stLogEntryDetail.uiDataSize];
                                                    // Copies the detail's data bytes that follow its
                                                    // struct; iDetailIterator then moves past them to
                                                    // the next detail.
                                                    Buffer.BlockCopy(arrBuffer1, iIterator + iDetailIterator, arrData1, 0, arrData1.Length);
                                                    iDetailIterator += stLogEntryDetail.uiDataSize;

                                                    // An "I3" detail is decoded into a DParameter and
                                                    // turned into the version list; the break ends the
                                                    // detail loop at the first one.
                                                    if (Encoding.ASCII.GetString(stLogEntryDetail.bDetName).Equals("I3"))
                                                    {
                                                        DLib.DParameter pmVersion = dLevel.CreateParameter(Encoding.ASCII.GetString(stLogEntryDetail.bDetName), null);
                                                        pmVersion.FromBytes(arrData1);
                                                        lsVersions = GetLogVersionsDL(pmVersion);

                                                        break;
                                                    }
                                                }
                                            }

                                            // Once versions are found, the record loop stops
                                            // without scanning the rest of the file.
                                            if (lsVersions != null && lsVersions.Count > 0)
                                                break;
                                        }

                                        // Advances past this record's payload whether or not it
                                        // was inspected, because the detail walk used its own
                                        // counter and left iIterator at the payload start.
                                        iIterator += (int)stLogEntryHeader.uiTotalSize;
                                    }

                                    // Stops at the first file that produced versions, so older
                                    // files are not read.
                                    if (lsVersions != null && lsVersions.Count > 0)
                                        break;
                                }

                                break;
                            default:
                                break;
                        }

                    }
                }
            }
            catch
            {
            }

            return lsVersions.ToArray();
        }
    }
}
