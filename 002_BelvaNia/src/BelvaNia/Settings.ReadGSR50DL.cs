/*
 * Loads the GSR50-DL device configuration from an XML file in the machine-wide common application
 * data folder and rebuilds the instance's properties dictionary from it, with one typed entry per
 * setting. ReadSettingsGSR50DL parses the file and finds the settings element under root. It then
 * swaps in a fresh dictionary and fills it through ReadValue, passing each call the setting name,
 * that element and the dictionary that was in place before the swap. ReadFeedingPrioritiesGSR50DL
 * reads only what that load left behind: it copies the eight feeding priority entries out of
 * properties as strings. It returns an empty result until properties has been filled.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Dynamic;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia
{
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        #region Methods

        #region Private methods
        /// <summary>
        /// Method that reads the desired XML.
        /// </summary>
        private void ReadSettingsGSR50DL()
        {
            // Files directory, xml file and reader.
            string folderPath, path;
            XmlReader reader;
            XmlNode settings;
            XmlDocument settingsXML;
            Dictionary<string, dynamic> tmp;

            // Calculate the relative path.
            folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The relative part is a fixed string with backslash separators, joined to the common
            // application data folder, so the lookup does not depend on the current working
            // directory; moving or renaming the file means changing this literal.
            path = Path.Combine(folderPath, "Pelvitia Draveria\\BelvaNiaLibrary\\GSR50Settings.xml");

            // When the file is absent nothing is read and properties keeps whatever it held
            // before, so callers see the earlier settings and no error is raised.
            if (File.Exists(path))
            {
                // Create the reader.
                reader = XmlReader.Create(File.OpenRead(path), new XmlReaderSettings { CloseInput = true });

                // Load the xml file.
                settingsXML = new XmlDocument();
                // Load parses the whole document in one pass; malformed XML throws here, before
                // properties is touched, so the existing dictionary is still in place after a
                // parse failure.
                settingsXML.Load(reader);
                // The reader was created with CloseInput set to true, so closing it also closes
                // the FileStream opened by File.OpenRead and releases the file handle.
                reader.Close();

                // Get the device settings.
                settings = settingsXML["root"].SelectSingleNode("settings");

                // Just in case something wrong happens.
                tmp = this.properties;
                // The previous dictionary stays in tmp and goes to every ReadValue call below,
                // while the new one starts empty. Every entry is added with Add, which throws
                // ArgumentException on a repeated key, so each setting name, including the one
                // held in RECYCLE_ESCROW, may appear only once in this method. The document must
                // have a root element with a settings child; if root is missing, the lookup above
                // throws before this swap happens.
                this.properties = new Dictionary<string, dynamic>();

                // General settings.
                this.properties.Add("FirmwarePath", this.ReadValue<string>("FirmwarePath", ref settings, tmp));
                // Both path settings are stored as strings exactly as returned; nothing in this
                // method checks that the folders they name exist.
                this.properties.Add("LogFilesPath", this.ReadValue<string>("LogFilesPath", ref settings, tmp));
                // Most numeric settings are read as byte, so each stored value falls in the range
                // 0 to 255; the type argument of each ReadValue call sets the type of the value
                // stored under that key.
                this.properties.Add("DailyMaintDays", this.ReadValue<byte>("DailyMaintDays", ref settings, tmp));
                this.properties.Add("MaxNotesOut", this.ReadValue<byte>("MaxNotesOut", ref settings, tmp));
                this.properties.Add("MaxNotesIn", this.ReadValue<byte>("MaxNotesIn", ref settings, tmp));
                this.properties.Add("MaxUnrecognized", this.ReadValue<byte>("MaxUnrecognized", ref settings, tmp));
                this.properties.Add("MaxDenominations", this.ReadValue<byte>("MaxDenominations", ref settings, tmp));
                this.properties.Add("EscrowCapacity", this.ReadValue<byte>("EscrowCapacity", ref settings, tmp));
                this.properties.Add("PolymerSkipLength", this.ReadValue<byte>("PolymerSkipLength", ref settings, tmp));
                this.properties.Add("SensorMaintenanceThreshold", this.ReadValue<byte>("SensorMaintenanceThreshold", ref settings, tmp));
                this.properties.Add("MinimumLearningNotes", this.ReadValue<byte>("MinimumLearningNotes", ref settings, tmp));
                this.properties.Add("CashBoxStoreIntervalW1", this.ReadValue<byte>("CashBoxStoreIntervalW1", ref settings, tmp));
                this.properties.Add("CashBoxStoreIntervalIV", this.ReadValue<byte>("CashBoxStoreIntervalIV", ref settings, tmp));
                this.properties.Add("CashBoxStoreIntervalRJ", this.ReadValue<byte>("CashBoxStoreIntervalRJ", ref settings, tmp));
                this.properties.Add("CashBoxStorageAction", this.ReadValue<CashBoxStorageAction>("CashBoxStorageAction", ref settings, tmp));
                this.properties.Add("AvoidMissingMode", this.ReadValue<bool>("AvoidMissingMode", ref settings, tmp));
                this.properties.Add("RevalidateThicknessErrors", this.ReadValue<bool>("RevalidateThicknessErrors", ref settings, tmp));
                this.properties.Add("ECB6mode", this.ReadValue<bool>("ECB6mode", ref settings, tmp));
                this.properties.Add("PickRetry", this.ReadValue<bool>("PickRetry", ref settings, tmp));
                this.properties.Add("UpdateFirmware", this.ReadValue<bool>("UpdateFirmware", ref settings, tmp));
                this.properties.Add("ContinuousCashIn", this.ReadValue<bool>("ContinuousCashIn", ref settings, tmp));
                // The stored value is the negation of what ReadValue returns, so a setting read as
                // true is kept as false and one read as false is kept as true; anything reading
                // AttemptSuppressDoubleFeed from properties gets the inverted flag, not the value
                // returned by ReadValue.
                this.properties.Add("AttemptSuppressDoubleFeed", !this.ReadValue<bool>("AttemptSuppressDoubleFeed", ref settings, tmp));  // Inverted logic.
                this.properties.Add("NumberOfRetries", this.ReadValue<byte>("NumberOfRetries", ref settings, tmp));
                this.properties.Add("ReturnNotesOnJamReset", this.ReadValue<bool>("ReturnNotesOnJamReset", ref settings, tmp));
                this.properties.Add("ValidationMode", this.ReadValue<ValidationMode>("ValidationMode", ref settings, tmp));

                // Dispense validation mode, stored under the 'ValidateWC' key.
                this.properties.Add("ValidateWC", this.ReadValue<DispenseValidationModeDL>("ValidateWC", ref settings, tmp));

                // Purge settings.
                this.properties.Add("Purge", this.ReadValue<bool>("Purge", ref settings, tmp));
                this.properties.Add("PurgeTarget", this.ReadValue<PurgeMode>("PurgeTarget", ref settings, tmp));
                this.properties.Add("ReplenishmentMethod", this.ReadValue<ReplenishmentMethods>("ReplenishmentMethod", ref settings, tmp));
                this.properties.Add("NotesToCashBoxBeforeStop", this.ReadValue<byte>("NotesToCashBoxBeforeStop", ref settings, tmp));
                this.properties.Add("ReplenishStopCurrency", this.ReadValue<string>("ReplenishStopCurrency", ref settings, tmp));
                // ReplenishStopDenomination is the only uint setting here, so unlike the byte
                // settings it can hold values above 255; the currency read just above it is kept
                // as a plain string.
                this.properties.Add("ReplenishStopDenomination", this.ReadValue<uint>("ReplenishStopDenomination", ref settings, tmp));

                // Sanity Checks.
                this.properties.Add("PerformPartialReset", this.ReadValue<bool>("PerformPartialReset", ref settings, tmp));

                // Picture retrieval and cheque picture format are each read into their own enum
                // type, not stored as raw numbers.
                this.properties.Add("RetrieveNotePicture", this.ReadValue<RetrieveNotePicture>("RetrieveNotePicture", ref settings, tmp));
                this.properties.Add("ChequePictureFormat", this.ReadValue<ChequePictureFormat>("ChequePictureFormat", ref settings, tmp));

                // Notes destination.
                this.properties.Add("NotClearlyDestIV", this.ReadValue<NotClearDestinationIV>("NotClearlyDestIV", ref settings, tmp));
                this.properties.Add("DamagedDestIV", this.ReadValue<DamageDestinationIV>("DamagedDestIV", ref settings, tmp));
                this.properties.Add("CounterfeitDestIV", this.ReadValue<CounterfeitDestinationIV>("CounterfeitDestIV", ref settings, tmp));
                this.properties.Add("UnRecognizeDestIV", this.ReadValue<UnrecognizedDestinationIV>("UnRecognizeDestIV", ref settings, tmp));

                // The CL destination keys are read with the same enum types as the IV keys above,
                // so both groups share one set of allowed values; the WC and S1 groups below each
                // use their own types.
                this.properties.Add("NotClearlyDestCL", this.ReadValue<NotClearDestinationIV>("NotClearlyDestCL", ref settings, tmp));
                this.properties.Add("DamagedDestCL", this.ReadValue<DamageDestinationIV>("DamagedDestCL", ref settings, tmp));
                this.properties.Add("CounterfeitDestCL", this.ReadValue<CounterfeitDestinationIV>("CounterfeitDestCL", ref settings, tmp));
                this.properties.Add("UnRecognizeDestCL", this.ReadValue<UnrecognizedDestinationIV>("UnRecognizeDestCL", ref settings, tmp));

                this.properties.Add("NotClearlyDestWC", this.ReadValue<NotClearDestinationWC>("NotClearlyDestWC", ref settings, tmp));
                this.properties.Add("DamagedDestWC", this.ReadValue<DamageDestinationWC>("DamagedDestWC", ref settings, tmp));
                this.properties.Add("CounterfeitDestWC", this.ReadValue<CounterfeitDestinationWC>("CounterfeitDestWC", ref settings, tmp));
                this.properties.Add("UnRecognizeDestWC", this.ReadValue<UnrecognizedDestinationWC>("UnRecognizeDestWC", ref settings, tmp));

                this.properties.Add("NotClearlyDestS1", this.ReadValue<NotClearDestinationS1>("NotClearlyDestS1", ref settings, tmp));
                this.properties.Add("DamagedDestS1", this.ReadValue<DamageDestinationS1>("DamagedDestS1", ref settings, tmp));
                this.properties.Add("CounterfeitDestS1", this.ReadValue<CounterfeitDestinationS1>("CounterfeitDestS1", ref settings, tmp));
                this.properties.Add("UnRecognizeDestS1", this.ReadValue<UnrecognizedDestinationS1>("UnRecognizeDestS1", ref settings, tmp));

                // Get the custom feeding priorities.
                this.properties.Add("PriorityofFeeding0", this.ReadValue<FeedingPosition>("PriorityofFeeding0", ref settings, tmp));
                // Exactly eight feeding priority keys, with suffixes 0 through 7, are stored;
                // ReadFeedingPrioritiesGSR50DL loops over the same eight names, so adding or
                // removing one here requires changing that loop's bound as well.
                this.properties.Add("PriorityofFeeding1", this.ReadValue<FeedingPosition>("PriorityofFeeding1", ref settings, tmp));
                this.properties.Add("PriorityofFeeding2", this.ReadValue<FeedingPosition>("PriorityofFeeding2", ref settings, tmp));
                this.properties.Add("PriorityofFeeding3", this.ReadValue<FeedingPosition>("PriorityofFeeding3", ref settings, tmp));
                this.properties.Add("PriorityofFeeding4", this.ReadValue<FeedingPosition>("PriorityofFeeding4", ref settings, tmp));
                this.properties.Add("PriorityofFeeding5", this.ReadValue<FeedingPosition>("PriorityofFeeding5", ref settings, tmp));
                this.properties.Add("PriorityofFeeding6", this.ReadValue<FeedingPosition>("PriorityofFeeding6", ref settings, tmp));
                this.properties.Add("PriorityofFeeding7", this.ReadValue<FeedingPosition>("PriorityofFeeding7", ref settings, tmp));
      
                // Get the custom storing priorities.
                this.properties.Add("PriorityofStoring0", this.ReadValue<StoringPosition>("PriorityofStoring0", ref settings, tmp));
                // Storing priorities use six keys, with suffixes 0 through 5, unlike the eight
                // feeding keys; no method in this file reads them back out.
                this.properties.Add("PriorityofStoring1", this.ReadValue<StoringPosition>("PriorityofStoring1", ref settings, tmp));
                this.properties.Add("PriorityofStoring2", this.ReadValue<StoringPosition>("PriorityofStoring2", ref settings, tmp));
                this.properties.Add("PriorityofStoring3", this.ReadValue<StoringPosition>("PriorityofStoring3", ref settings, tmp));
                this.properties.Add("PriorityofStoring4", this.ReadValue<StoringPosition>("PriorityofStoring4", ref settings, tmp));
                this.properties.Add("PriorityofStoring5", this.ReadValue<StoringPosition>("PriorityofStoring5", ref settings, tmp));
                
                // Disposition cassette settings.
                this.properties.Add("EscrowPosition", this.ReadValue<EscrowPositions>("EscrowPosition", ref settings, tmp));
                this.properties.Add("DamagedCassettePosition", this.ReadValue<DamagedPositions>("DamagedCassettePosition", ref settings, tmp));
                this.properties.Add("NotClearlyCassettePosition", this.ReadValue<NotClearPositions>("NotClearlyCassettePosition", ref settings, tmp));
                this.properties.Add("CounterfeitCassettePosition", this.ReadValue<CounterfeitPositions>("CounterfeitCassettePosition", ref settings, tmp));
                this.properties.Add("RejectCassettePosition", this.ReadValue<RejectPositions>("RejectCassettePosition", ref settings, tmp));

                // Recycle escrow.
                this.properties.Add(RECYCLE_ESCROW, this.ReadValue<bool>(RECYCLE_ESCROW, ref settings, tmp));             

                // Light patterns.
                this.properties.Add("InsertionTimer", this.ReadValue<byte>("InsertionTimer", ref settings, tmp));
                // Timer and interval values in this group are plain bytes, while the slot lighting
                // on/off options are read into their own enum types.
                this.properties.Add("PresentingLimitTimer", this.ReadValue<byte>("PresentingLimitTimer", ref settings, tmp));
                this.properties.Add("TurnOnTimingExitSlot", this.ReadValue<ExitSlotTimingOn>("TurnOnTimingExitSlot", ref settings, tmp));
                this.properties.Add("TurnOnEntrySlotBlinking", this.ReadValue<EntrySlotBlinkingOn>("TurnOnEntrySlotBlinking", ref settings, tmp));                
                this.properties.Add("TurnOnEntrySlotLanding", this.ReadValue<EntrySlotLandingOn>("TurnOnEntrySlotLanding", ref settings, tmp));
                this.properties.Add("FlickerIntervalExitSlot", this.ReadValue<byte>("FlickerIntervalExitSlot", ref settings, tmp));
                this.properties.Add("LandingPatternUpdateInterval", this.ReadValue<byte>("LandingPatternUpdateInterval", ref settings, tmp));
                this.properties.Add("EntrySlotDispenseLighting", this.ReadValue<EntrySlotDispenseLighting>("EntrySlotDispenseLighting", ref settings, tmp));
                this.properties.Add("FlickerIntervalExitSlotDispense", this.ReadValue<byte>("FlickerIntervalExitSlotDispense", ref settings, tmp));
                this.properties.Add("LEDOnCassetteDetached", this.ReadValue<byte>("LEDOnCassetteDetached", ref settings, tmp));
                this.properties.Add("DisableLEDBlinkingOnMaintenance", this.ReadValue<byte>("DisableLEDBlinkingOnMaintenance", ref settings, tmp));

                // Sensor data
                this.properties.Add("NotClearlyDetection", this.ReadValue<byte>("NotClearlyDetection", ref settings, tmp));
                // Sixteen damage-level entries, DamagedLevel01 to DamagedLevel16, follow the three
                // general detection values; each key string is passed unchanged to ReadValue and
                // also used as the dictionary key, so a key renamed on only one of those two uses
                // no longer matches the other.
                this.properties.Add("DamagedDetection", this.ReadValue<byte>("DamagedDetection", ref settings, tmp));
                this.properties.Add("CounterfeitDetection", this.ReadValue<byte>("CounterfeitDetection", ref settings, tmp));
                this.properties.Add("DamagedLevel01Detection", this.ReadValue<byte>("DamagedLevel01Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel02Detection", this.ReadValue<byte>("DamagedLevel02Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel03Detection", this.ReadValue<byte>("DamagedLevel03Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel04Detection", this.ReadValue<byte>("DamagedLevel04Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel05Detection", this.ReadValue<byte>("DamagedLevel05Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel06Detection", this.ReadValue<byte>("DamagedLevel06Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel07Detection", this.ReadValue<byte>("DamagedLevel07Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel08Detection", this.ReadValue<byte>("DamagedLevel08Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel09Detection", this.ReadValue<byte>("DamagedLevel09Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel10Detection", this.ReadValue<byte>("DamagedLevel10Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel11Detection", this.ReadValue<byte>("DamagedLevel11Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel12Detection", this.ReadValue<byte>("DamagedLevel12Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel13Detection", this.ReadValue<byte>("DamagedLevel13Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel14Detection", this.ReadValue<byte>("DamagedLevel14Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel15Detection", this.ReadValue<byte>("DamagedLevel15Detection", ref settings, tmp));
                this.properties.Add("DamagedLevel16Detection", this.ReadValue<byte>("DamagedLevel16Detection", ref settings, tmp));
                this.properties.Add("CheckRemainingMedia", this.ReadValue<byte>("CheckRemainingMedia", ref settings, tmp));

                // Dispense control.
                this.properties.Add("DispenseControl", this.ReadValue<byte>("DispenseControl", ref settings, tmp));

                // Cheque scanner-specific settings.
                this.properties.Add("DirectDeposit", this.ReadValue<bool>("DirectDeposit", ref settings, tmp));
                this.properties.Add("StorageOperationDestination", this.ReadValue<ReceiptOperationDestinations>("StorageOperationDestination", ref settings, tmp));
                this.properties.Add("TransportDestinationOnExclusiveCassetteFull", this.ReadValue<CassetteFullDestinations>("TransportDestinationOnExclusiveCassetteFull", ref settings, tmp));
                // The destination for a full regular cassette is stored as a raw byte, whereas the
                // exclusive-cassette case just above is read as a CassetteFullDestinations enum,
                // so the two values have different stored types.
                this.properties.Add("TransportDestinationOnRegularCassetteFull", this.ReadValue<byte>("TransportDestinationOnRegularCassetteFull", ref settings, tmp));

                // Sanity check flag.
                this.properties.Add("SanityCheck", this.ReadValue<SanityCheck>("SanityCheck", ref settings, tmp));

                // Limit log day.
                this.properties.Add("LimitLogDay", this.ReadValue<byte>("LimitLogDay", ref settings, tmp));

                // Prevent unconfigured stacker count.
                this.properties.Add("PreventUnconfiguredStackerCount", this.ReadValue<bool>("PreventUnconfiguredStackerCount", ref settings, tmp));

                // Firmware autorecovery option.
                this.properties.Add("FWAutorecoveryOption", this.ReadValue<AutorecoveryCommands>("FWAutorecoveryOption", ref settings, tmp));

                // USB transmission.
                this.properties.Add("USBTransmissionTimeout", this.ReadValue<byte>("USBTransmissionTimeout", ref settings, tmp));

                // Serial number comparison and output slot.
                this.properties.Add("CompareNoteSerialNumbers", this.ReadValue<byte>("CompareNoteSerialNumbers", ref settings, tmp));
                // StopOnOutputSlotBlock is read as a bool, while CompareNoteSerialNumbers just
                // above is kept as a byte.
                this.properties.Add("StopOnOutputSlotBlock", this.ReadValue<bool>("StopOnOutputSlotBlock", ref settings, tmp));

                // Cash level.
                this.properties.Add("LCIgnorePhysicalCountSensor", this.ReadValue<byte>("LCIgnorePhysicalCountSensor", ref settings, tmp));
            }
        }

        /// <summary>
        /// Method that reads the feeding priorities for the GSR50-DL and returns a Dictionary.
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, dynamic> ReadFeedingPrioritiesGSR50DL()
        {
            // A new dictionary is built on each call and its values are new strings, so callers
            // can change the result without affecting properties.
            Dictionary<string, dynamic> tmp = new Dictionary<string, dynamic>();
            string name = string.Empty;

            // If properties is null, the loop is skipped and an empty dictionary is returned, not
            // null.
            if (this.properties != null)
            {
                // Feeding priorities.
                for (int i = 0; i < 8; i++)
                {
                    // Names are rebuilt from the same prefix used in ReadSettingsGSR50DL; for i =
                    // 3 this gives PriorityofFeeding3, and the bound of 8 matches the eight keys
                    // added there.
                    name = "PriorityofFeeding" + i;
                    // The indexer throws KeyNotFoundException if properties was filled without
                    // these keys. ToString turns each value that ReadValue<FeedingPosition> stored
                    // into text: the member name if the value is a defined enum member, otherwise
                    // its number.
                    tmp.Add(name, this.properties[name].ToString());
                }
            }

            // The result has either zero entries, when nothing was loaded, or exactly eight, since
            // any missing key stops the loop with an exception.
            return tmp;
        }
        #endregion

        #endregion             
    }
}
