using DLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace BelvaNia
{
    internal abstract class DeviceControllerDLevelBase : DeviceControllerBase
    {
        #region Protected/internal data members

        protected Dispatcher disp;                      //object access
        protected dynamic unitSettings;                 //unit settings
        protected Maintenance unitMaintenance;          //information for daily maintenance report
        protected Logger logger;                        //log system
        protected KnownCommands kcIssued;               //command which causing wait for reply
        protected CommandType executingCommand;         //command executed (enum source = raw data)
        protected bool blFirstConnect;                  //is the connect command for a start/reset of the communication
        protected bool blConnectedOK;                   //check successful connect (after connect command, and CC Talk responds)
        protected bool blConnectFinished;               //indicates that the connection procedure is performed
        protected System.Collections.Generic.Dictionary<CommandType, System.Threading.AutoResetEvent> finishedEvents = 
            new Dictionary<CommandType, System.Threading.AutoResetEvent>();
        protected System.Collections.Generic.Dictionary<CommandType, bool> syncFlags = new Dictionary<CommandType,bool>();       // indicates if commands run by sync or async
        protected ushort usTransactionNumber = 1;       //transaction number, for the next protocols
        protected ushort usErrorCode; //general error code from the D-Level controller, not related to D-Level commands
        protected bool asyncExecution; //With this will execute all commands in the list without waiting for the reply. needs special handling, set to false for normal method
        private System.Threading.Timer timerExtractLogs;       

        #endregion

        #region Events

        public override event ErrorOccurredDelegate ErrorOccurred;
        public override event CommandExecutedDelegate CommandExecuted;
        public override event UnitEventDelegate UnitEvent;
        public override event NoteProcessedDelegate NoteProcessed;

        #endregion

        #region Public properties

        public override ControllerDeviceType DeviceType { get { return ControllerDeviceType.Bill; } }

        #endregion

        #region Protected/internal members

        /// <summary>
        /// Save the daily maintenance statistics, prefixed with I3 information,
        /// to a dated file next to the log file, keeping the number of such files limited.
        /// </summary>
        /// <param name="strFilePrefix"></param>
        /// <param name="i3DevInfo"></param>
        /// <param name="logInfo"></param>
        protected void SaveDailyMaintStatistics(string strFilePrefix, DLib.DParameter i3DevInfo, ref List<byte[]> logInfo)
        {
            if (logInfo != null)
            {
                FileInfo f = new FileInfo(this.logger.LogFilePath);
                // One file per prefix and local date. A second call on the same day overwrites
                // that day's file.
                string FileName = Path.Combine(f.Directory.FullName, string.Format("{0}StatInfo-{1}.dat", strFilePrefix, DateTime.Now.ToString("yyyy-MM-dd")));

                // Old files are pruned before writing, so the new file is not counted unless it
                // already exists from earlier that day.
                this.BringToLimit(FileName, string.Format("{0}StatInfo-*.dat", strFilePrefix));

                // The final layout is a 14-byte timestamp, then the I3 bytes (only when i3DevInfo
                // is not null), then 86 zero bytes, then the logInfo entries in order.
                logInfo.Insert(0, new byte[86]);
                InsertI3Data(i3DevInfo, ref logInfo);

                try
                {
                    File.WriteAllBytes(FileName, logInfo.SelectMany(b => b).ToArray());
                }
                catch (Exception ex)
                {
                    this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(1089, ex.Message, 0));
                }

                // Setting the ref parameter to null clears the caller's variable, so calling again
                // with the same variable writes nothing.
                logInfo = null;
            }
        }

        /// <summary>
        /// Save the BV block information, prefixed with the block number
        /// and I3 information, to a time-stamped file next to the log file.
        /// </summary>
        /// <param name="strFilePrefix"></param>
        /// <param name="i3DevInfo"></param>
        /// <param name="uiBVBlockNumber"></param>
        /// <param name="bvInfo"></param>
        /// <returns></returns>
        protected string SaveDailyMaintBVInfo(string strFilePrefix, DLib.DParameter i3DevInfo, uint uiBVBlockNumber, ref List<byte[]> bvInfo)
        {
            FileInfo f = new FileInfo(this.logger.LogFilePath);
            // The name is stamped to the millisecond, so the delete below only hits when two calls
            // fall in the same millisecond.
            string FileName = Path.Combine(f.Directory.FullName, string.Format("{0}DP2BV-{1}.dat", strFilePrefix, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss_fff")));

            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }

            this.BringToLimit(FileName, string.Format("{0}DP2BV-*.dat", strFilePrefix));

            // bvInfo must not be null. Unlike the statistics method there is no null check, and
            // this Insert is outside the try.
            bvInfo.Insert(0, new byte[78]);
            // The block number goes in as 4 bytes in the machine's byte order. The final layout is
            // timestamp, I3 bytes, block number, 78 zero bytes, then the data.
            bvInfo.Insert(0, BitConverter.GetBytes(uiBVBlockNumber));
            this.InsertI3Data(i3DevInfo, ref bvInfo);
            byte[] aBytes = bvInfo.SelectMany(b => b).ToArray();

            try
            {
                File.WriteAllBytes(FileName, aBytes);
            }
            catch (Exception ex)
            {
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(1089, ex.Message, 0));
            }

            // The caller gets a fresh empty list. The file name is returned even when the write
            // failed.
            bvInfo = new List<byte[]>();
            return FileName;
        }

        /// <summary>
        /// Save a daily maintenance forced log file.
        /// With the given default style formatting.
        /// </summary>
        /// <param name="strLogError"></param>
        /// <param name="logInfo"></param>
        /// <returns></returns>
        protected string SaveDailyMaintFWLog(string strLogError, ref List<byte[]> logInfo)
        {
            FileInfo f = new FileInfo(this.logger.LogFilePath);
            // An empty strLogError gives "FW_log_<stamp>.log" with no separator; otherwise it
            // gives "FW_log_<stamp>_<error>.log". The stamp uses UTC, while the other files use
            // local time.
            string FileName = Path.Combine(f.Directory.FullName, string.Format(string.IsNullOrEmpty(strLogError) ? "FW_log_{0}{1}.log" : "FW_log_{0}_{1}.log", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff"),strLogError));

            try
            {
                this.BringToLimit(FileName, "FW_log_*.log");

                // A null logInfo writes no file, but a name is still returned and logInfo is reset
                // to an empty list.
                if (logInfo != null)
                {
                    File.WriteAllBytes(FileName, logInfo.SelectMany(b => b).ToArray());
                }
            }
            catch (Exception ex)
            {
                this.InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(1089, ex.Message, 0));
            }

            logInfo = new List<byte[]>();
            return FileName;
        }

        /// <summary>
        /// Prepend the firmware log header (timestamp, reserved block,
        /// version and record payload length) and the I3 information to the log data.
        /// </summary>
        /// <param name="i3DevInfo"></param>
        /// <param name="logInfo"></param>
        protected void FillDailyMaintFWLog(DLib.DParameter i3DevInfo, ref List<byte[]> logInfo)
        {
            try
            {
                // Each insert goes to the front, so the final order is the reverse of the calls:
                // payload length (2 bytes), version (2 bytes), 82 zero bytes, then the 14-byte
                // timestamp. That makes a 100-byte header, before InsertI3Data puts a second
                // timestamp and the I3 bytes ahead of it.
                logInfo.Insert(0, Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyyMMddHHmmss")));
                logInfo.Insert(0, new byte[82]);
                logInfo.Insert(0, BitConverter.GetBytes((ushort)1));//version
                logInfo.Insert(0, BitConverter.GetBytes((ushort)50));//record payload length

                this.InsertI3Data(i3DevInfo, ref logInfo);
            }
            catch { ; }
        }

        /// <summary>
        /// Prepend the I3 entries 1 to 23 and 30 to 60, followed by
        /// a timestamp in front of them, to the given data.
        /// </summary>
        /// <param name="i3DevInfo"></param>
        /// <param name="data"></param>
        protected void InsertI3Data(DLib.DParameter i3DevInfo, ref List<byte[]> data)
        {
            try
            {
                if (i3DevInfo != null)
                {
                    List<byte> ListI3Info = new List<byte>();

                    // Elements 1 to 23 and 30 to 60 are taken, 54 in all. Elements 24 to 29 are
                    // skipped.
                    for (UInt32 i = 1; i < 24; i++)
                    {
                        ListI3Info.AddRange(i3DevInfo.Elements[i].Bytes);
                    }

                    for (UInt32 i = 30; i < 61; i++)
                    {
                        ListI3Info.AddRange(i3DevInfo.Elements[i].Bytes);
                    }

                    data.Insert(0, ListI3Info.ToArray());
                }

                // The timestamp is inserted last so it ends up first, as 14 ASCII bytes. When
                // i3DevInfo is null, only the timestamp is added. If reading any element throws,
                // the catch skips both the I3 block and the timestamp, and data is left as it was.
                data.Insert(0, Encoding.ASCII.GetBytes(DateTime.Now.ToString("yyyyMMddHHmmss")));
            }
            catch { ; }
        }

        /// <summary>
        /// Simple enforcing of a file listing in a directory.
        /// Function won't throw exception for no access or other
        /// null reference variants.
        /// </summary>
        /// <param name="strLogFileName"></param>
        /// <param name="wildcard"></param>
        private void BringToLimit(string strLogFileName, string wildcard)
        {
            try
            {
                // The limit comes from the dynamic settings object. A missing or non-numeric value
                // throws here and is swallowed, so nothing is pruned.
                int iMaxBackupDays = (int)unitSettings.DailyMaintDays;
                // Files are sorted newest first, so the highest indexes are the oldest.
                FileInfo[] FilesInDir = new FileInfo(strLogFileName).Directory.GetFiles(wildcard).OrderByDescending(f => f.LastWriteTime).ToArray();
                if (FilesInDir != null)
                {
                    if (FilesInDir.Length >= iMaxBackupDays)
                    {
                        // This keeps the newest limit-minus-one files to leave room for the file
                        // about to be written. With a limit of 5 and 7 files, indexes 6, 5 and 4
                        // are deleted and 4 files remain. A limit of 1 or less removes every
                        // matching file.
                        for (int i = FilesInDir.Length - 1; i > (iMaxBackupDays - 2); i--)
                        {
                            try
                            {
                                File.Delete(FilesInDir[i].FullName);
                            }
                            catch { ; }
                        }
                    }

                }
            }
            catch { ; }
        }

        /// <summary>A note ID as the note data files keep it: hex with 0x, else decimal</summary>
        protected static uint ParseNoteID(string text)
        {
            // "0x1A" and "26" both give 26. Null text throws from StartsWith, text that is not a
            // number throws FormatException, and values above uint.MaxValue throw
            // OverflowException.
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToUInt32(text, 16) : Convert.ToUInt32(text);
        }

        protected void StartLogExtractionTimer(ref ManualResetEvent eventExtractingMaintenanceLogs)
        {
            // A new event is created only when the caller's reference is null. The ref writes it
            // back to the caller.
            if (eventExtractingMaintenanceLogs == null)
            {
                eventExtractingMaintenanceLogs = new ManualResetEvent(false);
            }

            // Only one timer is kept, so a repeated start does nothing.
            if (timerExtractLogs == null)
            {
                // Parsing tomorrow's date gives the next local midnight. At 22:30 the delay is 1.5
                // hours, which is 5,400,000 ms. A period of -1 makes the timer fire once.
                TimeSpan TimeToFirstExtraction = DateTime.Parse(DateTime.Now.AddDays(1.0).ToShortDateString()) - DateTime.Now;
                timerExtractLogs = new Timer(LogExtractionTimer, null, Convert.ToInt64(TimeToFirstExtraction.TotalMilliseconds), -1);
            }
        }

        protected void StopLogExtractionTimer(ref ManualResetEvent eventExtractingMaintenanceLogs)
        {
            try
            {
                if (timerExtractLogs != null)
                {
                    // The timer is stopped before it is disposed so that no new callback is queued
                    // while it is being torn down.
                    timerExtractLogs.Change(Timeout.Infinite, Timeout.Infinite);
                    timerExtractLogs.Dispose();
                    timerExtractLogs = null;
                }
            }
            catch { ; }

            // Only the caller's reference is cleared; the event itself is not disposed here.
            eventExtractingMaintenanceLogs = null;
        }

        protected virtual void LogExtractionTimer(object state)
        {
            try
            {
                // Each run schedules the next single run at the following midnight. An override
                // that does not call this method ends the daily cycle.
                TimeSpan TimeToFirstExtraction = DateTime.Parse(DateTime.Now.AddDays(1.0).ToShortDateString()) - DateTime.Now;
                timerExtractLogs = new Timer(LogExtractionTimer, null, Convert.ToInt64(TimeToFirstExtraction.TotalMilliseconds), -1);
            }
            catch { ; }
        }

        /// <summary>
        /// Zip up command log files created by the controller into an archive that can be kept for troubleshooting.
        /// </summary>
        /// <param name="strArchiveFileName">Shared error root path amongst the running applications.</param>
        /// <param name="strMainControllerLogsPath">Directory path where the controller logs resident.</param>
        protected override void ArchiveControllerLogs(string strArchiveFileName, string strMainControllerLogsPath)
        {
            try
            {
                if (File.Exists(strArchiveFileName))
                {
                    File.Delete(strArchiveFileName);
                }

                if (!string.IsNullOrWhiteSpace(strMainControllerLogsPath))
                {
                    ZipArchive zip = new ZipArchive(new FileStream(strArchiveFileName, FileMode.Create), ZipArchiveMode.Create);
                    AddFilesToArchive(strMainControllerLogsPath, ref zip);
                    zip.Dispose();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Delete the controller logs from the specified directory.
        /// </summary>
        /// <param name="strMainControllerLogsPath">Path to the directory where the controller logs reside.</param>
        /// <param name="strFileBase">Difference in file name structure that the controller adds to its logs for section separation. (i.e. 'V-CASH' vs 'V-COMMAND')</param>
        protected override void ClearControllerLogs(string strMainControllerLogsPath, string strFileBase)
        {
            try
            {
                if (Directory.Exists(strMainControllerLogsPath))
                {
                    string[] strLogFiles = Directory.GetFiles(strMainControllerLogsPath, strFileBase);
                    foreach (string strLogFile in strLogFiles)
                    {
                        try
                        {
                            File.Delete(strLogFile);
                        }
                        catch
                        {

                        }
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
        {
            new System.Threading.Thread(delegate()
            {
                ErrorOccurredDelegate e1 = this.ErrorOccurred;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            //update the executed command
            if ((this.executingCommand & e.CommandType) > 0)
            {
                // executingCommand is treated as a set of flags. For a single-flag command type,
                // this clears the finished command's bit.
                this.executingCommand ^= e.CommandType;
            }
            if (logger != null)
            {
                this.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Event, System.Text.Encoding.ASCII.GetBytes(String.Format("{0} {1}", e.CommandType, e.Error))));
            }
            // The wait handle, the sync flag and kcIssued are cleared before the event is posted,
            // so handlers already see the command as finished. Removing a key that is not present
            // just returns false.
            this.finishedEvents.Remove(e.CommandType);
            this.syncFlags.Remove(e.CommandType);
            this.kcIssued = KnownCommands.None;

            new System.Threading.Thread(delegate()
            {
                CommandExecutedDelegate e1 = this.CommandExecuted;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeUnitEvent(UnitEventArgs e)
        {
            // The logger is optional; without one, the event is still raised.
            if (logger != null)
            {
                this.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Event, System.Text.Encoding.ASCII.GetBytes(String.Format("{0} {1}", e.Class, e.Type))));
            }
            new System.Threading.Thread(delegate()
            {
                UnitEventDelegate e1 = this.UnitEvent;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        /// <summary>
        /// Create new thread for each invokation - ensure events get posted.
        /// </summary>
        /// <param name="e"></param>
        protected void InvokeNoteProcessedEvent(NoteProcessedEventArgs e)
        {
            new System.Threading.Thread(delegate()
            {
                NoteProcessedDelegate e1 = this.NoteProcessed;
                if (e1 != null)
                {
                    e1.Invoke(this, e);
                }
            }).Start();
        }

        #endregion
    }
}
