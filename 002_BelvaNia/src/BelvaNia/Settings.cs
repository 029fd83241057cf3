/*
 * Loads and stores device settings for three models, labelled G60, G730 and G750, by moving values
 * between flat in-memory dictionaries and two stores: HKLM registry subkeys and a DP2 initial INI
 * file. The read methods rebuild the shared registry and ini dictionaries, keying each value by a
 * single name, so subkey and section boundaries are lost in memory. The save methods restore those
 * boundaries by routing names: location goes to IniPath, recorded cassette denomination names go
 * to CassetteDenomination, Master goes to the PIPE section, and the rest go to Parameters or INIT.
 * G730 and G750 read the same XBRU keys and file and differ only in the number of priority slots
 * and in RevalidateTC.
 */
namespace BelvaNia
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Linq;

    using Microsoft.Win32;

    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        /// <summary>
        /// Writes the whole registry dictionary back for the G60 model: location goes to the
        /// IniPath subkey, and every other entry except the six XFS provider descriptors goes to
        /// Parameters. It works on a copy, so the registry dictionary itself keeps all its entries.
        /// registry must hold "location", because the indexer below throws KeyNotFoundException
        /// when it is absent.
        /// </summary>
        private void SaveSettingsG60SP()
        {
            var parameters = registry.ToDictionary(entry => entry.Key, entry => entry.Value);
            // In the G730 and G750 readers these six names hold values taken from the XFS service
            // provider keys, and removing them keeps them out of the Parameters write. Remove
            // returns false and changes nothing for an absent key, so this also works when a
            // provider subkey was not found at read time.
            parameters.Remove("location");
            parameters.Remove("CDMdllname");
            parameters.Remove("CDMvendor_name");
            parameters.Remove("CDMversion");
            parameters.Remove("CIMdllname");
            parameters.Remove("CIMvendor_name");
            parameters.Remove("CIMversion");
            // location is taken from registry rather than from parameters, which no longer holds
            // it, and is written before the bulk Parameters write.
            SaveIniLocation("SOFTWARE\\Fujitsu\\G60U\\IniPath\\", registry["location"]);
            SaveParameters("SOFTWARE\\Fujitsu\\G60U\\Parameters\\", parameters);
        }

        /// <summary>
        /// Saves one setting for G60: the key "location" goes to IniPath and any other key goes to
        /// Parameters. Equals here is ordinal and case-sensitive, so a key spelled "Location" would
        /// be written to Parameters.
        /// </summary>
        private void SaveSettingG60SP(KeyValuePair<string, object> setting)
        {
            if (setting.Key.Equals("location"))
            {
                SaveSingleSetting("SOFTWARE\\Fujitsu\\G60U\\IniPath\\", setting);
            }
            else
            {
                SaveSingleSetting("SOFTWARE\\Fujitsu\\G60U\\Parameters\\", setting);
            }
        }

        /// <summary>
        /// Writes the ini dictionary to G60U_DP2_initial.ini in two sections. Example: ini
        /// {Master:"1", usMaxAcceptedNote:"100", txt81RTRetry:3} yields PIPE {Master:"1"} and INIT
        /// {usMaxAcceptedNote:"100", 81RTRetry:"3"}.
        /// </summary>
        private void SaveIniG60(string iniFolderPath)
        {
            var iniFilePath = Path.Combine(iniFolderPath, "G60U_DP2_initial.ini");
            // section1 holds at most the Master entry and is empty when ini has no Master.
            // section2 is a full copy with Master removed, so the edits below never change the ini
            // dictionary itself.
            var section1 = ini.Where(r => r.Key.Equals("Master"))
                .ToDictionary(entry => entry.Key, entry => entry.Value);
            var section2 = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            section2.Remove("Master");

            // Rename entry that has a name starting with a number in order to save it to G60U_DP2_initial.ini
            if (section2.ContainsKey("txt81RTRetry"))
            {
                // The value is turned into a string with ToString before it is re-added. The ini
                // dictionary still holds the entry as txt81RTRetry; only the written name loses
                // the prefix.
                var value = section2["txt81RTRetry"].ToString();

                //remove the current item
                section2.Remove("txt81RTRetry");

                //add it with the new definition
                section2.Add("81RTRetry", value);
            }

            SaveIniSection(iniFilePath, "PIPE", section1);
            SaveIniSection(iniFilePath, "INIT", section2);
        }

        /// <summary>
        /// Saves one ini setting by wrapping it in a one-entry section: Master goes to PIPE and any
        /// other key goes to INIT. The key is written exactly as it is passed in.
        /// </summary>
        private void SaveIniG60(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            var iniFilePath = Path.Combine(iniFolderPath, "G60U_DP2_initial.ini");
            var section = new Dictionary<string, object>();
            section.Add(setting.Key, setting.Value);
            if (setting.Key.Equals("Master"))
            {
                SaveIniSection(iniFilePath, "PIPE", section);
            }
            else
            {
                SaveIniSection(iniFilePath, "INIT", section);
            }
        }

        /// <summary>
        /// Rebuilds the registry dictionary for the G730 model from five HKLM subkeys, each opened
        /// read-only. A subkey that does not exist is skipped, so its names are absent from the
        /// dictionary rather than filled with defaults. Dictionary.Add throws ArgumentException on
        /// a repeated name, so each name may be added only once per call.
        /// </summary>
        private void ReadSettingsG730()
        {
            // Replacing the dictionary instead of adding to it drops every entry from earlier
            // reads, including cassette denomination values.
            registry = new Dictionary<string, object>();

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_XCIM\", false);
            if (reg != null)
            {
                // The XCIM and XCDM keys both use the names dllname, vendor_name and version.
                // Their values are stored under CIM and CDM prefixes to keep them apart in the one
                // flat dictionary, and the bulk save methods strip these six names again.
                registry.Add("CIMdllname", (String)ReadValue<String>(reg, "dllname", String.Empty));
                registry.Add("CIMvendor_name", (String)ReadValue<String>(reg, "vendor_name", String.Empty));
                registry.Add("CIMversion", (String)ReadValue<String>(reg, "version", String.Empty));
                // reg is closed here because the same variable is reassigned to the next subkey.
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_XCDM\", false);
            if (reg != null)
            {
                registry.Add("CDMdllname", (String)ReadValue<String>(reg, "dllname", String.Empty));
                registry.Add("CDMvendor_name", (String)ReadValue<String>(reg, "vendor_name", String.Empty));
                registry.Add("CDMversion", (String)ReadValue<String>(reg, "version", String.Empty));
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\IniPath\", false);
            if (reg != null)
            {
                registry.Add("location", (String)ReadValue<String>(reg, "location", String.Empty));
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\Parameters\", false);
            if (reg != null)
            {
                // Each value keeps the type it is read as. Names read with ReadValue<String> stay
                // strings, even numeric-looking ones such as "6", while ReadValue<int> results
                // pass through Convert.ToInt32 and are stored as boxed int. Code that casts or
                // compares these entries must use the matching type.
                registry.Add("wECB6mode", (String)ReadValue<String>(reg, "wECB6mode", "0"));
                registry.Add(VALIDATION_MODE, (String)ReadValue<String>(reg, VALIDATION_MODE, "0"));
                registry.Add("MainFirm", (String)ReadValue<String>(reg, "MainFirm", String.Empty));
                registry.Add("BVFirm", (String)ReadValue<String>(reg, "BVFirm", String.Empty));
                registry.Add("MixTableFile", (String)ReadValue<String>(reg, "MixTableFile", String.Empty));
                registry.Add("NoteDataEvent", Convert.ToInt32(ReadValue<int>(reg, "NoteDataEvent", 0)));
                registry.Add("RevalidateWC", Convert.ToInt32(ReadValue<int>(reg, "RevalidateWC", 0)));
                registry.Add("wDamagedDestDP", (String)ReadValue<String>(reg, "wDamagedDestDP", "6"));
                registry.Add("wDamagedDestRJ", (String)ReadValue<String>(reg, "wDamagedDestRJ", "6"));
                registry.Add("wDamagedDestMJ", (String)ReadValue<String>(reg, "wDamagedDestMJ", "6"));
                registry.Add("wDamagedDestWC", (String)ReadValue<String>(reg, "wDamagedDestWC", "0"));
                registry.Add("wDamagedDestWP", Convert.ToInt32(ReadValue<int>(reg, "wDamagedDestWP", 2)));
                // RevalidateTC is read only for this model; ReadSettingsG750 adds no such entry.
                registry.Add("RevalidateTC", Convert.ToInt32(ReadValue<int>(reg, "RevalidateTC", 3)));
                // Reads four feeding priority slots, bytPriorityofFeeding0 to
                // bytPriorityofFeeding3, each as a string with "0" passed as the default.
                for (int i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                // Reads the same four slots for storing priority, named bytPriorityofStoring0 to
                // bytPriorityofStoring3.
                for (int i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofStoring" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofStoring" + i.ToString(), "0"));
                }
                registry.Add("wDamagedCassettePosition", Convert.ToInt32(ReadValue<int>(reg, "wDamagedCassettePosition", 0)));
                registry.Add("wMediaIndicatorInterval", (String)ReadValue<String>(reg, "wMediaIndicatorInterval", "0"));
                registry.Add("wMediaDrawStartTimer", (String)ReadValue<String>(reg, "wMediaDrawStartTimer", "0"));
                registry.Add("wInsertionTimer", (String)ReadValue<String>(reg, "wInsertionTimer", "0"));
                registry.Add("wShutterCloseStartTimer", (String)ReadValue<String>(reg, "wShutterCloseStartTimer", "0"));
                registry.Add("wPresentinglimittimer", (String)ReadValue<String>(reg, "wPresentinglimittimer", "0"));
                registry.Add("bCIMResetMode", Convert.ToInt32(ReadValue<int>(reg, "bCIMResetMode", 0)));
                registry.Add("usCIMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(reg, "usCIMResetAreaOfEndExchange", 1)));
                registry.Add("bCDMResetMode", Convert.ToInt32(ReadValue<int>(reg, "bCDMResetMode", 0)));
                registry.Add("usCDMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(reg, "usCDMResetAreaOfEndExchange", 1)));
                registry.Add("wRetryRetract", Convert.ToInt32(ReadValue<int>(reg, "wRetryRetract", 1)));
                registry.Add("wRetryReject", Convert.ToInt32(ReadValue<int>(reg, "wRetryReject", 1)));
                registry.Add("wRetryIV", Convert.ToInt32(ReadValue<int>(reg, "wRetryIV", 1)));
                registry.Add("wRetryDP", Convert.ToInt32(ReadValue<int>(reg, "wRetryDP", 1)));
                registry.Add("wRetryWC", Convert.ToInt32(ReadValue<int>(reg, "wRetryWC", 1)));
                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<int>(reg, "bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<int>(reg, "CashInEndNoBills", 0)));
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<int>(reg, "bCashInStatusAfterRetract", 0)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<int>(reg, "RetractAreaFirstInReset", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<int>(reg, "RejectNoBills", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<int>(reg, "ShutterToFalse", 0)));
                registry.Add("bTraceMode", (String)ReadValue<String>(reg, "bTraceMode", "0"));
                registry.Add("ulTraceSize", (String)ReadValue<String>(reg, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", (String)ReadValue<String>(reg, "usTraceGeneration", "17"));
                // The dictionary key LogFilesPath differs from the registry value name DCTracePath
                // that it is read from.
                registry.Add("LogFilesPath", (String)ReadValue<String>(reg, "DCTracePath", "C:\\XBRU\\LOG\\"));
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(reg, "OneLogicalPerPhysical", 0)));
                reg.Close();
            }

            // Every named value under CassetteDenomination becomes a top-level registry entry
            // keyed by its own value name. A value name equal to one already added, for example
            // "location", makes Add throw.
            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\CassetteDenomination\", false);
            if (reg != null)
            {
                foreach (var valueName in reg.GetValueNames())
                {
                    // An empty name is the key's default, unnamed value, and it is skipped.
                    if (!String.IsNullOrEmpty(valueName))
                    {
                        // The stored type follows the registry kind: String becomes string, Binary
                        // becomes byte[] and DWord becomes int. Other kinds, such as QWord or
                        // MultiString, add nothing to registry.
                        switch (reg.GetValueKind(valueName))
                        {
                            case RegistryValueKind.String:
                                registry.Add(valueName, (String)ReadValue<String>(reg, valueName, String.Empty));
                                break;
                            case RegistryValueKind.Binary:
                                registry.Add(valueName, (Byte[])ReadValue<Byte[]>(reg, valueName, new byte[0]));
                                break;
                            case RegistryValueKind.DWord:
                                registry.Add(valueName, Convert.ToInt32(ReadValue<int>(reg, valueName, 0)));
                                break;
                            default:
                                break;
                        }
                        // The name is recorded for every non-empty value, whatever its kind, so
                        // the G730 save methods can route it back to CassetteDenomination instead
                        // of Parameters.
                        cassetteDenominations.Add(valueName);
                    }
                }
                reg.Close();
            }
        }

        /// <summary>
        /// Re-reads only the four feeding priority values directly from the Parameters subkey into
        /// a new dictionary, leaving registry untouched. It returns an empty dictionary when the
        /// subkey is missing.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG730()
        {
            var feedingPriorities = new Dictionary<string, object>();
            var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\Parameters\", false);
            if (reg != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    feedingPriorities.Add("bytPriorityofFeeding" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                reg.Close();
            }

            return feedingPriorities;
        }

        /// <summary>
        /// Rebuilds ini from XBRU_DP2_initial.ini in the given folder. ini stays empty when the
        /// folder does not exist or when LoadIni returns anything other than 0. Master is read from
        /// PIPE and the nine other names from INIT, all stored flat, so the save methods depend on
        /// Master being the only PIPE key.
        /// </summary>
        private void ReadIniG730(string iniFolderPath)
        {
            ini = new Dictionary<string, object>();
            if (Directory.Exists(iniFolderPath))
            {
                var iniReader = new IniReader(Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini"));
                if (iniReader.LoadIni() == 0)
                {
                    // Each value is stored exactly as ReadSetting returns it.
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    ini.Add("usMaxAcceptedNote", iniReader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("DownLoadOld", iniReader.ReadSetting("INIT", "DownLoadOld"));
                    ini.Add("usEnablePassCheckOnReset", iniReader.ReadSetting("INIT", "usEnablePassCheckOnReset"));
                    ini.Add("usEnablePassCheckOnRetract", iniReader.ReadSetting("INIT", "usEnablePassCheckOnRetract"));
                    ini.Add("RejectA", iniReader.ReadSetting("INIT", "RejectA"));
                    ini.Add("RejectB", iniReader.ReadSetting("INIT", "RejectB"));
                    ini.Add("RejectC", iniReader.ReadSetting("INIT", "RejectC"));
                    ini.Add("NotDispensableError", iniReader.ReadSetting("INIT", "NotDispensableError"));
                    ini.Add("wMaxDispenseItems", iniReader.ReadSetting("INIT", "wMaxDispenseItems"));
                }
            }
        }

        /// <summary>
        /// Writes the G730 registry dictionary back across three subkeys. Example: with
        /// cassetteDenominations {"Den1"} and registry {location, CIMdllname, wRetryDP:1,
        /// Den1:"x"}, IniPath gets location, Parameters gets wRetryDP, CassetteDenomination gets
        /// Den1, and CIMdllname is written to none of them.
        /// </summary>
        private void SaveSettingsG730()
        {
            var parameters = registry.ToDictionary(entry => entry.Key, entry => entry.Value);
            parameters.Remove("location");
            parameters.Remove("CDMdllname");
            parameters.Remove("CDMvendor_name");
            parameters.Remove("CDMversion");
            parameters.Remove("CIMdllname");
            parameters.Remove("CIMvendor_name");
            parameters.Remove("CIMversion");
            var denominations = new Dictionary<string, object>();
            foreach (var denomination in cassetteDenominations)
            {
                // Every recorded denomination name must be present in registry, because the
                // indexer throws KeyNotFoundException for a missing name. Moving the entry out of
                // parameters keeps it from also being written under Parameters.
                denominations.Add(denomination, parameters[denomination]);
                parameters.Remove(denomination);
            }
            // location is taken from registry, since parameters no longer holds it. The writes run
            // in order: IniPath, then Parameters, then CassetteDenomination.
            SaveIniLocation("SOFTWARE\\Fujitsu\\XBRU\\IniPath\\", registry["location"]);
            SaveParameters("SOFTWARE\\Fujitsu\\XBRU\\Parameters\\", parameters);
            SaveParameters("SOFTWARE\\Fujitsu\\XBRU\\CassetteDenomination\\", denominations);
        }

        /// <summary>
        /// Routes one setting: location goes to IniPath, a recorded denomination name goes to
        /// CassetteDenomination and anything else goes to Parameters. The checks run in that order,
        /// so location is matched first.
        /// </summary>
        private void SaveSettingG730(KeyValuePair<string, object> setting)
        {
            if (setting.Key.Equals("location"))
            {
                SaveSingleSetting("SOFTWARE\\Fujitsu\\XBRU\\IniPath\\", setting);
            }
            else if (cassetteDenominations.Contains(setting.Key))
            {
                SaveSingleSetting("SOFTWARE\\Fujitsu\\XBRU\\CassetteDenomination\\", setting);
            }
            else
            {
                SaveSingleSetting("SOFTWARE\\Fujitsu\\XBRU\\Parameters\\", setting);
            }
        }

        /// <summary>
        /// Uses the same PIPE/INIT split as the G60 whole-file save but writes to
        /// XBRU_DP2_initial.ini and renames no keys. An empty ini dictionary gives two empty
        /// sections.
        /// </summary>
        private void SaveIniG730(string iniFolderPath)
        {
            var iniFilePath = Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini");
            var section1 = ini.Where(r => r.Key.Equals("Master"))
                .ToDictionary(entry => entry.Key, entry => entry.Value);
            var section2 = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            section2.Remove("Master");

            SaveIniSection(iniFilePath, "PIPE", section1);
            SaveIniSection(iniFilePath, "INIT", section2);
        }

        /// <summary>
        /// Saves one setting to XBRU_DP2_initial.ini as a one-entry section: Master goes to PIPE
        /// and any other key goes to INIT.
        /// </summary>
        private void SaveIniG730(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            var iniFilePath = Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini");
            var section = new Dictionary<string, object>();
            section.Add(setting.Key, setting.Value);
            if (setting.Key.Equals("Master"))
            {
                SaveIniSection(iniFilePath, "PIPE", section);
            }
            else
            {
                SaveIniSection(iniFilePath, "INIT", section);
            }
        }

        /// <summary>
        /// Same reader as ReadSettingsG730 against the same XBRU keys, with two differences: five
        /// feeding and five storing priority slots (0 to 4) are read, and RevalidateTC is not read,
        /// so that name is absent for this model.
        /// </summary>
        private void ReadSettingsG750()
        {
            registry = new Dictionary<string, object>();

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_XCIM\", false);
            if (reg != null)
            {
                registry.Add("CIMdllname", (String)ReadValue<String>(reg, "dllname", String.Empty));
                registry.Add("CIMvendor_name", (String)ReadValue<String>(reg, "vendor_name", String.Empty));
                registry.Add("CIMversion", (String)ReadValue<String>(reg, "version", String.Empty));
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_XCDM\", false);
            if (reg != null)
            {
                registry.Add("CDMdllname", (String)ReadValue<String>(reg, "dllname", String.Empty));
                registry.Add("CDMvendor_name", (String)ReadValue<String>(reg, "vendor_name", String.Empty));
                registry.Add("CDMversion", (String)ReadValue<String>(reg, "version", String.Empty));
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\IniPath\", false);
            if (reg != null)
            {
                registry.Add("location", (String)ReadValue<String>(reg, "location", String.Empty));
                reg.Close();
            }

            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\Parameters\", false);
            if (reg != null)
            {
                registry.Add("wECB6mode", (String)ReadValue<String>(reg, "wECB6mode", "0"));
                registry.Add(VALIDATION_MODE, (String)ReadValue<String>(reg, VALIDATION_MODE, "0"));
                registry.Add("MainFirm", (String)ReadValue<String>(reg, "MainFirm", String.Empty));
                registry.Add("BVFirm", (String)ReadValue<String>(reg, "BVFirm", String.Empty));
                registry.Add("MixTableFile", (String)ReadValue<String>(reg, "MixTableFile", String.Empty));
                registry.Add("NoteDataEvent", Convert.ToInt32(ReadValue<int>(reg, "NoteDataEvent", 0)));
                registry.Add("RevalidateWC", Convert.ToInt32(ReadValue<int>(reg, "RevalidateWC", 0)));
                registry.Add("wDamagedDestDP", (String)ReadValue<String>(reg, "wDamagedDestDP", "6"));
                registry.Add("wDamagedDestRJ", (String)ReadValue<String>(reg, "wDamagedDestRJ", "6"));
                registry.Add("wDamagedDestMJ", (String)ReadValue<String>(reg, "wDamagedDestMJ", "6"));
                registry.Add("wDamagedDestWC", (String)ReadValue<String>(reg, "wDamagedDestWC", "0"));
                registry.Add("wDamagedDestWP", Convert.ToInt32(ReadValue<int>(reg, "wDamagedDestWP", 2)));
                // Five slots here, bytPriorityofFeeding0 to bytPriorityofFeeding4, against four in
                // the G730 reader.
                for (int i = 0; i < 5; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                for (int i = 0; i < 5; i++)
                {
                    registry.Add("bytPriorityofStoring" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofStoring" + i.ToString(), "0"));
                }
                registry.Add("wDamagedCassettePosition", Convert.ToInt32(ReadValue<int>(reg, "wDamagedCassettePosition", 0)));
                registry.Add("wMediaIndicatorInterval", (String)ReadValue<String>(reg, "wMediaIndicatorInterval", "0"));
                registry.Add("wMediaDrawStartTimer", (String)ReadValue<String>(reg, "wMediaDrawStartTimer", "0"));
                registry.Add("wInsertionTimer", (String)ReadValue<String>(reg, "wInsertionTimer", "0"));
                registry.Add("wShutterCloseStartTimer", (String)ReadValue<String>(reg, "wShutterCloseStartTimer", "0"));
                registry.Add("wPresentinglimittimer", (String)ReadValue<String>(reg, "wPresentinglimittimer", "0"));
                registry.Add("bCIMResetMode", Convert.ToInt32(ReadValue<int>(reg, "bCIMResetMode", 0)));
                registry.Add("usCIMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(reg, "usCIMResetAreaOfEndExchange", 1)));
                registry.Add("bCDMResetMode", Convert.ToInt32(ReadValue<int>(reg, "bCDMResetMode", 0)));
                registry.Add("usCDMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(reg, "usCDMResetAreaOfEndExchange", 1)));
                registry.Add("wRetryRetract", Convert.ToInt32(ReadValue<int>(reg, "wRetryRetract", 1)));
                registry.Add("wRetryReject", Convert.ToInt32(ReadValue<int>(reg, "wRetryReject", 1)));
                registry.Add("wRetryIV", Convert.ToInt32(ReadValue<int>(reg, "wRetryIV", 1)));
                registry.Add("wRetryDP", Convert.ToInt32(ReadValue<int>(reg, "wRetryDP", 1)));
                registry.Add("wRetryWC", Convert.ToInt32(ReadValue<int>(reg, "wRetryWC", 1)));
                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<int>(reg, "bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<int>(reg, "CashInEndNoBills", 0)));
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<int>(reg, "bCashInStatusAfterRetract", 0)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<int>(reg, "RetractAreaFirstInReset", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<int>(reg, "RejectNoBills", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<int>(reg, "ShutterToFalse", 0)));
                registry.Add("bTraceMode", (String)ReadValue<String>(reg, "bTraceMode", "0"));
                registry.Add("ulTraceSize", (String)ReadValue<String>(reg, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", (String)ReadValue<String>(reg, "usTraceGeneration", "17"));
                registry.Add("LogFilesPath", (String)ReadValue<String>(reg, "DCTracePath", "C:\\XBRU\\LOG\\"));
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(reg, "OneLogicalPerPhysical", 0)));
                reg.Close();
            }

            // Denomination handling matches the G730 reader, including the ArgumentException when
            // a value name repeats one already added.
            reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\CassetteDenomination\", false);
            if (reg != null)
            {
                foreach (var valueName in reg.GetValueNames())
                {
                    if (!String.IsNullOrEmpty(valueName))
                    {
                        switch (reg.GetValueKind(valueName))
                        {
                            case RegistryValueKind.String:
                                registry.Add(valueName, (String)ReadValue<String>(reg, valueName, String.Empty));
                                break;
                            case RegistryValueKind.Binary:
                                registry.Add(valueName, (Byte[])ReadValue<Byte[]>(reg, valueName, new byte[0]));
                                break;
                            case RegistryValueKind.DWord:
                                registry.Add(valueName, Convert.ToInt32(ReadValue<int>(reg, valueName, 0)));
                                break;
                            default:
                                break;
                        }
                        cassetteDenominations.Add(valueName);
                    }
                }
                reg.Close();
            }
        }

        /// <summary>
        /// Five-slot counterpart of ReadFeedingPrioritiesG730. Because both read the same subkey,
        /// on one machine they return the same values for slots 0 to 3.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG750()
        {
            var feedingPriorities = new Dictionary<string, object>();
            var reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\XBRU\Parameters\", false);
            if (reg != null)
            {
                for (int i = 0; i < 5; i++)
                {
                    feedingPriorities.Add("bytPriorityofFeeding" + i.ToString(), (String)ReadValue<String>(reg, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                reg.Close();
            }

            return feedingPriorities;
        }

        /// <summary>
        /// Reads the same file name and the same ten names as ReadIniG730, and leaves ini empty
        /// under the same conditions.
        /// </summary>
        private void ReadIniG750(string iniFolderPath)
        {
            ini = new Dictionary<string, object>();
            if (Directory.Exists(iniFolderPath))
            {
                var iniReader = new IniReader(Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini"));
                if (iniReader.LoadIni() == 0)
                {
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    ini.Add("usMaxAcceptedNote", iniReader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("DownLoadOld", iniReader.ReadSetting("INIT", "DownLoadOld"));
                    ini.Add("usEnablePassCheckOnReset", iniReader.ReadSetting("INIT", "usEnablePassCheckOnReset"));
                    ini.Add("usEnablePassCheckOnRetract", iniReader.ReadSetting("INIT", "usEnablePassCheckOnRetract"));
                    ini.Add("RejectA", iniReader.ReadSetting("INIT", "RejectA"));
                    ini.Add("RejectB", iniReader.ReadSetting("INIT", "RejectB"));
                    ini.Add("RejectC", iniReader.ReadSetting("INIT", "RejectC"));
                    ini.Add("NotDispensableError", iniReader.ReadSetting("INIT", "NotDispensableError"));
                    ini.Add("wMaxDispenseItems", iniReader.ReadSetting("INIT", "wMaxDispenseItems"));
                }
            }
        }
    }
}
