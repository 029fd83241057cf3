/*
 * Keeps the G60 DL operating parameters in the shared string-keyed properties dictionary and moves
 * values between that dictionary, an XML settings file and an ini file. InitSettingsG60DL fills
 * properties with built-in defaults. ReadSettingsG60DL rebuilds properties from the XML file,
 * handing ReadValue the dictionary it replaces, so calling it after InitSettingsG60DL lets each
 * read see the defaults. ReadFeedingPrioritiesG60DL copies the six feeding-priority entries out of
 * properties. The two SaveIniG600 overloads take entries from the ini collection and route each
 * one to a PIPE, OTHER or INIT section through SaveIniSection.
 */
using BelvaNia.ModelEnums.G60;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;

namespace BelvaNia
{
    /// <summary>
    /// Class Settings: Contains operation parameters
    /// </summary>
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        #region [ Save and Read Settings ]

        /// <summary>
        /// Writes the whole ini collection to GBRU_DP2_initial.ini inside the given folder, split
        /// into three sections. Key "Master" goes to PIPE, key "StatusRectifiedbyReset" goes to
        /// OTHER, and every other key goes to INIT. For example, with ini holding Master,
        /// StatusRectifiedbyReset and MaxNotesIn, PIPE gets {Master}, OTHER gets
        /// {StatusRectifiedbyReset} and INIT gets {MaxNotesIn}. The single-setting overload below
        /// uses the same routing, so the two must change together.
        /// </summary>
        private void SaveIniG600(string iniFolderPath)
        {
            string fullIniPath = Path.Combine(iniFolderPath, "GBRU_DP2_initial.ini");
            // string.Equals here is ordinal and case-sensitive, so a key spelled "master" would
            // not match and would land in INIT instead. If the key is absent, the filtered
            // dictionary is empty but is still passed to SaveIniSection.
            Dictionary<string, object> pipeVector = ini.Where(r => r.Key.Equals("Master")).ToDictionary(entry => entry.Key, entry => entry.Value);
            Dictionary<string, object> otherVector = ini.Where(r => r.Key.Equals("StatusRectifiedbyReset")).ToDictionary(entry => entry.Key, entry => entry.Value);
            // Starts from a full copy of ini and then removes the two routed keys. That keeps INIT
            // from repeating entries already written to PIPE or OTHER. Remove returns false
            // without throwing when a key is not there.
            Dictionary<string, object> initVector = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            initVector.Remove("Master");
            initVector.Remove("StatusRectifiedbyReset");

            // The sections are written in the order PIPE, INIT, OTHER, all to the same file path.
            SaveIniSection(fullIniPath, "PIPE", pipeVector);
            SaveIniSection(fullIniPath, "INIT", initVector);
            SaveIniSection(fullIniPath, "OTHER", otherVector);
        }

        /// <summary>
        /// Writes one setting to GBRU_DP2_initial.ini instead of the whole collection. The pair is
        /// wrapped in a one-entry dictionary so it can go through the same SaveIniSection call as
        /// the bulk overload.
        /// </summary>
        private void SaveIniG600(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            string fullIniPath = Path.Combine(iniFolderPath, "GBRU_DP2_initial.ini");
            Dictionary<string, object> vector = new Dictionary<string, object>();
            vector.Add(setting.Key, setting.Value);

            // The routing matches the bulk overload: "Master" goes to PIPE,
            // "StatusRectifiedbyReset" goes to OTHER, and anything else, including an unknown key,
            // goes to INIT.
            if (setting.Key.Equals("Master"))
                SaveIniSection(fullIniPath, "PIPE", vector);
            else if (setting.Key.Equals("StatusRectifiedbyReset"))
                SaveIniSection(fullIniPath, "OTHER", vector);
            else
                SaveIniSection(fullIniPath, "INIT", vector);
        }

        #endregion
        #region [ G60 DL ]

