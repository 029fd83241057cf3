/*
 * Moves device settings between the shared dictionaries of this Settings partial class and their
 * stores: the registry field for registry-backed values, the ini field for ini-file values, and
 * the properties field for V2Eagle. For G960 only the save side is here: the registry field is
 * split into IniPath, Parameters and CassetteDenomination keys under HKLM, and the ini field is
 * split into PIPE and INIT sections. For GSR50, ReadSettingsGSR50SP and ReadIniGSR50SP fill the
 * two fields from HKLM and from GSR50_DP2_initial.ini, and the save methods write them back along
 * the same key and section lines. V2Eagle keeps four values that InitSettingsV2Eagle sets as
 * defaults. ReadSettingsV2Eagle then overrides them from an XML file under the common application
 * data folder, and SaveSettingsV2Eagle rewrites that file in full.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Xml;
using System.IO;
using Microsoft.Win32;

namespace BelvaNia
{
	public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        #region G960 SP settings methods

        #region Save settings

        /// <summary>
        /// Method used to save G960 settings into registry
        /// </summary>
        private void SaveSettingsG960SP()
        {
            // Works on a copy of the registry field, so the removals and the split below leave the
            // shared dictionary intact; Remove on a key that is absent just returns false.
            var settingsG960SP = registry.ToDictionary(entry => entry.Key, entry => entry.Value);

            // These keys are not written under Parameters: location goes to its own IniPath key
            // below, and the CDM and CIM entries are not saved by this method at all.
            settingsG960SP.Remove("location");
            settingsG960SP.Remove("CDMdllname");
            settingsG960SP.Remove("CDMvendor_name");
            settingsG960SP.Remove("CDMversion");
            settingsG960SP.Remove("CIMdllname");
            settingsG960SP.Remove("CIMvendor_name");
            settingsG960SP.Remove("CIMversion");

            Dictionary<string, object> denominations = new Dictionary<string, object>();

            // Each name in cassetteDenominations is moved out of the copy into its own dictionary,
            // so it is saved under CassetteDenomination and not under Parameters. The indexer
            // throws KeyNotFoundException if the registry field lacks one of these names.
            foreach (var lu in cassetteDenominations)
            {
                denominations.Add(lu, settingsG960SP[lu]);
                settingsG960SP.Remove(lu);
            }

            // Reads location from the registry field, not from the copy where it was removed; this
            // throws KeyNotFoundException when the field has no location entry.
            SaveIniLocation("SOFTWARE\\Pelvitia\\G960\\IniPath\\", registry["location"]);

            // The two SaveParameters calls target different subkeys, and after the loop above no
            // key is in both dictionaries.
            SaveParameters("SOFTWARE\\Pelvitia\\G960\\Parameters\\", settingsG960SP);
            SaveParameters("SOFTWARE\\Pelvitia\\G960\\CassetteDenomination\\", denominations);
        }

        /// <summary>
        /// Method used to save a G960 setting
        /// </summary>
        private void SaveSettingG960SP(KeyValuePair<string, object> setting)
        {
            // Routes one key the same way as the bulk save: location to IniPath, a name in
            // cassetteDenominations to CassetteDenomination, and any other key to Parameters.
            if (setting.Key.Equals("location"))
                SaveSingleSetting("SOFTWARE\\Pelvitia\\G960\\IniPath\\", setting);
            else
                if (cassetteDenominations.Contains(setting.Key))
                    SaveSingleSetting("SOFTWARE\\Pelvitia\\G960\\CassetteDenomination\\", setting);
                else
                    SaveSingleSetting("SOFTWARE\\Pelvitia\\G960\\Parameters\\", setting);     
        }

        /// <summary>
        /// Methode used to save G960 settings into ini files
        /// </summary>
        private void SaveIniG960SP(string iniFolderPath)
        {
            // The file name is fixed, so only the folder changes between calls.
            string filePath = Path.Combine(iniFolderPath, "G960_DP2_initial.ini");

            // Holds at most one entry, Master, which belongs in the PIPE section; it is empty when
            // the ini field has no Master key.
            Dictionary<string, object> master = ini.Where(r => r.Key.Equals("Master")).ToDictionary(entry => entry.Key, entry => entry.Value);
            // A full copy with Master removed carries every remaining key into the INIT section,
            // leaving the ini field unchanged.
            Dictionary<string, object> init = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            init.Remove("Master");

            SaveIniSection(filePath, "PIPE", master);
            SaveIniSection(filePath, "INIT", init);
        }

        /// <summary>
        /// Methode used to save a G960 ini setting
        /// </summary>
        private void SaveIniG960SP(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            string filePath = Path.Combine(iniFolderPath, "G960_DP2_initial.ini");

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add(setting.Key, setting.Value);

            // Same section split as the bulk save: a setting keyed Master is written under PIPE,
            // and any other key, for example PurgeTarget, under INIT.
            if (setting.Key.Equals("Master"))
                SaveIniSection(filePath, "PIPE", dic);
            else
                SaveIniSection(filePath, "INIT", dic);
        }

        #endregion

        #endregion

        #region GSR50 SP settings methods

        #region Read settings

        /// <summary>
        /// Method used to read GSR50 settings from registry
        /// </summary>
        private void ReadSettingsGSR50SP()
        {
            // Replaced with a new dictionary on each call, so no entry from an earlier read
            // survives. If a subkey below cannot be opened, its entries are simply absent, and a
            // later registry["location"] lookup in SaveSettingsGSR50SP would throw.
            registry = new Dictionary<string, object>();

            // Opened with writable set to false, since these values are only read here. ReadValue
            // is passed a default for each value name it reads.
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\XFS\\SERVICE_PROVIDERS\\FJSERV_GSR50CIM\\", false);
            if (key != null)
            {
                registry.Add("CIMdllname", (string)ReadValue<string>(key, "dllname", string.Empty));
                registry.Add("CIMvendor_name", (string)ReadValue<string>(key, "vendor_name", string.Empty));
                registry.Add("CIMversion", (string)ReadValue<string>(key, "version", string.Empty));
                // Closes each key before the variable is reused for the next subkey.
                key.Close();
            }

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\XFS\\SERVICE_PROVIDERS\\FJSERV_GSR50CDM\\", false);
            if (key != null)
            {
                registry.Add("CDMdllname", (string)ReadValue<string>(key, "dllname", string.Empty));
                registry.Add("CDMvendor_name", (string)ReadValue<string>(key, "vendor_name", string.Empty));
                registry.Add("CDMversion", (string)ReadValue<string>(key, "version", string.Empty));
                key.Close();
            }

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pelvitia\\GSR50\\IniPath\\", false);
            if (key != null)
            {
                registry.Add("location", (string)ReadValue<string>(key, "location", string.Empty));
                key.Close();
            }

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pelvitia\\GSR50\\Parameters\\", false);
            if (key != null)
            {
                registry.Add("MainFirm", (string)ReadValue<string>(key, "MainFirm", string.Empty));
                registry.Add("BVFirm", (string)ReadValue<string>(key, "BVFirm", string.Empty));
                registry.Add("MixTableFile", (string)ReadValue<string>(key, "MixTableFile", string.Empty));
                // The dictionary key LogFilesPath is filled from the registry value named
                // DCTracePath, so the two names differ for this entry.
                registry.Add("LogFilesPath", (string)ReadValue<string>(key, "DCTracePath", @"C:\GSR50\LOG\"));
                registry.Add("ReadSerialFilePath", (string)ReadValue<string>(key, "ReadSerialFilePath", @"C:\GSR50\ReadSerial"));

                // The CLR type of each entry is fixed here: these three are ushort, others below
                // are int or string, and the defaults are given in the same type.
                registry.Add("bytReceiptOperation", Convert.ToUInt16(ReadValue<ushort>(key, "bytReceiptOperation", 0)));
                registry.Add("bytRollBackCasMode", Convert.ToUInt16(ReadValue<ushort>(key, "bytRollBackCasMode", 0)));
                registry.Add("bytDstExclusiveCasFull", Convert.ToUInt16(ReadValue<ushort>(key, "bytDstExclusiveCasFull", 0)));

                // These timer values are kept as strings with a default of "0", while the wTurnOn
                // and wFlicker entries after them are converted to int.
                registry.Add("wLandingPatternUpdateInterval", (string)ReadValue<string>(key, "wLandingPatternUpdateInterval", "0"));
                registry.Add("wInsertionTimer", (string)ReadValue<string>(key, "wInsertionTimer", "0"));
                registry.Add("wPresentinglimittimer", (string)ReadValue<string>(key, "wPresentinglimittimer", "0"));
                registry.Add("wPresentinglimittimerWithdraw", (string)ReadValue<string>(key, "wPresentinglimittimerWithdraw", "0"));
                registry.Add("wTurnOnEntrySlotLanding", Convert.ToInt32(ReadValue<int>(key, "wTurnOnEntrySlotLanding", 0)));
                registry.Add("wTurnOnEntrySlotBlinking", Convert.ToInt32(ReadValue<int>(key, "wTurnOnEntrySlotBlinking", 0)));
                registry.Add("wTurnOnTimingExitSlot", Convert.ToInt32(ReadValue<int>(key, "wTurnOnTimingExitSlot", 0)));
                registry.Add("wFlickerIntervalExitSlot", Convert.ToInt32(ReadValue<int>(key, "wFlickerIntervalExitSlot", 0)));

                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<int>(key, "bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<int>(key, "CashInEndNoBills", 0)));
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<int>(key, "bCashInStatusAfterRetract", 0)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<int>(key, "RetractAreaFirstInReset", 0)));
                registry.Add("ValidateResetParam", Convert.ToInt32(ReadValue<int>(key, "ValidateResetParam", 0)));
                registry.Add("DispNoValidation", Convert.ToInt32(ReadValue<int>(key, "DispNoValidation", 0)));
                registry.Add("NoteStoredEvent", Convert.ToInt32(ReadValue<int>(key, "NoteStoredEvent", 0)));
                registry.Add("ValidateItemType", Convert.ToInt32(ReadValue<int>(key, "ValidateItemType", 0)));

                registry.Add("DirectDepositMode", (string)ReadValue<string>(key, "DirectDepositMode", "0"));
                registry.Add("RepeatAcceptMode", (string)ReadValue<string>(key, "RepeatAcceptMode", "0"));
                registry.Add("wECB6mode", (string)ReadValue<string>(key, "wECB6mode", "0"));

                // The registry value name comes from the VALIDATION_MODE constant, while the
                // dictionary key is the literal ulValidationMode.
                registry.Add("ulValidationMode", (string)ReadValue<string>(key, VALIDATION_MODE, "0"));
                // The defaults differ per entry, so a missing value here gives "2", "4", "3" or
                // "0" depending on the name.
                registry.Add("wNotClearlyDestIV", (string)ReadValue<string>(key, "wNotClearlyDestIV", "2"));
                registry.Add("wDamagedDestIV", (string)ReadValue<string>(key, "wDamagedDestIV", "4"));
                registry.Add("wCounterfeitDestIV", (string)ReadValue<string>(key, "wCounterfeitDestIV", "3"));
                registry.Add("wUnRecognizeDestIV", (string)ReadValue<string>(key, "wUnRecognizeDestIV", "0"));

                registry.Add("wNotClearlyDestWC", (string)ReadValue<string>(key, "wNotClearlyDestWC", "2"));
                registry.Add("wDamagedDestWC", (string)ReadValue<string>(key, "wDamagedDestWC", "4"));

                registry.Add("wNotClearlyDestReplenish", (string)ReadValue<string>(key, "wNotClearlyDestReplenish", "2"));
                registry.Add("wDamageDestReplenish", (string)ReadValue<string>(key, "wDamageDestReplenish", "4"));
                registry.Add("wCounterfeitDestReplenish", (string)ReadValue<string>(key, "wCounterfeitDestReplenish", "3"));
                registry.Add("wUnRecognizeDestReplenish", (string)ReadValue<string>(key, "wUnRecognizeDestReplenish", "6"));

                // Builds names by suffixing the index: bytPriorityofFeeding0 through
                // bytPriorityofFeeding7, which is eight entries, each defaulting to "0".
                for (int i = 0; i < 8; i++)
                    registry.Add("bytPriorityofFeeding" + i, (string)ReadValue<string>(key, "bytPriorityofFeeding" + i, "0"));

                // Six storing entries, bytPriorityofStoring0 through bytPriorityofStoring5.
                for (int i = 0; i < 6; i++)
                    registry.Add("bytPriorityofStoring" + i, (string)ReadValue<string>(key, "bytPriorityofStoring" + i, "0"));

                // Both constants serve as the dictionary key and as the registry value name; the
                // escrow position is kept as a string, the recycle flag as an int.
                registry.Add(ESCROW_POSITION, (string)ReadValue<string>(key, ESCROW_POSITION, "0"));
                registry.Add(RECYCLE_ESCROW, Convert.ToInt32(ReadValue<int>(key, RECYCLE_ESCROW, 0)));

                registry.Add("wDamagedCassettePosition", (string)ReadValue<string>(key, "wDamagedCassettePosition", "0"));
                registry.Add("wNotClearlyCassettePosition", (string)ReadValue<string>(key, "wNotClearlyCassettePosition", "0"));
                registry.Add("wCounterfeitCassettePosition", (string)ReadValue<string>(key, "wCounterfeitCassettePosition", "0"));
                registry.Add("wRejectCassettePosition", (string)ReadValue<string>(key, "wRejectCassettePosition", "0"));

                registry.Add("bTraceMode", (string)ReadValue<string>(key, "bTraceMode", "0"));
                // Trace defaults apply only when the value is missing: size "4000000" and
                // generation "17", both as strings.
                registry.Add("ulTraceSize", (string)ReadValue<string>(key, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", (string)ReadValue<string>(key, "usTraceGeneration", "17"));

                registry.Add("wReadSerialNumber", Convert.ToInt32(ReadValue<int>(key, "wReadSerialNumber", 0)));
                registry.Add("ReadSerialEachCashIn", Convert.ToInt32(ReadValue<int>(key, "ReadSerialEachCashIn", 0)));
                registry.Add("NoReplenishEmptyError", Convert.ToInt32(ReadValue<int>(key, "NoReplenishEmptyError", 0)));
                registry.Add("SensorLevelInformed", Convert.ToInt32(ReadValue<int>(key, "SensorLevelInformed", 0)));

                registry.Add("NoteStoredEventEx", Convert.ToInt32(ReadValue<int>(key, "NoteStoredEventEx", 0)));
                registry.Add("NotifyRemainofInputPosCashIn", Convert.ToInt32(ReadValue<int>(key, "NotifyRemainofInputPosCashIn", 0)));
                registry.Add("wPictureofChequeDataType", (string)ReadValue<string>(key, "wPictureofChequeDataType", "0"));
                registry.Add("ReplenishFromEntrySlot", Convert.ToInt32(ReadValue<int>(key, "ReplenishFromEntrySlot", 0)));
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(key, "OneLogicalPerPhysical", 0)));

                // Closed only inside the null check, since a key that failed to open is null.
                key.Close();
            }
        }

        /// <summary>
        /// Methode used for reading GSR50 feeding priorities
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesGSR50SP()
        {
            // Reads into a new local dictionary and leaves the registry field untouched. It
            // returns an empty dictionary if the Parameters subkey cannot be opened.
            var priorities = new Dictionary<string, object>();
            RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Pelvitia\\GSR50\\Parameters\\", false);
            if (key != null)
            {
                // Same eight names and "0" default as the feeding loop in ReadSettingsGSR50SP, so
                // the two reads give matching keys.
                for (int i = 0; i < 8; i++)
                    priorities.Add("bytPriorityofFeeding" + i, (string)ReadValue<string>(key, "bytPriorityofFeeding" + i, "0"));

                key.Close();
            }

            return priorities;
        }

        /// <summary>
        /// Method used to read ini file content and parse it
        /// </summary>
        private void ReadIniGSR50SP(string iniFolderPath)
        {
            // Reset first, so ini stays empty when the folder is missing or the file fails to
            // load.
            ini = new Dictionary<string, object>();

            if (Directory.Exists(iniFolderPath))
            {
                IniReader reader = new IniReader(Path.Combine(iniFolderPath, "GSR50_DP2_initial.ini"));
                // Only a LoadIni result of 0 leads to reading values; any other result leaves ini
                // empty.
                if (reader.LoadIni() == 0)
                {
                    // Master is read from PIPE and ReadStatExecutionTime from OTHER, while every
                    // other key comes from INIT. SaveIniGSR50 relies on this split to send each
                    // key back to its section.
                    ini.Add("Master", reader.ReadSetting("PIPE", "Master"));

                    ini.Add("usMaxAcceptedNote", reader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("wMaxDispenseItems", reader.ReadSetting("INIT", "wMaxDispenseItems"));
                    ini.Add("DispenseOrder", reader.ReadSetting("INIT", "DispenseOrder"));
                    // Each dictionary key is the exact string of the ini key it was read from, so
                    // the spelling must match the file.
                    ini.Add("IgnoreNoteInsrtionSlotMediaRemain", reader.ReadSetting("INIT", "IgnoreNoteInsrtionSlotMediaRemain"));

                    ini.Add("FallbackOpeRecyclerStacker", reader.ReadSetting("INIT", "FallbackOpeRecyclerStacker"));
                    ini.Add("PolymerSkipLength", reader.ReadSetting("INIT", "PolymerSkipLength"));

                    // The only entry taken from the OTHER section.
                    ini.Add("ReadStatExecutionTime", reader.ReadSetting("OTHER", "ReadStatExecutionTime"));

                    ini.Add("DirtyBillDetectionLevel", reader.ReadSetting("INIT", "DirtyBillDetectionLevel"));
                    ini.Add("NotClearlyLevel", reader.ReadSetting("INIT", "NotClearlyLevel"));
                    ini.Add("SuspectCounterfeitLevel", reader.ReadSetting("INIT", "SuspectCounterfeitLevel"));

                    ini.Add("NotClearlyLevelDispense", reader.ReadSetting("INIT", "NotClearlyLevelDispense"));
                    ini.Add("SuspectCounterfeitLevelDispense", reader.ReadSetting("INIT", "SuspectCounterfeitLevelDispense"));

                    ini.Add("NotClearlyLevelReplenish", reader.ReadSetting("INIT", "NotClearlyLevelReplenish"));
                    ini.Add("SuspectCounterfeitLevelReplenish", reader.ReadSetting("INIT", "SuspectCounterfeitLevelReplenish"));

                    ini.Add("NotClearlyLevelWithdraw", reader.ReadSetting("INIT", "NotClearlyLevelWithdraw"));
                    ini.Add("SuspectCounterfeitLevelWithdraw", reader.ReadSetting("INIT", "SuspectCounterfeitLevelWithdraw"));

                    ini.Add("Purge", reader.ReadSetting("INIT", "Purge"));
                    ini.Add("PurgeTarget", reader.ReadSetting("INIT", "PurgeTarget"));

                    ini.Add("FullCheckCashBox", reader.ReadSetting("INIT", "FullCheckCashBox"));
                    ini.Add("NotesInfoSizeCashBox", reader.ReadSetting("INIT", "NotesInfoSizeCashBox"));

                    ini.Add("CompareSNFeed", reader.ReadSetting("INIT", "CompareSNFeed"));
                    ini.Add("CompareSNStored", reader.ReadSetting("INIT", "CompareSNStored"));

                    ini.Add("CashInLimitSuspectCounterfeit", reader.ReadSetting("INIT", "CashInLimitSuspectCounterfeit"));
                    ini.Add("CashInLimitNotClearly", reader.ReadSetting("INIT", "CashInLimitNotClearly"));

                    // Sixteen DamagedLevel keys, numbered 1 through 16 as the suffix.
                    ini.Add("DamagedLevel1", reader.ReadSetting("INIT", "DamagedLevel1"));
                    ini.Add("DamagedLevel2", reader.ReadSetting("INIT", "DamagedLevel2"));
                    ini.Add("DamagedLevel3", reader.ReadSetting("INIT", "DamagedLevel3"));
                    ini.Add("DamagedLevel4", reader.ReadSetting("INIT", "DamagedLevel4"));
                    ini.Add("DamagedLevel5", reader.ReadSetting("INIT", "DamagedLevel5"));
                    ini.Add("DamagedLevel6", reader.ReadSetting("INIT", "DamagedLevel6"));
                    ini.Add("DamagedLevel7", reader.ReadSetting("INIT", "DamagedLevel7"));
                    ini.Add("DamagedLevel8", reader.ReadSetting("INIT", "DamagedLevel8"));
                    ini.Add("DamagedLevel9", reader.ReadSetting("INIT", "DamagedLevel9"));
                    ini.Add("DamagedLevel10", reader.ReadSetting("INIT", "DamagedLevel10"));
                    ini.Add("DamagedLevel11", reader.ReadSetting("INIT", "DamagedLevel11"));
                    ini.Add("DamagedLevel12", reader.ReadSetting("INIT", "DamagedLevel12"));
                    ini.Add("DamagedLevel13", reader.ReadSetting("INIT", "DamagedLevel13"));
                    ini.Add("DamagedLevel14", reader.ReadSetting("INIT", "DamagedLevel14"));
                    ini.Add("DamagedLevel15", reader.ReadSetting("INIT", "DamagedLevel15"));
                    ini.Add("DamagedLevel16", reader.ReadSetting("INIT", "DamagedLevel16"));

                    // Four store interval keys, distinguished only by suffix.
                    ini.Add("CashBoxStoreIntervalW1", reader.ReadSetting("INIT", "CashBoxStoreIntervalW1"));
                    ini.Add("CashBoxStoreIntervalDP", reader.ReadSetting("INIT", "CashBoxStoreIntervalDP"));
                    ini.Add("CashBoxStoreIntervalTO", reader.ReadSetting("INIT", "CashBoxStoreIntervalTO"));
                    ini.Add("CashBoxStoreIntervalRJ", reader.ReadSetting("INIT", "CashBoxStoreIntervalRJ"));

                    // Six ReceiptNotes keys, numbered 1 through 6.
                    ini.Add("ReceiptNotes1", reader.ReadSetting("INIT", "ReceiptNotes1"));
                    ini.Add("ReceiptNotes2", reader.ReadSetting("INIT", "ReceiptNotes2"));
                    ini.Add("ReceiptNotes3", reader.ReadSetting("INIT", "ReceiptNotes3"));
                    ini.Add("ReceiptNotes4", reader.ReadSetting("INIT", "ReceiptNotes4"));
                    ini.Add("ReceiptNotes5", reader.ReadSetting("INIT", "ReceiptNotes5"));
                    ini.Add("ReceiptNotes6", reader.ReadSetting("INIT", "ReceiptNotes6"));

                    ini.Add("DispSlotLampLightTimingIVCashIn", reader.ReadSetting("INIT", "DispSlotLampLightTimingIVCashIn"));
                    ini.Add("DispSlotLampLightTimingIVRefill", reader.ReadSetting("INIT", "DispSlotLampLightTimingIVRefill"));
                    ini.Add("DispSlotLampLightTimingCL", reader.ReadSetting("INIT", "DispSlotLampLightTimingCL"));
                    ini.Add("DispSlotLampLightTimingBK", reader.ReadSetting("INIT", "DispSlotLampLightTimingBK"));
                    ini.Add("DispSlotLampLightTimingJR", reader.ReadSetting("INIT", "DispSlotLampLightTimingJR"));
                    ini.Add("DispSlotLampLightTimingWC", reader.ReadSetting("INIT", "DispSlotLampLightTimingWC"));
                }
            }
        }

        #endregion

        #region Save settings

        /// <summary>
        /// Method used to save GSR50 settings into registry
        /// </summary>
        private void SaveSettingsGSR50SP()
        {
            // Same copy-and-strip approach as SaveSettingsG960SP, without a cassette denomination
            // split, so every remaining key goes under Parameters.
            var settingsGSR50SP = registry.ToDictionary(entry => entry.Key, entry => entry.Value);

            settingsGSR50SP.Remove("location");
            settingsGSR50SP.Remove("CDMdllname");
            settingsGSR50SP.Remove("CDMvendor_name");
            settingsGSR50SP.Remove("CDMversion");
            settingsGSR50SP.Remove("CIMdllname");
            settingsGSR50SP.Remove("CIMvendor_name");
            settingsGSR50SP.Remove("CIMversion");

            // Read from the registry field because the copy no longer has location; this throws if
            // ReadSettingsGSR50SP could not open the IniPath subkey.
            SaveIniLocation("SOFTWARE\\Pelvitia\\GSR50\\IniPath\\", registry["location"]);

            SaveParameters("SOFTWARE\\Pelvitia\\GSR50\\Parameters\\", settingsGSR50SP);
        }

        /// <summary>
        /// Method used to save a GSR50 setting
        /// </summary>
        private void SaveSettingGSR50SP(KeyValuePair<string, object> setting)
        {
            // Only location goes to IniPath; any other key, including the CDM and CIM entries, is
            // written under Parameters.
            if (setting.Key.Equals("location"))
                SaveSingleSetting("SOFTWARE\\Pelvitia\\GSR50\\IniPath\\", setting);
            else
                SaveSingleSetting("SOFTWARE\\Pelvitia\\GSR50\\Parameters\\", setting);
        }

        /// <summary>
        /// Methode used to save GSR50 settings into ini files
        /// </summary>
        private void SaveIniGSR50(string iniFolderPath)
        {
            // Shares its file name with ReadIniGSR50SP, so a save followed by a read round-trips
            // through the same file.
            string filePath = Path.Combine(iniFolderPath, "GSR50_DP2_initial.ini");

            // Each of these two filters yields zero or one entry: Master goes to PIPE and
            // ReadStatExecutionTime to OTHER, matching where ReadIniGSR50SP found them.
            Dictionary<string, object> master = ini.Where(r => r.Key.Equals("Master")).ToDictionary(entry => entry.Key, entry => entry.Value);
            Dictionary<string, object> otherMaster = ini.Where(r => r.Key.Equals("ReadStatExecutionTime")).ToDictionary(entry => entry.Key, entry => entry.Value);

            // Copy of all ini entries minus the two keys already routed, so no key is written to
            // two sections.
            Dictionary<string, object> init = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            init.Remove("Master");
            init.Remove("ReadStatExecutionTime");

            SaveIniSection(filePath, "PIPE", master);
            SaveIniSection(filePath, "OTHER", otherMaster);
            SaveIniSection(filePath, "INIT", init);
        }

        /// <summary>
        /// Methode used to save a GSR50 ini setting
        /// </summary>
        private void SaveIniGSR50(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            string filePath = Path.Combine(iniFolderPath, "GSR50_DP2_initial.ini");

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add(setting.Key, setting.Value);

            // Picks the section by key: Master to PIPE, ReadStatExecutionTime to OTHER, anything
            // else such as Purge to INIT.
            if (setting.Key.Equals("Master"))
                SaveIniSection(filePath, "PIPE", dic);
            else if (setting.Key.Equals("ReadStatExecutionTime"))
                SaveIniSection(filePath, "OTHER", dic);
            else
                SaveIniSection(filePath, "INIT", dic);
        }

        #endregion

        #endregion

        #region V2Eagle settings methods

        #region Initialization

        /// <summary>
        /// Replaces properties with the four V2Eagle defaults. ReadSettingsV2Eagle falls back on
        /// these values, so this runs before it. LimitLogDay is cast to byte to match the type it
        /// is later read as.
        /// </summary>
        private void InitSettingsV2Eagle()
        {
            properties = new Dictionary<string, object>();
            properties.Add("COMName", "");
            properties.Add("RepeatAcceptMode", true);
            properties.Add("Interface", "Prolific");
            properties.Add("LimitLogDay", (byte)20);
        }

        #endregion

        #region Read settings

        /// <summary>
        /// Method used to read V2Eagle settings from settings file if it exists
        /// </summary>
        private void ReadSettingsV2Eagle()
        {
            // Resolved under the common application data folder, and the same path is built in
            // SaveSettingsV2Eagle.
            string settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\V2EagleSettings.xml");
            // Keeps a reference to the current dictionary before properties is reassigned below;
            // the new dictionary is a separate object, so these defaults stay readable while it is
            // filled.
            Dictionary<string, object> defaultSettings = properties;

            // With no file, properties keeps the defaults and nothing is read.
            if (File.Exists(settingsFilePath))
            {
                // CloseInput set to true makes reader.Close also close the file stream opened by
                // File.OpenRead.
                XmlReader reader = XmlReader.Create(File.OpenRead(settingsFilePath), new XmlReaderSettings { CloseInput = true });
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(reader);
                reader.Close();

                // Throws NullReferenceException if the document has no root element; if root has
                // no settings child, SelectSingleNode returns null and that null is passed on to
                // ReadValue.
                XmlNode node = xmlDoc["root"].SelectSingleNode("settings");

                properties = new Dictionary<string, object>();
                // Each key is read with the same type as its default in InitSettingsV2Eagle:
                // string, bool, string and byte.
                properties.Add("COMName", ReadValue<string>("COMName", ref node, defaultSettings));
                properties.Add("RepeatAcceptMode", ReadValue<bool>("RepeatAcceptMode", ref node, defaultSettings));
                properties.Add("Interface", ReadValue<string>("Interface", ref node, defaultSettings));
                properties.Add("LimitLogDay", ReadValue<byte>("LimitLogDay", ref node, defaultSettings));
            }
        }

        #endregion

        #region Save settings

        /// <summary>
        /// Method used to save V2Eagle settings into file
        /// </summary>
        private void SaveSettingsV2Eagle()
        {
            // Builds the whole document from scratch each time, so only the four properties below
            // end up in the file.
            XmlDocument settings = new XmlDocument();
            XmlElement racine = null;
            XmlElement noeud = null;
            string destFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\V2EagleSettings.xml");

            // The declaration is appended first so that it precedes the root element.
            XmlDeclaration xmldecl = settings.CreateXmlDeclaration("1.0", "utf-8", null);
            settings.AppendChild(xmldecl);

            racine = settings.CreateElement("root");

            noeud = settings.CreateElement("settings");

            // The properties indexer throws KeyNotFoundException for a missing key; after
            // InitSettingsV2Eagle, and after a file read in ReadSettingsV2Eagle, all four keys are
            // present.
            AddElement("COMName", properties["COMName"], ref settings, ref noeud);
            AddElement("RepeatAcceptMode", properties["RepeatAcceptMode"], ref settings, ref noeud);
            AddElement("Interface", properties["Interface"], ref settings, ref noeud);
            AddElement("LimitLogDay", properties["LimitLogDay"], ref settings, ref noeud);

            // The settings node is attached to root, and root then becomes the document element
            // after the declaration, which is the layout ReadSettingsV2Eagle expects.
            racine.AppendChild(noeud);
            settings.AppendChild(racine);

            // Any existing file is deleted before saving. XmlDocument.Save throws if the folder
            // path does not exist, since nothing here creates it.
            FileInfo file = new FileInfo(destFile);
            if (file.Exists)
                file.Delete();

            settings.Save(file.FullName);
        }

        #endregion

        #endregion
    }
}
