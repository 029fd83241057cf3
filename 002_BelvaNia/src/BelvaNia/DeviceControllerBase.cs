using BelvaNia.Properties;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml.XPath;

namespace BelvaNia
{
    internal abstract class DeviceControllerBase : Form, IDeviceController
    {
        #region Device Events
        public virtual event NoteProcessedDelegate NoteProcessed;

        #endregion

        #region Error codes

        /// <summary>
        /// device is dispensing cash error.
        /// </summary>
        protected const ushort ERROR_DISPENSING_CASH = 0x300;

        protected const ushort ERROR_DISPENSE_COMBINE = 0x3225;

        /// <summary>
        /// controller is busy with another command.
        /// </summary>
        protected const ushort ERROR_CONTROLLER_BUSY = 0x400;

        /// <summary>
        /// exception occurred while connecting to device.
        /// </summary>
        protected const ushort ERROR_CONNECT_EXCEPTION = 0x401;

        /// <summary>
        /// exception occurred while disconnecting from device.
        /// </summary>
        protected const ushort ERROR_DISCONNECT_EXCEPTION = 0x402;

        /// <summary>
        /// exception occurred while getting device state.
        /// </summary>
        protected const ushort ERROR_GET_STATE_EXCEPTION = 0x403;

        /// <summary>
        /// exception occurred while getting device cash units.
        /// </summary>
        protected const ushort ERROR_GET_CASSETTES_EXCEPTION = 0x404;

        /// <summary>
        /// exception occurred while setting device cash units.
        /// </summary>
        protected const ushort ERROR_SET_CASSETTES_EXCEPTION = 0x405;

        /// <summary>
        /// exception occurred while resetting device.
        /// </summary>
        protected const ushort ERROR_RESET_EXCEPTION = 0x406;

        /// <summary>
        /// exception occurred while dispensing cash.
        /// </summary>
        protected const ushort ERROR_DISPENSE_EXCEPTION = 0x407;

        /// <summary>
        /// exception occurred while withdrawing cash.
        /// </summary>
        protected const ushort ERROR_WITHDRAW_EXCEPTION = 0x408;

        /// <summary>
        /// exception occurred when unsupported model is passed for connection.
        /// </summary>
        protected const ushort ERROR_UNSUPPORTED_MODEL = 0x409;

        /// <summary>
        /// exception occurred while cash-in/accepting cash.
        /// </summary>
        protected const ushort ERROR_CASHIN_EXCEPTION = 0x40a;

        /// <summary>
        /// exception occurred while scanning cash.
        /// </summary>
        protected const ushort ERROR_SCAN_EXCEPTION = 0x40b;

        /// <summary>
        /// exception occurred while emptying cash unit/registers.
        /// </summary>
        protected const ushort ERROR_EMPTY_UNIT_EXCEPTION = 0x40c;

        /// <summary>
        /// exception occurred while refilling cash unit/registers.
        /// </summary>
        protected const ushort ERROR_REFILL_UNIT_EXCEPTION = 0x40d;

        /// <summary>
        /// exception occurred while cancelling command.
        /// </summary>
        protected const ushort ERROR_CANCEL_EXCEPTION = 0x40e;

        /// <summary>
        /// exception occurred while extracting currency details.
        /// </summary>
        protected const ushort ERROR_EXTRACT_BV_EXCEPTION = 0x40f;

        /// <summary>
        /// exception occurred while getting IO port reading.
        /// </summary>
        protected const ushort ERROR_GET_IOPORT_EXCEPTION = 0x410;

        /// <summary>
        /// exception occurred while performing rollback cash-in.
        /// </summary>
        protected const ushort ERROR_ROLLBACK_EXCEPTION = 0x411;

        /// <summary>
        /// exception occurred while setting device currencies.
        /// </summary>
        protected const ushort ERROR_SET_NOTES_EXCEPTION = 0x412;

        /// <summary>
        /// exception occurred while reading from registry.
        /// </summary>
        protected const ushort ERROR_READ_REGISTRY_EXCEPTION = 0x413;

        /// <summary>
        /// exception occurred while registering events
        /// </summary>
        protected const ushort ERROR_EVENT_REGISTRATION_EXCEPTION = 0x414;

        /// <summary>
        /// exception occurred while reconnecting device.
        /// </summary>
        protected const ushort ERROR_RECONNECT_EXCEPTION = 0x415;

