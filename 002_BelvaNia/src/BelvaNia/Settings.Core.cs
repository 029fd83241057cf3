/*
 * Holds a device's configurable settings in one string-keyed dictionary that scripts and COM
 * clients read and write dynamically, and moves those values to and from their stores for the
 * selected model. Init picks the model and fills in defaults, plus the list of names whose change
 * needs a reconnect. ReadSettings then loads values and merges them into the properties
 * dictionary: from registry and ini dictionaries for the SP models, or from model readers and XML
 * files for the others. SaveSettings and SaveSetting route changed entries back to their store and
 * raise ServiceRestartRequired when a change needs the service reopened. Failures in these calls
 * are caught, kept as a code and message, raised through ErrorOccurred, and reported as a false
 * return.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Xml;

namespace BelvaNia
{
    /// <summary>
    /// Permits get and set of device settings by a friendly, dynamic interface.
    /// </summary>
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(ISettingsEvents))]
    [Guid("244A1B93-0EDC-4766-BB96-7D248300ACC1")]
    [ProgId("BelvaNia.Settings")]
    public partial class Settings : DynamicObject,
        ISettings, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Dictionary containing settings elements.
        /// </summary>
        private Dictionary<string, object> properties;
        /// <summary>
        /// Dictionary containing registry settings elements.
        /// </summary>
        private Dictionary<string, object> registry;
        /// <summary>
        /// Dictionary containing ini settings elements.
        /// </summary>
        private Dictionary<string, object> ini;
        /// <summary>
        /// Model selected for setting.
        /// </summary>
        private SupportedModel model = SupportedModel.G60_SP;
        /// <summary>
        /// List containing cassette denominations' names.
        /// </summary>
        private List<string> cassetteDenominations;
        /// <summary>
        /// List containing names of properties that require restarting/reconnecting the device when changed (and the new value is not the same as the old one).
        /// </summary>
        private List<string> requiresReconnect;
        #region Error Members

        /// <summary>
        /// Represents the last error occurred while reading/saving settings.
        /// If the value is 0, there is no error.
        /// </summary>
        private ushort usLastError = 0;

        /// <summary>
        /// Error code for reading error.
        /// </summary>
        private const ushort ERROR_READ_EXCEPTION = 0x201;

        /// <summary>
        /// Error code for saving error.
        /// </summary>
        private const ushort ERROR_SAVE_EXCEPTION = 0x202;
        
        /// <summary>
        /// Represents the last error description occurred while reading/saving settings.
        /// </summary>
        private string strLastError = String.Empty;

        #endregion

        #region Registry Values

        // Define registry settings
        private const string VALIDATION_MODE = "ulValidationMode";
        /// <summary>
        /// SaveSettings matches this name by prefix when deciding on a restart, and for G60_SP it
        /// rewrites this value when escrow recycling is turned off.
        /// </summary>
        private const string ESCROW_POSITION = "wEscrowPosition";
        /// <summary>
        /// Matched by exact name. A changed value marks the interface for a restart, and a value of
        /// 0 triggers the G60_SP escrow position remap in SaveSettings.
        /// </summary>
        private const string RECYCLE_ESCROW = "RecycleEscrow";
        /// <summary>
        /// Feeding and storing priority names are matched with StartsWith. Any registry value whose
        /// name begins with one of these prefixes counts, and a changed value asks for a service
        /// restart.
        /// </summary>
        private const string PRIORITY_FEEDING = "bytPriorityFeeding";
        private const string PRIORITY_STORING = "bytPriorityStoring";

        #endregion

        #endregion

        #region Public Events

        /// <summary>
        /// Raised from the catch blocks of ReadSettings, ReadFeedingPriority, SaveSettings and
        /// SaveSetting with the error code, the exception message and 0L. With no subscriber, the
        /// failure is seen only through the false return.
        /// </summary>
        public event ErrorOccurredDelegate ErrorOccurred;

        /// <summary>
        /// Raised with null event arguments after a save in which a restart-relevant value changed
        /// or any ini value was written. Saves that change nothing restart-relevant do not raise
        /// it.
        /// </summary>
        public event ServiceRestartRequiredDelegate ServiceRestartRequired;

        #endregion

        #region Constructor/destructor

        /// <summary>
        /// Default public constructor.
        /// </summary>
        public Settings()
        {
            // Initialize dictionaries
            properties = new Dictionary<string, object>();
            // registry and ini are not created here and stay null until something assigns them.
            // The SP branches of the save methods throw a not-loaded error while either is null.
            cassetteDenominations = new List<string>();
            requiresReconnect = new List<string>();
        }

        /// <summary>
        /// Destructor which clears collections and calls Settings.Dispose().
        /// </summary>
        ~Settings()
        {
            // Clear dictionaries
            Dispose();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clears the dictionaries. Disposes object.
        /// </summary>
        public void Dispose()
        {
            // Only these three collections are dropped; registry, ini and the model are kept.
            // Afterwards, members that use properties without a null check, such as
            // CurrentSettings and TryGetMember, throw NullReferenceException until Init or
            // ReadFeedingPriority recreates the dictionary.
            properties = null;
            cassetteDenominations = null;
            requiresReconnect = null;
        }

        #region Initialization

        /// <summary>
        /// Sets the model that every later switch branches on and starts over with empty
        /// properties, denominations and reconnect lists, so calling it again discards all loaded
        /// values. It has to run before ReadSettings for any model other than the default G60_SP.
        /// </summary>
        public void Init(SupportedModel model)
        {
            this.model = model;

            // Initialize dictionaries
            properties = new Dictionary<string, object>();
            // These are recreated here, so Init also works after Dispose has set them to null.
            cassetteDenominations = new List<string>();
            requiresReconnect = new List<string>();

            // Only the DL, V2Eagle, CR100 and Cashlogy1000 models have a case. For the SP models,
            // properties and requiresReconnect stay empty here: their values come from the
            // registry and ini dictionaries in ReadSettings, and their restart decision in the
            // save methods uses fixed value names rather than requiresReconnect.
            switch (this.model)
            {
                #region GSR50_DL
                // These names are compared as exact, case-sensitive strings against
                // SettingEntry.Name in the DL save branches. A changed value under any of them
                // makes the save raise ServiceRestartRequired.
                case SupportedModel.GSR50_DL:
                    requiresReconnect.Add("MaxUnrecognized");
                    requiresReconnect.Add("MaxDenominations");
                    requiresReconnect.Add("PickRetry");
                    requiresReconnect.Add("EscrowPosition");
                    requiresReconnect.Add("RecycleEscrow");
                    requiresReconnect.Add("PolymerSkipLength");
                    requiresReconnect.Add("SanityCheck");
                    requiresReconnect.Add("CheckRemainingMedia");
                    requiresReconnect.Add("DispenseControl");
                    InitSettingsGSR50DL();
                    break;
                #endregion
                #region G60_DL
                case SupportedModel.G60_DL:
                    requiresReconnect.Add("MaxUnrecognized");
                    requiresReconnect.Add("MaxDenominations");
                    requiresReconnect.Add("PickRetry");
                    requiresReconnect.Add("InsertionSlotRetry");
                    requiresReconnect.Add("EscrowPosition");
                    requiresReconnect.Add("RecycleEscrow");
                    requiresReconnect.Add("PolymerSkipLength");
                    requiresReconnect.Add("PerformRollerWinding");
                    requiresReconnect.Add("ReduceStackerSpeed");
                    InitSettingsG60DL();
                    break;
                #endregion
                #region G960_DL
                case SupportedModel.G960_DL:
                    requiresReconnect.Add("MaxUnrecognized");
                    requiresReconnect.Add("MaxDenominations");
                    requiresReconnect.Add("ForbidRetry");
                    requiresReconnect.Add("NoShutterControl");
                    requiresReconnect.Add("Roll3Use");
                    requiresReconnect.Add("SafeThickness");
                    InitSettingsG960DL();
                    break;
                #endregion
                #region V2Eagle
                // For V2Eagle and CR100, only COMName (and Interface on V2Eagle) forces a
                // reconnect. Changes to other entries save without a restart event.
                case SupportedModel.V2Eagle:
                    requiresReconnect.Add("COMName");
                    requiresReconnect.Add("Interface");
                    InitSettingsV2Eagle();
                    break;
                #endregion
                #region CR100
                case SupportedModel.CR100:
                    requiresReconnect.Add("COMName");
                    InitSettingsCR100();
                    break;
                #endregion
                #region Cashlogy1000
                // Cashlogy1000 adds no reconnect names, so in its save branch requiresReconnect
                // never sets the restart flag.
                case SupportedModel.Cashlogy1000:
                    InitSettingsCashlogy1000();
                    break;
                    #endregion
            }
        }

        #endregion

        #region Get Settings

        /// <summary>
        /// Reports the model last passed to Init, or G60_SP when Init has not been called.
        /// </summary>
        public SupportedModel SelectedModel
        {
            get
            {
                return model;
            }
        }

        /// <summary>
        /// Returns true when the read finished without an exception. The model switch fills that
        /// model's stores; then, when registry is non-null, a copy of it replaces properties
        /// completely, and ini entries are added on top. Any exception, including a missing key or
        /// a file error inside a model reader, is caught and becomes ERROR_READ_EXCEPTION plus an
        /// ErrorOccurred event.
        /// </summary>
        public bool ReadSettings()
        {
            // Cleared on each call so the return value reflects only this read. strLastError is
            // not cleared and keeps the previous message.
            usLastError = 0;
            try
            {
                // Starts empty on every read, so entries from an earlier read do not carry over.
                cassetteDenominations = new List<string>();
                switch (model)
                {
                    #region G60SP
                    // The registry reader runs before the ini reader because the ini file path
                    // comes from registry["location"]. If that key is absent, the indexer throws
                    // KeyNotFoundException and the whole read fails with ERROR_READ_EXCEPTION.
                    case SupportedModel.G60_SP:
                        {
                            ReadSettingsG60SP();

                            // Get values from ini file
                            ReadIniG60(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region G600SP
                    case SupportedModel.G600_SP:
                        {
                            ReadSettingsG600SP();

                            // Get values from ini file
                            ReadIniG600SP(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region G750SP
                    case SupportedModel.G750_SP:
                        {
                            ReadSettingsG750();

                            // Get values from ini file
                            ReadIniG750(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region G730SP
                    case SupportedModel.G730_SP:
                        {
                            ReadSettingsG730();

                            // Get values from ini file
                            ReadIniG730(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region G960SP
                    case SupportedModel.G960_SP:
                        {
                            ReadSettingsG960SP();

                            // Get values from ini file
                            ReadIniG960SP(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region GSR50SP
                    case SupportedModel.GSR50_SP:
                        {
                            ReadSettingsGSR50SP();

                            // Get values from ini file
                            ReadIniGSR50SP(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region F56SP
                    // F56_F53_SP and F510_SP share the F56 reader pair.
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        {
                            ReadSettingsF56SP();

                            // Get values from ini file
                            ReadIniF56SP(registry["location"].ToString());

                            break;
                        }
                    #endregion
                    #region G60DL
                    // The DL, V2Eagle, CR100 and Cashlogy1000 readers take no ini path; they load
                    // from their own stores.
                    case SupportedModel.G60_DL:
                        {
                            ReadSettingsG60DL();
                            break;
                        }
                    #endregion
                    #region G960DL

                    case SupportedModel.G960_DL:
                        {
                            ReadSettingsG960DL();
                            break;
                        }
                    #endregion
                    #region GSR50DL
                    case SupportedModel.GSR50_DL:
                        {
                            ReadSettingsGSR50DL();
                            break;
                        }
                    #endregion
                    #region V2Eagle
                    case SupportedModel.V2Eagle:
                        {
                            ReadSettingsV2Eagle();
                            break;
                        }
                    #endregion
                    #region CR100
                    case SupportedModel.CR100:
                        {
                            ReadSettingsCR100();
                            break;
                        }
                    #endregion
                    #region Cashlogy1000
                    case SupportedModel.Cashlogy1000:
                        {
                            ReadSettingsCashlogy1000();
                            break;
                        }
                    #endregion
                }

                // Get values from registry
                if (registry != null)
                {
                    // ToDictionary builds a new dictionary, so later edits to properties do not
                    // reach registry until a save copies them across. It also replaces whatever
                    // properties held after the model reader ran.
                    properties = registry.ToDictionary(entry => entry.Key, entry => entry.Value);
                }
                // Get values from ini file
                if (ini != null)
                {
                    foreach (KeyValuePair<string, object> pair in ini)
                    {
                        // Add throws ArgumentException for a key already present, so a name found
                        // in both registry and ini ends the read with ERROR_READ_EXCEPTION. When
                        // registry is null, ini entries are added to whatever properties already
                        // holds.
                        properties.Add(pair.Key, pair.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = ERROR_READ_EXCEPTION;
                strLastError = ex.Message;
                // Read errors carry 0L as the third event argument.
                InvokeErrorEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0L));
            }

            return (usLastError == 0);
        }

        /// <summary>
        /// Merges feeding priorities into properties without a full read. It recreates properties
        /// and the denomination list when they are null, such as after Dispose, so it can run on
        /// its own. Models without a case, such as G60_DL, GSR50_DL, V2Eagle, CR100 and
        /// Cashlogy1000, leave priorities empty, change nothing and return true.
        /// </summary>
        internal bool ReadFeedingPriority()
        {
            usLastError = 0;
            try
            {
                Dictionary<string, object> priorities = new Dictionary<string, object>();
                if (properties == null)
                {
                    properties = new Dictionary<string, object>();
                }
                if (cassetteDenominations == null)
                {
                    cassetteDenominations = new List<string>();
                }

                switch (model)
                {
                    case SupportedModel.G60_SP:
                        {
                            priorities = ReadFeedingPrioritiesG60SP();
                            break;
                        }
                    case SupportedModel.G600_SP:
                        {
                            priorities = ReadFeedingPrioritiesG600SP();
                            break;
                        }
                    case SupportedModel.G750_SP:
                        {
                            priorities = ReadFeedingPrioritiesG750();
                            break;
                        }
                    case SupportedModel.G730_SP:
                        {
                            priorities = ReadFeedingPrioritiesG730();
                            break;
                        }
                    case SupportedModel.G960_SP:
                        {
                            priorities = ReadFeedingPrioritiesG960SP();
                            break;
                        }
                    case SupportedModel.GSR50_SP:
                        {
                            priorities = ReadFeedingPrioritiesGSR50SP();
                            break;
                        }
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        {
                            priorities = ReadFeedingPrioritiesF56SP();
                            break;
                        }
                    case SupportedModel.G960_DL:
                        {
                            priorities = ReadFeedingPrioritiesG960DL();
                            break;
                        }
                }

                if (priorities.Count > 0)
                {
                    // Existing keys are overwritten and new ones added. For example, a priority
                    // already loaded by ReadSettings takes the newly read value, while all other
                    // properties stay untouched.
                    foreach (KeyValuePair<string, object> pair in priorities)
                    {
                        if (!properties.ContainsKey(pair.Key))
                        {
                            properties.Add(pair.Key, pair.Value);
                        }
                        else
                        {
                            properties[pair.Key] = pair.Value;
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                usLastError = ERROR_READ_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0L));
            }

            return (usLastError == 0);
        }

        #endregion

        #region Save Settings

        /// <summary>
        /// Applies a batch of entries and writes them to the model's store. For the SP models, each
        /// entry updates properties and then whichever of registry or ini holds the name, with
        /// registry taking precedence; names in neither change only properties. Registry and ini
        /// are then each written once, and only if something was routed to them. For the other
        /// models every entry goes into properties and the model's save routine runs
        /// unconditionally. Any caught exception becomes ERROR_SAVE_EXCEPTION and a false return.
        /// </summary>
        public bool SaveSettings(SettingEntry[] settings)
        {
            usLastError = 0;
            try
            {
                // The three flags are: registry write needed, service restart needed and ini write
                // needed. An ini write always implies a restart at the end.
                bool bRegistryChanged = false;
                bool bInterfaceUpdated = false;
                bool bIniChanged = false;


                switch (model)
                {
                    case SupportedModel.G60_SP:
                    case SupportedModel.G600_SP:
                    case SupportedModel.G750_SP:
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                    case SupportedModel.GSR50_SP:
                    case SupportedModel.G730_SP:
                    case SupportedModel.G960_SP:
                        {
                            #region G60SP, GSR50SP, F56/F53SP
                            // Both dictionaries must be non-null; otherwise the not-loaded
                            // resource message is thrown and caught below as a save error, with
                            // nothing written.
                            if (registry == null || ini == null)
                            {
                                throw new Exception(Properties.Resources.SETTING_NOT_LOADED_ERROR);
                            }

                            // Set loaded settings in properties
                            foreach (SettingEntry setting in settings)
                            {
                                // properties is updated first for every entry, even one that
                                // matches neither store, so the dynamic view shows the new value
                                // even when nothing is persisted for it.
                                properties[setting.Name] = setting.Value;

                                if (registry.ContainsKey(setting.Name))
                                {
                                    if (setting.Name.Equals(VALIDATION_MODE) || setting.Name.Equals(RECYCLE_ESCROW))
                                    {
                                        // Values are compared by their ToString forms, so a stored
                                        // string "1" and a new int 1 count as equal and do not
                                        // request a restart. The OR keeps the flag set once any
                                        // entry has changed.
                                        bInterfaceUpdated = bInterfaceUpdated || !registry[setting.Name].ToString().Equals(setting.Value.ToString());
                                    }
                                    else if (setting.Name.StartsWith(PRIORITY_FEEDING) || setting.Name.StartsWith(PRIORITY_STORING))
                                    {
                                        // StartsWith lets any name that extends the priority
                                        // prefixes match, so each such entry is compared
                                        // separately.
                                        bInterfaceUpdated = bInterfaceUpdated || !registry[setting.Name].ToString().Equals(setting.Value.ToString());
                                    }
                                    else if (setting.Name.StartsWith(ESCROW_POSITION))
                                    {
                                        bInterfaceUpdated = bInterfaceUpdated || !registry[setting.Name].ToString().Equals(setting.Value.ToString());
                                    }

                                    // Convert.ToInt32 accepts numeric values and numeric text; a
                                    // value it cannot convert throws and fails the whole save.
                                    // Only G60_SP has a case in the inner switch, so other SP
                                    // models keep their escrow position unchanged.
                                    if (setting.Name.Equals(RECYCLE_ESCROW) && Convert.ToInt32(setting.Value) == 0)
                                    {
                                        switch (model)
                                        {
                                            case SupportedModel.G60_SP:
                                                {
                                                    // Worked example: with wEscrowPosition stored as "4"
                                                    // and RecycleEscrow set to 0, the position becomes
                                                    // "8"; "1" becomes "9"; any other position becomes
                                                    // "0". The new value is a string, and registry must
                                                    // already hold wEscrowPosition or the indexer
                                                    // throws. A later entry in the same batch that sets
                                                    // wEscrowPosition replaces the remapped value.
                                                    if (registry[ESCROW_POSITION].ToString().Equals((4).ToString()))
                                                    {
                                                        // CF position is set to 'shift' 
                                                        registry[ESCROW_POSITION] = (8).ToString();
                                                    }
                                                    else if (registry[ESCROW_POSITION].ToString().Equals((1).ToString()))
                                                    {
                                                        // CF position is set to 'no hold'
                                                        registry[ESCROW_POSITION] = (9).ToString();
                                                    }
                                                    else
                                                    {
                                                        // Position is 'retract'
                                                        registry[ESCROW_POSITION] = (0).ToString();
                                                    }
                                                    break;
                                                }
                                        }
                                    }

                                    // Update registry dictionary
                                    registry[setting.Name] = setting.Value;

                                    // Simplify writing to the registry
                                    bRegistryChanged = true;
                                    // continue skips the ini check, so a name present in both
                                    // dictionaries is written to the registry only.
                                    continue;
                                }

                                // The ini change is only flagged, with no comparison to the old
                                // value, so writing an unchanged ini value still triggers a
                                // restart later.
                                if (ini.ContainsKey(setting.Name))
                                {
                                    // Update ini dictionary
                                    ini[setting.Name] = setting.Value;

                                    // Simplify writing to the ini file
                                    bIniChanged = true;
                                }
                            }

                            #endregion
                            break;
                        }
                    // For these models, entries only update properties, and the model's save
                    // routine writes them afterwards. The restart check reads
                    // properties[setting.Name] before overwriting it, so a name that properties
                    // does not already hold throws KeyNotFoundException and fails the whole save.
                    // A listed name whose ToString form changes, for example COMName from "COM1"
                    // to "COM3", sets the restart flag.
                    case SupportedModel.Cashlogy1000:
                    case SupportedModel.GSR50_DL:
                    case SupportedModel.G60_DL:
                    case SupportedModel.V2Eagle:
                    case SupportedModel.G960_DL:
                    case SupportedModel.CR100:
                        {
                            #region Cashlogy1000, GSR50DL, G60DL, G960DL, V2Eagle, CR100
                            // Set loaded settings in properties
                            foreach (SettingEntry setting in settings)
                            {
                                // Check if we need to restart the service

                                bInterfaceUpdated = (bInterfaceUpdated || (requiresReconnect.Contains(setting.Name) && properties[setting.Name].ToString() != setting.Value.ToString()));

                                // This assignment comes after the comparison so the old value is
                                // still available to it.
                                properties[setting.Name] = setting.Value;
                            }
                            #endregion
                            break;
                        }
                }

                // This second switch writes what the first one collected. For the SP models, the
                // registry and ini writers run only when their flag is set, so a batch that
                // touched only ini does not rewrite registry values; the ini path again comes from
                // registry["location"].
                switch (model)
                {
                    #region G60SP
                    case SupportedModel.G60_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsG60SP();
                            }

                            if (bIniChanged)
                            {
                                SaveIniG60(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region G600SP
                    case SupportedModel.G600_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsG600();
                            }

                            if (bIniChanged)
                            {
                                SaveIniG600(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region G750SP
                    case SupportedModel.G750_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsG750();
                            }

                            if (bIniChanged)
                            {
                                SaveIniG750(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region G730SP
                    case SupportedModel.G730_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsG730();
                            }

                            if (bIniChanged)
                            {
                                SaveIniG730(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region G960SP
                    case SupportedModel.G960_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsG960SP();
                            }

                            if (bIniChanged)
                            {
                                SaveIniG960SP(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region GSR50SP
                    case SupportedModel.GSR50_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsGSR50SP();
                            }

                            if (bIniChanged)
                            {
                                SaveIniGSR50(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region F56SP
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingsF56SP();
                            }

                            if (bIniChanged)
                            {
                                SaveIniF56SP(registry["location"].ToString());
                            }

                            break;
                        }
                    #endregion
                    #region G60DL
                    // The DL and XML-backed models always save, even for an empty settings array.
                    case SupportedModel.G60_DL:
                        {
                            SaveSettingsG60DL();
                            break;
                        }
                    #endregion
                    #region G960DL
                    case SupportedModel.G960_DL:
                        {
                            SaveSettingsG960DL();

                            break;
                        }
                    #endregion
                    #region GSR50DL
                    case SupportedModel.GSR50_DL:
                        {
                            SaveSettingsGSR50DL();
                            break;
                        }
                    #endregion
                    #region V2Eagle
                    case SupportedModel.V2Eagle:
                        {
                            SaveSettingsV2Eagle();
                            break;
                        }
                    #endregion
                    #region CR100
                    case SupportedModel.CR100:
                        {
                            SaveSettingsCR100();
                            break;
                        }
                    #endregion
                    #region Cashlogy
                    case SupportedModel.Cashlogy1000:
                        {
                            SaveSettingsCashlogy1000();
                            break;
                        }
                    #endregion
                }

                // Ini change requires reopening the interface (restart windows service)
                if (bIniChanged)
                {
                    bInterfaceUpdated = true;
                }

                // The event fires only after every writer has returned. An exception in a writer
                // skips it and reports a save error instead, although writes made before the
                // exception may already be stored.
                if (bInterfaceUpdated)
                {
                    InvokeServiceRestartRequiredEvent();
                }
            }
            catch (Exception ex)
            {
                usLastError = ERROR_SAVE_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0L));
            }

            return (usLastError == 0);
        }

        /// <summary>
        /// Single-entry form of SaveSettings that hands just this one value to the SP writers. Only
        /// validation mode, escrow recycling and priority names are compared for the restart flag
        /// here, the G60_SP escrow position remap is not applied, and the else-if gives registry
        /// precedence over ini. A name in neither dictionary updates properties only, and nothing
        /// is written for it.
        /// </summary>
        public bool SaveSetting(SettingEntry setting)
        {
            usLastError = 0;
            try
            {
                bool bRegistryChanged = false;
                bool bInterfaceUpdated = false;
                bool bIniChanged = false;

                switch (model)
            {
                case SupportedModel.G60_SP:
                case SupportedModel.G600_SP:
                case SupportedModel.G750_SP:
                case SupportedModel.F56_F53_SP:
                case SupportedModel.F510_SP:
                case SupportedModel.GSR50_SP:
                case SupportedModel.G730_SP:
                case SupportedModel.G960_SP:
                {
                        #region G60SP, GSR50SP, F56/F53SP
                        if (registry == null || ini == null)
                        {
                                throw new Exception(Properties.Resources.SETTING_NOT_LOADED_ERROR);
                        }

                        // Update properties
                        properties[setting.Name] = setting.Value;

                        if (registry.ContainsKey(setting.Name))
                        {

                            if (setting.Name.Equals(VALIDATION_MODE) || setting.Name.Equals(RECYCLE_ESCROW))
                            {
                                bInterfaceUpdated = (bInterfaceUpdated || !registry[setting.Name].ToString().Equals(setting.Value.ToString()));
                            }
                            else if (setting.Name.StartsWith(PRIORITY_FEEDING) || setting.Name.StartsWith(PRIORITY_STORING))
                            {
                                bInterfaceUpdated = (bInterfaceUpdated || !registry[setting.Name].ToString().Equals(setting.Value.ToString()));
                            }


                            // Update registry dictionary
                            registry[setting.Name] = setting.Value;

                            // Simplify writing to the registry
                            bRegistryChanged = true;

                        }
                        else if (ini.ContainsKey(setting.Name))
                        {
                            // Update ini dictionary
                            ini[setting.Name] = setting.Value;

                            // Simplify writing to the ini file
                            bIniChanged = true;
                        }

                        #endregion
                        break;
                    }
                case SupportedModel.Cashlogy1000:
                case SupportedModel.GSR50_DL:
                case SupportedModel.G60_DL:
                case SupportedModel.V2Eagle:
                case SupportedModel.G960_DL:
                case SupportedModel.CR100:
                    {
                        #region Cashlogy1000, GSR50DL, G60DL, G960DL, V2Eagle, CR100
                        // Names not already in properties are ignored rather than throwing, but
                        // the model's save routine below still runs. The restart flag is assigned
                        // rather than ORed because only one entry is handled. Convert.ToString
                        // turns a null on either side into an empty string instead of throwing.
                        if (properties.ContainsKey(setting.Name))
                        {
                            // Check if we need to restart the service
                            bInterfaceUpdated = (requiresReconnect.Contains(setting.Name) && Convert.ToString(properties[setting.Name]) != Convert.ToString(setting.Value));                                
                            // Update properties
                            properties[setting.Name] = setting.Value;
                        }
                        #endregion
                        break;
                    }
            }

                // This single pair is what the SP writers receive, so only this value or ini key
                // is written.
                KeyValuePair<string, object> oneSetting = new KeyValuePair<string, object>(setting.Name, setting.Value);

                switch (model)
                {
                    #region G60SP
                    case SupportedModel.G60_SP:
                        {
                            // At most one store is written, matching the routing above, where an
                            // entry sets at most one of the two flags.
                            if (bRegistryChanged)
                            {
                                SaveSettingG60SP(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniG60(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region G600SP
                    case SupportedModel.G600_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingG600(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniG600(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region G750SP
                    case SupportedModel.G750_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingG750(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniG750(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region G730SP
                    case SupportedModel.G730_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingG730(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniG730(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region G960SP
                    case SupportedModel.G960_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingG960SP(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniG960SP(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region GSR50SP
                    case SupportedModel.GSR50_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingGSR50SP(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniGSR50(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region F56SP
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                        {
                            if (bRegistryChanged)
                            {
                                SaveSettingF56SP(oneSetting);
                            }
                            else if (bIniChanged)
                            {
                                SaveIniF56SP(registry["location"].ToString(), oneSetting);
                            }

                            break;
                        }
                    #endregion
                    #region G60DL
                    // For these models the full-save routine is called, so entries set earlier
                    // through the dynamic interface and held in properties may be written along
                    // with this one.
                    case SupportedModel.G60_DL:
                        {
                            SaveSettingsG60DL();
                            break;
                        }
                    #endregion
                    #region G960DL
                    case SupportedModel.G960_DL:
                        {
                            SaveSettingsG960DL();

                            break;
                        }
                    #endregion
                    #region GSR50DL
                    case SupportedModel.GSR50_DL:
                        {
                            SaveSettingsGSR50DL();
                            break;
                        }
                    #endregion
                    #region V2Eagle
                    case SupportedModel.V2Eagle:
                        {
                            SaveSettingsV2Eagle();
                            break;
                        }
                    #endregion
                    #region CR100
                    case SupportedModel.CR100:
                        {
                            SaveSettingsCR100();
                            break;
                        }
                    #endregion
                    #region Cashlogy
                    case SupportedModel.Cashlogy1000:
                        {
                            SaveSettingsCashlogy1000();
                            break;
                        }
                    #endregion
                }

                // Ini change requires reopening the interface (restart windows service)
                if (bIniChanged)
                {
                    bInterfaceUpdated = true;
                }

                if (bInterfaceUpdated)
                {
                    InvokeServiceRestartRequiredEvent();
                }
            }
            catch (Exception ex)
            {
                usLastError = ERROR_SAVE_EXCEPTION;
                strLastError = ex.Message;
                InvokeErrorEvent(new ErrorOccurredEventArgs(usLastError, strLastError, 0L));
            }

            return (usLastError == 0);
        }

        #endregion

        #endregion

        #region Private Methods

        #region Dynamic method overloads

        /// <summary>
        /// Dynamic dispatch goes through SettingsMetaObject, built with the current properties
        /// dictionary, instead of the default DynamicObject binding. Each call creates a new one,
        /// so it sees whichever dictionary is assigned at that moment.
        /// </summary>
        public override DynamicMetaObject GetMetaObject(Expression parameter)
        {
            return new SettingsMetaObject(parameter, this, properties);
        }

        /// <summary>
        /// Returns false for a name not in properties, which lets the binder report a missing
        /// member. Lookups are case-sensitive because the dictionary uses the default string
        /// comparer.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            return properties.TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            // Any name is accepted, new or existing, but nothing is written to any store here.
            properties[binder.Name] = value;
            return true;
        }

        #endregion

        /// <summary>
        /// Gets the value of a specific entry from the properties.
        /// </summary>
        /// <param name="propertyName">Name of the entry.</param>
        /// <returns>Value of the entry.</returns>
        private object GetEntryValue(string propertyName)
        {
            // Returns null both when the name is missing and when properties is null, so a stored
            // null cannot be told apart from an absent entry.
            object value = null;
            if (properties != null && properties.ContainsKey(propertyName))
            {
                value = properties[propertyName];
            }
            return value;
        }

        public SettingEntry[] CurrentSettings
        {
            get
            {
                // Each read builds a new array of name/value pairs in dictionary enumeration
                // order. Replacing entries in the array does not change properties. It throws
                // NullReferenceException after Dispose, because properties is then null.
                List<SettingEntry> currSettings = new List<SettingEntry>();
                foreach (KeyValuePair<string, object> item in properties)
                {
                    currSettings.Add(new SettingEntry {Name = item.Key, Value = item.Value});
                }
                return currSettings.ToArray();
            }
        }

        /// <summary>
        /// Adds a single child element to the given root element.
        /// </summary>
        /// <param name="sName">Name of the new member</param>
        /// <param name="oValue">Value of the new member</param>
        private void AddElement(string sName, object oValue, ref XmlDocument doc, ref XmlElement root)
        {
            // Convert.ToString writes a null value as an empty element. Elements are appended
            // last, so they appear in call order.
            XmlElement element = doc.CreateElement(sName);
            element.InnerText = Convert.ToString(oValue);
            root.AppendChild(element);
        }

        /// <summary>
        /// Stores the ini path as the "location" string value under the given HKEY_LOCAL_MACHINE
        /// subkey. A null location or a missing key does nothing, and opening the key for writing
        /// without sufficient rights throws to the caller.
        /// </summary>
        private void SaveIniLocation(string path, object location)
        {
            if (location != null)
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
                if (key != null)
                {
                    key.SetValue("location", location, RegistryValueKind.String);
                    key.Close();
                }
            }
        }

        private void SaveIniSection(string iniFilePath, string strSection, Dictionary<string, object> dict)
        {
            // Writes every pair to one ini section through IniReader and then saves the file, but
            // only when LoadIni returns 0; any other result skips the whole section. Values are
            // written via ToString, so a null value throws NullReferenceException.
            IniReader iniReader = new IniReader(iniFilePath);

            // Check if ini file exists
            if (iniReader.LoadIni() == 0)
            {
                foreach (KeyValuePair<string, object> pair in dict)
                {
                    iniReader.WriteSetting(strSection, pair.Key, pair.Value.ToString());
                }

                iniReader.SaveIni();
            }
        }

        /// <summary>
        /// Writes a dictionary of values into an existing HKEY_LOCAL_MACHINE subkey. Only names
        /// that already exist under the key are written, except LogFilesPath and
        /// OneLogicalPerPhysical, which are written even when absent. The registry kind follows the
        /// runtime type: string as REG_SZ, byte[] as REG_BINARY, anything else as DWORD. If the key
        /// is missing, nothing is written.
        /// </summary>
        private void SaveParameters(string path, Dictionary<string, object> parameters)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
            if (key != null)
            {
                // Get possible values from registry
                string[] values = key.GetValueNames();
                foreach (KeyValuePair<string, object> pair in parameters)
                {
                    // Contains compares names ordinally, so a dictionary key that differs from an
                    // existing value name only in letter case is skipped.
                    if (values.Contains(pair.Key) || pair.Key.Equals("LogFilesPath") || pair.Key.Equals("OneLogicalPerPhysical"))
                    {
                        // A null value throws NullReferenceException at GetType.
                        Type type = pair.Value.GetType();
                        if (type == typeof(string))
                        {
                            // LogFilesPath is stored under the value name DCTracePath. The
                            // renaming happens only for string values; a non-string LogFilesPath
                            // would be written under its own name as a DWORD.
                            key.SetValue(pair.Key.Equals("LogFilesPath") ? "DCTracePath" : pair.Key, pair.Value, RegistryValueKind.String);
                        }
                        else if (type == typeof(byte[]))
                        {
                            key.SetValue(pair.Key, pair.Value, RegistryValueKind.Binary);
                        }
                        else
                        {
                            // For DWORD, SetValue converts the value to a 32-bit integer, so bool
                            // true becomes 1 and a byte 20 stays 20. A value it cannot convert,
                            // such as a uint above Int32.MaxValue, makes SetValue throw
                            // ArgumentException.
                            key.SetValue(pair.Key, pair.Value, RegistryValueKind.DWord);
                        }
                    }
                }
                key.Close();
            }
        }

        /// <summary>
        /// Writes the port and log path values, each skipped when null. ComName is written as a
        /// DWORD, so it must convert to a 32-bit integer; text such as "COM1" makes SetValue throw
        /// ArgumentException.
        /// </summary>
        private void SaveCommunication(string path, object comName, object logPath)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
            if (key != null)
            {
                if (comName != null)
                {
                    key.SetValue("ComName", comName, RegistryValueKind.DWord);
                }
                if (logPath != null)
                {
                    key.SetValue("LogFilePath", logPath, RegistryValueKind.String);
                }
                key.Close();
            }
        }

        /// <summary>
        /// Applies the same type rule as SaveParameters, including the LogFilesPath to DCTracePath
        /// renaming for strings, but without the existing-name filter, so a missing value is
        /// created.
        /// </summary>
        private void SaveSingleSetting(string path, KeyValuePair<string, object> setting)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(path, true);
            if (key != null)
            {
                Type type = setting.Value.GetType();
                if (type == typeof(string))
                {
                    key.SetValue(setting.Key.Equals("LogFilesPath") ? "DCTracePath" : setting.Key, setting.Value, RegistryValueKind.String);
                }
                else if (type == typeof(byte[]))
                {
                    key.SetValue(setting.Key, setting.Value, RegistryValueKind.Binary);
                }
                else
                {
                    key.SetValue(setting.Key, setting.Value, RegistryValueKind.DWord);
                }
                key.Close();
            }
        }


        /// <summary>
        /// Invokes an event if there is an error.
        /// </summary>
        /// <param name="e">Error code and description of the error that occurred when reading/saving settings.</param>
        private void InvokeErrorEvent(ErrorOccurredEventArgs e)
        {
            // With no subscriber, nothing is raised, and the caller learns of the failure only
            // through the false return.
            if (this.ErrorOccurred != null)
            {
                this.ErrorOccurred(this, e);
            }
        }

        /// <summary>
        /// Invokes an event if the device needs to be restarted.
        /// </summary>
        private void InvokeServiceRestartRequiredEvent()
        {
            if (this.ServiceRestartRequired != null)
            {
                // Subscribers receive null event arguments, so handlers must not read from them.
                this.ServiceRestartRequired(this, null);
            }
        }

        #region Read registry

        /// <summary>
        /// Returns valDefault when the value is missing, since GetValue returns the supplied
        /// default, and also when reading throws. A null key32 throws inside the try and likewise
        /// yields the default.
        /// </summary>
        private object ReadValue<T>(RegistryKey key32, string valName, object valDefault)
        {
            object val = valDefault;
            try
            {
                val = key32.GetValue(valName, valDefault);
            }
            catch
            {
                // Error reading value from registry -> value remains default
            }
            return val;
        }

        #endregion

        #region Read Cashlogy1000 Settings

        /// <summary>
        /// These defaults become the fallback that ReadSettingsCashlogy1000 uses for an entry
        /// missing from the XML file. They remain the values when no file exists.
        /// </summary>
        private void InitSettingsCashlogy1000()
        {
            // Initialize dictionaries
            properties = new Dictionary<string, object>();
            properties.Add("Currency", "USD");
            properties.Add("ContinuousCashIn", true);
        }

        private void ReadSettingsCashlogy1000()
        {
            // Check current location
            string path;
            // The file sits under the machine-wide application data folder, so all users share it.
            // If it does not exist, properties keeps the defaults from Init.
            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\Cashlogy1000Settings.xml");
            if (System.IO.File.Exists(path))
            {
                // CloseInput makes reader.Close also close the stream opened by File.OpenRead.
                XmlReader reader = XmlReader.Create(System.IO.File.OpenRead(path), new XmlReaderSettings { CloseInput = true });
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(reader);
                reader.Close();

                // Select root
                XmlNode root = xDoc["root"];
                // Select node under root.
                XmlNode settingsNode = root.SelectSingleNode("settings");

                // The current values are kept as fallbacks before properties is replaced.
                Dictionary<string, object> defaultDict = properties;

                properties = new Dictionary<string, object>();
                // Currency is read directly, without a fallback. A missing Currency element throws
                // NullReferenceException after properties was replaced, leaving it empty, and
                // ReadSettings reports a read error. ContinuousCashIn, by contrast, falls back to
                // its default.
                properties.Add("Currency", settingsNode["Currency"].InnerText);
                // A stored "1" parses as the double 1 and becomes true; "0" becomes false.
                properties.Add("ContinuousCashIn", this.ReadValue<bool>("ContinuousCashIn", ref settingsNode, defaultDict));
            }
        }

        /// <summary>
        /// Rebuilds the Cashlogy1000 XML file from properties, as root, then settings, then one
        /// element per value. Both entries must be in properties or the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private void SaveSettingsCashlogy1000()
        {
            // Create XML file
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlRoot = null;
            XmlElement xmlSettingsRoot = null;
            System.IO.FileInfo fileInf = new System.IO.FileInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\Cashlogy1000Settings.xml"));

            // Delete file if exists before creating new one
            if (fileInf.Exists)
            {
                // The old file is deleted before the new document is saved. If Save then fails,
                // the file is gone and the next read keeps the Init defaults.
                fileInf.Delete();
            }

            // Create xml
            XmlDeclaration xmlDecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDecl);
            xmlRoot = xmlDoc.CreateElement("root");

            xmlSettingsRoot = xmlDoc.CreateElement("settings");

            AddElement("Currency", properties["Currency"], ref xmlDoc, ref xmlSettingsRoot);
            // Convert.ToByte turns true into 1 and false into 0, the form ReadValue<bool> turns
            // back into a bool.
            AddElement("ContinuousCashIn", Convert.ToByte(properties["ContinuousCashIn"]), ref xmlDoc, ref xmlSettingsRoot);

            xmlRoot.AppendChild(xmlSettingsRoot);
            xmlDoc.AppendChild(xmlRoot);
            // Save throws DirectoryNotFoundException if the folder does not exist, since nothing
            // here creates it.
            xmlDoc.Save(fileInf.FullName);
        }

        #endregion

        #region Read CR100 Settings

        /// <summary>
        /// LimitLogDay is cast to byte because ReadValue&lt;byte&gt; ends with an unboxing cast
        /// (T)val. An int default would throw InvalidCastException outside that method's try block
        /// whenever the XML lacks the element.
        /// </summary>
        private void InitSettingsCR100()
        {
            // Initialize dictionaries
            properties = new Dictionary<string, object>();
            properties.Add("COMName", "COM1");
            properties.Add("RepeatAcceptMode", false);
            properties.Add("LimitLogDay", (byte) 20);
            properties.Add("AllowRollbackByAmount", false);
        }

        /// <summary>
        /// Follows the same load pattern as Cashlogy1000, but every entry goes through ReadValue,
        /// so a missing or unparsable element falls back to the default instead of failing the
        /// read.
        /// </summary>
        private void ReadSettingsCR100()
        {
            // Check current location
            string path;
            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\CR100Settings.xml");
            if (System.IO.File.Exists(path))
            {
                XmlReader reader = XmlReader.Create(System.IO.File.OpenRead(path), new XmlReaderSettings { CloseInput = true });
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(reader);
                reader.Close();

                // Select root
                XmlNode root = xDoc["root"];
                // Select node under root.
                XmlNode settingsNode = root.SelectSingleNode("settings");

                Dictionary<string, object> defaultDict = properties;

                properties = new Dictionary<string, object>();
                properties.Add("COMName", this.ReadValue<string>("COMName", ref settingsNode, defaultDict));
                properties.Add("RepeatAcceptMode", this.ReadValue<bool>("RepeatAcceptMode", ref settingsNode, defaultDict));
                // For example, a stored "300" makes Convert.ToByte overflow; the exception is
                // caught, and LimitLogDay keeps the default 20 set by Init.
                properties.Add("LimitLogDay", this.ReadValue<byte>("LimitLogDay", ref settingsNode, defaultDict));
                properties.Add("AllowRollbackByAmount", this.ReadValue<bool>("AllowRollbackByAmount", ref settingsNode, defaultDict));
            }
        }

        /// <summary>
        /// The document is fully built before the old file is deleted. Bool values are written as
        /// "1" or "0" text through Convert.ToInt32.
        /// </summary>
        private void SaveSettingsCR100()
        {
            // Create XML file
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlRoot = null;
            XmlElement xmlSettingsRoot = null;

            string XmlFilePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\CR100Settings.xml");

            // Create xml
            XmlDeclaration xmlDecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDecl);
            xmlRoot = xmlDoc.CreateElement("root");

            xmlSettingsRoot = xmlDoc.CreateElement("settings");

            AddElement("COMName", properties["COMName"], ref xmlDoc, ref xmlSettingsRoot);
            AddElement("RepeatAcceptMode", Convert.ToInt32(properties["RepeatAcceptMode"]).ToString(), ref xmlDoc, ref xmlSettingsRoot);
            // Convert.ToByte throws OverflowException for a LimitLogDay outside 0 to 255, failing
            // the save before the old file is touched.
            AddElement("LimitLogDay", Convert.ToByte(properties["LimitLogDay"]), ref xmlDoc, ref xmlSettingsRoot);
            AddElement("AllowRollbackByAmount", Convert.ToInt32(properties["AllowRollbackByAmount"]).ToString(), ref xmlDoc, ref xmlSettingsRoot);

            xmlRoot.AppendChild(xmlSettingsRoot);

            xmlDoc.AppendChild(xmlRoot);

            System.IO.FileInfo fileCurrent = new System.IO.FileInfo(XmlFilePath);
            if (fileCurrent.Exists)
            {
                fileCurrent.Delete();
            }

            xmlDoc.Save(fileCurrent.FullName);
        }

        #endregion

        #region Read V2Eagle Settings

        /// <summary>
        /// Reads one child element of config as T, starting from the entry in defaults, or
        /// default(T) when there is none. String, bool, byte, UInt32 and UInt16 are handled
        /// directly; any other T goes to Enum.Parse, so a non-enum T throws, is caught and leaves
        /// the default. Every parse error is swallowed, but the final cast is outside the try, so a
        /// default stored with a type other than T throws InvalidCastException to the caller.
        /// </summary>
        private T ReadValue<T>(string valName, ref XmlNode config, Dictionary<string, object> defaults)
        {
            object val;
            val = defaults.ContainsKey(valName) ? defaults[valName] : default(T);
            try
            {
                // SelectNodes treats valName as an XPath expression relative to config. A count
                // above zero means a matching child exists, and config[valName] then reads the
                // first one. A null config throws here; the exception is caught and the default is
                // returned.
                if (config.SelectNodes(valName).Count > 0)
                {
                    string value = config[valName].InnerText;

                    if (typeof(T) == typeof(string))
                    {
                        val = value;
                    }
                    else if (typeof(T) == typeof(bool))
                    {
                        // XML stores bool values as 0 / 1
                        // convert text to double for easy conversion to bool
                        double doubleVal = 0;
                        // "1" gives true and "0" false, and "2" also gives true, since any nonzero
                        // double converts to true. Text such as "True" fails to parse as a number
                        // and goes to Convert.ToBoolean, which accepts "True" or "False" in any
                        // letter case and throws on anything else.
                        if (Double.TryParse(value, out doubleVal))
                        {
                            val = Convert.ToBoolean(doubleVal);
                        }
                        else
                        {
                            val = Convert.ToBoolean(value);
                        }
                    }
                    else if (typeof(T) == typeof(byte))
                    {
                        val = Convert.ToByte(value);
                    }
                    else if (typeof(T) == typeof(UInt32))
                    {
                        val = Convert.ToUInt32(value);
                    }
                    else if (typeof(T) == typeof(UInt16))
                    {
                        val = Convert.ToUInt16(value);
                    }
                    else
                    {
                        val = (T) Enum.Parse(typeof(T), value);
                    }
                }
            }
            catch
            {
                // Reading error - val remains default
            }
            return (T)val;
        }

        #endregion

        #endregion
    }
}
