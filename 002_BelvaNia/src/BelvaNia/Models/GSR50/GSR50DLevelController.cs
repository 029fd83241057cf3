/*
 * Drives one device model through a low-level driver, keeping its currency maps, cash-unit lists,
 * note counters, threading events and encryption keys as instance state. The constructor stores
 * the fixed key and dispatcher, then runs Init. Init fills the lookup tables, loads settings,
 * creates the maintenance record, and wires the driver's executed, error and progress events back
 * into this controller. CanExecuteCommand is the gate checked before a command runs. It decides
 * from the connection state, the command already executing (executingCommand), the cash-unit
 * statuses and the command arguments. It returns the verdict and hands back any error through its
 * ref argument.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Soap;
using System.Threading;
using DLib;
using BelvaNia.Properties;

#endregion

namespace BelvaNia.Models.GSR50
{
  internal partial class GSR50DLevelController : DeviceControllerDLevelBase
  {
    #region Class Members

    #region Private Members

    #region Low Level Driver

    #region Low Level Driver Object

    /// <summary>
    /// Created and event-wired in Init; every command and encryption key reaches the device through
    /// this object.
    /// </summary>
    private Gsr50DLevelDriver dLevel;

    #endregion

    #endregion

    #region Supported Features

    /// <summary>
    /// The next two fields are shown declared but are not assigned in the code here.
    /// </summary>
    private DeviceState deviceState;

    private NoteLocation[] acceptedDestinations;

    // Sorting and Dispensing Section
    private List<CashUnitPosition> stackerPositions;

    #endregion

    #region State Variables

    /// <summary>
    /// The four maps below are paired as forward and reverse lookups (currency text to code and
    /// back, denomination to code and back), so a change to one direction needs the matching change
    /// to its partner.
    /// </summary>
    private readonly Dictionary<string, byte> listCurrencyToCode = new Dictionary<string, byte>();
    private readonly Dictionary<byte, string> listCodeToCurrency = new Dictionary<byte, string>();
    private readonly Dictionary<float, byte> listDenominationToCode = new Dictionary<float, byte>();
    private readonly Dictionary<byte, float> listCodeToDenomination = new Dictionary<byte, float>();
    private List<Currency> supportedNotes = new List<Currency>();
    private List<Currency> availableNotes = new List<Currency>();
    private List<CashUnit> cashUnits = new List<CashUnit>();
    /// <summary>
    /// Kept apart from cashUnits; CanExecuteCommand reads only cashUnits when it checks for units
    /// in the Manipulated state.
    /// </summary>
    private List<CashUnit> cashUnitsDispensed = new List<CashUnit>();

    private byte REPORT_LEVEL = 0x80;

    /// <summary>
    /// Keyed by cash-unit position, so each position holds at most one module ID entry.
    /// </summary>
    private Dictionary<CashUnitPosition, ModuleIDs> listMouduleIDs = new Dictionary<CashUnitPosition, ModuleIDs>();
    private List<byte> sensorlLevelValue = new List<byte>();

    private byte[] encryptionKeyFixed;
    /// <summary>
    /// Replaced by a new 16-byte value on every Init call that finds a fixed key set, so each Init
    /// starts a fresh session key.
    /// </summary>
    private byte[] encryptionKeySession;
    private byte[] encryptionKeyFixedTemp;
    private Dictionary<string, UploadChunk> fwUpload;

    private Dictionary<NoteLocation, CashUnitPosition> locationPositionMap;

    private const byte UNCERTAIN_NOTE = 0x80;

    // Detailed information about processed notes
    private NoteSignature processedSignature;
    private List<byte[]> bvInfo;
    private List<byte[]> logInfo;

    private List<PartInfo> partsRequiringService = new List<PartInfo>();

    /// <summary>
    /// The lists below each keep counts per note denomination, split by the stage the notes went
    /// through.
    /// </summary>
    private List<NoteDenominationAmount> cashedInNotReportedNotes = new List<NoteDenominationAmount>();

    private List<NoteDenominationAmount> cashedInNotes = new List<NoteDenominationAmount>();

    private List<NoteDenominationAmount> dispensedNotes = new List<NoteDenominationAmount>();

    private List<NoteDenominationAmount> dispenseRequestedNotes = new List<NoteDenominationAmount>();

    private List<NoteDenominationAmount> replenishedNotes = new List<NoteDenominationAmount>();

    // Other Values 
    private uint uiRejectedNotReportedNotes;
    private uint uiRejectedNotes;
    private uint uiBVBlockNumber;
    private bool blIDCallRequired;
    /// <summary>
    /// Starts true, unlike the other flags in this group, which start false.
    /// </summary>
    private bool blUnitsChanded = true;
    private bool blSupportingThicknessInfo;
    private bool blSupportingAutorecovery;
    private bool blSupportingEnhancedRAWImage;
    private bool blExtractLog;
    private bool blFPError;
    private bool blResetRequired;
    private bool blCashInAbortFinish;
    private bool blPreserveFile;
    /// <summary>
    /// Starts true, unlike most of the neighbouring flags, which start false.
    /// </summary>
    private bool bl24VConnected = true;
    private bool blDelayedCancel;

    private List<KnownCommands> resetCommands;
    private List<string> transactionlessCommands;
    private Dictionary<string, ThicknessMap> thicknessMap = new Dictionary<string, ThicknessMap>();
    private List<ushort> ignorableSAErrors;
    private string strLogError = string.Empty;

    #endregion

    #region Threading

    /// <summary>
    /// The events and timers in this group are declared without values here, except the three
    /// receive events further down, which start unsignalled.
    /// </summary>
    private ManualResetEvent eventRASRunning;
    private Timer timerRASControl;
    private ManualResetEvent eventExtractingMaintenanceLogs;
    private ManualResetEvent eventRefreshingCashUnitInfo;
    private List<CashUnitPosition> refreshingPositions;

    private Timer timerUnitStateWatch;
    private byte[] previousModuleState;
    private byte[] previousNearEndState;
    private byte[] previousRemainingState;
    private ManualResetEvent eventSuspendTimer;
    private ManualResetEvent eventUnitStateAvailable;

    private DParameter f0UnitState;
    private DParameter i3DevInfo;

    private ManualResetEvent eventLogReceived = new ManualResetEvent(false);
    private ManualResetEvent eventStatsReceived = new ManualResetEvent(false);
    private ManualResetEvent eventBVReceived = new ManualResetEvent(false);

    private Thread threadMainControl;
    private ManualResetEvent eventExitMainThread;
    private ManualResetEvent eventMainThreadExited;
    private ManualResetEvent eventExecutingCommand;
    private ManualResetEvent eventCommandExecuted;
    private ManualResetEvent eventErrorExecuting;
    private ManualResetEvent eventQueueAdded;

    private CommandQueueEntry cqeHeartbeat;
    private ManualResetEvent eventHeartbeat;

    /// <summary>
    /// Shared lock object; any code that needs mutual exclusion across threads for this instance
    /// should take this same lock.
    /// </summary>
    private object objLock = new object();

    #endregion

    #region Attribute Storage

    private CommandExecutionEntry cmdSelfAuditEntry;
    private Dictionary<string, SensorInfo> sensorsToWatch = new Dictionary<string, SensorInfo>();

    private Dictionary<string, DParameter> responseAcceptCash;
    private ushort usAcceptCashError;
    private CashUnit[] appliedCashUnits;
    /// <summary>
    /// Both parameters are created once with a null payload and then reused; this instance keeps
    /// the same parameter objects rather than making new ones.
    /// </summary>
    private DParameter pa2 = new DParameter("A2", (byte[]) null);
    private DParameter pa5 = new DParameter("A5", (byte[]) null);

    private byte[] ioPortReading;
    private List<CommandExecutionEntry> configurationQueue = new List<CommandExecutionEntry>();

    private List<NoteSignature> signatures;
    private byte[] maintRequired;

    #endregion

    #endregion

    /// <summary>
    /// Fixed to the same model that the constructor passes to Init.
    /// </summary>
    public override SupportedModel SelectedModel
    {
      get { return SupportedModel.GSR50_DL; }
    }

    #endregion

    #region Class Constructor
    /// <summary>
    /// Runs on the thread that creates the instance, whose current dispatcher is captured for later
    /// use.
    /// </summary>
    public GSR50DLevelController(byte[] encryptionKey)
    {
      this.disp = System.Windows.Threading.Dispatcher.CurrentDispatcher;
      // The key must be stored before Init runs, because Init sets up the session key only when
      // this field is non-null.
      this.encryptionKeyFixed = encryptionKey;
      Init(SupportedModel.GSR50_DL);
    }
    /// <summary>
    /// Only drops the driver reference; it does not disconnect or unhook the driver events.
    /// </summary>
    ~GSR50DLevelController()
    {
      if (this.dLevel != null)
      {
        this.dLevel = null;
      }
    }
    #endregion

    #region Class Methods

    #region DeviceControllerBase Methods

    #region Connection Methods

    #endregion

    #region Command Methods
    #region Initialization Methods

    /// <summary>
    /// Runs in a fixed order: lookup tables first, then settings (created, initialised for the
    /// model, then read), then maintenance, then the driver. The driver's events are subscribed
    /// before any encryption keys are sent to it.
    /// </summary>
    public override void Init(SupportedModel model)
    {
      InitializePositions();
      InitializeCurrencyMaps();
      InitializeTransactionlessComands();
      InitializeResetComands();
      InitializeIgnorableSelfAuditErrors();
      InitializeLocationPositionMap();

      // Create new settings
      unitSettings = new Settings();
      unitSettings.Init(model);
      unitSettings.ReadSettings();

      // Create new maintenance structure
      unitMaintenance = new Maintenance();
      unitMaintenance.Init(model);
      // Create and wire a new low level device object
      dLevel = new Gsr50DLevelDriver();
      // Subscribing here means driver results, errors and progress all come back into this
      // controller through these three handlers.
      dLevel.CommandExecuted += dLevel_CommandExecuted;
      dLevel.ErrorOccurred += dLevel_ErrorOccurred;
      dLevel.ProgressReceived += dLevel_ProgressReceived;

      // With no fixed key the driver receives no keys at all and no session key is made.
      if (this.encryptionKeyFixed != null)
      {
        // Guid.ToByteArray always yields 16 bytes, the same length that CanExecuteCommand requires
        // for a key passed with SetEncryptionKey.
        encryptionKeySession = Guid.NewGuid().ToByteArray();
        dLevel.SetEncryptionKeys(encryptionKeyFixed, encryptionKeySession);
      }
    }
    #region Management Methods
    #region Threading Methods

    #endregion
    #endregion
    #endregion
    #region Command and Error Handling Methods
    /// <summary>
    /// Returns whether cmdType may run now and always overwrites eoa before returning, so eoa is
    /// null whenever no error was built. A false result with a null eoa is possible: unlisted
    /// command types, a CancelLastCommand after a command outside its list, SetDeviceCashUnits or
    /// DispenseCash without bills, and UpdateFirmware when busy or for another model. While
    /// disconnected, only Connect, Disconnect, Reconnect, ClearLogs and ArchiveLogs pass.
    /// </summary>
    public override bool CanExecuteCommand(CommandType cmdType, ref ErrorOccurredEventArgs eoa, object[] cmdArgs = null)
    {

      bool blIsValid = false;
      ErrorOccurredEventArgs eoaError = null;

      if (IsConnected)
      {
        // For most cases "busy" means executingCommand is anything other than CommandType.None;
        // each case reports its own numeric error code with CTRL_BUSY.
        switch (cmdType)
        {
          case CommandType.Disconnect:
          case CommandType.Reconnect:
            {
              eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1026, Resources.CTRL_BUSY) : null;
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.GetState:
            {
              eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1027, Resources.CTRL_BUSY) : null;
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.GetDeviceCashUnits:
            {
              eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1028, Resources.CTRL_BUSY) : null;
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.SetDeviceCashUnits:
            {
              // When Utilities.HasBills is false for cmdArgs, no error is built but the result is
              // still false, so callers see a refusal with eoa null.
              if (Utilities.HasBills(cmdArgs))
              {
                if (executingCommand != CommandType.None)
                {
                  eoaError = new ErrorOccurredEventArgs(1029, Resources.CTRL_BUSY);
                }
              }
              blIsValid = ((Utilities.HasBills(cmdArgs)) && (eoaError == null));
            }
            break;

          case CommandType.DispenseCash:
            {
              // Busy takes priority over cash-unit state. Both failures share code 1031 and differ
              // only in their message resource.
              if (Utilities.HasBills(cmdArgs))
              {
                if (executingCommand != CommandType.None)
                {
                  eoaError = new ErrorOccurredEventArgs(1031, Resources.CTRL_BUSY);
                }
                else if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                {
                  eoaError = new ErrorOccurredEventArgs(1031, Resources.INVALID_CU_STATE);
                }
              }
              blIsValid = ((Utilities.HasBills(cmdArgs)) && (eoaError == null));
            }
            break;

          case CommandType.RefillUnit:
            {
              eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1037, Resources.CTRL_BUSY) : null;
              // The Manipulated check runs only when the controller is idle, so a busy controller
              // reports CTRL_BUSY rather than INVALID_CU_STATE.
              if (eoaError == null)
                if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                  eoaError = new ErrorOccurredEventArgs(1037, Resources.INVALID_CU_STATE);
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.EmptyUnit:
            {
              eoaError = (executingCommand != CommandType.None) ? new ErrorOccurredEventArgs(1036, Resources.CTRL_BUSY) : null;
              if (eoaError == null)
              {
                // Manipulated units block emptying unless the first argument is a Boolean and
                // unitSettings.Purge is on. For example, with cmdArgs = { true } and Purge false
                // the error is INVALID_CU_STATE; with Purge true it passes. Only the argument's
                // type is checked, not whether it is true or false.
                if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                {
                  if (cmdArgs != null && cmdArgs[0].GetType().Equals(typeof(Boolean)))
                  {
                    if (!unitSettings.Purge)
                      eoaError = new ErrorOccurredEventArgs(1036, Resources.INVALID_CU_STATE);
                  }
                  else
                  {
                    eoaError = new ErrorOccurredEventArgs(1036, Resources.INVALID_CU_STATE);
                  }
                }
              }
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.ResetUnit:
            {
              eoaError = executingCommand != CommandType.None ? new ErrorOccurredEventArgs(1030, Resources.CTRL_BUSY) : null;
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.AcceptCash:
            {
              // When idle, blocking unit state is checked first, then
              // VerifyInitialConditionsForCommand runs silently. A failure there reports whatever
              // usErrorCode holds after that check, not a fixed code.
              if (executingCommand == CommandType.None)
              {
                if (cashUnits.Where(c => c.Status == CashUnitStatus.Manipulated).Count() > 0)
                {
                  eoaError = new ErrorOccurredEventArgs(1034, Resources.INVALID_CU_STATE);
                }
                else if (VerifyInitialConditionsForCommand(CommandType.AcceptCash, blSilent: true))
                {
                  blIsValid = true;
                }
                else
                {
                  eoaError = new ErrorOccurredEventArgs(usErrorCode, Resources.INVALID_STATE);
                }
              }
              else if (((long) executingCommand & 0x00000080) > 0 || ((long) executingCommand & 0x00002000) > 0)
              {
                if (asyncExecution)
                {
                  blIsValid = (bool) cmdArgs[0];
                }
                else
                {
                  eoaError = new ErrorOccurredEventArgs(1034, Resources.INVALID_STATE);
                }
              }
              else
              {
                eoaError = new ErrorOccurredEventArgs(1034, Resources.CTRL_BUSY);
              }
            }
            break;

          case CommandType.RollbackAcceptCash:
            {
              // Same pattern as AcceptCash, with one difference: in asynchronous mode during a
              // matching running command, the request passes without looking at cmdArgs.
              if (executingCommand == CommandType.None)
              {
                if (!VerifyInitialConditionsForCommand(CommandType.RollbackAcceptCash, blSilent: true))
                {
                  eoaError = new ErrorOccurredEventArgs(usErrorCode, Resources.INVALID_STATE);
                }
              }
              else if (((long) executingCommand & 0x00000080) > 0 || ((long) executingCommand & 0x00002000) > 0)
              {
                if (!asyncExecution)
                {
                  eoaError = new ErrorOccurredEventArgs(1041, Resources.INVALID_STATE);
                }
              }
              else
              {
                eoaError = new ErrorOccurredEventArgs(1041, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.ScanMedia:
            {
              if (executingCommand == CommandType.None)
              {
                // cmdArgs[0] must be a string folder path. A path that is only whitespace gets
                // FILE_EMPTY_ERROR; a missing, hidden or system folder gets FOLDER_EXIST_ERROR.
                var strPath = (string) cmdArgs[0];

                if (!string.IsNullOrEmpty(strPath.Trim()))
                {
                  var di = new DirectoryInfo(strPath);
                  if (!di.Exists || ((di.Attributes & FileAttributes.Hidden) != 0) ||
                      ((di.Attributes & FileAttributes.System) != 0))
                    eoaError = new ErrorOccurredEventArgs(1035, Resources.FOLDER_EXIST_ERROR);
                }
                else
                {
                  eoaError = new ErrorOccurredEventArgs(1035, Resources.FILE_EMPTY_ERROR);
                }
              }
              else
              {
                eoaError = new ErrorOccurredEventArgs(1035, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.GetIOPort:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1040, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.SetAcceptedNotes:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1042, Resources.CTRL_BUSY);
              }
              else
              {
                // cmdArgs[0] must be a Currency array. Each requested note is matched by NoteID
                // against supportedNotes, and only matches with a nonzero NoteID are counted.
                Currency[] arrToSet = (Currency[]) cmdArgs[0];
                var listSupported = new List<Currency>();
                foreach (var c in arrToSet)
                {
                  var thisCurrency = supportedNotes.FirstOrDefault(b => b.NoteID == c.NoteID);
                  if (thisCurrency.NoteID != 0) listSupported.Add(thisCurrency);
                }
                // The request is refused only when none of the requested notes are supported; a
                // mix of supported and unsupported notes still passes this check.
                if (listSupported.Count == 0)
                  eoaError = new ErrorOccurredEventArgs(1042, Resources.NOTE_ID_ERROR);
              }
              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.SetEncryptionKey:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1073, Resources.CTRL_BUSY);
              }
              else if (cmdArgs.Length == 0 || (byte[])cmdArgs[0] == null ||
                       ((byte[])cmdArgs[0]).Length != 0x10)
              {
                  eoaError = new ErrorOccurredEventArgs(1073, Resources.INVALID_KEY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.CancelLastCommand:
            {
              if (IsConnected)
              {
                // Cancelling is allowed only when the last issued low-level command (kcIssued) is
                // one of the listed ones. For any other command the result stays false and no
                // error is set.
                switch (kcIssued)
                {
                  case KnownCommands.ST:
                  case KnownCommands.TO:
                  case KnownCommands.IV:
                  case KnownCommands.WC:
                  case KnownCommands.CL:
                  case KnownCommands.RS:
                  case KnownCommands.W1:
                  case KnownCommands.S1:
                  case KnownCommands.PN:
                    {
                      blIsValid = true;
                    }
                    break;
                }
              }
              else
              {
                eoaError = new ErrorOccurredEventArgs(1038, Resources.CANCEL_ERROR);
              }
            }
            break;

          case CommandType.UpdateFirmware:
            {
              // The firmware target in cmdArgs[0] must be this controller's model, and cmdArgs[1]
              // must name an existing folder that is neither hidden nor system. Otherwise, when
              // busy or for another model, the result is false with no error.
              if (executingCommand == CommandType.None && (SupportedModel)cmdArgs[0] == SupportedModel.GSR50_DL)
              {
                var di = new DirectoryInfo((string)cmdArgs[1]);
                eoaError = (di.Exists && ((di.Attributes & FileAttributes.Hidden) == 0) &&
                            ((di.Attributes & FileAttributes.System) == 0))
                    ? null
                    : new ErrorOccurredEventArgs(1075, Resources.FOLDER_EXIST_ERROR);
                blIsValid = (eoaError == null);
              }
            }
            break;

          case CommandType.ExerciseMotor:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1070, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.ExerciseSolenoid:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1071, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.ExtractDeviceLog:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1076, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.GetNoteSignature:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1063, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.ExtractTransactions:
            {
              if (executingCommand != CommandType.None)
              {
                eoaError = new ErrorOccurredEventArgs(1039, Resources.CTRL_BUSY);
              }

              blIsValid = (eoaError == null);
            }
            break;

          case CommandType.SelfAudit:
            {
              if (executingCommand == CommandType.None)
              {
                // cmdArgs[0] must be a CashUnitPosition, and a cash unit must exist at that
                // position. A null cashUnits list is treated like a missing unit.
                var pos = (CashUnitPosition) cmdArgs[0];

                if ((cashUnits == null) || (cashUnits.Where(c => c.Position == pos).Count() == 0))
                  eoaError = new ErrorOccurredEventArgs(1066, Resources.UNIT_STATE);
              }
              else
              {
                eoaError = new ErrorOccurredEventArgs(1066, Resources.CTRL_BUSY);
              }
              blIsValid = (eoaError == null);
            }
            break;

          // Log archiving and clearing skip the busy check and pass in both connected and
          // disconnected states.
          case CommandType.ArchiveLogs:
          case CommandType.ClearLogs:
            blIsValid = true;
            break;
        }

      }
      else if (((cmdType == CommandType.Connect) || (cmdType == CommandType.Disconnect) || (cmdType == CommandType.Reconnect)) || ((cmdType == CommandType.ClearLogs) || (cmdType == CommandType.ArchiveLogs)))
      {
        blIsValid = true;
      }
      else
      {
        eoaError = new ErrorOccurredEventArgs(1025, Resources.NO_CONNECTION_ERROR);
      }
      eoa = eoaError;
      return blIsValid;
    }

    #endregion
    #endregion
    #endregion

    #endregion
  }
}
