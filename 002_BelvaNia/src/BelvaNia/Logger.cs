/*
 * Queues log entries from callers and writes them to one append-only log file on a background
 * thread. InitializeLogger must run first: it opens the file and starts the thread. After that,
 * LogData and LogText add entries to a list shared under thisLock and signal an event, and the
 * thread drains the list, writes each entry's GetBytes output and flushes. When the file position
 * reaches the size limit, the file is closed, renamed with a UTC timestamp suffix and reopened,
 * and rotated files past the day limit are deleted. Three entry types produce the bytes: a typed
 * record, a fixed header framing raw data, and plain ASCII text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BelvaNia
{
    /// <summary>
    /// Producers only touch the queue under thisLock. Once the logging thread is started, it is the
    /// only code that writes to the file.
    /// </summary>
    internal class Logger : DispatcherObject, IDisposable
    {
        /// <summary>
        /// ValidateLogFileSize replaces these two through ref parameters when it rotates the file,
        /// and StopLoggingThread closes them.
        /// </summary>
        private FileStream streamFile = null;
        private BinaryWriter binaryWriter = null;
        /// <summary>
        /// Full path built by InitLogPath. Rotation renames the file but keeps writing to this same
        /// path.
        /// </summary>
        private string strLogFile = null;
        private string strAppUserFolder = null;
        /// <summary>
        /// Default of 4 * 1024 * 1024 = 4,194,304 bytes. InitializeLogger falls back to it when
        /// given zero or a negative limit.
        /// </summary>
        private long lLogFileLimit = 4 * 1024 * 1024;
        /// <summary>
        /// Rotated files whose last write is more than this many days old (times 24 hours) are
        /// deleted during rotation.
        /// </summary>
        private int iLogDaysLimit = 20;
        /// <summary>
        /// Guards logEntries and the event and thread fields, and is held by both the producers and
        /// the logging thread.
        /// </summary>
        private object thisLock = new object();
        /// <summary>
        /// FIFO queue: new entries are appended, and the thread always writes and removes index 0,
        /// the oldest.
        /// </summary>
        private List<CLLogEntry> logEntries = new List<CLLogEntry>();

        /// <summary>
        /// Becomes true only after the file is opened, and is cleared first thing when the thread
        /// is stopped.
        /// </summary>
        public bool Initialized { get; protected set; }

        /// <summary>
        /// Stops the thread and closes the file if Dispose was never called.
        /// </summary>
        ~Logger()
        {
            StopLoggingThread();
        }

        /// <summary>
        /// A null eventLogEntryAvailable means no thread is running, and the LogData and LogText
        /// methods check for that before queuing.
        /// </summary>
        private ManualResetEvent eventExitThread = null;
        private ManualResetEvent eventThreadExited = null;
        private ManualResetEvent eventLogEntryAvailable = null;
        private Thread threadLogging = null;
        /// <summary>
        /// Replaces the queue with a fresh list. The events are created before the thread starts
        /// because LoggingThread copies them into its wait array on entry.
        /// </summary>
        private void StartLoggingThread()
        {
            logEntries = new List<CLLogEntry>();

            eventExitThread = new ManualResetEvent(false);
            eventThreadExited = new ManualResetEvent(false);
            eventLogEntryAvailable = new ManualResetEvent(false);
            threadLogging = new Thread(new ThreadStart(LoggingThread));
            threadLogging.Start();
        }
        /// <summary>
        /// Signals the thread to exit and waits for it. Only then does it null the fields and close
        /// the writer, so no write can be in progress while the file closes. Safe to call when
        /// nothing was started, as InitializeLogger, Dispose and the finalizer do.
        /// </summary>
        private void StopLoggingThread()
        {
            Initialized = false;

            if (threadLogging != null)
            {
                eventExitThread.Set();
                // Blocks until LoggingThread sets eventThreadExited as its last step.
                eventThreadExited.WaitOne();
                // Nulling the fields under the lock makes any LogData call that runs afterwards
                // see the null event and drop its entry.
                lock (thisLock)
                {
                    eventExitThread = null;
                    eventThreadExited = null;
                    eventLogEntryAvailable = null;
                    threadLogging = null;
                }
            }

            if (streamFile != null) streamFile.Close();
            if (binaryWriter != null) binaryWriter.Close();
            // Entries still queued at this point are discarded rather than written.
            if (logEntries != null) logEntries.Clear();
        }
        /// <summary>
        /// Waits on two events: index 0 means entries are queued, index 1 means exit. WaitAny
        /// reports the lowest signalled index, so when both are set, pending entries are drained
        /// before the exit request is seen.
        /// </summary>
        private void LoggingThread()
        {
            WaitHandle[] waitors = new WaitHandle[] { eventLogEntryAvailable, eventExitThread };
            int signaledWaiter = -1;

            try
            {
                while ((signaledWaiter = WaitHandle.WaitAny(waitors)) >= 0)
                {
                    try
                    {
                        // Exit leaves the loop at once and goes straight to signalling
                        // eventThreadExited.
                        if (signaledWaiter == 1) break;
                        if (signaledWaiter == 0)
                        {
                            // Reset happens before draining. An entry added after this point sets
                            // the event again and gets a later pass; resetting after the drain
                            // could erase that signal.
                            eventLogEntryAvailable.Reset();

                            // The lock is held for the whole drain, so producers block while
                            // entries are being written.
                            lock (thisLock)
                            while (logEntries.Count > 0)
                            {
                                // A failure in GetBytes or Write skips only that entry. RemoveAt
                                // still runs, so one bad entry cannot stall the loop.
                                try
                                {
                                    if (logEntries[0] != null)
                                    {
                                        byte[] abEntryAsBytes = logEntries[0].GetBytes();
                                        binaryWriter.Write(abEntryAsBytes, 0, abEntryAsBytes.Length);
                                    }
                                }
                                catch { }

                                logEntries.RemoveAt(0);
                            }

                            // Flushing first makes the stream position reflect every byte written,
                            // and the size check reads that position.
                            binaryWriter.Flush();

                            // The size is checked once per drained batch, so the file can pass the
                            // limit by up to one batch before it rotates.
                            ValidateLogFileSize(strLogFile, ref streamFile, ref binaryWriter);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Reached even after an exception, because every failure inside is caught. This lets
            // StopLoggingThread's wait return.
            eventThreadExited.Set();
        }

        /// <summary>
        /// Stops any earlier session, resolves the path and rotates an existing file that is
        /// already at the limit. It then opens the file for appending with read sharing and starts
        /// the thread. Any exception makes it return false; no thread then runs and logged entries
        /// are dropped.
        /// </summary>
        public bool InitializeLogger(string strLogFile, long lLogFileLimit, int iLogDaysLimit = 20)
        {
            StopLoggingThread();

            bool bInitialized = false;

            try
            {
                InitLogPath(strLogFile);

                this.lLogFileLimit = (lLogFileLimit > 0) ? lLogFileLimit : 4 * 1024 * 1024;
                this.iLogDaysLimit = iLogDaysLimit;

                FileInfo fiLogFile = new FileInfo(this.strLogFile);
                // For example, an existing 5,000,000-byte file against a 4,194,304 limit is
                // renamed first, so new writes start in an empty file.
                if (fiLogFile.Exists && fiLogFile.Length >= this.lLogFileLimit)
                {
                    RemoveExcessLogs(fiLogFile);
                }

                streamFile = new FileStream(this.strLogFile, FileMode.Append, FileAccess.Write, FileShare.Read);
                binaryWriter = new BinaryWriter(streamFile);
                binaryWriter.Seek(0, SeekOrigin.End);
                // Set before the thread starts; eventLogEntryAvailable stays null until
                // StartLoggingThread runs.
                Initialized = bInitialized = true;

                StartLoggingThread();
            }
            catch (Exception) { }

            return bInitialized;
        }

        /// <summary>
        /// On Linux the folder is "Log" beside the entry assembly. Otherwise it is a fixed folder
        /// under the root of the common application data drive. A failure to create the folder is
        /// swallowed, so the later FileStream open throws and InitializeLogger returns false.
        /// </summary>
        private void InitLogPath(string strFileBase)
        {
            if (Utilities.IsLinux)
            {
                strAppUserFolder = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Log");
                strLogFile = Path.Combine(strAppUserFolder, strFileBase);
            }
            else
            {
                // Only the root of the CommonApplicationData path, such as "C:\", is kept, and a
                // fixed relative folder is appended to it.
                strAppUserFolder =
                Path.Combine(
                    Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
                    @"ProgramData\Pelvitia Draveria\BelvaNiaLibrary\");
                strLogFile = Path.Combine(strAppUserFolder, strFileBase);
            }
            try
            {
                if (Directory.Exists(strAppUserFolder) == false)
                    Directory.CreateDirectory(strAppUserFolder);
            }
            catch { }
        }
        /// <summary>
        /// The ref parameters let the caller's stream and writer fields be swapped for new ones.
        /// For example, with a 4,194,304 limit, a position of 4,194,310 after a flush triggers
        /// rotation, while 4,194,303 does not.
        /// </summary>
        private void ValidateLogFileSize(string strLogFile, ref FileStream stream, ref BinaryWriter writer)
        {
            if (writer != null && writer.BaseStream.Position >= lLogFileLimit)
            {
                // Both are closed before RemoveExcessLogs renames the file.
                if (stream != null) stream.Close();
                writer.Close();

                FileInfo fiLogFile = new FileInfo(strLogFile);
                try
                {
                    // If the rename fails, the same file is reopened below and writing continues
                    // to append to it.
                    RemoveExcessLogs(fiLogFile);
                }
                catch { }

                // After a successful rename no file exists at this path, so Append creates a new
                // empty one.
                stream = new FileStream(strLogFile, FileMode.Append);
                writer = new BinaryWriter(stream);
                writer.Seek(0, SeekOrigin.End);
            }
        }
        /// <summary>
        /// Renames "name.ext" to "name_yyyyMMdd_hhmmss.ext" filled with the current UTC time. It
        /// then deletes files matching "name*.ext" whose last write is older than iLogDaysLimit *
        /// 24 hours, for example 480 hours at the default 20. An exception from the move reaches
        /// the caller; each failed delete is skipped.
        /// </summary>
        private void RemoveExcessLogs(FileInfo fi)
        {
            string strTimestamp = DateTime.UtcNow.ToString("yyyyMMdd_hhmmss");
            File.Move(fi.FullName, Path.Combine(fi.Directory.ToString(), 
                string.Format("{0}_{1}{2}", 
                    fi.Name.Replace(fi.Extension, string.Empty), strTimestamp, fi.Extension)));

            // Processes pending Windows Forms messages on the calling thread before the folder is
            // scanned.
            System.Windows.Forms.Application.DoEvents();

            // Age is measured in local time against each file's local LastWriteTime. The
            // descending sort only sets the order of deletion, not which files are chosen.
            foreach (FileInfo fileLog in fi.Directory.GetFiles(string.Format("{0}*{1}", fi.Name.Replace(fi.Extension, string.Empty), fi.Extension)).OrderByDescending(f => f.LastWriteTime).Where(f => (DateTime.Now - f.LastWriteTime).TotalHours > iLogDaysLimit * 24))
            {
                try
                {
                    File.Delete(fileLog.FullName);
                }
                catch { }
            }
        }

        /// <summary>
        /// Add comes before Set, so by the time the thread wakes the entry is already in the queue.
        /// If no thread is running, the entry is dropped without an error.
        /// </summary>
        public void LogData(CLevelLogEntry clle)
        {
            lock (thisLock)
            if (eventLogEntryAvailable != null)
            {
                logEntries.Add(clle);
                eventLogEntryAvailable.Set();
            }
        }

        public void LogData(DLevelLogEntry dlle)
        {
            lock (thisLock)
            if (eventLogEntryAvailable != null)
            {
                logEntries.Add(dlle);
                eventLogEntryAvailable.Set();
            }
        }

        /// <summary>
        /// Text is written as-is with no separator added, so callers must include any line breaks
        /// they want in the file.
        /// </summary>
        public void LogText(TextLogEntry tle)
        {
            lock (thisLock)
            if (eventLogEntryAvailable != null)
            {
                logEntries.Add(tle);
                eventLogEntryAvailable.Set();
            }
        }

        /// <summary>
        /// Suppressing finalization keeps the finalizer from stopping the thread a second time.
        /// </summary>
        public void Dispose()
        {
            StopLoggingThread();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Null until InitializeLogger has resolved the path.
        /// </summary>
        public string LogFilePath
        {
            get { return strLogFile; }
        }
    }
    /// <summary>
    /// The logger uses only GetBytes when writing; the type of the entry decides the byte layout.
    /// </summary>
    internal abstract class CLLogEntry
    {
        public abstract DateTime Timestamp { get; internal set; }

        public abstract byte[] GetBytes();
        public abstract string GetText();
    }
    /// <summary>
    /// Each constructor sets LogEntryType, and GetBytes uses that to pick which properties to
    /// write. Properties a constructor does not set keep their default values.
    /// </summary>
    internal class CLevelLogEntry : CLLogEntry
    {
        private string Version { get; set; }
        public override DateTime Timestamp { get; internal set; }
        public LogEntryType LogEntryType { get; private set; }
        public bool Async { get; private set; }
        public double Amount { get; private set; }
        public bool Finish { get; private set; }
        public DeviceState State { get; private set; }
        public CashUnit[] CashUnits { get; private set; }
        public NoteDenominationAmount[] Notes { get; private set; }
        public uint Rejected { get; private set; }
        public CommandType CommandType { get; private set; }
        public EventClass EventClass { get; private set; }
        public EventType EventType { get; private set; }
        public uint ErrorCode { get; private set; }
        public string ErrorDescription { get; private set; }

        public CLevelLogEntry(string version)
        {
            LogEntryType = LogEntryType.ComponentVersion;
            Timestamp = DateTime.UtcNow;
            Version = version;
        }
        public CLevelLogEntry(EventClass eventClass, EventType eventType)
        {
            LogEntryType = LogEntryType.UnitEvent;
            Timestamp = DateTime.UtcNow;
            EventClass = eventClass;
            EventType = eventType;
        }
        /// <summary>
        /// The note's currency goes into ErrorDescription, which the NoteProcessedEvent branch
        /// writes as length-prefixed ASCII.
        /// </summary>
        public CLevelLogEntry(Note note)
        {
            LogEntryType = LogEntryType.NoteProcessedEvent;
            Timestamp = DateTime.UtcNow;
            Amount = note.Denomination;
            ErrorDescription = note.Currency;
        }
        /// <summary>
        /// The timestamp is taken as ticks. Zero, which equals DateTime.MinValue.Ticks, or a
        /// negative value falls back to the current UTC time.
        /// </summary>
        public CLevelLogEntry(ushort error, string description, long timestamp = 0)
        {
            LogEntryType = LogEntryType.ErrorEvent;
            Timestamp = (timestamp > DateTime.MinValue.Ticks) ? new DateTime(timestamp) : DateTime.UtcNow;
            ErrorCode = error;
            ErrorDescription = description;
        }

        public CLevelLogEntry(CommandType command, bool async)
        {
            LogEntryType = LogEntryType.Command;
            Timestamp = DateTime.UtcNow;
            CommandType = command;
            Async = async;
        }
        public CLevelLogEntry(CommandType command, bool finish, bool async)
        {
            LogEntryType = LogEntryType.Command;
            Timestamp = DateTime.UtcNow;
            CommandType = command;
            Finish = finish;
            Async = async;
        }
        public CLevelLogEntry(CommandType command, CashUnit[] cus, bool async)
        {
            LogEntryType = LogEntryType.Command;
            Timestamp = DateTime.UtcNow;
            CommandType = command;
            CashUnits = cus;
            Async = async;
        }
        public CLevelLogEntry(CommandType command, double amount, bool async)
        {
            LogEntryType = LogEntryType.Command;
            Timestamp = DateTime.UtcNow;
            CommandType = command;
            Amount = amount;
            Async = async;
        }

        /// <summary>
        /// The only constructor producing CommandEvent, whose serialization also carries State,
        /// Notes and Rejected.
        /// </summary>
        public CLevelLogEntry(CommandType command, CashUnit[] cus, DeviceState state, NoteDenominationAmount[] notes, uint uiRejected, uint error)
        {
            LogEntryType = LogEntryType.CommandEvent;
            Timestamp = DateTime.UtcNow;
            CommandType = command;
            CashUnits = cus;
            State = state;
            Notes = notes;
            Rejected = uiRejected;
            ErrorCode = error;
        }

        /// <summary>
        /// Every record starts with one type byte and the 8-byte Timestamp ticks in machine byte
        /// order, followed by a type-specific payload; the parts are concatenated in order. For
        /// example, a UnitEvent record is 1 + 8 + 4 + 4 = 17 bytes.
        /// </summary>
        public override byte[] GetBytes()
        {
            List<byte[]> dataBuffers = new List<byte[]>();

            dataBuffers.Add(new byte[] { (byte)LogEntryType });
            dataBuffers.Add(BitConverter.GetBytes(Timestamp.Ticks));

            switch (LogEntryType)
            {
                case LogEntryType.ComponentVersion:
                    // Version goes into a fixed 20-byte field. For example, "1.2.3" gives five
                    // ASCII bytes followed by fifteen zero bytes.
                    byte[] bVersion = new byte[20];
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(Version), 0, bVersion, 0, Version.Length);
                    dataBuffers.Add(bVersion);
                    break;

                // Writes command, error code and cash unit count, then each unit's fields in a
                // fixed order. Extra data depends on the command.
                case LogEntryType.CommandEvent:
                    dataBuffers.Add(BitConverter.GetBytes((uint)CommandType));
                    dataBuffers.Add(BitConverter.GetBytes(ErrorCode));

                    dataBuffers.Add(BitConverter.GetBytes((CashUnits != null) ? CashUnits.Length : 0));
                    if (CashUnits != null)
                    {
                        foreach (CashUnit cu in CashUnits)
                        {
                            CashUnit cuT = cu;

                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.CashUnitDeviceType));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Position));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Status));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Capacity));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Mode));

                            // The currency field is always three bytes: the code's first three
                            // characters, or three spaces when it is null or empty.
                            if (!string.IsNullOrEmpty(cuT.Currency.CurrencyCode))
                                dataBuffers.Add(Encoding.ASCII.GetBytes(cuT.Currency.CurrencyCode.Substring(0, 3)));
                            else
                                dataBuffers.Add(Encoding.ASCII.GetBytes("   "));

                            dataBuffers.Add(BitConverter.GetBytes(cuT.Currency.Denomination));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.Count));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.MaximumCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.DispensedCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.CashInCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.PresentedCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.RejectCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.RetractedCount));
                        }
                    }

                    // Only GetState and the two cash commands add further data; any other command
                    // ends the record after the cash units.
                    switch (CommandType)
                    {
                        case CommandType.GetState:
                            MemoryStream memStm = new MemoryStream();
                            BinaryFormatter bf = new BinaryFormatter() { AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple };
                            bf.Serialize(memStm, State);
                            // The length prefix counts the whole returned buffer, which matches
                            // the bytes appended right after it.
                            byte[] bState = memStm.GetBuffer();
                            dataBuffers.Add(BitConverter.GetBytes(bState.Length));
                            dataBuffers.Add(bState);
                            break;
                        case CommandType.DispenseCash:
                        case CommandType.AcceptCash:
                            if (Notes != null)
                            {
                                // Writes the note count, then for each note a 3-byte currency,
                                // denomination, amount and cash type.
                                dataBuffers.Add(BitConverter.GetBytes(Notes.Length));
                                foreach (NoteDenominationAmount nda in Notes)
                                {
                                    if (!string.IsNullOrEmpty(nda.Currency))
                                        dataBuffers.Add(Encoding.ASCII.GetBytes(nda.Currency.Substring(0, 3)));
                                    else
                                        dataBuffers.Add(Encoding.ASCII.GetBytes("   "));

                                    dataBuffers.Add(BitConverter.GetBytes(nda.Denomination));
                                    dataBuffers.Add(BitConverter.GetBytes(nda.Amount));
                                    dataBuffers.Add(BitConverter.GetBytes((uint)nda.CashType));
                                }
                            }
                            else
                                dataBuffers.Add(BitConverter.GetBytes(0));

                            // The reject count follows in both branches, including when Notes is
                            // null and a zero count was written.
                            dataBuffers.Add(BitConverter.GetBytes(Rejected));
                            break;
                    }
                    break;

                case LogEntryType.UnitEvent:
                    dataBuffers.Add(BitConverter.GetBytes((uint)EventClass));
                    dataBuffers.Add(BitConverter.GetBytes((uint)EventType));
                    break;

                // ASCII encodes one byte per character, so the character count written here equals
                // the number of text bytes that follow.
                case LogEntryType.ErrorEvent:
                    dataBuffers.Add(BitConverter.GetBytes(ErrorCode));
                    dataBuffers.Add(BitConverter.GetBytes((ErrorDescription != null) ? ErrorDescription.Length : 0));
                    if (ErrorDescription != null) dataBuffers.Add(Encoding.ASCII.GetBytes(ErrorDescription));
                    break;

                // BitConverter writes each bool as one byte and the double Amount as eight. With
                // no cash units the record is 1 + 8 + 4 + 1 + 8 + 1 + 4 = 27 bytes.
                case LogEntryType.Command:
                    dataBuffers.Add(BitConverter.GetBytes((uint)CommandType));
                    dataBuffers.Add(BitConverter.GetBytes(Async));
                    dataBuffers.Add(BitConverter.GetBytes(Amount));
                    dataBuffers.Add(BitConverter.GetBytes(Finish));
                    dataBuffers.Add(BitConverter.GetBytes((CashUnits != null) ? CashUnits.Length : 0));
                    if (CashUnits != null)
                    {
                        foreach (CashUnit cu in CashUnits)
                        {
                            CashUnit cuT = cu;

                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.CashUnitDeviceType));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Position));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Status));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Capacity));
                            dataBuffers.Add(BitConverter.GetBytes((uint)cuT.Mode));

                            if (!string.IsNullOrEmpty(cuT.Currency.CurrencyCode))
                                dataBuffers.Add(Encoding.ASCII.GetBytes(cuT.Currency.CurrencyCode.Substring(0, 3)));
                            else
                                dataBuffers.Add(Encoding.ASCII.GetBytes("   "));

                            dataBuffers.Add(BitConverter.GetBytes(cuT.Currency.Denomination));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.Count));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.MaximumCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.DispensedCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.CashInCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.PresentedCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.RejectCount));
                            dataBuffers.Add(BitConverter.GetBytes(cuT.RetractedCount));
                        }
                    }
                    break;

                // Amount holds the note denomination and the text holds its currency, both as set
                // by the Note constructor.
                case LogEntryType.NoteProcessedEvent:
                    dataBuffers.Add(BitConverter.GetBytes(Amount));
                    dataBuffers.Add(BitConverter.GetBytes((ErrorDescription != null) ? ErrorDescription.Length : 0));
                    if (ErrorDescription != null) dataBuffers.Add(Encoding.ASCII.GetBytes(ErrorDescription));
                    break;
            }

            return dataBuffers.SelectMany(b => b).ToArray();
        }

        /// <summary>
        /// Decodes the binary record as ASCII, so any byte above 0x7F becomes '?'.
        /// </summary>
        public override string GetText()
        {
            return Encoding.ASCII.GetString(GetBytes());
        }
    }

    /// <summary>
    /// Frames raw data behind a fixed header: 16 bytes normally, or 20 when a numeric command name
    /// is given.
    /// </summary>
    internal class DLevelLogEntry : CLLogEntry
    {
        public override DateTime Timestamp { get;  internal set; }
        public BinaryLogPacketType PacketType { get; private set; }
        public BinaryLogDataType DataType { get; private set; }
        public byte[] CmdName { get; private set; }
        public byte[] Data { get; private set; }
        /// <summary>
        /// True only for the ushort command constructor, and it adds a 4-byte data length after the
        /// 16-byte header.
        /// </summary>
        private bool blWriteSize = false;

        public DLevelLogEntry(BinaryLogPacketType packetType, BinaryLogDataType dataType, string cmdName, byte[] data)
        {
            Timestamp = DateTime.UtcNow;
            PacketType = packetType;
            DataType = dataType;
            // Only the first two bytes of this name end up in the header written by GetBytes.
            CmdName = Encoding.ASCII.GetBytes(cmdName);
            Data = data;
            blWriteSize = false;
        }

        public DLevelLogEntry(BinaryLogPacketType packetType, BinaryLogDataType dataType, ushort cmdName, byte[] data)
        {
            Timestamp = DateTime.UtcNow;
            PacketType = packetType;
            DataType = dataType;
            // A ushort always converts to exactly two bytes, which fill the two name slots.
            CmdName = BitConverter.GetBytes(cmdName);
            Data = data;
            blWriteSize = true;
        }

        public DLevelLogEntry(BinaryLogPacketType packetType, BinaryLogDataType dataType, byte[] data)
        {
            Timestamp = DateTime.UtcNow;
            PacketType = packetType;
            DataType = dataType;
            // Two ASCII spaces fill the name slots when no command name is given.
            CmdName = new byte[] { 0x20, 0x20 };
            Data = data;
            blWriteSize = false;
        }

        /// <summary>
        /// Layout: bytes 0-7 hold the ticks, 8 the packet type, 9 the data type, 10-13 the data
        /// length as uint and 14-15 the name bytes, then the data. For example, 10 data bytes with
        /// a ushort name give 30 bytes, with the length repeated at 16-19 and the data at 20.
        /// </summary>
        public override byte[] GetBytes()
        {
            byte[] blogEntry = new byte[(blWriteSize == true) ? (Data.Length + 20) : (Data.Length + 16)];
            Buffer.BlockCopy(BitConverter.GetBytes(Timestamp.Ticks), 0, blogEntry, 0, 8);
            blogEntry[8] = (byte)PacketType;
            blogEntry[9] = (byte)DataType;
            Buffer.BlockCopy(BitConverter.GetBytes((uint)Data.Length), 0, blogEntry, 10, 4);
            blogEntry[14] = CmdName[0];
            blogEntry[15] = CmdName[1];
            if (blWriteSize == true)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(Data.Length), 0, blogEntry, 16, 4);
                Buffer.BlockCopy(Data, 0, blogEntry, 20, Data.Length);
            }
            else
            {
                Buffer.BlockCopy(Data, 0, blogEntry, 16, Data.Length);
            }
            return blogEntry;
        }

        public override string GetText()
        {
            return Encoding.ASCII.GetString(GetBytes());
        }
    }

    internal class TextLogEntry : CLLogEntry
    {
        public override DateTime Timestamp { get; internal set; }
        public string LogText { get; private set; }

        public TextLogEntry(string text)
        {
            this.Timestamp = DateTime.UtcNow;
            // Each LF is turned into CRLF when the entry is created, before it is queued.
            this.LogText = text.Replace("\n", "\r\n");
        }

        public override byte[] GetBytes()
        {
            // Non-ASCII characters become '?' in the written bytes.
            return Encoding.ASCII.GetBytes(LogText);
        }

        public override string GetText()
        {
            return LogText;
        }
    }
}