        /// <summary>
        /// Replaces properties with a new dictionary holding the built-in G60 DL defaults. Any
        /// earlier contents are dropped, not merged. Each key is added exactly once, because
        /// Dictionary.Add throws ArgumentException on a duplicate key. A key added twice here, or a
        /// key renamed in only one place, would break this method or ReadSettingsG60DL.
        /// </summary>
        private void InitSettingsG60DL()
        {
            // A new instance is assigned instead of clearing the old one. Any code still holding
            // the previous dictionary, such as a saved oldProperties reference, keeps seeing the
            // old values.
            properties = new Dictionary<string, object>();            
            
            #region [ General ]
            
            properties.Add("FirmwarePath", string.Empty);
            properties.Add("LogFilesPath", string.Empty);

            #endregion

            #region [ Capacity related ]

            // Convert.ToByte makes these entries boxed byte values, not int. ReadSettingsG60DL
            // reads the same keys with ReadValue<byte>, and code that unboxes them must cast to
            // byte, because unboxing a boxed byte as int throws InvalidCastException.
            properties.Add("MaxNotesIn", Convert.ToByte(20));
            properties.Add("MaxNotesOut", Convert.ToByte(20));
            properties.Add("MaxUnrecognized", Convert.ToByte(10));
            properties.Add("MaxDenominations", Convert.ToByte(10));
            properties.Add("PolymerSkipLength", Convert.ToByte(0));

            #endregion

            #region [ G60DL ]

            // Flags are stored as boxed bool. Retry counts in this group are stored as enum
            // members, not numbers, matching the enum type arguments ReadSettingsG60DL uses for
            // these keys.
            properties.Add("PickRetry", true);
            properties.Add("PresentOnReset", true);
            properties.Add("LoadingCassetteRetry", LoadingCassetteRetries.Three);
            properties.Add("InsertionSlotRetry", InsertionSlotRetries.Three);
            properties.Add("PerformRollerWinding", true);
            properties.Add("ReduceStackerSpeed", false);
            properties.Add("ECB6mode", false);
            properties.Add("SensorMaintenanceThreshold", Convert.ToByte(0));
            properties.Add("ContinuousCashIn", false);

            #endregion

            #region [ Operation related ]

            // ValidationMode defaults to Test and Purge is off. PurgeTarget is still set, so the
            // key always exists even when purging is disabled.
            properties.Add("UpdateFirmware", false);
            properties.Add("ValidationMode", ValidationMode.Test);
            properties.Add("ValidateDuringW1", true);
            properties.Add("Purge", false);
            properties.Add("PurgeTarget", PurgeMode.StackersOnly);
            properties.Add("CassettePickOperation", CassettePickOperations.ContinueAfterEscrow);

            #endregion

            // These later entries do not sit in any region block. Like the entries above, the
            // value type for each key (byte, bool or enum) matches the type argument
            // ReadSettingsG60DL passes to ReadValue for most keys.
            properties.Add("CashCassetteRetries", Convert.ToByte(3));                                                                                            
            properties.Add("InsertionSlotRetries", Convert.ToByte(0));           
            properties.Add("StackerRollerSetting", Convert.ToByte(0));           
            properties.Add("StackerSpeedSetting", Convert.ToByte(0));            
            properties.Add("InvalidateNotesWC", Convert.ToByte(0));              
            properties.Add("SerailNumberComparsionMode", SerailNumberComparsionModes.None);                                                         
            properties.Add("ErrorMaskMR", Convert.ToByte(0));                    
            properties.Add("CassetteCheckMR", Convert.ToByte(0));                
            properties.Add("DegradedOperationOnResetError", false);              
            properties.Add("ResetOperationMode", ResetOperationModes.Normal);                                                                       
            properties.Add("CashInOperationMode", Convert.ToByte(0));            
            properties.Add("ReplenishFeedSpeed", ReplenishFeedSpeeds.High);                                                                         
            properties.Add("CashInDoublePickPrevention", false);                 
            properties.Add("RetrieveNotePicture", RetrieveNotePicture.None);                                                                        
            properties.Add("NotClearlyDestIV", SuspectDestinationIV.Reservoir);                                                                     
            properties.Add("DamagedDestIV", DamageDestinationIV.Reservoir);                                                                         
            properties.Add("CounterfeitDestIV", CounterfeitDestinationIV.Reservoir);                                                                
            properties.Add("UnRecognizeDestIV", UnrecognizedDestinationIV.Reservoir);                                                               
            properties.Add("NotClearlyDestCL", SuspectDestinationCL.Reservoir);                                                                     
            properties.Add("DamagedDestCL", DamageDestinationCL.Reservoir);                                                                         
            properties.Add("CounterfeitDestCL", CounterfeitDestinationCL.Reservoir);                                                                
            properties.Add("UnRecognizeDestCL", UnrecognizedDestinationCL.Reservoir);                                                               
            properties.Add("NotClearlyDestWC", SuspectDestinationWC.Reservoir);                                                                                 
            properties.Add("DamagedDestWC", DamageDestinationWC.Reservoir);                                                                                     
            properties.Add("CounterfeitDestWC", CounterfeitDestinationWC.Reservoir);                                                                            
            properties.Add("UnRecognizeDestWC", UnrecognizedDestinationWC.Reservoir);                                                                           
            // The feeding priority table has six slots, numbered 0 to 5. The default order is
            // Stacker1 to Stacker4, then Cassette1 and Cassette2. ReadFeedingPrioritiesG60DL
            // expects all six keys to exist.
            properties.Add("PriorityofFeeding0", FeedingPosition.Stacker1);
            properties.Add("PriorityofFeeding1", FeedingPosition.Stacker2);
            properties.Add("PriorityofFeeding2", FeedingPosition.Stacker3);
            properties.Add("PriorityofFeeding3", FeedingPosition.Stacker4);
            properties.Add("PriorityofFeeding4", FeedingPosition.Cassette1);
            properties.Add("PriorityofFeeding5", FeedingPosition.Cassette2);
            // The storing priority table has four slots, numbered 0 to 3, and lists only stackers,
            // in order Stacker1 to Stacker4.
            properties.Add("PriorityofStoring0", StoringPosition.Stacker1);
            properties.Add("PriorityofStoring1", StoringPosition.Stacker2);
            properties.Add("PriorityofStoring2", StoringPosition.Stacker3);
            properties.Add("PriorityofStoring3", StoringPosition.Stacker4);
            properties.Add("EscrowPosition", EscrowPositions.Stacker1);
            properties.Add("DamagedCassettePosition", DamagedPositions.None);
            properties.Add("NotClearlyCassettePosition", SuspectPositions.None);
            properties.Add("CounterfeitCassettePosition", CounterfeitPositions.None);
            properties.Add("RecycleEscrow", true);                                                                       
            properties.Add("InsertionTimer", Convert.ToByte(100));               
            properties.Add("PresentingLimitTimer", Convert.ToByte(0));           
            properties.Add("WaitBeforePresenting", Convert.ToByte(1));           
            properties.Add("FlickerIntervalEntrySlot", Convert.ToByte(0));       
            properties.Add("FlickerIntervalExitSlot", Convert.ToByte(0));        
            properties.Add("TurnOnTimingEntrySlot", EntrySlotTimingOn.OnNoteInsertionComplete);                                                                    
            properties.Add("TurnOffTimingEntrySlot", EntrySlotTimingOff.OnShutterClose);                                                                          
            properties.Add("TurnOnTimingExitSlot", ExitSlotTimingOn.OnNoteTransportedToReservior);                                                                            
            properties.Add("IndicatorOnTiming", IndicatorSlotTimingOn.OnNoteTransported);                                                                            
            // Detection thresholds are stored as bytes. NotClearly, Counterfeit and the sixteen
            // DamagedLevel entries default to 8, while DamagedDetection defaults to 0.
            properties.Add("NotClearlyDetection", Convert.ToByte(8));                   
            properties.Add("DamagedDetection", Convert.ToByte(0));                      
            properties.Add("CounterfeitDetection", Convert.ToByte(8));                  
            properties.Add("DamagedLevel01Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel02Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel03Detection", Convert.ToByte(8));              
            properties.Add("DamagedLevel04Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel05Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel06Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel07Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel08Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel09Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel10Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel11Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel12Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel13Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel14Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel15Detection", Convert.ToByte(8));               
            properties.Add("DamagedLevel16Detection", Convert.ToByte(8));               
            properties.Add("RollbackOperationDestination", Convert.ToByte(0));          
            properties.Add("StorageOperationDestination", ReceiptOperationDestinations.DamagedCassette);
            properties.Add("TransportDestinationOnExclusiveCassetteFull", 0);
            // LimitLogDay closes the defaults, and ReadSettingsG60DL also reads it last.
            properties.Add("LimitLogDay", Convert.ToByte(20));                          
        }

      
        /// <summary>
        /// Reloads properties from G60Settings.xml under the common application data folder. When
        /// the file is missing, the method returns without touching properties, so whatever was
        /// there before stays in effect. When the file exists, properties is rebuilt with the same
        /// key list as the defaults, each value read by ReadValue with the matching type.
        /// </summary>
        private void ReadSettingsG60DL()
        {
            // CommonApplicationData is a machine-wide folder rather than a per-user one, so all
            // users of the machine share this file. The relative part uses backslash separators.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G60Settings.xml");

            // File.Exists returns false both for a missing file and for a path that cannot be
            // checked. Either way the read is skipped rather than failing.
            if (File.Exists(filePath))
            {
                // CloseInput = true makes closing the reader also close the FileStream opened by
                // File.OpenRead. Without it, the stream would stay open after reader.Close().
                XmlReader reader = XmlReader.Create(File.OpenRead(filePath), new XmlReaderSettings { CloseInput = true });
                XmlDocument doc = new XmlDocument();
                doc.Load(reader);
                // The reader is closed before the nodes are used. XmlDocument holds the loaded
                // tree in memory, so the file is no longer needed.
                reader.Close();
               
                // Expects a root element named root with a child element named settings. If the
                // root element has another name, doc["root"] is null and this line throws
                // NullReferenceException. If there is no settings child, SelectSingleNode returns
                // null and that null is what ReadValue receives.
                XmlNode settings = doc["root"].SelectSingleNode("settings");

                // Keeps a reference to the dictionary being replaced. Every ReadValue call
                // receives it along with the key and the settings node. If InitSettingsG60DL ran
                // first, this is the default set; if properties was null, null is passed.
                Dictionary<string, object> oldProperties = properties;
                // Building a new dictionary instead of updating in place means any key the lines
                // below do not add will be missing afterwards. Later lookups such as
                // properties[key] would then throw KeyNotFoundException.
                properties = new Dictionary<string, object>();
                // Each line reads one key, using the same name for the XML lookup and the
                // dictionary key. The generic argument sets the value type stored in properties:
                // string, byte, bool or an enum.
                properties.Add("FirmwarePath", ReadValue<string>("FirmwarePath", ref settings, oldProperties));
                properties.Add("LogFilesPath", ReadValue<string>("LogFilesPath", ref settings, oldProperties));
                properties.Add("MaxNotesOut", ReadValue<byte>("MaxNotesOut", ref settings, oldProperties));
                properties.Add("MaxNotesIn", ReadValue<byte>("MaxNotesIn", ref settings, oldProperties));
                properties.Add("MaxUnrecognized", ReadValue<byte>("MaxUnrecognized", ref settings, oldProperties));
                properties.Add("MaxDenominations", ReadValue<byte>("MaxDenominations", ref settings, oldProperties));
                properties.Add("PolymerSkipLength", ReadValue<byte>("PolymerSkipLength", ref settings, oldProperties));
                properties.Add("PickRetry", ReadValue<bool>("PickRetry", ref settings, oldProperties));
                properties.Add("PresentOnReset", ReadValue<bool>("PresentOnReset", ref settings, oldProperties));
                properties.Add("LoadingCassetteRetry", ReadValue<LoadingCassetteRetries>("LoadingCassetteRetry", ref settings, oldProperties));
                properties.Add("InsertionSlotRetry", ReadValue<InsertionSlotRetries>("InsertionSlotRetry", ref settings, oldProperties));
                properties.Add("PerformRollerWinding", ReadValue<bool>("PerformRollerWinding", ref settings, oldProperties));
                properties.Add("ReduceStackerSpeed", ReadValue<bool>("ReduceStackerSpeed", ref settings, oldProperties));
                properties.Add("ECB6mode", ReadValue<bool>("ECB6mode", ref settings, oldProperties));
                properties.Add("SensorMaintenanceThreshold", ReadValue<byte>("SensorMaintenanceThreshold", ref settings, oldProperties));
                properties.Add("ContinuousCashIn", ReadValue<bool>("ContinuousCashIn", ref settings, oldProperties));
                properties.Add("UpdateFirmware", ReadValue<bool>("UpdateFirmware", ref settings, oldProperties));
                properties.Add("ValidationMode", ReadValue<ValidationMode>("ValidationMode", ref settings, oldProperties));
                properties.Add("ValidateDuringW1", ReadValue<bool>("ValidateDuringW1", ref settings, oldProperties));
                properties.Add("Purge", ReadValue<bool>("Purge", ref settings, oldProperties));
                properties.Add("PurgeTarget", ReadValue<PurgeMode>("PurgeTarget", ref settings, oldProperties));
                properties.Add("CassettePickOperation", ReadValue<CassettePickOperations>("CassettePickOperation", ref settings, oldProperties));
                properties.Add("CashCassetteRetries", ReadValue<byte>("CashCassetteRetries", ref settings, oldProperties));
                properties.Add("InsertionSlotRetries", ReadValue<byte>("InsertionSlotRetries", ref settings, oldProperties));
                properties.Add("StackerRollerSetting", ReadValue<byte>("StackerRollerSetting", ref settings, oldProperties));
                properties.Add("StackerSpeedSetting", ReadValue<byte>("StackerSpeedSetting", ref settings, oldProperties));
                properties.Add("InvalidateNotesWC", ReadValue<byte>("InvalidateNotesWC", ref settings, oldProperties));
                properties.Add("SerailNumberComparsionMode", ReadValue<SerailNumberComparsionModes>("SerailNumberComparsionMode", ref settings, oldProperties));
                properties.Add("ErrorMaskMR", ReadValue<byte>("ErrorMaskMR", ref settings, oldProperties));
                properties.Add("CassetteCheckMR", ReadValue<byte>("CassetteCheckMR", ref settings, oldProperties));
                properties.Add("DegradedOperationOnResetError", ReadValue<bool>("DegradedOperationOnResetError", ref settings, oldProperties));
                properties.Add("ResetOperationMode", ReadValue<ResetOperationModes>("ResetOperationMode", ref settings, oldProperties));
                properties.Add("CashInOperationMode", ReadValue<byte>("CashInOperationMode", ref settings, oldProperties));
                properties.Add("ReplenishFeedSpeed", ReadValue<ReplenishFeedSpeeds>("ReplenishFeedSpeed", ref settings, oldProperties));
                properties.Add("CashInDoublePickPrevention", ReadValue<bool>("CashInDoublePickPrevention", ref settings, oldProperties));
                properties.Add("RetrieveNotePicture", ReadValue<RetrieveNotePicture>("RetrieveNotePicture", ref settings, oldProperties));
                properties.Add("NotClearlyDestIV", ReadValue<SuspectDestinationIV>("NotClearlyDestIV", ref settings, oldProperties));
                properties.Add("DamagedDestIV", ReadValue<DamageDestinationIV>("DamagedDestIV", ref settings, oldProperties));
                properties.Add("CounterfeitDestIV", ReadValue<CounterfeitDestinationIV>("CounterfeitDestIV", ref settings, oldProperties));
                properties.Add("UnRecognizeDestIV", ReadValue<UnrecognizedDestinationIV>("UnRecognizeDestIV", ref settings, oldProperties));
                properties.Add("NotClearlyDestCL", ReadValue<SuspectDestinationCL>("NotClearlyDestCL", ref settings, oldProperties));
                properties.Add("DamagedDestCL", ReadValue<DamageDestinationCL>("DamagedDestCL", ref settings, oldProperties));
                properties.Add("CounterfeitDestCL", ReadValue<CounterfeitDestinationCL>("CounterfeitDestCL", ref settings, oldProperties));
                properties.Add("UnRecognizeDestCL", ReadValue<UnrecognizedDestinationCL>("UnRecognizeDestCL", ref settings, oldProperties));
                properties.Add("NotClearlyDestWC", ReadValue<SuspectDestinationWC>("NotClearlyDestWC", ref settings, oldProperties));
                properties.Add("DamagedDestWC", ReadValue<DamageDestinationWC>("DamagedDestWC", ref settings, oldProperties));
                properties.Add("CounterfeitDestWC", ReadValue<CounterfeitDestinationWC>("CounterfeitDestWC", ref settings, oldProperties));
                properties.Add("UnRecognizeDestWC", ReadValue<UnrecognizedDestinationWC>("UnRecognizeDestWC", ref settings, oldProperties));
                // All six PriorityofFeeding entries must be read here. ReadFeedingPrioritiesG60DL
                // indexes keys 0 to 5 directly and would throw if one were left out.
                properties.Add("PriorityofFeeding0", ReadValue<FeedingPosition>("PriorityofFeeding0", ref settings, oldProperties));
                properties.Add("PriorityofFeeding1", ReadValue<FeedingPosition>("PriorityofFeeding1", ref settings, oldProperties));
                properties.Add("PriorityofFeeding2", ReadValue<FeedingPosition>("PriorityofFeeding2", ref settings, oldProperties));
                properties.Add("PriorityofFeeding3", ReadValue<FeedingPosition>("PriorityofFeeding3", ref settings, oldProperties));
                properties.Add("PriorityofFeeding4", ReadValue<FeedingPosition>("PriorityofFeeding4", ref settings, oldProperties));
                properties.Add("PriorityofFeeding5", ReadValue<FeedingPosition>("PriorityofFeeding5", ref settings, oldProperties));
                properties.Add("PriorityofStoring0", ReadValue<StoringPosition>("PriorityofStoring0", ref settings, oldProperties));
                properties.Add("PriorityofStoring1", ReadValue<StoringPosition>("PriorityofStoring1", ref settings, oldProperties));
                properties.Add("PriorityofStoring2", ReadValue<StoringPosition>("PriorityofStoring2", ref settings, oldProperties));
                properties.Add("PriorityofStoring3", ReadValue<StoringPosition>("PriorityofStoring3", ref settings, oldProperties));
                properties.Add("EscrowPosition", ReadValue<EscrowPositions>("EscrowPosition", ref settings, oldProperties));
                properties.Add("DamagedCassettePosition", ReadValue<DamagedPositions>("DamagedCassettePosition", ref settings, oldProperties));
                properties.Add("NotClearlyCassettePosition", ReadValue<SuspectPositions>("NotClearlyCassettePosition", ref settings, oldProperties));
                properties.Add("CounterfeitCassettePosition", ReadValue<CounterfeitPositions>("CounterfeitCassettePosition", ref settings, oldProperties));
                properties.Add(RECYCLE_ESCROW, ReadValue<bool>(RECYCLE_ESCROW, ref settings, oldProperties));
                properties.Add("InsertionTimer", ReadValue<byte>("InsertionTimer", ref settings, oldProperties));
                properties.Add("PresentingLimitTimer", ReadValue<byte>("PresentingLimitTimer", ref settings, oldProperties));
                properties.Add("WaitBeforePresenting", ReadValue<byte>("WaitBeforePresenting", ref settings, oldProperties));
                properties.Add("FlickerIntervalEntrySlot", ReadValue<byte>("FlickerIntervalEntrySlot", ref settings, oldProperties));
                properties.Add("FlickerIntervalExitSlot", ReadValue<byte>("FlickerIntervalExitSlot", ref settings, oldProperties));
                properties.Add("TurnOnTimingEntrySlot", ReadValue<EntrySlotTimingOn>("TurnOnTimingEntrySlot", ref settings, oldProperties));
                properties.Add("TurnOffTimingEntrySlot", ReadValue<EntrySlotTimingOff>("TurnOffTimingEntrySlot", ref settings, oldProperties));
                properties.Add("TurnOnTimingExitSlot", ReadValue<ExitSlotTimingOn>("TurnOnTimingExitSlot", ref settings, oldProperties));
                properties.Add("IndicatorOnTiming", ReadValue<IndicatorSlotTimingOn>("IndicatorOnTiming", ref settings, oldProperties));
                properties.Add("NotClearlyDetection", ReadValue<byte>("NotClearlyDetection", ref settings, oldProperties));
                properties.Add("DamagedDetection", ReadValue<byte>("DamagedDetection", ref settings, oldProperties));
                properties.Add("CounterfeitDetection", ReadValue<byte>("CounterfeitDetection", ref settings, oldProperties));
                properties.Add("DamagedLevel01Detection", ReadValue<byte>("DamagedLevel01Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel02Detection", ReadValue<byte>("DamagedLevel02Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel03Detection", ReadValue<byte>("DamagedLevel03Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel04Detection", ReadValue<byte>("DamagedLevel04Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel05Detection", ReadValue<byte>("DamagedLevel05Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel06Detection", ReadValue<byte>("DamagedLevel06Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel07Detection", ReadValue<byte>("DamagedLevel07Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel08Detection", ReadValue<byte>("DamagedLevel08Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel09Detection", ReadValue<byte>("DamagedLevel09Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel10Detection", ReadValue<byte>("DamagedLevel10Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel11Detection", ReadValue<byte>("DamagedLevel11Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel12Detection", ReadValue<byte>("DamagedLevel12Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel13Detection", ReadValue<byte>("DamagedLevel13Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel14Detection", ReadValue<byte>("DamagedLevel14Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel15Detection", ReadValue<byte>("DamagedLevel15Detection", ref settings, oldProperties));
                properties.Add("DamagedLevel16Detection", ReadValue<byte>("DamagedLevel16Detection", ref settings, oldProperties));
                properties.Add("RollbackOperationDestination", ReadValue<byte>("RollbackOperationDestination", ref settings, oldProperties));
                properties.Add("StorageOperationDestination", ReadValue<ReceiptOperationDestinations>("StorageOperationDestination", ref settings, oldProperties));

                properties.Add("TransportDestinationOnExclusiveCassetteFull", ReadValue<CassetteFullDestinations>("TransportDestinationOnExclusiveCassetteFull", ref settings, oldProperties));
                properties.Add("LimitLogDay", ReadValue<byte>("LimitLogDay", ref settings, oldProperties));
            }

        }


        /// <summary>
        /// Returns a new dictionary with the six feeding-priority entries, PriorityofFeeding0 to
        /// PriorityofFeeding5, copied from properties. Callers can add or remove entries in the
        /// result without changing properties, though the values themselves are the same boxed
        /// objects.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG60DL()
        {
            Dictionary<string, object> priorities = new Dictionary<string, object>();


            // When properties has never been set, the method returns an empty dictionary instead
            // of throwing.
            if (properties != null)
            {
                string keyName = string.Empty;
                // The bound 6 matches the six PriorityofFeeding keys created by InitSettingsG60DL
                // and ReadSettingsG60DL. For example, i = 4 builds the key "PriorityofFeeding4",
                // whose default is Cassette1.
                for (int i = 0; i < 6; i++)
                {
                    keyName = "PriorityofFeeding" + i.ToString();
                    // The properties indexer throws KeyNotFoundException if any of the six keys is
                    // missing. The Add on priorities cannot hit a duplicate, because each loop
                    // pass builds a different key.
                    priorities.Add(keyName, properties[keyName]);
                }
            }

            // The result holds either exactly six entries or none, depending on the null check
            // above.
            return priorities;
        }
       
        #endregion
    }
}
