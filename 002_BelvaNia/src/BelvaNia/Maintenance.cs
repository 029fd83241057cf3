/*
 * Exposes a COM-creatable maintenance object that opens a SQLite database next to the library,
 * picks table-name suffixes from the thread culture, and collects entries and errors from device
 * log folders. Init must run first: it fixes the model, the connection, the packed database
 * version and the level driver, and both log methods branch on the model it stores. Each log
 * method reads control-library logs first, adds the output of the model's own parsers and sorts
 * the merged list by time. Exceptions are caught in every method and reported through
 * ErrorOccurred with a numeric code instead of reaching the caller.
 */
namespace BelvaNia {
    using DLib;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Threading;

    [ ComVisible( true ), Guid( "B71B048D-2A7A-4D5E-9427-9394A23F6647" ), ProgId( "BelvaNia.Maintenance" ), ComSourceInterfaces( typeof( IMaintenanceEvents ) ) ]
    public partial class Maintenance : IMaintenance {
        /// <summary>
        /// Raised through InvokeErrorEvent with one of the ERROR_ codes below and the exception
        /// text; COM clients receive it through the IMaintenanceEvents source interface declared on
        /// the class.
        /// </summary>
        public event ErrorOccurredDelegate ErrorOccurred;

        public event LogParseProgressDelegate LogParseProgress;

        /// <summary>
        /// Despite its name this is a SQLite connection; the first Init call creates and opens it,
        /// and its being non-null is what stops later Init calls from repeating the setup.
        /// </summary>
        private SQLiteConnection oleDBConnection;

        private string[] knownCommands = { "$$", "RT", "HT", "ST", "LD", "LE", "EK", "ID", "FP", "CR", "SI", "IC", "SB", "SG", "SN", "PI", "LG", "SY", "MR", "JR", "RJ", "SO", "SC", "TO", "IV", "DP", "BK", "WC", "CL", "RS", "DB", "W1", "S1" };

        private List<uint> availableDenominations = new List<uint>();

        private SupportedModel currentModel;

        private IDLevel dLevel;

        private CashUnitPosition[] unitPositions;

        private long lDatabaseVersion;

        /// <summary>
        /// Suffix appended to the names of localized tables; it stays empty for cultures starting
        /// with "en" and is reset to empty when any of the seven required suffixed tables is
        /// missing.
        /// </summary>
        private string strTabSuffix = string.Empty;

        /// <summary>
        /// Filled once by FillModelIDs on the first Init call; it stays null if Init has never run.
        /// </summary>
        private Dictionary<SupportedModel, int> modelIDs;

        private Dictionary<string, int> sensorStateNames;

        private Dictionary<string, int> sensorMaintNames;

        private Dictionary<string, int> sensorLevelNames;

        private Dictionary<string, List<int>> sensorJamMaps;

        private Dictionary<string, int> motorStateNames;

        private Dictionary<string, int> solenoidStateNames;

        private Dictionary<string, string> errorCategories;

        private Dictionary<ushort, string> eventDescriptions;

        private const long CU_PARTS_MAP_VERSION = 200701L;

        /// <summary>
        /// Codes passed as the first argument of ErrorOccurredEventArgs, one per failing operation;
        /// 20300 is shared by the constructor and Init.
        /// </summary>
        private const ushort ERROR_CREATE_INSTANCE = 20300;
        private const ushort ERROR_MAINT_STAT_EXCEPTION = 20301;
        private const ushort ERROR_GET_ERROR_INFO_EXCEPTION = 20302;
        private const ushort ERROR_GET_PART_INFO_EXCEPTION = 20303;
        private const ushort ERROR_GET_PARTS_INFO_EXCEPTION = 20304;
        private const ushort ERROR_GET_FRU_INFO_EXCEPTION = 20305;
        private const ushort ERROR_GET_FRUS_INFO_EXCEPTION = 20306;
        private const ushort ERROR_GET_LOG_ERRORS_EXCEPTION = 20307;
        private const ushort ERROR_GET_LOG_ENTRIES_EXCEPTION = 20308;
        private const ushort ERROR_GET_ERROR_LIST_EXCEPTION = 20309;
        private const ushort ERROR_GET_DB_VERSION_EXCEPTION = 20310;