        /// <summary>
        /// exception occurred while opening shutter.
        /// </summary>
        protected const ushort ERROR_OPEN_SHUTTER_EXCEPTION = 0x416;

        /// <summary>
        /// exception occurred while closing shutter.
        /// </summary>
        protected const ushort ERROR_CLOSE_SHUTTER_EXCEPTION = 0x417;

        protected const ushort ERROR_SET_CASSETTES_ALLOCATE_CIM = 0x418;

        protected const ushort ERROR_SET_CASSETTES_ALLOCATE_CDM = 0x419;

        protected const ushort ERROR_EMPTY_ALLOCATE = 0x41A;

        protected const ushort ERROR_REFILL_UNIT_ALLOCATE_START = 0x41B;

        protected const ushort ERROR_REFILL_UNIT_ALLOCATE_END = 0x41C;

        protected const ushort ERROR_REFILL_UNIT_NULL_RESULT = 0x41D;

        protected const ushort ERROR_REFILL_UNIT_ZERO_COUNT = 0x41E;

        protected const ushort ERROR_DISPENSE_ALLOCATE = 0x41F;

        protected const ushort ERROR_DISPENSE_ZERO_COUNT_NOTES = 0x420;

        protected const ushort ERROR_DISPENSE_ZERO_COUNT_UNITS = 0x421;

        protected const ushort ERROR_OPEN_SHUTTER_ALLOCATE = 0x422;

        protected const ushort ERROR_CLOSE_SHUTTER_ALLOCATE = 0x423;

        protected const ushort ERROR_EXTRACT_CDM_NOTES = 0x424;

        protected const ushort ERROR_NO_CONTROLLER = 0x425;

        protected const ushort ERROR_EXTRACT_CIM_P6_INFO = 0x426;

        protected const ushort ERROR_EXTRACT_CIM_P6_SIGNATURES = 0x427;

        protected const ushort ERROR_EXTRACT_CIM_P6_NO_CATEGORY_SIGNATURES = 0x428;

        protected const ushort ERROR_EXTRACT_CIM_P6_NO_SIGNATURE_INDEX = 0x429;

        protected const ushort ERROR_SELF_AUDIT = 0x42A;

        protected const ushort ERROR_SELF_AUDIT_COUNT = 0x42B;

        protected const ushort ERROR_SELF_AUDIT_RETRACT = 0x42C;

        protected const ushort ERROR_INVALID_COMMAND = 0x42D;

        protected const ushort ERROR_EXE_MOTOR_EXCEPTION = 0x42E;

        protected const ushort ERROR_EXE_SOLENOID_EXCEPTION = 0x42F;

        protected const ushort ERROR_UNKNOWN_COMMAND = 0x430;

        protected const ushort ERROR_SET_ENCRYPTION_KEY = 0x431;

        protected const ushort ERROR_INVALID_KEY = 0x432;

        protected const ushort ERROR_UPDATE_FIRMWARE_EXCEPTION = 0x433;

        protected const ushort ERROR_EXTRACT_LOG_EXCEPTION = 0x434;

        protected const ushort ERROR_PARSE_PURGE_SETTINGS = 0x435;

        protected const ushort ERROR_NO_APPLICABLE_UNITS = 0x436;

        protected const ushort ERROR_RETRACT_CASH = 0x437;

        protected const ushort ERROR_PRESENT_CASH = 0x438;

        protected const ushort ERROR_DISPENSE_MAX = 0x439;

        protected const ushort ERROR_REJECT_CASH = 0x43f;

        protected const ushort ERROR_COMMAND_PROCESS = 0x440;

        protected const ushort ERROR_DAILY_MAINT_EXCEPTION = 0x441;

        protected const ushort ERROR_UNEXPECTED_RESPONSE = 0x442;

        protected const ushort ERROR_FIRMWARE_UPDATE_UNSUPPORTED = 0x446;
        #endregion

        #region Device Events

        /// <summary>
        /// Event firing when an error occurs in a device.
        /// <see cref="ErrorOccurredDelegate"/>
        /// </summary>
        public abstract event ErrorOccurredDelegate ErrorOccurred;

        /// <summary>
        /// Event firing when a command has been executed by the device.
        /// <see cref="CommandExecutedDelegate"/>
        /// </summary>
        public abstract event CommandExecutedDelegate CommandExecuted;

