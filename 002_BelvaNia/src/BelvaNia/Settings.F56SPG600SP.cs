/*
 * Loads two sets of settings, one per region (F56-SP and G600-SP), from fixed HKEY_LOCAL_MACHINE
 * keys and an INI file, and writes them back. Each Read method refills the shared registry or ini
 * dictionary as one flat map keyed by value name, and it appends the names found under
 * CassetteDenomination to cassetteDenominations. The bulk Save methods copy that flat map and
 * split it back into per-key groups. They use fixed removal lists and the recorded denomination
 * names to do it. The single-setting Save methods route one pair to its key by name. Both Save
 * paths index entries created by the matching Read, so a Read must run first.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace BelvaNia
{
    public partial class Settings
    {
        #region F56-SP

        /// <summary>
        /// Builds the F56-SP registry map from four keys plus the CassetteDenomination key. A key
        /// that cannot be opened adds no entries of its own.
        /// </summary>
        private void ReadSettingsF56SP()
        {
            // The map is replaced on every call, so entries from an earlier read, including a
            // G600-SP read, are dropped. All entries go in with Add, which throws
            // ArgumentException on a duplicate key. A CassetteDenomination value named like an
            // earlier entry, for example "MainFarm", would fail here.
            registry = new Dictionary<string, object>();

            // OpenSubKey with false opens read-only and returns null when the key is absent. The
            // CDM-prefixed entries are removed again in SaveSettingsF56SP, so the bulk save never
            // writes them back.
            var non_fjserv_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_GCDM\", false);
            if (non_fjserv_key != null)
            {
                registry.Add("CDMdllname", ReadValue<string>(non_fjserv_key, "dllname", string.Empty));
                registry.Add("CDMvendor_name", ReadValue<string>(non_fjserv_key, "vendor_name", string.Empty));
                registry.Add("CDMversion", ReadValue<string>(non_fjserv_key, "version", string.Empty));
                non_fjserv_key.Close();
            }

            // SaveSettingsF56SP reads registry["location"] directly, so if this key is missing the
            // later save throws KeyNotFoundException.
            var gbdu_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBDU\IniPath\", false);
            if (gbdu_key != null)
            {
                registry.Add("location", ReadValue<string>(gbdu_key, "location", string.Empty));
                gbdu_key.Close();
            }

            // The variable is reused after Close. Each entry in this group keeps its value name as
            // its dictionary key, except LogFilesPath below. Text-like values stay strings, and
            // the numeric ones are converted to uint or int. That stored type is what callers and
            // SaveParameters receive.
            gbdu_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBDU\Parameters\", false);
            if (gbdu_key != null)
            {
                registry.Add("MainFarm", ReadValue<string>(gbdu_key, "MainFarm", string.Empty));
                registry.Add("MixTableFile", ReadValue<string>(gbdu_key, "MixTableFile", string.Empty));
                registry.Add("bdu_DeviceType", ReadValue<string>(gbdu_key, "bdu_DeviceType", string.Empty));
                registry.Add("bdu_Line_Type", ReadValue<string>(gbdu_key, "bdu_Line_Type", @"0"));                
                registry.Add("bdu_discharged", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "bdu_discharged", 0)));

                // Adds four entries, bytPriorityofFeeding0 to bytPriorityofFeeding3, as strings
                // with default "0". ReadFeedingPrioritiesF56SP produces the same names.
                for (var i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), ReadValue<string>(gbdu_key, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                registry.Add("bdu_ShutterInfo", Convert.ToUInt32(ReadValue<uint>(gbdu_key,"bdu_ShutterInfo", 0)));
                registry.Add("bdu_ResetShutter", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "bdu_ResetShutter", 0)));                
                registry.Add("usCDMResetAreaOfEndExchange", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "usCDMResetAreaOfEndExchange", 0)));
                registry.Add("wRetryRetract", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "wRetryRetract", 0)));
                registry.Add("wRetryReject", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "wRetryReject", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<int>(gbdu_key, "RejectNoBills", 0)));
                // The third argument to ReadValue is the default given for each value. Here it is
                // 2 for wRetryWC and 10 for the two retry counts below, while the neighbouring
                // numeric values use 0.
                registry.Add("wRetryWC", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "wRetryWC", 2)));
                registry.Add("wIdleStatusPP", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "wIdleStatusPP", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<int>(gbdu_key, "ShutterToFalse", 0)));                
                registry.Add("bdu_pickretry", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "bdu_pickretry", 10)));
                registry.Add("bdu_rejectretry", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "bdu_rejectretry", 10)));
                registry.Add("bTraceMode", ReadValue<string>(gbdu_key, "bTraceMode", "0"));
                registry.Add("ulTraceSize", ReadValue<string>(gbdu_key, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", ReadValue<string>(gbdu_key, "usTraceGeneration", "17"));
                // The value is read from "DCTracePath" but stored as "LogFilesPath". In the bulk
                // save it stays in the Parameters group under that stored name. It is separate
                // from "LogFilePath", which is read from the service key below.
                registry.Add("LogFilesPath", ReadValue<string>(gbdu_key, "DCTracePath", @"C:\GBDU\LOG\"));
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(gbdu_key, "OneLogicalPerPhysical", 0)));

                gbdu_key.Close();
            }

            // ComName and LogFilePath are the only entries from this key. Both are indexed
            // directly by SaveSettingsF56SP and routed back here by SaveSettingF56SP.
            gbdu_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\F3DXDBDU\Parameters\", false);
            if (gbdu_key != null)
            {
                registry.Add("ComName", Convert.ToUInt32(ReadValue<uint>(gbdu_key, "ComName", 2)));
                registry.Add("LogFilePath", ReadValue<string>(gbdu_key, "LogFilePath", string.Empty));
                gbdu_key.Close();
            }

            gbdu_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBDU\CassetteDenomination\", false);
            if (gbdu_key != null)
            {
                // An empty name is the key's unnamed default value and is skipped. Only String,
                // Binary and DWord kinds are stored, as string, byte[] and int.
                foreach (var valueName in gbdu_key.GetValueNames())
                {
                    if (string.IsNullOrEmpty(valueName)) continue;

                    switch (gbdu_key.GetValueKind(valueName))
                    {
                        case Microsoft.Win32.RegistryValueKind.String:
                            registry.Add(valueName, ReadValue<string>(gbdu_key, valueName, string.Empty));
                            break;
                        case Microsoft.Win32.RegistryValueKind.Binary:
                            registry.Add(valueName, ReadValue<Byte[]>(gbdu_key, valueName, new Byte[0]));
                            break;
                        case Microsoft.Win32.RegistryValueKind.DWord:
                            registry.Add(valueName, Convert.ToInt32(ReadValue<int>(gbdu_key, valueName, 0)));
                            break;
                    }

                    // Records the name so both save paths can tell denomination entries from
                    // Parameters entries sharing the same flat map.
                    cassetteDenominations.Add(valueName);
                }
                gbdu_key.Close();
            }
        }

        /// <summary>
        /// Returns a new map with bytPriorityofFeeding0 to 3 read from the Parameters key. The
        /// result is empty when the key cannot be opened. The shared registry field is not touched.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesF56SP()
        {
            Dictionary<string, object> prioritiesDictionary = new Dictionary<string, object>();

            var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBDU\Parameters\", false);
            if (registryKey != null)
            {
                for (var i = 0; i < 4; i++)
                {
                    prioritiesDictionary.Add("bytPriorityofFeeding" + i.ToString(),
                        ReadValue<string>(registryKey, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                registryKey.Close();
            }            

            return prioritiesDictionary;
        }

        /// <summary>
        /// Rebuilds ini from GBDU_DP2_initial.ini in the given folder. The map stays empty when the
        /// folder does not exist or LoadIni returns anything other than 0.
        /// </summary>
        private void ReadIniF56SP(string iniFolderPath)
        {
            ini = new Dictionary<string, object>();
            
            if (Directory.Exists(iniFolderPath))
            {
                IniReader iniReader =
                    new IniReader(System.IO.Path.Combine(iniFolderPath, @"GBDU_DP2_initial.ini"));

                if (iniReader.LoadIni() == 0)
                {
                    var tempInt = 0;

                    // Master comes from section PIPE and is stored as returned. The two INIT
                    // values are stored as int.
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    // TryParse always assigns its out argument and sets it to 0 on failure, so
                    // reusing tempInt carries nothing over. "25" gives 25, while "abc" or an empty
                    // value gives 0.
                    Int32.TryParse(iniReader.ReadSetting("INIT", "NotDispensableError"), out tempInt);
                    ini.Add("NotDispensableError", tempInt);
                    Int32.TryParse(iniReader.ReadSetting("INIT", "wMaxDispensItems"), out tempInt);
                    ini.Add("wMaxDispensItems", tempInt);
                }
            }
        }

        /// <summary>
        /// Writes the whole F56-SP map back to the four keys it was read from. It needs "location",
        /// "ComName" and "LogFilePath" to be present in registry.
        /// </summary>
        private void SaveSettingsF56SP()
        {
            // Works on a shallow copy so the removals below leave registry intact.
            var registryCommon = registry.ToDictionary(entry => entry.Key, entry => entry.Value);

            // Removes entries that either get their own save call below or are not written back at
            // all, namely the CDM service-provider entries. Remove returns false for an absent key
            // without throwing.
            registryCommon.Remove("location");
            registryCommon.Remove("ComName");
            registryCommon.Remove("LogFilePath");
            registryCommon.Remove("CDMdllname");
            registryCommon.Remove("CDMvendor_name");
            registryCommon.Remove("CDMversion");

            var denominationsKeys = new Dictionary<string, object>();

            // Moves each denomination into its own map so that only Parameters values reach the
            // Parameters key. The indexer throws KeyNotFoundException for a recorded name that has
            // no entry in the copy.
            foreach (var denomination in cassetteDenominations)
            {
                denominationsKeys.Add(denomination, registryCommon[denomination]);
                registryCommon.Remove(denomination);
            }

            // These read from registry, not the copy, because those entries were removed from
            // registryCommon above.
            SaveIniLocation(@"SOFTWARE\Fujitsu\GBDU\IniPath\", registry["location"]);
            SaveParameters(@"SOFTWARE\Fujitsu\GBDU\Parameters\", registryCommon);
            SaveCommunication(@"System\CurrentControlSet\Services\F3DXDBDU\Parameters\", registry["ComName"],
                registry["LogFilePath"]);
            SaveParameters(@"SOFTWARE\Fujitsu\GBDU\CassetteDenomination\", denominationsKeys);
        }

        /// <summary>
        /// Saves one pair to the key it belongs to. "location" goes to IniPath, and ComName or
        /// LogFilePath go to the service Parameters key. A recorded denomination name goes to
        /// CassetteDenomination, and every other key goes to the Parameters key. The checks run in
        /// that order, so the first match wins.
        /// </summary>
        private void SaveSettingF56SP(KeyValuePair<string, object> setting)
        {
            if (setting.Key.Equals("location"))
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBDU\IniPath\", setting);
            }
            else if (setting.Key.Equals("ComName") || (setting.Key.Equals("LogFilePath")))
            {
                SaveSingleSetting(@"System\CurrentControlSet\Services\F3DXDBDU\Parameters\", setting);
            }
            else if (cassetteDenominations.Contains(setting.Key))
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBDU\CassetteDenomination\", setting);
            }
            else
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBDU\Parameters\", setting);
            }            
        }

        /// <summary>
        /// Writes ini back to GBDU_DP2_initial.ini, splitting it into two sections. With ini
        /// holding Master, NotDispensableError and wMaxDispensItems, PIPE gets Master and INIT gets
        /// the other two. If ini is empty, both sections are empty.
        /// </summary>
        private void SaveIniF56SP(string iniFolderPath)
        {
            var iniFilePath = Path.Combine(iniFolderPath, @"GBDU_DP2_initial.ini");
            // The Where filter yields at most one entry, Master. initSection starts as a full
            // copy, so removing Master leaves every other key for INIT.
            var pipeSection = ini.Where(r => r.Key.Equals("Master")).ToDictionary(entry => entry.Key, entry => entry.Value);
            var initSection = ini.ToDictionary(entry => entry.Key, entry => entry.Value);

            initSection.Remove("Master");

            SaveIniSection(iniFilePath, @"PIPE", pipeSection);
            SaveIniSection(iniFilePath, @"INIT", initSection);
        }

        /// <summary>
        /// Writes a single pair to the same file. Master goes to PIPE, and any other key goes to
        /// INIT.
        /// </summary>
        private void SaveIniF56SP(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            var iniFilePath = Path.Combine(iniFolderPath, @"GBDU_DP2_initial.ini");
            var tempIniDictionary = new Dictionary<string, object>();
            tempIniDictionary.Add(setting.Key, setting.Value);

            if (setting.Key.Equals("Master"))
            {
                SaveIniSection(iniFilePath, @"PIPE", tempIniDictionary);
            }
            else
            {
                SaveIniSection(iniFilePath, @"INIT", tempIniDictionary);
            }            
        }
#endregion
#region G600-SP

        /// <summary>
        /// Builds the G600-SP registry map from two service-provider keys, the IniPath and
        /// Parameters keys, and the CassetteDenomination key. As in the F56-SP read, a missing key
        /// adds nothing, and duplicate names make Add throw.
        /// </summary>
        private void ReadSettingsG600SP()
        {
            registry = new Dictionary<string, object>();

            // CIM and CDM prefixes keep the two providers' dllname, vendor_name and version apart
            // in the flat map. SaveSettingsG600 removes all six, so they are only read.
            var cim_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_CIM\", false);
            if (cim_key != null)
            {
                registry.Add("CIMdllname", ReadValue<string>(cim_key, "dllname", string.Empty));
                registry.Add("CIMvendor_name", ReadValue<string>(cim_key, "vendor_name", string.Empty));
                registry.Add("CIMversion", ReadValue<string>(cim_key, "version", string.Empty));
                cim_key.Close();
            }            

            cim_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_CDM\", false);
            if (cim_key != null)
            {
                registry.Add("CDMdllname", ReadValue<string>(cim_key, "dllname", string.Empty));
                registry.Add("CDMvendor_name", ReadValue<string>(cim_key, "vendor_name", string.Empty));
                registry.Add("CDMversion", ReadValue<string>(cim_key, "version", string.Empty));
                cim_key.Close();
            }            

            var gbru_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBRU\IniPath\", false);
            if (gbru_key != null)
            {
                // SaveSettingsG600 indexes registry["location"] directly, so a missing IniPath key
                // makes the later bulk save throw KeyNotFoundException.
                registry.Add("location", ReadValue<string>(gbru_key, "location", string.Empty));
                gbru_key.Close();
            }

            gbru_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBRU\Parameters\", false);
            if (gbru_key != null)
            {
                // The values down to wPresentinglimittimer are kept as strings, with string
                // defaults such as "2" and "6". Those from bCIMResetMode onward are converted to
                // int.
                registry.Add("wECB6mode", ReadValue<string>(gbru_key, "wECB6mode", "0"));
                // The VALIDATION_MODE constant serves as both the dictionary key and the registry
                // value name.
                registry.Add(VALIDATION_MODE, ReadValue<string>(gbru_key, VALIDATION_MODE, "0"));
                registry.Add("MainFirm", ReadValue<string>(gbru_key, "MainFirm", string.Empty));
                registry.Add("BVFirm", ReadValue<string>(gbru_key, "BVFirm", string.Empty));
                registry.Add("MixTableFile", ReadValue<string>(gbru_key, "MixTableFile", string.Empty));
                registry.Add("wSuspectDestIV", ReadValue<string>(gbru_key, "wSuspectDestIV", "0"));
                registry.Add("wSuspectDestDP", ReadValue<string>(gbru_key, "wSuspectDestDP", "0"));
                registry.Add("wSuspectDestRJ", ReadValue<string>(gbru_key, "wSuspectDestRJ", "2"));
                registry.Add("wSuspectDestMJ", ReadValue<string>(gbru_key, "wSuspectDestMJ", "2"));
                registry.Add("wSuspectDestWC", ReadValue<string>(gbru_key, "wSuspectDestWC", "2"));
                registry.Add("wDamagedDestDP", ReadValue<string>(gbru_key, "wDamagedDestDP", "6"));
                registry.Add("wDamagedDestRJ", ReadValue<string>(gbru_key, "wDamagedDestRJ", "6"));
                registry.Add("wDamagedDestMJ", ReadValue<string>(gbru_key, "wDamagedDestMJ", "6"));
                registry.Add("wDamagedDestWC", ReadValue<string>(gbru_key, "wDamagedDestWC", "0"));


                // Adds bytPriorityofFeeding0 to 3 and then bytPriorityofStoring0 to 3, giving
                // eight string entries, each with default "0".
                for (var i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), ReadValue<string>(gbru_key, "bytPriorityofFeeding" + i.ToString(), "0"));
                }

                for (var i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofStoring" + i.ToString(), ReadValue<string>(gbru_key, "bytPriorityofStoring" + i.ToString(), "0"));
                }                

                registry.Add("wSuspectCassettePosition", ReadValue<string>(gbru_key, "wSuspectCassettePosition", "0"));
                registry.Add("wDamagedCassettePosition", ReadValue<string>(gbru_key, "wDamagedCassettePosition", "0"));
                registry.Add("wMediaIndicatorInterval", ReadValue<string>(gbru_key, "wMediaIndicatorInterval", "0"));
                registry.Add("wMediaDrawStartTimer", ReadValue<string>(gbru_key, "wMediaDrawStartTimer", "0"));
                registry.Add("wInsertionTimer", ReadValue<string>(gbru_key, "wInsertionTimer", "0"));
                registry.Add("wShutterCloseStartTimer", ReadValue<string>(gbru_key, "wShutterCloseStartTimer", "0"));
                registry.Add("wPresentinglimittimer", ReadValue<string>(gbru_key, "wPresentinglimittimer", "0"));

                // Several defaults here are 1 rather than 0, for example
                // usCIMResetAreaOfEndExchange, the wRetry values and wIdleStatusPP.
                registry.Add("bCIMResetMode", Convert.ToInt32(ReadValue<int>(gbru_key, "bCIMResetMode", 0)));
                registry.Add("usCIMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(gbru_key, "usCIMResetAreaOfEndExchange", 1)));
                registry.Add("bCDMResetMode", Convert.ToInt32(ReadValue<int>(gbru_key, "bCDMResetMode", 0)));
                registry.Add("usCDMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(gbru_key, "usCDMResetAreaOfEndExchange", 1)));
                registry.Add("wRetryRetract", Convert.ToInt32(ReadValue<int>(gbru_key, "wRetryRetract", 1)));
                registry.Add("wRetryReject", Convert.ToInt32(ReadValue<int>(gbru_key, "wRetryReject", 1)));
                registry.Add("wRetryIV", Convert.ToInt32(ReadValue<int>(gbru_key, "wRetryIV", 1)));
                registry.Add("wRetryDP", Convert.ToInt32(ReadValue<int>(gbru_key, "wRetryDP", 1)));
                registry.Add("wRetryWC", Convert.ToInt32(ReadValue<int>(gbru_key, "wRetryWC", 1)));
                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<int>(gbru_key, "bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<int>(gbru_key, "CashInEndNoBills", 0)));
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<int>(gbru_key, "bCashInStatusAfterRetract", 0)));
                registry.Add("wIdleStatusPP", Convert.ToInt32(ReadValue<int>(gbru_key, "wIdleStatusPP", 1)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<int>(gbru_key, "RetractAreaFirstInReset", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<int>(gbru_key, "RejectNoBills", 0)));
                registry.Add("bCashInOutputMode", Convert.ToInt32(ReadValue<int>(gbru_key, "bCashInOutputMode", 0)));
                registry.Add("MediaDetectToPointer", Convert.ToInt32(ReadValue<int>(gbru_key, "MediaDetectToPointer", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<int>(gbru_key, "ShutterToFalse", 0)));
                registry.Add("ResetCashInActive", Convert.ToInt32(ReadValue<int>(gbru_key, "ResetCashInActive", 0)));
                registry.Add("CashInEndRollBackParam", Convert.ToInt32(ReadValue<int>(gbru_key, "CashInEndRollBackParam", 0)));
                registry.Add("RetractCount", Convert.ToInt32(ReadValue<int>(gbru_key, "RetractCount", 0)));
                registry.Add("CashInRollBackMode", Convert.ToInt32(ReadValue<int>(gbru_key, "CashInRollBackMode", 0)));
                registry.Add("PositionStatusMode", Convert.ToInt32(ReadValue<int>(gbru_key, "PositionStatusMode", 0)));
                registry.Add("Is_GBNA", Convert.ToInt32(ReadValue<int>(gbru_key, "Is_GBNA", 0)));
                registry.Add("CancelCashInActive", Convert.ToInt32(ReadValue<int>(gbru_key, "CancelCashInActive", 0)));
                registry.Add("wReadSerialNumber", Convert.ToInt32(ReadValue<int>(gbru_key, "wReadSerialNumber", 0)));
                registry.Add("ReadSerialEachCashIn", Convert.ToInt32(ReadValue<int>(gbru_key, "ReadSerialEachCashIn", 0)));
                registry.Add("UseProperty", Convert.ToInt32(ReadValue<int>(gbru_key, "UseProperty", 0)));
                registry.Add("SaveSNImageInfoToIni", Convert.ToInt32(ReadValue<int>(gbru_key, "SaveSNImageInfoToIni", 0)));
                registry.Add("ChangeOtherClassManipStatus", Convert.ToInt32(ReadValue<int>(gbru_key, "ChangeOtherClassManipStatus", 0)));
                registry.Add("IgnoreUseRecycleUnits", Convert.ToInt32(ReadValue<int>(gbru_key, "IgnoreUseRecycleUnits", 0)));
                registry.Add("ErrorInfoToStatusExtra", Convert.ToInt32(ReadValue<int>(gbru_key, "ErrorInfoToStatusExtra", 0)));
                registry.Add("NotPostedOtherClassThreshold", Convert.ToInt32(ReadValue<int>(gbru_key, "NotPostedOtherClassThreshold", 0)));
                registry.Add("UnsupportGetP6Signature", Convert.ToInt32(ReadValue<int>(gbru_key, "UnsupportGetP6Signature", 0)));
                registry.Add("ClearCashInStatusNNLInReset", Convert.ToInt32(ReadValue<int>(gbru_key, "ClearCashInStatusNNLInReset", 0)));
                registry.Add("ShutterControlModeCIM", Convert.ToInt32(ReadValue<int>(gbru_key, "ShutterControlModeCIM", 0)));
                registry.Add("bTraceMode", ReadValue<string>(gbru_key, "bTraceMode", "0"));
                registry.Add("ulTraceSize", ReadValue<string>(gbru_key, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", ReadValue<string>(gbru_key, "usTraceGeneration", "17"));
                // As in the F56-SP read, this is read from DCTracePath and stored as LogFilesPath,
                // with its own default folder.
                registry.Add("LogFilesPath", ReadValue<string>(gbru_key, "DCTracePath", @"C:\G60U\LOG\"));
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(gbru_key, "OneLogicalPerPhysical", 0)));

                gbru_key.Close();
            }

            gbru_key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBRU\CassetteDenomination\", false);
            if (gbru_key != null)
            {
                // Uses the same rules as the F56-SP denomination loop. Unnamed values are skipped,
                // only String, Binary and DWord kinds are stored, and every other name is recorded
                // for the save paths.
                foreach (var valueName in gbru_key.GetValueNames())
                {
                    if (string.IsNullOrEmpty(valueName)) continue;

                    switch (gbru_key.GetValueKind(valueName))
                    {
                        case Microsoft.Win32.RegistryValueKind.String:
                            registry.Add(valueName, ReadValue<string>(gbru_key, valueName, string.Empty));
                            break;
                        case Microsoft.Win32.RegistryValueKind.Binary:
                            registry.Add(valueName, ReadValue<Byte[]>(gbru_key, valueName, new Byte[0]));
                            break;
                        case Microsoft.Win32.RegistryValueKind.DWord:
                            registry.Add(valueName, Convert.ToInt32(ReadValue<int>(gbru_key, valueName, 0)));
                            break;
                    }

                    cassetteDenominations.Add(valueName);
                }
                gbru_key.Close();
            }
        }

        /// <summary>
        /// Returns a new map of the four feeding priorities from the G600-SP Parameters key. The
        /// result is empty when the key cannot be opened.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG600SP()
        {
            Dictionary<string, object> prioritiesDictionary = new Dictionary<string, object>();
            
            var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\GBRU\Parameters\", false);
            if (registryKey != null)
            {
                for (var i = 0; i < 4; i++)
                {
                    prioritiesDictionary.Add("bytPriorityofFeeding" + i.ToString(), ReadValue<string>(registryKey, "bytPriorityofFeeding" + i.ToString(), "0"));
                }

                registryKey.Close();
            }

            return prioritiesDictionary;
        }

        /// <summary>
        /// Rebuilds ini from GBRU_DP2_initial.ini when the folder exists and LoadIni returns 0.
        /// Unlike the F56-SP version, every value is stored as ReadSetting returns it, with no
        /// conversion to int.
        /// </summary>
        private void ReadIniG600SP(string iniFolderPath)
        {
            ini = new Dictionary<string, object>();
            
            if (Directory.Exists(iniFolderPath))
            {
                IniReader iniReader =
                    new IniReader(System.IO.Path.Combine(iniFolderPath, @"GBRU_DP2_initial.ini"));

                if (iniReader.LoadIni() == 0)
                {
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    ini.Add("usMaxAcceptedNote", iniReader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("DownLoadOld", iniReader.ReadSetting("INIT", "DownLoadOld"));
                    ini.Add("RejectFullMode", iniReader.ReadSetting("INIT", "RejectFullMode"));
                    ini.Add("NotRecognizedNoteCountMode", iniReader.ReadSetting("INIT", "NotRecognizedNoteCountMode"));
                    ini.Add("wMaxBadNote", iniReader.ReadSetting("INIT", "wMaxBadNote"));
                    ini.Add("CashInStatusAllConditions", iniReader.ReadSetting("INIT", "CashInStatusAllConditions"));
                    // This entry is the only one read from section OTHER. The rest besides Master
                    // come from INIT.
                    ini.Add("StatusRectifiedbyReset", iniReader.ReadSetting("OTHER", "StatusRectifiedbyReset"));
                    ini.Add("DispenseOrder", iniReader.ReadSetting("INIT", "DispenseOrder"));
                    ini.Add("NotDispensableError", iniReader.ReadSetting("INIT", "NotDispensableError"));
                    ini.Add("wMaxDispenseItems", iniReader.ReadSetting("INIT", "wMaxDispenseItems"));
                    ini.Add("MissFeedInopCount", iniReader.ReadSetting("INIT", "MissFeedInopCount"));
                    ini.Add("NotMovePresentingNote", iniReader.ReadSetting("INIT", "NotMovePresentingNote"));
                    ini.Add("ChangeDispenseErrorCode", iniReader.ReadSetting("INIT", "ChangeDispenseErrorCode"));
                    ini.Add("NotReadRetractArea", iniReader.ReadSetting("INIT", "NotReadRetractArea"));
                }
            }
        }

        /// <summary>
        /// Writes the G600-SP map back to IniPath, Parameters and CassetteDenomination. There is no
        /// communication key in this variant, so only "location" must be present.
        /// </summary>
        private void SaveSettingsG600()
        {
            var registryCommon = registry.ToDictionary(entry => entry.Key, entry => entry.Value);

            // Removes the IniPath entry, saved separately below, and the six provider entries,
            // which are not written back.
            registryCommon.Remove("location");
            registryCommon.Remove("CDMdllname");
            registryCommon.Remove("CDMvendor_name");
            registryCommon.Remove("CDMversion");
            registryCommon.Remove("CIMdllname");
            registryCommon.Remove("CIMvendor_name");
            registryCommon.Remove("CIMversion");


            var denominationsKeys = new Dictionary<string, object>();

            // Moves each denomination into its own map. A recorded name missing from the copy
            // makes the indexer throw KeyNotFoundException.
            foreach (var denomination in cassetteDenominations)
            {
                denominationsKeys.Add(denomination, registryCommon[denomination]);
                registryCommon.Remove(denomination);
            }

            SaveIniLocation(@"SOFTWARE\Fujitsu\GBRU\IniPath\", registry["location"]);
            SaveParameters(@"SOFTWARE\Fujitsu\GBRU\Parameters\", registryCommon);
            SaveParameters(@"SOFTWARE\Fujitsu\GBRU\CassetteDenomination\", denominationsKeys);
        }

        /// <summary>
        /// Saves one pair to its key. "location" goes to IniPath, recorded denomination names go to
        /// CassetteDenomination, and everything else goes to Parameters, checked in that order.
        /// </summary>
        private void SaveSettingG600(KeyValuePair<string, object> setting)
        {
            if (setting.Key.Equals("location"))
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBRU\IniPath\", setting);
            }
            else if (cassetteDenominations.Contains(setting.Key))
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBRU\CassetteDenomination\", setting);
            }
            else
            {
                SaveSingleSetting(@"SOFTWARE\Fujitsu\GBRU\Parameters\", setting);
            }            
        }
#endregion
    }
}