        private const uint RESULT_TYPE_INFO = 7u;
        private const uint RESULT_TYPE_CMD = 8u;
        private const uint RESULT_TYPE_EVNT = 22u;

        /// <summary>
        /// COM activation uses this constructor, which sets no model, database or driver, so Init
        /// has to be called before anything that depends on them.
        /// </summary>
        public Maintenance() {
        }

        /// <summary>
        /// Init already catches its own exceptions, so this handler is reached only if the error
        /// report raised inside Init itself throws.
        /// </summary>
        public Maintenance(SupportedModel model) {
            try {
                Init(model);
            }
            catch(Exception ex) {
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_CREATE_INSTANCE, string.Format("{0} {1}", ex.Message, oleDBConnection.State.ToString()), 0));
            }
        }

        /// <summary>
        /// Sets the cash-unit layout for the given model, then, on the first call only, opens the
        /// database, chooses the table suffix, reads the version and creates the level driver.
        /// </summary>
        public void Init(SupportedModel model) {
            try {
                switch(model) {
                case SupportedModel.GSR50_DL:
                    // The unit layout is replaced on every call, even after the connection exists;
                    // only the GSR50_DL layout also fills the event descriptions.
                    unitPositions = new List<CashUnitPosition> { CashUnitPosition.Stacker1F, CashUnitPosition.Stacker1R, CashUnitPosition.Stacker2F, CashUnitPosition.Stacker2R, CashUnitPosition.Stacker3F, CashUnitPosition.Stacker3R, CashUnitPosition.Cassette1, CashUnitPosition.Cassette2, CashUnitPosition.CashBox1, CashUnitPosition.CashBox2, CashUnitPosition.ExceptBox1, CashUnitPosition.ExceptBox2, CashUnitPosition.Cassette3, CashUnitPosition.CashBox3}.ToArray();
                    FillEventDictionary();
                    break;
                case SupportedModel.G60_DL:
                    unitPositions = new List<CashUnitPosition> { CashUnitPosition.Stacker1, CashUnitPosition.Stacker2, CashUnitPosition.Stacker3, CashUnitPosition.Stacker4, CashUnitPosition.Cassette1, CashUnitPosition.Cassette2, CashUnitPosition.CashBox}.ToArray();
                    break;
                case SupportedModel.G960_DL:
                    unitPositions = new List<CashUnitPosition> { CashUnitPosition.Cassette1, CashUnitPosition.Cassette2, CashUnitPosition.Cassette3, CashUnitPosition.Cassette4, CashUnitPosition.CassetteA, CashUnitPosition.RejectA, CashUnitPosition.RejectB, CashUnitPosition.RejectC, CashUnitPosition.CashBox}.ToArray();
                    break;
                }
                // Later calls skip this block, so currentModel, dLevel and modelIDs keep the
                // values from the first call; this also keeps FillModelIDs from adding the same
                // keys twice, which Dictionary.Add would reject.
                if(oleDBConnection == null) {
                    FillModelIDs();
                    currentModel = model;
                    // The database file is expected in the folder of the assembly that defines
                    // Control, not in the current directory.
                    string strDBFile = System.IO.Path.Combine(new FileInfo(typeof(Control).Assembly.Location).DirectoryName, "PELVEREXMaintenance.db");
                    oleDBConnection = new SQLiteConnection(string.Format("Data Source={0}", strDBFile));
                    oleDBConnection.Open();
                    if(oleDBConnection.State == ConnectionState.Open) {
                        // Localized tables are looked up only for cultures whose name does not
                        // start with "en".
                        if(!Thread.CurrentThread.CurrentCulture.Name.StartsWith("en")) {
                            try {
                                List<string> lstTables = new List<string>();
                                // For culture "fr-FR" the suffix becomes "FR"; the invariant
                                // culture has an empty name, so Substring throws, the empty catch
                                // swallows it and the suffix stays empty.
                                strTabSuffix = Thread.CurrentThread.CurrentCulture.Name.Substring(0, 2).ToUpper();
                                using(SQLiteCommand cmdListTables = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type = 'table'", oleDBConnection)) {
                                    SQLiteDataReader drTables = cmdListTables.ExecuteReader();
                                    while(drTables.Read()) {
                                        lstTables.Add(Convert.ToString(drTables[0]));
                                    }
                                    drTables.Close();
                                }
                                // All seven suffixed tables must exist, so a partial translation
                                // falls back to the unsuffixed names for every table rather than
                                // mixing suffixed and unsuffixed ones.
                                if(!lstTables.Contains(string.Format("UnitSettings{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("RecoverySteps{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("UnitFRUs{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("UnitParts{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("UnitErrorsBV{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("UnitErrorsHW{0}", strTabSuffix)) ||
                                    !lstTables.Contains(string.Format("UnitErrorsSP{0}", strTabSuffix))) {
                                    strTabSuffix = string.Empty;
                                }
                            }
                            catch {
                            }
                        }
                        // An empty version (no row, or a failed query) or one with fewer than four
                        // parts makes the conversion or the indexing throw, so the outer catch
                        // reports ERROR_CREATE_INSTANCE and the parts map, error categories and
                        // driver below are skipped.
                        string[] arrDBVersion = GetDatabaseVersion().Split('.');
                        lDatabaseVersion = (Convert.ToUInt16(arrDBVersion[0]) * 100000) + (Convert.ToUInt16(arrDBVersion[1]) * 1000) + (Convert.ToUInt16(arrDBVersion[2]) * 100) + Convert.ToUInt16(arrDBVersion[3]);
                        DownloadPartsMap();
                        ExtractErrorCategories();
                    }
                    else {
                        InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_CREATE_INSTANCE, Properties.Resources.CANNOT_OPEN_CONNECTION, 0));
                    }
                    // This switch uses currentModel, which was set from the model passed to the
                    // first call; any model other than the three DL ones leaves dLevel null.
                    switch(currentModel) {
                    case SupportedModel.GSR50_DL:
                        dLevel = new Gsr50DLevelDriver();
                        break;
                    case SupportedModel.G960_DL:
                        dLevel = new G960DLevelDriver();
                        break;
                    case SupportedModel.G60_DL:
                        dLevel = new G60DLevelDriver();
                        break;
                    }
                }
            }
            catch(Exception ex) {
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_CREATE_INSTANCE, string.Format("{0} {1}", ex.Message, oleDBConnection != null ? oleDBConnection.State.ToString() : string.Empty), 0));
            }
        }

        public SupportedModel SelectedModel {
            get {
                return currentModel;
            }
        }

        /// <summary>
        /// The DL and SP variants of the same unit share an ID (GSR50_DL and GSR50_SP both map to
        /// 6, G960_DL and G960_SP to 11), so both variants get the same numeric model value.
        /// </summary>
        private void FillModelIDs() {
            modelIDs = new Dictionary<SupportedModel, int>();
            modelIDs.Add(SupportedModel.None, 0);
            modelIDs.Add(SupportedModel.G60_SP, 1);
            modelIDs.Add(SupportedModel.G600_SP, 2);
            modelIDs.Add(SupportedModel.G750_SP, 3);
            modelIDs.Add(SupportedModel.F56_F53_SP, 4);
            modelIDs.Add(SupportedModel.F510_SP, 5);
            modelIDs.Add(SupportedModel.GSR50_SP, 6);
            modelIDs.Add(SupportedModel.Cashlogy1000, 7);
            modelIDs.Add(SupportedModel.GSR50_DL, 6);
            modelIDs.Add(SupportedModel.G60_DL, 1);
            modelIDs.Add(SupportedModel.CX25, 8);
            modelIDs.Add(SupportedModel.V2Eagle, 9);
            modelIDs.Add(SupportedModel.G730_SP, 10);
            modelIDs.Add(SupportedModel.G960_SP, 11);
            modelIDs.Add(SupportedModel.G960_DL, 11);
            modelIDs.Add(SupportedModel.CR100, 12);
        }

        /// <summary>
        /// Reads VersionNumber from the first row as text; the result is empty when there is no
        /// connection, no row or a query error, and only the error case is also reported, with
        /// ERROR_GET_DB_VERSION_EXCEPTION.
        /// </summary>
        public string GetDatabaseVersion() {
            string strDBVersion = string.Empty;
            try {
                if(oleDBConnection != null) {
                    SQLiteCommand cmdDBversion = new SQLiteCommand("SELECT VersionNumber FROM DatabaseVersion;", oleDBConnection);
                    SQLiteDataReader drDBversion = cmdDBversion.ExecuteReader();
                    if(drDBversion.Read()) {
                        strDBVersion = Convert.ToString(drDBversion[0]);
                    }
                    drDBversion.Close();
                }
            }
            catch(Exception ex) {
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_GET_DB_VERSION_EXCEPTION, ex.Message, 0));
            }
            return strDBVersion;
        }

        /// <summary>
        /// Returns only entries that carry an error code, sorted by time; lFromTicks and lToTicks
        /// default to 0 and are passed unchanged to every parser.
        /// </summary>
        public LogFileErrorInfo[] GetLogErrors(string strLogFolderPath, long lFromTicks = 0, long lToTicks = 0) {
            List<LogFileErrorInfo> lstRetVal = new List<LogFileErrorInfo>();
            List<LogFileEntryInfo> lstParsedEntries = new List<LogFileEntryInfo>();
            try {
                Settings liFFSettings = new Settings();
                string strControlLibFolderPath = strLogFolderPath;
                // When the given folder holds no ControlLibLog*.dat file, control-library logs are
                // read from a fixed folder under CommonApplicationData, while the model's own logs
                // are still read from the given folder.
                if(new DirectoryInfo(strLogFolderPath).GetFiles("ControlLibLog*.dat").Count() == 0) {
                    strControlLibFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\");
                }
                lstParsedEntries.AddRange(GetParsedControlLogEntries(strControlLibFolderPath, lFromTicks, lToTicks));
                // SP models get their errors directly from GetServiceErrorCodes, CDM first and
                // then CIM; every other model parses full entries and filters them below, and a
                // model with no case here contributes only control-library entries.
                switch(currentModel) {
                case SupportedModel.G60_SP:
                case SupportedModel.G600_SP:
                case SupportedModel.G750_SP:
                case SupportedModel.F56_F53_SP:
                case SupportedModel.F510_SP:
                case SupportedModel.GSR50_SP:
                case SupportedModel.G730_SP:
                case SupportedModel.G960_SP:
                    lstRetVal.AddRange(GetServiceErrorCodes(strLogFolderPath, ServiceType.CDM, lFromTicks, lToTicks, true));
                    lstRetVal.AddRange(GetServiceErrorCodes(strLogFolderPath, ServiceType.CIM, lFromTicks, lToTicks, false));
                    break;
                case SupportedModel.GSR50_DL:
                case SupportedModel.G60_DL:
                case SupportedModel.G960_DL:
                    lstParsedEntries.AddRange(GetParsedLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    lstParsedEntries.AddRange(GetParsedFWLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    break;
                case SupportedModel.V2Eagle:
                    lstParsedEntries.AddRange(GetParsedCCTalkLogEntries(strLogFolderPath, "V2EagleLog*.dat", "V2E", lFromTicks, lToTicks));
                    break;
                case SupportedModel.CR100:
                    lstParsedEntries.AddRange(GetParsedCCTalkLogEntries(strLogFolderPath, "CR100Log*.dat", "CR100", lFromTicks, lToTicks));
                    break;
                case SupportedModel.CX25:
                    lstParsedEntries.AddRange(GetParsedCXLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    break;
                }
                if(lstParsedEntries != null && lstParsedEntries.Count > 0) {
                    // An entry counts as an error only when its header has a non-empty ErrorCode;
                    // its header fields are copied into a new LogFileErrorInfo.
                    lstRetVal.AddRange(lstParsedEntries.Where(p => !string.IsNullOrEmpty(p.HeaderInfo.ErrorCode)).Select(p => new LogFileErrorInfo() { WFSCommand = p.HeaderInfo.WFSCommand, TimeStamp = p.HeaderInfo.TimeStamp, Service = p.HeaderInfo.Service, ErrorCode = p.HeaderInfo.ErrorCode, Error = p.HeaderInfo.Error }));
                }
                // OrderBy is stable, so entries with equal timestamps keep the order in which
                // their sources were added.
                lstRetVal = lstRetVal.OrderBy(t => t.TimeStamp).ToList();
            }
            catch(Exception ex) {
                // A folder that does not exist makes GetFiles throw, so the caller gets an empty
                // array and this event; a failure during parsing returns the errors collected so
                // far, unsorted.
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_GET_LOG_ERRORS_EXCEPTION, ex.Message, 0));
            }
            return lstRetVal.ToArray();
        }

        /// <summary>
        /// Same folder fallback and model dispatch as GetLogErrors, but every parsed entry is kept,
        /// errors or not.
        /// </summary>
        public LogFileEntryInfo[] GetLogEntries(string strLogFolderPath, long lFromTicks = 0, long lToTicks = 0) {
            List<LogFileEntryInfo> lstRetVal = new List<LogFileEntryInfo>();
            try {
                Settings liFFSettings = new Settings();
                string strControlLibFolderPath = strLogFolderPath;
                if(new DirectoryInfo(strLogFolderPath).GetFiles("ControlLibLog*.dat").Count() == 0) {
                    strControlLibFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\");
                }
                lstRetVal.AddRange(GetParsedControlLogEntries(strControlLibFolderPath, lFromTicks, lToTicks));
                switch(currentModel) {
                case SupportedModel.G60_SP:
                case SupportedModel.G600_SP:
                case SupportedModel.G750_SP:
                case SupportedModel.F56_F53_SP:
                case SupportedModel.F510_SP:
                case SupportedModel.GSR50_SP:
                case SupportedModel.G730_SP:
                case SupportedModel.G960_SP:
                    // SP models read the CDM and then the CIM service logs through the generic
                    // parser, whose type arguments give each service its command and message
                    // types.
                    lstRetVal.AddRange(GetParsedLogEntries<WFSImplementation.WFSCDM.CDMInfoCommands, WFSImplementation.WFSCDM.CDMExecuteCommands, WFSImplementation.WFSCDM.CDMMessages>(strLogFolderPath, lFromTicks, lToTicks, ServiceType.CDM, true));
                    lstRetVal.AddRange(GetParsedLogEntries<WFSImplementation.WFSCIM.CIMInfoCommands, WFSImplementation.WFSCIM.CIMExecuteCommands, WFSImplementation.WFSCIM.CIMMessages>(strLogFolderPath, lFromTicks, lToTicks, ServiceType.CIM, true));
                    break;
                case SupportedModel.GSR50_DL:
                case SupportedModel.G60_DL:
                case SupportedModel.G960_DL:
                    lstRetVal.AddRange(GetParsedLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    lstRetVal.AddRange(GetParsedFWLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    break;
                case SupportedModel.V2Eagle:
                    lstRetVal.AddRange(GetParsedCCTalkLogEntries(strLogFolderPath, "V2EagleLog*.dat", "V2E", lFromTicks, lToTicks));
                    break;
                case SupportedModel.CR100:
                    lstRetVal.AddRange(GetParsedCCTalkLogEntries(strLogFolderPath, "CR100Log*.dat", "CR100", lFromTicks, lToTicks));
                    break;
                case SupportedModel.CX25:
                    lstRetVal.AddRange(GetParsedCXLogEntries(strLogFolderPath, lFromTicks, lToTicks));
                    break;
                }
                // Sorts by timestamp and, within the same timestamp, by Service in descending
                // order; ties beyond that keep their insertion order.
                lstRetVal = lstRetVal.OrderBy(t => t.HeaderInfo.TimeStamp).ThenByDescending(t => t.HeaderInfo.Service).ToList();
            }
            catch(Exception ex) {
                // As in GetLogErrors, any entries gathered before the failure are still returned,
                // unsorted.
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_GET_LOG_ENTRIES_EXCEPTION, ex.Message, 0));
            }
            return lstRetVal.ToArray();
        }
    }
}