        /// <summary>
        /// Event firing whenever a device triggers an action. 
        /// For example while dispensing.
        /// <see cref="UnitEventDelegate"/>
        /// </summary>
        public abstract event UnitEventDelegate UnitEvent;

        #endregion Device Events

        #region Properties

        /// <summary>
        /// The device type of the controller.
        /// </summary>
        public abstract ControllerDeviceType DeviceType { get; }

        /// <summary>
        /// Indicates whether the device is connected.
        /// </summary>
        public abstract bool IsConnected { get; }

        /// <summary>
        /// CIM/CDM model used to initialize the device.
        /// </summary>
        public abstract SupportedModel SelectedModel { get; }

        /// <summary>
        /// Destination for dispense action.
        /// </summary>
        public virtual DispenseDestination DispenseDestination
        {
            get { return DispenseDestination.Front; }
            set { }
        }

        /// <summary>
        /// Destination for retract/retake action.
        /// </summary>
        public virtual RetractDestination RetractDestination
        {
            get { return RetractDestination.Default; }
            set { }
        }

        #endregion Properties

        #region Public methods

        /// <summary>
        /// Check if command can be executed
        /// <param name="cmdType">Command type to execute.</param>
        /// <param name="eoea">Contains error details when the device is unable to execute the command</param>
        /// <param name="cmdArgs">Command arguments.</param>
        /// </summary>
        public abstract bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoea, object[] cmdArgs = null);

        /// <summary>
        /// Execute a command.
        /// <param name="cmdType">Command type to execute.</param>
        /// <param name="blAsync">Command  asynchronously (true) or synchronously (false).</param>
        /// <param name="cmdArgs">Command arguments.</param>
        /// </summary>
        public abstract object ExecuteCommand(CommandType cmdType, bool blAsync = true, object[] cmdArgs = null);

        /// <summary>
        /// Initialize the device
        /// <param name="model">Model type to initialize with.</param>
        /// </summary>
        public abstract void Init(SupportedModel model);

        #endregion Public methods

        /// <summary>
        /// Connect to device.
        /// <param name="blAsync">True to connect asynchronously (required for newer firmware), else False.</param>
        /// </summary>
        protected abstract void Connect(bool blAsync = true);

        /// <summary>
        /// Disconnect from device.
        /// <param name="blAsync">True to disconnect asynchronously (required for newer firmware), else False.</param>
        /// </summary>
        protected abstract void Disconnect(bool blAsync = true);

        /// <summary>
        /// Reconnect/Restart the device.
        /// <param name="blAsync">True to reconnect asynchronously, else False.</param>
        /// </summary>
        protected abstract void Reconnect(bool blAsync = true);

        #region Device Related
        /// <summary>
        /// Reset device and optionally clears device memory.
        /// <param name="resetType">Specify how the hardware will be reset.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void ResetDevice(ResetType resetType = ResetType.Mechanical, bool blAsync = true)
        {

        }

        /// <summary>
        /// Get device state.
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected abstract object GetDeviceState(bool blAsync = true);

        /// <summary>
        /// Get current cash units of device.
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected abstract object GetDeviceCashUnits(bool blAsync = true);

        /// <summary>
        /// Get IO port reading of device.
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected abstract object GetIOPortReading(bool blAsync = true);

        /// <summary>
        /// Cancel the last command sent to the device.
        /// </summary>
        protected abstract void CancelLastCommand();

        /// <summary>
        /// Set the cash units of machine.
        /// <param name="cashUnits">Cash unit array with required unit info.</param>
        /// <param name="blAsync">True to set asynchronously, else False.</param>
        /// </summary>
        protected virtual void SetDeviceCashUnits(CashUnit[] cashUnits, bool blAsync = true)
        {

        }

