/*
 * Saves G750 device settings and builds the default property table for the GSR50 model.
 * SaveSettingsG750 copies the registry dictionary and drops the location and CDM/CIM
 * identification entries. It then moves the cassette denomination entries into their own
 * dictionary and writes location, parameters and cassettes under three separate registry keys.
 * SaveSettingG750 sends one setting to the same three keys by its name. The SaveIniG750 overloads
 * write the ini dictionary into XBRU_DP2_initial.ini, putting "Master" in the PIPE section and
 * every other key in INIT. InitSettingsGSR50DL replaces the properties dictionary with a fresh one
 * filled with defaults.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.IO;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia
{
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        #region save settings G750

        /// <summary>
        /// Works on a copy, because ToDictionary builds a new dictionary, so the removals below
        /// never touch the registry field itself.
        /// </summary>
        private void SaveSettingsG750()
        {
            // write all module settings to registry
            var parameters = registry.ToDictionary(entry => entry.Key, entry => entry.Value);
            // Remove returns false rather than throwing when a key is absent, so none of these
            // entries has to exist; location is written on its own below, and the CDM/CIM entries
            // are not written anywhere by this method.
            parameters.Remove("location");
            parameters.Remove("CDMdllname");
            parameters.Remove("CDMvendor_name");
            parameters.Remove("CDMversion");
            parameters.Remove("CIMdllname");
            parameters.Remove("CIMvendor_name");
            parameters.Remove("CIMversion");
            var cassettes = new Dictionary<string, object>();
            // Each name in cassetteDenominations must be a key of the copy, or the indexer throws
            // KeyNotFoundException. A name listed twice makes cassettes.Add throw on the second
            // pass.
            foreach(var cassetteDenomination in cassetteDenominations)
            {
                cassettes.Add(cassetteDenomination, parameters[cassetteDenomination]);
                // Removing the entry after copying it keeps each denomination out of the
                // Parameters key, so it is stored only under CassetteDenomination.
                parameters.Remove(cassetteDenomination);
            }
            // Location is read from the registry field, not from the copy, because it was already
            // removed from parameters above.
            SaveIniLocation(@"SOFTWARE\Fujitsu\XBRU\IniPath\", registry["location"]);
            SaveParameters(@"SOFTWARE\Fujitsu\XBRU\Parameters\", parameters);
            SaveParameters(@"SOFTWARE\Fujitsu\XBRU\CassetteDenomination\", cassettes);
        }

        /// <summary>
        /// Routes one setting by precedence: location first, then cassette denominations, then
        /// everything else. Unlike the bulk save, nothing is filtered here, so a single CDMversion
        /// setting is written under Parameters.
        /// </summary>
        private void SaveSettingG750(KeyValuePair<string, object> setting)
        {
            if(setting.Key.Equals("location"))
            {
                // write location setting to registry
                SaveSingleSetting(@"SOFTWARE\Fujitsu\XBRU\IniPath\", setting);
            }
            else if(cassetteDenominations.Contains(setting.Key))
            {
                // write cartridge setting to registry
                SaveSingleSetting(@"SOFTWARE\Fujitsu\XBRU\CassetteDenomination\", setting);
            }
            else
            {
                // write single parameter to registry
                SaveSingleSetting(@"SOFTWARE\Fujitsu\XBRU\Parameters\", setting);
            }
        }

        #endregion

        #region save ini G750
        /// <summary>
        /// Both sections go to the same file, PIPE first and then INIT. PIPE is still written when
        /// ini has no "Master" key, with an empty dictionary.
        /// </summary>
        private void SaveIniG750(string iniFolderPath)
        {
            // save all ini settings to file
            string iniSettingsFilePath = Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini");
            // PIPE section
            var pipeSection = ini.Where(r => r.Key.Equals("Master")).ToDictionary(entry => entry.Key, entry => entry.Value);
            // INIT section
            var initSection = ini.ToDictionary(entry => entry.Key, entry => entry.Value);
            // Without this removal "Master" would appear in both the PIPE and the INIT section.
            initSection.Remove("Master");
            SaveIniSection(iniSettingsFilePath, "PIPE", pipeSection);
            SaveIniSection(iniSettingsFilePath, "INIT", initSection);
        }

        /// <summary>
        /// Writes a one-entry section, so only this key is passed to SaveIniSection. The section is
        /// chosen by the same "Master" rule as the bulk overload.
        /// </summary>
        private void SaveIniG750(string iniFolderPath, KeyValuePair<string, object> setting)
        {
            string iniSettingsFilePath = Path.Combine(iniFolderPath, "XBRU_DP2_initial.ini");
            var section = new Dictionary<string, object>();
            section.Add(setting.Key, setting.Value);
            if (setting.Key.Equals("Master"))
            {
                // PIPE section
                SaveIniSection(iniSettingsFilePath, "PIPE", section);
            }
            else
            {
                // INIT section
                SaveIniSection(iniSettingsFilePath, "INIT", section);
            }
        }
        #endregion

        #region private/protected members

        #region GSR50

        #region g2x0

        /// <summary>
        /// Replaces any earlier properties dictionary rather than merging into it. Each Add throws
        /// ArgumentException on a duplicate key, so every name below, including the RECYCLE_ESCROW
        /// constant, must be distinct. The values are boxed with mixed types (byte, bool, uint,
        /// string and enums), and a reader must unbox each one as exactly the type stored here.
        /// </summary>
        private void InitSettingsGSR50DL() // g2x0
        {
            properties = new Dictionary<string, object>();
            // device parameters
            properties.Add("FirmwarePath", String.Empty); // dl: g2_4100006500001
            properties.Add("LogFilesPath", String.Empty);
            // The (byte) casts matter: without them the literal is boxed as int, and unboxing it
            // as byte would throw InvalidCastException.
            properties.Add("DailyMaintDays", (byte)20); // dl: 1100                                 
            properties.Add("MaxNotesIn", (byte)50);
            properties.Add("MaxNotesOut", (byte)20);
            properties.Add("MaxUnrecognized", (byte)10);
            properties.Add("MaxDenominations", (byte)10);
            properties.Add("EscrowCapacity", (byte)50);
            properties.Add("SensorMaintenanceThreshold", (byte)0);
            properties.Add("MinimumLearningNotes", (byte)100); // dl: g2_519160
            // 0xff is 255, the largest byte value, while the other two store intervals default to
            // 0.
            properties.Add("CashBoxStoreIntervalW1", (byte)0xff);
            properties.Add("CashBoxStoreIntervalIV", (byte)0);
            properties.Add("CashBoxStoreIntervalRJ", (byte)0);
            properties.Add("CashBoxStorageAction", CashBoxStorageAction.PrePush);
            properties.Add("RevalidateThicknessErrors", false);
            properties.Add("AvoidMissingMode", true);
            properties.Add("ECB6mode", false);
            properties.Add("PickRetry", true);
            properties.Add("UpdateFirmware", false);
            properties.Add("ContinuousCashIn", false);
            properties.Add("AttemptSuppressDoubleFeed", true);
            properties.Add("NumberOfRetries", (byte)3); // dl: g2_110243
            properties.Add("ReturnNotesOnJamReset", true);
            // enable functions
            properties.Add("ValidationMode", ValidationMode.Test);
            properties.Add("ValidateWC", DispenseValidationModeDL.NoValidation); // dl: g2_200062
            properties.Add("Purge", false); // dl: g2_519100
            properties.Add("PurgeTarget", PurgeMode.StackersOnly);
            properties.Add("ReplenishmentMethod", ReplenishmentMethods.ByNoteCount); // dl: g2_511160
            properties.Add("NotesToCashBoxBeforeStop", (byte)1);
            properties.Add("ReplenishStopCurrency", String.Empty); // dl: g2_130110
            // 0U boxes a uint, so reading this value back with (int) throws; it must be unboxed as
            // uint.
            properties.Add("ReplenishStopDenomination", 0U); // dl: g2_130120
            properties.Add("RetrieveNotePicture", RetrieveNotePicture.None); // dl: g2_1000030
            properties.Add("ChequePictureFormat", ChequePictureFormat.BMP_200x100_DPI); // dl: g2_1000030
            // fixed destinations
            properties.Add("NotClearlyDestIV", NotClearDestinationIV.ExitSlot); // dl: g2_513110
            properties.Add("DamagedDestIV", DamageDestinationIV.ExitSlot); // dl: g2_513120
            properties.Add("CounterfeitDestIV", CounterfeitDestinationIV.ExitSlot); // dl: g2_513130
            properties.Add("UnRecognizeDestIV", UnrecognizedDestinationIV.ExitSlot); // dl: g2_513140
            // The CL destinations reuse the IV enum types, so they accept the same value set as
            // the IV entries above.
            properties.Add("NotClearlyDestCL", NotClearDestinationIV.ExitSlot); // dl: g2_513100 g2_510001
            properties.Add("DamagedDestCL", DamageDestinationIV.ExitSlot); // dl: g2_513100 g2_510020
            properties.Add("CounterfeitDestCL", CounterfeitDestinationIV.ExitSlot); // dl: g2_513100 g2_510030
            properties.Add("UnRecognizeDestCL", UnrecognizedDestinationIV.ExitSlot); // dl: g2_513100 g2_510040
            properties.Add("NotClearlyDestWC", NotClearDestinationWC.ExitSlot); // dl: g2_501010 g2_503000 g2_511030
            properties.Add("DamagedDestWC", DamageDestinationWC.ExitSlot); // dl: g2_501020 g2_503000 g2_511040
            properties.Add("CounterfeitDestWC", CounterfeitDestinationWC.ExitSlot); // dl: g2_501030 g2_503000 g2_511050
            // Unrecognized notes default to CashBox here, while the other three WC destinations
            // default to ExitSlot.
            properties.Add("UnRecognizeDestWC", UnrecognizedDestinationWC.CashBox); // dl: g2_501040 g2_503000 g2_511060
            properties.Add("NotClearlyDestS1", NotClearDestinationS1.CashBox);
            properties.Add("DamagedDestS1", DamageDestinationS1.CashBox);
            properties.Add("CounterfeitDestS1", CounterfeitDestinationS1.CashBox);
            properties.Add("UnRecognizeDestS1", UnrecognizedDestinationS1.CashBox);
            // feeding priorities
            properties.Add("PriorityofFeeding0", FeedingPosition.Stacker1F);
            properties.Add("PriorityofFeeding1", FeedingPosition.Stacker1R);
            properties.Add("PriorityofFeeding2", FeedingPosition.Stacker2F);
            properties.Add("PriorityofFeeding3", FeedingPosition.Stacker2R);
            properties.Add("PriorityofFeeding4", FeedingPosition.Stacker3F);
            properties.Add("PriorityofFeeding5", FeedingPosition.Stacker3R);
            properties.Add("PriorityofFeeding6", FeedingPosition.Cassette1);
            properties.Add("PriorityofFeeding7", FeedingPosition.Cassette2);
            // storing priorities
            properties.Add("PriorityofStoring0", StoringPosition.Stacker1F);
            properties.Add("PriorityofStoring1", StoringPosition.Stacker1R);
            properties.Add("PriorityofStoring2", StoringPosition.Stacker2F);
            properties.Add("PriorityofStoring3", StoringPosition.Stacker2R);
            properties.Add("PriorityofStoring4", StoringPosition.Stacker3F);
            properties.Add("PriorityofStoring5", StoringPosition.Stacker3R);
            // escrow available positions
            properties.Add("EscrowPosition", EscrowPositions.Stacker1F);
            // escrow/reject available positions
            properties.Add("DamagedCassettePosition", DamagedPositions.None);
            properties.Add("NotClearlyCassettePosition", NotClearPositions.None);
            properties.Add("CounterfeitCassettePosition", CounterfeitPositions.None);
            properties.Add("RejectCassettePosition", RejectPositions.None);
            // Keyed by a constant instead of a literal, so any lookup must use RECYCLE_ESCROW to
            // match.
            properties.Add(RECYCLE_ESCROW, true);
            // led behaviour
            properties.Add("InsertionTimer", (byte)100); // dl: g2_510050
            properties.Add("PresentingLimitTimer", (byte)0); // dl: g2_510060
            properties.Add("TurnOnTimingExitSlot", ExitSlotTimingOn.OnNoteTransported); // dl: g2_1000010
            properties.Add("TurnOnEntrySlotBlinking", EntrySlotBlinkingOn.OnFirstNoteInsertion); // dl: g2_1000010
            properties.Add("TurnOnEntrySlotLanding", EntrySlotLandingOn.OnCashInReception); // dl: g2_414200
            properties.Add("FlickerIntervalExitSlot", (byte)0); // dl: g2_513090
            properties.Add("LandingPatternUpdateInterval", (byte)0); // dl: g2_513190
            properties.Add("EntrySlotDispenseLighting", EntrySlotDispenseLighting.Off); // dl: g2_517040
            properties.Add("FlickerIntervalExitSlotDispense", (byte)0); // dl: g2_517050
            properties.Add("LEDOnCassetteDetached", (byte)0); // dl: g2_514180
            properties.Add("DisableLEDBlinkingOnMaintenance", (byte)0); // dl: g2_514190
            // damage detection levels
            properties.Add("NotClearlyDetection", (byte)0x08);
            properties.Add("DamagedDetection", (byte)0x00);
            properties.Add("CounterfeitDetection", (byte)0x08);
            // Level numbers are zero-padded to two digits, so code that builds these keys must
            // format the number with two digits; for example, level 7 becomes
            // "DamagedLevel07Detection", not "DamagedLevel7Detection".
            properties.Add("DamagedLevel01Detection", (byte)0x08);
            properties.Add("DamagedLevel02Detection", (byte)0x08);
            properties.Add("DamagedLevel03Detection", (byte)0x08);
            properties.Add("DamagedLevel04Detection", (byte)0x08);
            properties.Add("DamagedLevel05Detection", (byte)0x08);
            properties.Add("DamagedLevel06Detection", (byte)0x08);
            properties.Add("DamagedLevel07Detection", (byte)0x08);
            properties.Add("DamagedLevel08Detection", (byte)0x08);
            properties.Add("DamagedLevel09Detection", (byte)0x08);
            properties.Add("DamagedLevel10Detection", (byte)0x08);
            properties.Add("DamagedLevel11Detection", (byte)0x08);
            properties.Add("DamagedLevel12Detection", (byte)0x08);
            properties.Add("DamagedLevel13Detection", (byte)0x08);
            properties.Add("DamagedLevel14Detection", (byte)0x08);
            properties.Add("DamagedLevel15Detection", (byte)0x08);
            properties.Add("DamagedLevel16Detection", (byte)0x08);
            // polymer
            properties.Add("PolymerSkipLength", (byte)0); // r1
            // sanity check
            properties.Add("SanityCheck", SanityCheck.None); // dl: g2_600010
            // replenish
            properties.Add("PerformPartialReset", false); // dl: g2_519110
            properties.Add("CheckRemainingMedia", (byte)0); // dl: g2_518130
            properties.Add("DispenseControl", (byte)1); // dl: g2_518140 g2_518130
            properties.Add("DirectDeposit", false); // dl: g2_130130
            // storage
            properties.Add("StorageOperationDestination", ReceiptOperationDestinations.DamagedCassette); // dl: g2_512020
            properties.Add("TransportDestinationOnExclusiveCassetteFull", CassetteFullDestinations.ExitSlot);
            // 0x80 is 128, boxed as byte rather than as an enum value.
            properties.Add("TransportDestinationOnRegularCassetteFull", (byte)0x80);
            properties.Add("LimitLogDay", (byte)20); // dl: g2_550060
            properties.Add("PreventUnconfiguredStackerCount", false); // dl: g2_130140
            // autorecovery
            properties.Add("FWAutorecoveryOption", AutorecoveryCommands.None); // dl: g2_511200
            // serial transmission
            properties.Add("USBTransmissionTimeout", (byte)0);
            properties.Add("CompareNoteSerialNumbers", (byte)0);
            // others
            properties.Add("StopOnOutputSlotBlock", false); // dl: g2_513150
            // The last default in the table; like the other flags stored as a byte, it must be
            // unboxed as byte rather than bool.
            properties.Add("LCIgnorePhysicalCountSensor", (byte)0); // dl: g2_513170, g2_100004
        }

        #endregion

        #endregion
        #endregion
    }
}
