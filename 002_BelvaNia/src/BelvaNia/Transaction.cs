/*
 * Reads BV data files, either local ones or one fetched from a connected unit through a Control,
 * and reports the parsed transactions or the BV serial through the CommandExecuted event, with
 * failures also raised as ErrorOccurred. Each public Extract or Find method stores its request in
 * shared fields (command, the start and stop ticks and the preserve flag). It then either runs a
 * private worker on the object's Dispatcher or subscribes to the Control and calls GetBVInfo,
 * whose completion arrives in control_InternalCommandExecuted. Both paths go through
 * LoadTransactions, which picks a model-specific byte parser and sorts by StartTime, or through
 * GetBVSerialFromFile. The handler and the queued workers read those shared fields when they run,
 * so a request started before an earlier one finishes changes how the earlier one is handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Text;

namespace BelvaNia
{
    /// <summary>
    /// Exposed to COM under a fixed GUID and ProgId, with ITransactionEvents as the event source
    /// interface so COM clients can sink ErrorOccurred and CommandExecuted. Deriving from
    /// DispatcherObject ties the instance to the thread that creates it, and that thread's
    /// Dispatcher runs the file workers.
    /// </summary>
    [ComVisible(true)]
    [Guid("D3A9F0E3-7209-4DAB-8030-256E8D0523B5")]
    [ProgId("BelvaNia.Transaction")]
    [ComSourceInterfacesAttribute(typeof(ITransactionEvents))]
    public class Transaction : DispatcherObject, ITransaction
    {
        /// <summary>
        /// Raised for each reported failure with an error code and message. On the worker and
        /// validation paths it is raised before the closing CommandExecuted, so subscribers see the
        /// error first.
        /// </summary>
        public event ErrorOccurredDelegate ErrorOccurred;
        /// <summary>
        /// Raised at the end of every request path, with the result on success or with the failing
        /// code after ErrorOccurred has been raised.
        /// </summary>
        public event CommandExecutedDelegate CommandExecuted;

        /// <summary>
        /// Codes placed in usLastError and in the event arguments when a request fails, chosen by
        /// where the failure happened.
        /// </summary>
        private const UInt16 ERROR_EXTRACT_FROM_FILE         = 20200;
        private const UInt16 ERROR_EXTRACT_FROM_FOLDER       = 20201;
        private const UInt16 ERROR_EXTRACT_FROM_UNIT         = 20202;
        private const UInt16 ERROR_EXTRACT_BV_SERIAL_FROM_FILE = 20203;
        private const UInt16 ERROR_EXTRACT_BV_SERIAL_FROM_UNIT = 20204;

        /// <summary>
        /// Selects the parser in LoadTransactions and defaults to G60_SP. F56_F53_SP and F510_SP
        /// are rejected by each entry point or its worker before any file is parsed.
        /// </summary>
        private SupportedModel model = SupportedModel.G60_SP;
        /// <summary>
        /// The file workers reset this to 0 before they start and pass it into their success
        /// events, so a successful result reports code 0. The message in strLastError is not reset.
        /// </summary>
        private UInt16 usLastError   = 0;
        private string strLastError = string.Empty;

        /// <summary>
        /// Tick bounds for the date filter, where 0 disables a bound. The start bound is compared
        /// with each transaction's StartTime and the stop bound with its StopTime, and both
        /// comparisons are inclusive.
        /// </summary>
        private long startTicks = 0;
        private long stopTicks = 0;
        /// <summary>
        /// When true, the unit handler keeps the fetched data file and reports its path. When
        /// false, it deletes the file and reports an empty path.
        /// </summary>
        private bool blPreserveFile = false;

        /// <summary>
        /// The request being served; control_InternalCommandExecuted branches on this value when
        /// the Control reports completion, not on what the caller asked for at subscription time.
        /// </summary>
        private CommandType command = CommandType.None;
        
        public Transaction()
        {
        }

        public Transaction(SupportedModel model)
        {
            // Only sets the parser model; no file or Control is touched until an Extract or Find
            // method is called.
            this.model = model;
        }        

        /// <summary>
        /// Initializes object with supported model
        /// </summary>
        /// <param name="model">Send supported model (f.e. G60)</param>
        public void Init(SupportedModel model)
        {
            this.model = model;
        }

        public SupportedModel SelectedModel
        {
            get { return model; }
        }

        /// <summary>
        /// Extracts transactions from BV file
        /// </summary>
        /// <param name="strFileName">File name with path</param>
        public void ExtractTransactionsFromFile(string strFileName)
        {
            // Clears both tick bounds so no date filter is applied, and clears a preserve flag
            // left by an earlier unit request.
            command = CommandType.ExtractTransactions;

            this.startTicks = 0;
            this.stopTicks = 0;
            this.blPreserveFile = false;

            // Dispatcher.Invoke runs the worker synchronously on the dispatcher thread, so
            // CommandExecuted has already been raised when this method returns. The worker catches
            // its own exceptions and turns them into events.
            Dispatcher.Invoke(() => { TransactionsFromFile(strFileName); });
        }

        /// <summary>
        /// Extracts transaction from all BV files in folder
        /// </summary>
        /// <param name="strFolderName">Folder name with path</param>
        public void ExtractTransactionsFromFolder(string strFolderName)
        {
            command = CommandType.ExtractTransactions;

            this.startTicks = 0;
            this.stopTicks = 0;
            this.blPreserveFile = false;

            // Runs synchronously like ExtractTransactionsFromFile; the folder worker reports every
            // failure through the events rather than throwing.
            Dispatcher.Invoke(() => { TransactionsFromFolder(strFolderName); });
        }

        /// <summary>
        /// Extracts transaction from connected unit
        /// </summary>
        /// <param name="control">Control object</param>
        public void ExtractTransactionsFromUnit(Control control, bool blPreserveFile = false)
        {
            try
            {
                // The checks run in a fixed order: a null Control, then a missing connection, then
                // an unsupported model. Each one throws into the catch below, and command and the
                // tick fields change only after all three pass.
                if (control == null)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONTROL_ERROR));
                }

                if (!control.IsConnected)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONNECTION_ERROR));
                }

                // The same two models are refused here as in the file workers, so a unit request
                // fails before anything is fetched.
                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                command = CommandType.ExtractTransactions;
                this.startTicks = 0;
                this.stopTicks = 0;
                // Only the unit transaction path sets the flag from the caller; every other
                // Extract method clears it.
                this.blPreserveFile = blPreserveFile;

                // Subscribes before GetBVInfo so the handler is attached even if the Control
                // raises its completion before GetBVInfo returns. The handler removes itself on
                // its first call, so each subscription serves one completion.
                control.InternalCommandExecuted += control_InternalCommandExecuted;                
                control.GetBVInfo();
            }
            catch (Exception ex)
            {
                // A failed check is reported with ERROR_EXTRACT_FROM_UNIT through both events, and
                // the CommandExecuted call carries no transaction list.
                usLastError = Transaction.ERROR_EXTRACT_FROM_UNIT;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, usLastError, true)); 
            }
        }

        /// <summary>
        /// Extracts BV serial from BV file
        /// </summary>
        /// <param name="strFileName">File name with path</param>
        public void ExtractBVSerialFromFile(string strFileName)
        {
            // Serial requests never filter, so both bounds are cleared; blPreserveFile is not read
            // on the local-file path.
            command = CommandType.GetBVSerialNumber;

            this.startTicks = 0;
            this.stopTicks = 0;

            // Synchronous like the other Extract methods, so the serial event has been raised by
            // the time this returns.
            Dispatcher.Invoke(() => { BVSerial(strFileName); });
        }

        /// <summary>
        /// Extracts BV serial from BV
        /// </summary>
        /// <param name="control">Control object</param>
        public void ExtractBVSerialFromUnit(Control control)
        {
            try
            {
                if (control == null)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONTROL_ERROR));
                }

                if (!control.IsConnected)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONNECTION_ERROR));
                }

                // Checked before contacting the unit; the serial is then read by
                // GetBVSerialFromFile from the file the Control produces.
                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                command = CommandType.GetBVSerialNumber;
                this.startTicks = 0;
                this.stopTicks = 0;
                // The serial branch of the handler deletes the fetched file whatever this flag
                // holds, so clearing it only affects later transaction requests.
                this.blPreserveFile = false;

                control.InternalCommandExecuted += control_InternalCommandExecuted;                
                control.GetBVInfo();
            }
            catch (Exception ex)
            {
                // Unlike the file worker, a failure on this path is reported with
                // ERROR_EXTRACT_BV_SERIAL_FROM_UNIT.
                usLastError = Transaction.ERROR_EXTRACT_BV_SERIAL_FROM_UNIT;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetBVSerialNumber, usLastError, true)); 
            }
        }

        /// <summary>
        /// Extracts transactions from BV file by search start and stop date
        /// </summary>
        /// <param name="strFileName">File name with path</param>
        /// <param name="lStartTicks">Start ticks</param>
        /// <param name="lStopTicks">Stop ticks</param>
        public void FindTransactionsInFile(string strFileName, long lStartTicks = 0, long lStopTicks = 0 )
        {
            // The bounds come from the caller here. For example, lStartTicks = 100 with lStopTicks
            // = 0 keeps transactions whose StartTime.Ticks is at least 100, with no upper limit.
            command = CommandType.ExtractTransactions;
            this.startTicks = lStartTicks;
            this.stopTicks = lStopTicks;

            // BeginInvoke queues the worker and returns at once, so the result arrives later
            // through CommandExecuted. The worker reads startTicks and stopTicks when it runs, so
            // a later call made before then changes this request's filter.
            Dispatcher.BeginInvoke(new Action(() => { TransactionsFromFile(strFileName); }), null);
        }

        public void FindTransactionsInFolder(string strFolderName, long lStartTicks = 0, long lStopTicks = 0)
        {
            command = CommandType.ExtractTransactions;
            this.startTicks = lStartTicks;
            this.stopTicks = lStopTicks;

            // Queued like FindTransactionsInFile, so the caller must wait for CommandExecuted to
            // get the merged and filtered folder result.
            Dispatcher.BeginInvoke(new Action(() => { TransactionsFromFolder(strFolderName); }), null);
        }

        public void FindTransactionsInUnit(Control control, long lStartTicks = 0, long lStopTicks = 0)
        {
            // Same three checks and error reporting as ExtractTransactionsFromUnit; only the tick
            // bounds differ, and the handler applies them after parsing the fetched file.
            try
            {
                if (control == null)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONTROL_ERROR));
                }

                if (!control.IsConnected)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_CONNECTION_ERROR));
                }

                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                command = CommandType.ExtractTransactions;
                this.startTicks = lStartTicks;
                this.stopTicks = lStopTicks;

                control.InternalCommandExecuted += control_InternalCommandExecuted;
                // The fetched file is parsed in control_InternalCommandExecuted, which reads the
                // bounds set just above.
                control.GetBVInfo();
            }
            catch (Exception ex)
            {
                usLastError = Transaction.ERROR_EXTRACT_FROM_UNIT;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, usLastError, true));
            }
        }

        private void BVSerial(string strFileName)
        {
            // Reset first so a success event reports 0 even after an earlier failure.
            usLastError = 0;
            try
            {
                // Worker for ExtractBVSerialFromFile. An empty name, a missing file or an
                // unsupported model throw into the catch, as do INVALID_DAT from
                // GetBVSerialFromFile and any read error. All of these are reported with
                // ERROR_EXTRACT_FROM_FILE under GetBVSerialNumber.
                if (string.IsNullOrEmpty(strFileName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.FILE_EMPTY_ERROR));
                }

                if (!File.Exists(strFileName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_FILE_ERROR));
                }

                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                // Finds BV serial in file
                string strSerial = GetBVSerialFromFile(strFileName);
                // Carries the serial text and the error code 0 set at the start of the method.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetBVSerialNumber,
                    strSerial, usLastError, true, true));

            }
            catch (Exception ex)
            {
                usLastError = Transaction.ERROR_EXTRACT_FROM_FILE;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetBVSerialNumber, usLastError, true));
            }
        }

        /// <summary>
        /// Worker for ExtractTransactionsFromFile and FindTransactionsInFile. LoadTransactions
        /// throws when the file length is not an accepted size, which lands in the catch. Parse
        /// errors inside a model parser are reported by that parser, which returns what it
        /// collected, so this method still raises a success event with that partial list.
        /// </summary>
        private void TransactionsFromFile(string strFileName)
        {
            usLastError = 0;
            try
            {
                if (string.IsNullOrEmpty(strFileName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.FILE_EMPTY_ERROR));
                }

                if (!File.Exists(strFileName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_FILE_ERROR));
                }

                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                // Finds transactions in file
                List<TransactionInfo> arrTransactions = LoadTransactions(strFileName);
                // The filter runs only when a bound is set. With startTicks 0 and stopTicks 500, a
                // transaction whose StopTime.Ticks is 600 is dropped and one at exactly 500 is
                // kept.
                if (this.startTicks != 0 || this.stopTicks != 0)
                {
                    arrTransactions = (from t in arrTransactions
                                       where (this.startTicks == 0 || t.StartTime.Ticks >= this.startTicks) &&
                                       (this.stopTicks == 0 || t.StopTime.Ticks <= this.stopTicks)
                                       select t).ToList();
                }
                // The list stays in the StartTime order set by LoadTransactions, because the Where
                // filter keeps the order of its input.
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions,
                    arrTransactions.ToArray(), string.Empty, usLastError, true));
                
            }
            catch (Exception ex)
            {
                usLastError = Transaction.ERROR_EXTRACT_FROM_FILE;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, usLastError, true));
            }
        }

        private void TransactionsFromFolder(string strFolderName)
        {
            usLastError = 0;
            try
            {
                // Same checks as the file worker, but for a folder, and failures are reported with
                // ERROR_EXTRACT_FROM_FOLDER.
                if (string.IsNullOrEmpty(strFolderName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.FOLDER_NAME_ERROR));
                }

                if (!Directory.Exists(strFolderName))
                {
                    throw (new Exception(BelvaNia.Properties.Resources.NO_FOLDER_ERROR));
                }

                if (model == SupportedModel.F56_F53_SP || model == SupportedModel.F510_SP)
                {
                    throw (new Exception(BelvaNia.Properties.Resources.UNSUPPORTED_ERROR));
                }

                List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
                // Takes all .dat files in folder
                DirectoryInfo dirInfo = new DirectoryInfo(strFolderName);
                // Only top-level .dat files are read, in the order GetFiles returns them.
                FileInfo[] fiArrFilles = dirInfo.GetFiles("*.dat", SearchOption.TopDirectoryOnly);
                foreach (FileInfo fiCurrFile in fiArrFilles)
                {
                    // Files of any other size are skipped silently here, whereas a single-file
                    // request with such a file fails with INVALID_DAT.
                    if (!IsLegitFileLength(fiCurrFile.Length)) continue;

                    // Extracts all BV files
                    List<TransactionInfo> arrData = LoadTransactions(fiCurrFile.FullName);
                    foreach (TransactionInfo trn in arrData)
                    {
                        // A transaction is kept only if no already collected one matches it on all
                        // four of StartTime, StopTime, Number and TransactionID, so the first copy
                        // seen across files wins. The check scans the whole collected list once
                        // per incoming transaction.
                        if (arrTransactions.Where(r => r.StartTime == trn.StartTime &&
                                                       r.StopTime == trn.StopTime &&
                                                       r.Number == trn.Number &&
                                                       r.TransactionID == trn.TransactionID).ToArray().Length == 0)
                        {
                            arrTransactions.Add(trn);
                        }
                    }
                }

                // Date filtering if needed
                if (this.startTicks != 0 || this.stopTicks != 0)
                {
                    // Each file's list comes sorted by StartTime from LoadTransactions, but the
                    // merged list is not sorted again. The result is therefore ordered within each
                    // file, with files in GetFiles order.
                    arrTransactions = (from t in arrTransactions
                                       where (this.startTicks == 0 || t.StartTime.Ticks >= this.startTicks) &&
                                       (this.stopTicks == 0 || t.StopTime.Ticks <= this.stopTicks)
                                       select t).ToList();
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions,
                        arrTransactions.ToArray(), string.Empty, usLastError, true));
            }
            catch (Exception ex)
            {
                usLastError = Transaction.ERROR_EXTRACT_FROM_FOLDER;
                strLastError = ex.Message;
                InvokeErrorOccurredEvent(
                    new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions, usLastError, true)); 
            }
        }

        /// <summary>
        /// Completion handler for unit requests. It takes the path of the data file the Control
        /// fetched and the Control's error code, then parses transactions or reads the serial
        /// according to command. It removes the file unless it is to be kept, and raises
        /// CommandExecuted.
        /// </summary>
        private void control_InternalCommandExecuted(object sender, CommandExecutedEventArgs e)
        {
            ((Control)sender).InternalCommandExecuted -= control_InternalCommandExecuted;

            if (command == CommandType.ExtractTransactions)
            {
                #region BelvaNia: Extract Transactions

                List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
                // Starts from the Control's own error code. If parsing throws,
                // ERROR_EXTRACT_FROM_UNIT replaces it and the list stays empty, because the
                // assignment never happens.
                var usError = e.Error;
                try
                {
                    arrTransactions = LoadTransactions(e.BVDataFilePath);
                }
                catch (Exception ex)
                {
                    usLastError = Transaction.ERROR_EXTRACT_FROM_UNIT;
                    strLastError = ex.Message;
                    usError = usLastError;
                    InvokeErrorOccurredEvent(
                        new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                // Applies the same inclusive tick filter as the file workers, using whatever
                // bounds the last request stored.
                if (this.startTicks != 0 || this.stopTicks != 0)
                {
                    arrTransactions = (from t in arrTransactions
                                       where (this.startTicks == 0 || t.StartTime.Ticks >= this.startTicks) &&
                                       (this.stopTicks == 0 || t.StopTime.Ticks <= this.stopTicks)
                                       select t).ToList();
                }

                // Deletion failures are swallowed so they cannot stop the result event. The file
                // is kept only when blPreserveFile is set, and only then is its path reported
                // instead of an empty string.
                try
                {
                    // Deletes 
                    if ((!string.IsNullOrEmpty(e.BVDataFilePath)) && 
                         File.Exists(e.BVDataFilePath) && !this.blPreserveFile)
                    {
                        File.Delete(e.BVDataFilePath);
                    }
                }
                catch
                {
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.ExtractTransactions,
                    arrTransactions.ToArray(), (this.blPreserveFile) ? e.BVDataFilePath : string.Empty, usError, true));
                #endregion
            }
            else if (command == CommandType.GetBVSerialNumber)
            {
                #region BelvaNia: Extract GetBVSerialNumber
                
                string strSerial = string.Empty;
                // As in the transaction branch, the Control's error is reported unless reading the
                // serial throws, and a failed read leaves the serial empty.
                var usError = e.Error;
                try
                {
                    // GetBVSerialFromFile returns an empty string for an empty path or a missing
                    // file, without an error.
                    strSerial = GetBVSerialFromFile(e.BVDataFilePath);
                }
                catch (Exception ex)
                {
                    usLastError = Transaction.ERROR_EXTRACT_BV_SERIAL_FROM_UNIT;
                    strLastError = ex.Message;
                    usError = usLastError;
                    InvokeErrorOccurredEvent(
                        new ErrorOccurredEventArgs(usLastError, strLastError, 0));
                }
                try
                {
                    // Deletes
                    if (!string.IsNullOrEmpty(e.BVDataFilePath) && File.Exists(e.BVDataFilePath))
                    { 
                        File.Delete(e.BVDataFilePath);
                    }
                }
                catch
                {
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(CommandType.GetBVSerialNumber,
                    strSerial, usError, true, true));
                #endregion
            }
            else
            {
                #region BelvaNia: Save
                // Any other command value only removes the fetched file and forwards the Control's
                // error code under that command.
                try
                {
                    // Deletes BV data file if exists
                    if ((!string.IsNullOrEmpty(e.BVDataFilePath)) && File.Exists(e.BVDataFilePath))
                    {
                        File.Delete(e.BVDataFilePath);
                    }
                }
                catch
                {
                }

                InvokeCommandExecutedEvent(new CommandExecutedEventArgs(command,
                    e.Error, true));
                #endregion
            }
        }

        /// <summary>
        /// Parses transactions from *.dat file.
        /// </summary>
        /// <param name="fileName">File name</param>
        private List<TransactionInfo> LoadTransactions(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();

            switch (model)
            {
                case SupportedModel.G60_SP:
                case SupportedModel.G60_DL:
                    arrTransactions = LoadTransactionsG60(fileName);
                    break;
                case SupportedModel.G600_SP:
                    arrTransactions = LoadTransactionsG600(fileName);
                    break;
                case SupportedModel.G750_SP:
                case SupportedModel.G730_SP:
                    arrTransactions = LoadTransactionsG750(fileName);
                    break;
                case SupportedModel.GSR50_SP:
                case SupportedModel.GSR50_DL:
                    arrTransactions = LoadTransactionsGSR50(fileName);
                    break;
                case SupportedModel.G960_SP:
                case SupportedModel.G960_DL:
                    arrTransactions = LoadTransactionsG960(fileName);
                    break;
            }

            // Sorts ascending by StartTime with a stable ordering, so starts at 10:05, 09:00 and
            // 09:30 come back as 09:00, 09:30 and 10:05, and equal start times keep parser order.
            arrTransactions = (from t in arrTransactions orderby t.StartTime select t).ToList();
            return arrTransactions;
        }

        /// <summary>
        /// Parses transactions from BV file
        /// </summary>
        /// <param name="fileName">File name</param>
        private List<TransactionInfo> LoadTransactionsG60(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    // Throws outside the try, so an unaccepted length reaches the calling worker
                    // as a failure instead of an empty list.
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    try
                    {
                        bool blReadStarted = false;
                        bool blRecordStarted = false;
                        // The file is read in one call into a buffer of its exact length; the
                        // largest accepted length is 4104258, so the int cast holds.
                        int iBuffLength = (int)fi.Length;
                        byte[] arrBV = new byte[iBuffLength];
                        // Stays all zeros if the marker or a following 0x0f is not found. The
                        // parse loop then only steps one byte at a time and returns no
                        // transactions.
                        byte[] arrReady = new byte[420000];
                        FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                        BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                        sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                        // Closes the reader and stream.
                        sourceBinaryReader.Close();
                        BVStream.Close();

                        // Marker byte sequence whose first occurrence anchors the data window.
                        byte[] arrAllBVDataSearchPattern = new byte[] {71, 66, 86, 88, 77, 65, 73, 78, 32, 83, 85, 66};

                        #region Finds the begining of BV DATA RECORDS
                        int i = 0;
                        // Copies the marker's length at each position into a scratch array and
                        // compares it; the bound keeps that copy inside arrBV.
                        while (i < iBuffLength - arrAllBVDataSearchPattern.Length - 1)
                        {  
                            byte[] bEmpty = new byte[arrAllBVDataSearchPattern.Length];
                            Buffer.BlockCopy(arrBV, i, bEmpty, 0, arrAllBVDataSearchPattern.Length);
                            if (bEmpty.SequenceEqual(arrAllBVDataSearchPattern))
                            {
                                // k is the window start: the marker position plus the marker
                                // length plus 74.
                                int k = i + arrAllBVDataSearchPattern.Length + 74;
                                blReadStarted = true;
                                // Reuses i for the inner scan, and blReadStarted then ends the
                                // outer search after the first marker whether or not a 0x0f was
                                // found.
                                for (i = k; i < iBuffLength; i++)
                                {
                                   if( arrBV[i] == 0x0f ) // BV record start code
                                   {
                                        // Rotates the window so bytes from the first 0x0f up to k
                                        // + 420000 come first and the bytes from k up to that 0x0f
                                        // follow. For k = 1000 and a 0x0f at 1003,
                                        // arrReady[0..419996] holds bytes 1003 to 420999 and
                                        // arrReady[419997..419999] holds bytes 1000 to 1002.
                                        Buffer.BlockCopy(arrBV, i, arrReady, 0, k + 420000 - i);
                                        Buffer.BlockCopy(arrBV, k, arrReady, k + 420000 - i, i - k);
                                        break;
                                   }
                                }
                            }
                            else
                            {
                                i++;
                            }

                            if (blReadStarted)
                            {
                                break;
                            }
                        }
                        #endregion

                        #region Looks for BV voting records, parses transactions and voting records and merges both of them
                        i = 0;
                        TransactionInfo trn = new TransactionInfo();
                        // trn holds the transaction being collected, and blRecordStarted tells
                        // whether other bytes should be read as its notes.
                        while (i < arrReady.Length)
                        {
                            byte bLookup = arrReady[i];
                            switch (bLookup)
                            {
                                #region 0x0f - Transaction start
                                case 0x0f:
                                    byte[] arrTransaction = new byte[10];
                                    Buffer.BlockCopy(arrReady, i, arrTransaction, 0, 10);
                                    // A 0x0f replaces any still-open transaction without adding
                                    // it. The second argument is one more than the number already
                                    // added, for example 1 before any has been added.
                                    trn = new TransactionInfo(arrTransaction, (uint)arrTransactions.Count + 1);

                                    blRecordStarted = true;
                                    i += 10;
                                    break;
                                #endregion
                                #region 0x5f - Transaction end
                                case 0x5f:
                                    // A 0x5f with no open transaction is still skipped as a whole
                                    // 10-byte record.
                                    if (blRecordStarted)  // Transaction start detected
                                    {
                                        byte[] arrTransactionEnd = new byte[10];
                                        Buffer.BlockCopy(arrReady, i, arrTransactionEnd, 0, 10);
                                        // Only closed transactions are added, so one still open
                                        // when the window ends is dropped.
                                        trn.MarkTransactionEnd(arrTransactionEnd);
                                        arrTransactions.Add(trn);
                                        blRecordStarted = false;
                                    }
                                    i += 10;
                                    break;
                                #endregion
                                #region Notes
                                default:
                                    // Inside an open transaction any other byte starts a 10-byte
                                    // note, and the bound keeps that copy inside arrReady. Outside
                                    // a transaction the loop advances one byte, so it can land on
                                    // the next 0x0f or 0x5f.
                                    if (blRecordStarted && i + 10 < arrReady.Length)  // Transaction start detected
                                    {
                                        byte[] arrNote = new byte[10];
                                        Buffer.BlockCopy(arrReady, i, arrNote, 0, 10);
                                        Note nt = new Note(arrNote, trn.TransactionID);
                                        // Keeps a note only if it has both a nonzero denomination
                                        // and a currency, or carries an error. Blank slots are
                                        // dropped but still use up 10 bytes.
                                        if ((nt.Denomination != 0.0f && !String.IsNullOrEmpty(nt.Currency))
                                            || nt.Error.ErrorType != Note.NoteErrorType.None)
                                        {
                                            trn.AddNote(nt);
                                        }
                                        i += 10;
                                    }
                                    else
                                    {
                                        i++;
                                    }
                                    break;
                                #endregion
                            }                           
                        }
                        #endregion

                    }
                    catch (Exception ex)
                    {
                        // Reports with ERROR_EXTRACT_FROM_FILE without setting usLastError, and
                        // the transactions collected before the exception are still returned. A
                        // 10-byte copy that would run past the end of arrReady ends up here.
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(Transaction.ERROR_EXTRACT_FROM_FILE,
                            ex.Message, 0));
                    }
                }
            }
            // Forces a collection once the large read and window buffers are no longer referenced.
            GC.Collect();
            return arrTransactions;
        }

        /// <summary>
        /// Walks records the same way as the G60 parser, with a different layout. The window is the
        /// fixed span from 41952 to 121952, which is 80000 bytes and matches arrReady. Start and
        /// end records are 20 bytes and notes are 5 bytes.
        /// </summary>
        private List<TransactionInfo> LoadTransactionsG600(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    try
                    {
                        bool blRecordStarted = false;
                        int iBuffLength = (int)fi.Length;
                        byte[] arrBV = new byte[iBuffLength];
                        byte[] arrReady = new byte[80000];
                        FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                        BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                        sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                        // Closes the reader and stream.
                        sourceBinaryReader.Close();
                        BVStream.Close();

                        #region Finds the begining of BV DATA RECORDS
                        TransactionInfo trn = new TransactionInfo();
                        // Every accepted length is at least 547140, so indexes up to 121951 lie
                        // inside arrBV. For a 0x0f at 41960, arrReady starts with bytes 41960 to
                        // 121951 (79992 bytes) and ends with bytes 41952 to 41959.
                        for (int i = 41952; i < 121952; i++)
                        {
                            if (arrBV[i] == 0x0f) // BV record start code
                            {
                                Buffer.BlockCopy(arrBV, i, arrReady, 0, 121952 - i);
                                Buffer.BlockCopy(arrBV, 41952, arrReady, 121952 - i, i - 41952);
                                break;
                            }
                        }
                        #endregion

                        #region Looks for BV voting records, parses transactions and voting records and merges both of them
                        int j = 0;
                        while (j < arrReady.Length)
                        {
                            byte bLookup = arrReady[j];
                            switch (bLookup)
                            {
                                #region 0x0f - Transaction start
                                case 0x0f:
                                    byte[] arrTransaction = new byte[20];
                                    Buffer.BlockCopy(arrReady, j, arrTransaction, 0, 20);
                                    // Like the G60 parser, a new start record replaces an open
                                    // transaction without adding it.
                                    trn = new TransactionInfo(arrTransaction, (uint)arrTransactions.Count + 1);

                                    blRecordStarted = true;
                                    j += 20;
                                    break;
                                #endregion
                                #region 0x5f - Transaction end
                                case 0x5f:
                                    if (blRecordStarted)  // Transaction start detected
                                    {
                                        byte[] arrTransactionEnd = new byte[20];
                                        Buffer.BlockCopy(arrReady, j, arrTransactionEnd, 0, 20);
                                        trn.MarkTransactionEnd(arrTransactionEnd);
                                        arrTransactions.Add(trn);
                                        blRecordStarted = false;
                                    }
                                    j += 20;
                                    break;
                                #endregion
                                #region Notes
                                default:
                                    // A note is read only while at least 6 bytes remain from j,
                                    // and 5-byte blank slots are dropped by the filter below.
                                    if (blRecordStarted && j + 5 < arrReady.Length)  // Transaction start detected
                                    {
                                        byte[] arrNote = new byte[5];
                                        Buffer.BlockCopy(arrReady, j, arrNote, 0, 5);
                                        Note nt = new Note(arrNote, trn.TransactionID);
                                        if ((nt.Denomination != 0.0f && !String.IsNullOrEmpty(nt.Currency))
                                            || nt.Error.ErrorType != Note.NoteErrorType.None)
                                        {
                                            trn.AddNote(nt);
                                        }
                                        j += 5;
                                    }
                                    else
                                    {
                                        j++;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(Transaction.ERROR_EXTRACT_FROM_FILE,
                            ex.Message, 0));
                    }
                }
            }
            GC.Collect();
            return arrTransactions;
        }

        /// <summary>
        /// Uses the G60 record layout, but the window is fixed from 10136 to 430136, exactly 420000
        /// bytes, so no marker search is needed.
        /// </summary>
        private List<TransactionInfo> LoadTransactionsG750(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    try
                    {
                        bool blRecordStarted = false;
                        int iBuffLength = (int)fi.Length;
                        byte[] arrBV = new byte[iBuffLength];
                        byte[] arrReady = new byte[420000];
                        FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                        BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                        sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                        // Closes the reader and stream.
                        sourceBinaryReader.Close();
                        BVStream.Close();

                        #region Finds the begining of BV DATA RECORDS
                        TransactionInfo trn = new TransactionInfo();
                        // If the window holds no 0x0f, arrReady stays zeros and no transactions
                        // are returned.
                        for (int i = 10136; i < 430136; i++)
                        {
                            if (arrBV[i] == 0x0f) // BV record start code
                            {
                                Buffer.BlockCopy(arrBV, i, arrReady, 0, 430136 - i);
                                Buffer.BlockCopy(arrBV, 10136, arrReady, 430136 - i, i - 10136);
                                break;
                            }
                        }
                        #endregion

                        #region Looks for BV voting records, parsesc transactions and voting records and merges both of them
                        int j = 0;
                        while (j < arrReady.Length)
                        {
                            byte bLookup = arrReady[j];
                            switch (bLookup)
                            {
                                #region 0x0f - Transaction start
                                case 0x0f:
                                    byte[] arrTransaction = new byte[10];
                                    Buffer.BlockCopy(arrReady, j, arrTransaction, 0, 10);
                                    // A start record replaces an open transaction without adding
                                    // it, as in the G60 parser.
                                    trn = new TransactionInfo(arrTransaction, (uint)arrTransactions.Count + 1);

                                    blRecordStarted = true;
                                    j += 10;
                                    break;
                                #endregion
                                #region 0x5f - Transaction end
                                case 0x5f:
                                    if (blRecordStarted)  // Transaction start detected
                                    {
                                        byte[] arrTransactionEnd = new byte[10];
                                        Buffer.BlockCopy(arrReady, j, arrTransactionEnd, 0, 10);
                                        trn.MarkTransactionEnd(arrTransactionEnd);
                                        arrTransactions.Add(trn);
                                        blRecordStarted = false;
                                    }
                                    j += 10;
                                    break;
                                #endregion
                                #region Notes
                                default:
                                    // 10-byte notes are read only inside an open transaction and
                                    // only while the copy fits in arrReady.
                                    if (blRecordStarted && j + 10 < arrReady.Length)  // Transaction start detected
                                    {
                                        byte[] arrNote = new byte[10];
                                        Buffer.BlockCopy(arrReady, j, arrNote, 0, 10);
                                        Note nt = new Note(arrNote, trn.TransactionID);
                                        if ((nt.Denomination != 0.0f && !String.IsNullOrEmpty(nt.Currency))
                                            || nt.Error.ErrorType != Note.NoteErrorType.None)
                                        {
                                            trn.AddNote(nt);
                                        }
                                        j += 10;
                                    }
                                    else
                                    {
                                        j++;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(Transaction.ERROR_EXTRACT_FROM_FILE,
                            ex.Message, 0));
                    }
                }
            }
            GC.Collect();
            return arrTransactions;
        }

        /// <summary>
        /// Walks a fixed 640288-byte window, and unlike the other parsers it can close a
        /// transaction after another has started. Each end record names its transaction and is
        /// matched to the open one or to one already added. A start record adds the previous open
        /// transaction before replacing it, and 0xaf and 0xbf records are skipped whole.
        /// </summary>
        private List<TransactionInfo> LoadTransactionsG960(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    try
                    {
                        bool blRecordStarted = false;
                        int iBuffLength = (int)fi.Length;
                        byte[] arrBV = new byte[iBuffLength];
                        byte[] arrReady = new byte[640288];
                        FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                        BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                        sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                        // Closes the reader and stream.
                        sourceBinaryReader.Close();
                        BVStream.Close();

                        #region Finds the begining of BV DATA RECORDS
                        TransactionInfo trn = new TransactionInfo();
                        // 658252 - 17964 = 640288, the size of arrReady, so the rotated copy fills
                        // it exactly.
                        for (int i = 17964; i < 658252; i++)
                        {
                            if (arrBV[i] == 0x0f) // BV record start code
                            {
                                Buffer.BlockCopy(arrBV, i, arrReady, 0, 658252 - i);
                                Buffer.BlockCopy(arrBV, 17964, arrReady, 658252 - i, i - 17964);
                                break;
                            }
                        }
                        #endregion

                        #region Looks for BV voting records, parses transactions and voting records and merges both of them
                        int j = 0;
                        // Stops 10 bytes short of the end so every 10-byte copy starting at j
                        // stays inside arrReady.
                        while (j < arrReady.Length - 10)
                        {
                            byte bLookup = arrReady[j];
                            switch (bLookup)
                            {
                                #region 0x0f - Transaction start
                                case 0x0f:
                                    // Adds the transaction still being collected, if its Number is
                                    // nonzero, when a new one starts. The end branch sets Number
                                    // to 0 after adding a closed transaction, which keeps this
                                    // check from adding it again.
                                    if (trn.Number != 0)
                                    {
                                        arrTransactions.Add(trn);
                                    }
                                    byte[] arrTransaction = new byte[10];
                                    Buffer.BlockCopy(arrReady, j, arrTransaction, 0, 10);
                                    trn = new TransactionInfo(arrTransaction, (uint)arrTransactions.Count + 1);

                                    blRecordStarted = true;
                                    j += 10;
                                    break;
                                #endregion
                                #region 0x5f - Transaction end
                                case 0x5f:
                                    byte[] arrTransactionEnd = new byte[10];
                                    Buffer.BlockCopy(arrReady, j, arrTransactionEnd, 0, 10);
                                    // Reads the transaction number big-endian from bytes 1 and 2,
                                    // so bytes 0x01 and 0x2C give 0x012C, which is 300.
                                    UInt32 uTransactionID = (UInt32)(((UInt32)arrTransactionEnd[1]) << 8) | arrTransactionEnd[2];
                                    // If the number matches the open transaction, that transaction
                                    // is closed, added and marked as collected.
                                    if (trn.Number == uTransactionID)
                                    {
                                        // If end mark is found for currently collected transaction add the record 
                                        // and unmark the record as collected
                                        trn.MarkTransactionEnd(arrTransactionEnd);
                                        arrTransactions.Add(trn);
                                        trn.Number = 0;
                                        blRecordStarted = false;
                                    }
                                    else
                                    {
                                        // If end mark is found for some of previosu started transactions 
                                        // add the record 
                                        for (int i = arrTransactions.Count - 1; i >= 0; i--)
                                        {
                                            if (arrTransactions[i].Number == uTransactionID)
                                            {
                                                TransactionInfo t = arrTransactions[i];
                                                t.MarkTransactionEnd(arrTransactionEnd);
                                                break;
                                            }
                                        }
                                    }
                                    j += 10;
                                    break;
                                #endregion
                                #region Advance and Escrow record
                                case 0xaf:
                                case 0xbf:
                                    // These records are skipped whole, so their bytes are never
                                    // read as notes of the open transaction.
                                    j += 10;
                                    break;
                                #endregion
                                #region Notes
                                default:
                                    // Notes are read only after a start record; the first trn
                                    // comes from the parameterless constructor and is not treated
                                    // as open.
                                    if (blRecordStarted && j + 10 < arrReady.Length)  // Transaction start detected
                                    {
                                        byte[] arrNote = new byte[10];
                                        Buffer.BlockCopy(arrReady, j, arrNote, 0, 10);
                                        Note nt = new Note(arrNote, trn.TransactionID);
                                        if ((nt.Denomination != 0.0f && !String.IsNullOrEmpty(nt.Currency))
                                            || nt.Error.ErrorType != Note.NoteErrorType.None)
                                        {
                                            trn.AddNote(nt);
                                        }
                                        j += 10;
                                    }
                                    else
                                    {
                                        j++;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(Transaction.ERROR_EXTRACT_FROM_FILE,
                            ex.Message, 0));
                    }
                }
            }
            GC.Collect();
            return arrTransactions;
        }

        /// <summary>
        /// Uses the G60 record layout with the window start fixed at 10136 instead of found by a
        /// marker. The search for the first 0x0f runs from there to the end of the file, and the
        /// copy uses the same rotation as the G60 parser with k = 10136.
        /// </summary>
        private List<TransactionInfo> LoadTransactionsGSR50(string fileName)
        {
            List<TransactionInfo> arrTransactions = new List<TransactionInfo>();
            if (!string.IsNullOrEmpty(fileName))
            {
                FileInfo fi = new FileInfo(fileName);
                if (fi.Exists)
                {
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    try
                    {
                        bool blRecordStarted = false;
                        int iBuffLength = (int)fi.Length;
                        byte[] arrBV = new byte[iBuffLength];
                        byte[] arrReady = new byte[420000];
                        FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                                FileAccess.Read, FileShare.Read);
                        BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                        sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                        // Closes the reader and stream.
                        sourceBinaryReader.Close();
                        BVStream.Close();

                        #region Finds the begining of BV DATA RECORDS
                        TransactionInfo trn = new TransactionInfo();
                        int k = 10136;
                        for (int i = 10136; i < iBuffLength; i++)
                        {
                            if (arrBV[i] == 0x0f) // BV record start code
                            {
                                // For a 0x0f at 10140, arrReady starts with bytes 10140 to 430135
                                // (419996 bytes) and ends with bytes 10136 to 10139.
                                Buffer.BlockCopy(arrBV, i, arrReady, 0, k + 420000 - i);
                                Buffer.BlockCopy(arrBV, k, arrReady, k + 420000 - i, i - k);
                                break;
                            }
                        }
                        #endregion

                        #region Looks for BV voting records, parses transactions and voting records and merges both of them
                        int j = 0;
                        while (j < arrReady.Length)
                        {
                            byte bLookup = arrReady[j];
                            switch (bLookup)
                            {
                                #region 0x0f - Transaction start
                                case 0x0f:
                                    byte[] arrTransaction = new byte[10];
                                    Buffer.BlockCopy(arrReady, j, arrTransaction, 0, 10);
                                    trn = new TransactionInfo(arrTransaction, (uint)arrTransactions.Count + 1);

                                    blRecordStarted = true;
                                    j += 10;
                                    break;
                                #endregion
                                #region 0x5f - Transaction end
                                case 0x5f:
                                    if (blRecordStarted)  // Transaction start detected
                                    {
                                        byte[] arrTransactionEnd = new byte[10];
                                        Buffer.BlockCopy(arrReady, j, arrTransactionEnd, 0, 10);
                                        trn.MarkTransactionEnd(arrTransactionEnd);
                                        // As in the G60 parser, only transactions closed by a 0x5f
                                        // are added.
                                        arrTransactions.Add(trn);
                                        blRecordStarted = false;
                                    }
                                    j += 10;
                                    break;
                                #endregion
                                #region Notes
                                default:
                                    if (blRecordStarted && j + 10 < arrReady.Length)  // Transaction start detected
                                    {
                                        byte[] arrNote = new byte[10];
                                        Buffer.BlockCopy(arrReady, j, arrNote, 0, 10);
                                        Note nt = new Note(arrNote, trn.TransactionID);
                                        if ((nt.Denomination != 0.0f && !String.IsNullOrEmpty(nt.Currency))
                                            || nt.Error.ErrorType != Note.NoteErrorType.None)
                                        {
                                            trn.AddNote(nt);
                                        }
                                        j += 10;
                                    }
                                    else
                                    {
                                        j++;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(Transaction.ERROR_EXTRACT_FROM_FILE,
                            ex.Message, 0));
                    }
                }
            }
            GC.Collect();
            return arrTransactions;
        }

        /// <summary>
        /// Finds BV serial in file.
        /// </summary>
        /// <param name="strFileName">File name with path</param>
        private string GetBVSerialFromFile(string strFileName)
        {
            // Returns an empty string when the name is empty or the file does not exist, and
            // throws INVALID_DAT for an unaccepted length. Otherwise the layout is chosen by file
            // length. The read has no try, so I/O errors reach the caller.
            string strSerial = string.Empty;

            if (!string.IsNullOrEmpty(strFileName))
            {
                FileInfo fi = new FileInfo(strFileName);
                if (fi.Exists)
                {
                    if (!IsLegitFileLength(fi.Length))
                    {
                        throw (new Exception(BelvaNia.Properties.Resources.INVALID_DAT));
                    }

                    int iBuffLength = (int)fi.Length;
                    byte[] arrBV = new byte[iBuffLength];
                    FileStream BVStream = new FileStream(fi.FullName, FileMode.Open,
                            FileAccess.Read, FileShare.Read);
                    BinaryReader sourceBinaryReader = new BinaryReader(BVStream);
                    sourceBinaryReader.Read(arrBV, 0, iBuffLength);
                    // Closes the reader and stream.
                    sourceBinaryReader.Close();
                    BVStream.Close();
                    // Accepted files of any length other than 547140 hold a 16-byte ASCII field.
                    // NUL bytes are removed, so "AB12" followed by twelve zero bytes gives "AB12".
                    if (fi.Length != 547140)
                    {
                        // The field is 16 bytes long
                        byte[] arrSerial = new byte[16];
                        Buffer.BlockCopy(arrBV, 2051128, arrSerial, 0, 16);
                        strSerial = Encoding.ASCII.GetString(arrSerial).Replace("\0", string.Empty);
                    }
                    else
                    {
                        // The serial is 3 bytes long
                        byte[] arrSerial = new byte[3];
                        Buffer.BlockCopy(arrBV, 122017, arrSerial, 0, 3);

                        StringBuilder Hex = new StringBuilder(arrSerial.Length * 2);
                        foreach (byte b in arrSerial)
                        {
                            Hex.AppendFormat("{0:x2}", b);
                        }

                        strSerial = Hex.ToString();
                    }
                }
            }

            return strSerial;
        }

        /// <summary>
        /// Accepts exactly four file lengths. Every reader checks this before indexing at fixed
        /// offsets, and the folder worker uses it to skip other .dat files.
        /// </summary>
        private bool IsLegitFileLength(long fiLength)
        {
            return fiLength == 2054152 || fiLength == 2054404 ||
                fiLength == 547140 || fiLength == 4104258;
        }

        /**********************************************************/
        private void InvokeErrorOccurredEvent(ErrorOccurredEventArgs e)
        {
            // Raised only when a handler is attached. Handlers run synchronously on the current
            // thread, so an exception thrown by a handler propagates out of the calling code,
            // including from inside its catch blocks.
            if (this.ErrorOccurred != null)
            {
                this.ErrorOccurred(this, e);
            }
        }

        private void InvokeCommandExecutedEvent(CommandExecutedEventArgs e)
        {
            // Same pattern as InvokeErrorOccurredEvent, and it is raised last on each path, so it
            // signals that the request has finished.
            if (this.CommandExecuted != null)
            {
                this.CommandExecuted(this, e);
            }
        }
        /**********************************************************/
    }
}