        /// <summary>
        /// Dispense cash.
        /// <param name="strCurrency">Currency (EUR or USD).</param>
        /// <param name="dblAmount">Amount to dispense.</param>
        /// <param name="blAutoPresent">True to auto-present else False.</param>
        /// <param name="blAsync">True to execute asybchronously, else False.</param>
        /// </summary>
        protected virtual object DispenseCash(string strCurrency, double dblAmount, bool blAutoPresent = true, bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Dispense cash.
        /// <param name="ndaNotes">Notes to dispense.</param>
        /// <param name="blByAmount">True to count notes by amount else False.</param>
        /// <param name="blAutoPresent">True to auto-present else False.</param>
        /// <param name="blAsync">True to execute asybchronously, else False.</param>
        /// </summary>
        protected virtual object DispenseCash(NoteDenominationAmount[] ndaNotes, bool blByAmount = false, bool blAutoPresent = true, bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Accept cash.
        /// <param name="blFinish">True to finish cash acceptance else False.</param>
        /// <param name="blAsync">True to execute asybchronously, else False.</param>
        /// </summary>
        protected virtual object AcceptCash(bool blFinish = false, bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Rollback cash acceptance
        /// <param name="blAsync">True to execute asybchronously, else False.</param>
        /// </summary>
        protected virtual void RollbackAcceptCash(bool blAsync = true)
        {

        }

        /// <summary>
        /// Accept specific denomination notes in the next cash acceptance operation.
        /// This command can be used for filtering a specific currency or denomination to be stored in cash-in cartridges, 
        /// while other currencies are automatically rejected or returned back to the customer.
        /// </summary>
        /// <param name="notes">List of notes to deposit. To deposit the specific denomination notes, specify the note array with currency as an empty string and denomination as zero.</param>
        /// <param name="blAsync">True to execute asybchronously, else False.</param>
        protected virtual void SetAcceptedNotes(Currency[] notes, bool blAsync = true)
        {

        }

        /// <summary>
        /// Scan note images from last dispense action and save as files
        /// <param name="strFolderName">folderName where the files should be saved</param>
        /// </summary>
        protected virtual void ScanMedia(string strFolderName)
        {

        }

        /// <summary>
        /// Empty units and register into SQL database.
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// <param name="blPurge">True to purge dispensers instead of empty, else False.</param>       
        /// </summary>
        protected virtual void EmptyUnit(bool blAsync = true, bool blPurge = false, PurgeMode pMode = PurgeMode.StackersOnly)
        {

        }

        /// <summary>
        /// Empty a cash unit
        /// <param name="cashUnits">Cash unit to empty</param>
        /// </summary>
        protected virtual void EmptyUnit(CashUnit[] cashUnits, bool blAsync = true)
        {

        }

        /// <summary>
        /// Refill various register/cash units.
        /// <param name="cashUnits">Array containing cash unit info.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void RefillUnit(CashUnit[] cashUnits, bool blAsync = true)
        {

        }
        #endregion

        #region Apex Device Specific

        /// <summary>
        /// Get Different notes signature.
        /// <param name="category">Type of Note to get the signature for.</param>
        /// <param name="usNoteIndex">Note index in the Note type.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual object GetNoteSignature(NoteCategory category, ushort usNoteIndex, bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// Read currency details from different P6 cash units.
        /// <param name="levels"> Cash unit numbers.</param>
        /// </summary>
        protected virtual void GetP6NoteImages(P6SignatureLevel[] levels)
        {

        }

        #endregion

        #region CDM Unit specific

        /// <summary>
        /// OpenShutter - Opens the output shutter for dispensing or retracting notes.
        /// <param name="mode">Mode to open shutter.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void OpenShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {

        }

        /// <summary>
        /// CloseShutter - Closes the output shutter for dispensing or retracting notes.
        /// <param name="mode">Mode to close shutter.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void CloseShutter(ShutterMode mode = ShutterMode.Dispense, bool blAsync = true)
        {

        }

        #endregion

        #region CIM Unit/APEX Specific

        /// <summary>
        /// ExtractDeviceLog - Retrieves device log file (starting from the boot.log file) and compresses it to a zip type file.
        /// <param name="blPreserveFile">True to preserve uncompressed log files, else False.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual object ExtractDeviceLog(bool blPreserveFile = false, bool blAsync = true)
        {
            return null;
        }

        /// <summary>
        /// ClearControlerLogs - Clears the device logs in both application and main controller system for SR50, G730SP,G750SP, G600, G750, and G500. 
        /// <param name="strMainControllerLogsPath">Path of main contoller logs</param>
        /// <param name="strFileBase">strFileBase</param>
        /// </summary>
        protected virtual void ClearControllerLogs(string strMainControllerLogsPath, string strFileBase)
        {

        }

        /// <summary>
        /// ArchiveControllerLogs - Archives the device logs in both application and main controller system for SR50, G730SP,G750SP, G600, G750, and G500. 
        /// <param name="strArchiveFileName">Path of file for archive</param>
        /// <param name="strMainControllerLogsPath">Path of main contoller logs</param>
        /// </summary>
        protected virtual void ArchiveControllerLogs(string strArchiveFileName, string strMainControllerLogsPath)
        {

        }

        /// <summary>
        /// SetEncryptionKey - Configures the controller to correctly decode the encrypted data supplied by Bill validator.
        /// <param name="encryptionKey">Configures the controller to correctly decode the encrypted data supplied by Bill validator</param>
        /// </summary>
        protected virtual void SetEncryptionKey(byte[] encryptionKey)
        {

        }

        /// <summary>
        /// ExerciseMotor - Exercise a specific motor.
        /// <param name="motorCode">Motor to exercise</param>
        /// <param name="rotationDir">Direction of rotation</param>
        /// <param name="duration">milliseconds duration of exercise</param>
        /// </summary>
        protected virtual void ExerciseMotor(string motorCode, RotationDirection rotationDir, long duration)
        {

        }

        /// <summary>
        /// Exercising a shutter type device
        /// </summary>
        /// <param name="solenoidCode">Device which implements shutters</param>
        /// <param name="duration">millesseconds to allow device to operate</param>
        protected virtual void ExerciseSolenoid(string solenoidCode, long duration)
        {

        }

        /// <summary>
        /// Update Firmware.
        /// <param name="strFirmwareFolder">Path of the firmware to load.</param>
        /// </summary>
        protected virtual void UpdateFirmware(string strFirmwareFolder)
        {

        }

        /// <summary>
        /// Start self audit on a cash unit.
        /// <param name="pos">Position of source cash unit</param>
        /// <param name="uiCount">number of notes</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void MiniSelfAudit(CashUnitPosition pos, uint uiCount, bool blAsync = true)
        {

        }

        /// <summary>
        /// Start self audit on two units.
        /// <param name="srcPos">Position of source cash unit</param>
        /// <param name="dstPos">Position of destination cash unit</param>
        /// <param name="uiCount">Notes to audit or zero;</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// <param name="blCountNotesFromSrc">True to count from source, else False</param>
        /// </summary>
        protected virtual void SelfAudit(CashUnitPosition srcPos, CashUnitPosition dstPos, uint uiCount = 0, bool blAsync = true, bool blCountNotesFromSrc = true)
        {

        }

        /// <summary>
        /// Rejects cash from the cash acceptance area back to device rejection area. 
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void RejectCash(bool blAsync = true)
        {

        }

        /// <summary>
        /// Retracts the dispensed cash back to the cash acceptor area. 
        /// <param name="blDispense">True to dispense cash, else False.</param>
        /// <param name="blValidate">True to validate, else False.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void RetractCash(bool blDispense, bool blValidate, bool blAsync = true)
        {

        }

        /// <summary>
        /// Present cash to user.
        /// <param name="blPresentAll">True to present all, else False.</param>
        /// <param name="blAsync">True to execute asynchronously, else False.</param>
        /// </summary>
        protected virtual void PresentCash(bool blPresentAll = true, bool blAsync = true)
        {

        }

        #endregion CIM Unit/APEX Specific

        #region helper methods

        /// <summary>
        /// Get's BV firmware and device info incase device is enabled or uploaded.
        /// </summary>
        internal virtual void GetBVInfo()
        { }

        #endregion

        #region Zip Helper function

        /// <summary>
        /// Adding files to the zip archive
        /// </summary>
        /// <param name="strSourceFolder">Folder to  be zipped</param>
        /// <param name="archive">Reference of the archive</param>
        protected void AddFilesToArchive(string strSourceFolder, ref ZipArchive archive)
        {
            var files = new DirectoryInfo(strSourceFolder).GetFiles();
            foreach (var file in files)
            {
                var File1 = Path.GetTempFileName();
                try
                {
                    using (FileStream SourceStream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (FileStream DestinationStream = new FileStream(File1, FileMode.Create))
                        {
                            var buffer = new Byte[0x10000];
                            int numRead;
                            while ((numRead = SourceStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                DestinationStream.Write(buffer, 0, numRead);
                            }
                        }
                    }
                    archive.CreateEntryFromFile(File1, string.Format("{0}", file.Name), CompressionLevel.Optimal);
                    File.Delete(File1);
                }
                catch
                {
                    try
                    {
                        if (File.Exists(File1))
                        {
                            File.Delete(File1);
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion
    }
}
