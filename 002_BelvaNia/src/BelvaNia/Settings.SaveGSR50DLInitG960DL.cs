/*
 * Two private members of the partial Settings class work on its shared properties dictionary,
 * which is keyed by setting name. One writes the current GSR50DL values to an XML file under the
 * machine-wide application data folder. It builds a declaration, a root element and a settings
 * element holding one entry per setting, then replaces any file already there. The other discards
 * whatever the dictionary held and fills it with default values for the G960DL model. The save
 * reads every key through the indexer, so each key it names must already be present when it runs,
 * or the lookup throws KeyNotFoundException.
 */
namespace BelvaNia
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.IO;
    using System.Xml;

    /// <summary>
    /// This class is responsible from containing all the information about the settings of the device
    /// This class can be accessed as dictionary
    /// </summary>
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        /// <summary>
        /// Saves the settings gs r50 dl.
        /// </summary>
        private void SaveSettingsGSR50DL()
        {
            // The document is built entirely in memory and touches disk only at the final Save. An
            // exception thrown by any conversion below therefore leaves the existing settings file
            // untouched.
            XmlDocument xmlDocument = new XmlDocument();
            XmlElement xmlRoot = null;
            XmlElement xmlElement = null;
            // The path is fixed: CommonApplicationData, which is shared by all users rather than
            // per user, joined with a relative tail whose backslashes act as separators on
            // Windows. Nothing here creates the folders, so they must already exist; otherwise
            // Save throws DirectoryNotFoundException.
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Pelvitia Draveria\BelvaNiaLibrary\GSR50Settings.xml");
            // The declaration is appended before anything else because XmlDocument only accepts an
            // XML declaration as the first node. Passing null as the standalone argument leaves
            // that attribute out of the declaration.
            XmlDeclaration xmldecl = xmlDocument.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDocument.AppendChild(xmldecl);

            // Only the settings element sits under the root, so the saved shape is root, then
            // settings, then one entry per setting. A reader of this file has to look two levels
            // down for the values.
            xmlRoot = xmlDocument.CreateElement("root");
            xmlElement = xmlDocument.CreateElement("settings");

            // Keeps the escrow capacity no larger than the inbound note limit before anything is
            // written. Both entries are unboxed straight to byte, so each must be stored as a
            // boxed byte. A boxed int, ushort or enum in either slot makes this line throw
            // InvalidCastException.
            if ((byte)this.properties["EscrowCapacity"] > (byte)this.properties["MaxNotesIn"])
            {
                // The clamp writes back into the dictionary, not just the file, so later reads of
                // EscrowCapacity also see the lower value. For example, EscrowCapacity 200 with
                // MaxNotesIn 150 leaves both the file and the dictionary at 150. An equal pair
                // such as 150 and 150 is left as it is.
                this.properties["EscrowCapacity"] = (byte)this.properties["MaxNotesIn"];
            }

            // 1. Common Options
            this.AddElement("FirmwarePath", this.properties["FirmwarePath"], ref xmlDocument, ref xmlElement);
            // AddElement receives the document and the settings element by ref, together with a
            // name and a value. Values passed without a conversion, like these counters, go in as
            // whatever boxed type the dictionary holds. Their written form therefore depends on
            // that stored type.
            this.AddElement("LogFilesPath", this.properties["LogFilesPath"], ref xmlDocument, ref xmlElement);
            this.AddElement("DailyMaintDays", this.properties["DailyMaintDays"], ref xmlDocument, ref xmlElement);
            this.AddElement("MaxNotesOut", this.properties["MaxNotesOut"], ref xmlDocument, ref xmlElement);
            this.AddElement("MaxNotesIn", this.properties["MaxNotesIn"], ref xmlDocument, ref xmlElement);
            this.AddElement("MaxUnrecognized", this.properties["MaxUnrecognized"], ref xmlDocument, ref xmlElement);
            this.AddElement("MaxDenominations", this.properties["MaxDenominations"], ref xmlDocument, ref xmlElement);
            this.AddElement("EscrowCapacity", this.properties["EscrowCapacity"], ref xmlDocument, ref xmlElement);
            this.AddElement("PolymerSkipLength", this.properties["PolymerSkipLength"], ref xmlDocument, ref xmlElement);
            this.AddElement("SensorMaintenanceThreshold", this.properties["SensorMaintenanceThreshold"], ref xmlDocument, ref xmlElement);
            this.AddElement("MinimumLearningNotes", this.properties["MinimumLearningNotes"], ref xmlDocument, ref xmlElement);
            this.AddElement("CashBoxStoreIntervalW1", this.properties["CashBoxStoreIntervalW1"], ref xmlDocument, ref xmlElement);
            this.AddElement("CashBoxStoreIntervalIV", this.properties["CashBoxStoreIntervalIV"], ref xmlDocument, ref xmlElement);
            this.AddElement("CashBoxStoreIntervalRJ", this.properties["CashBoxStoreIntervalRJ"], ref xmlDocument, ref xmlElement);
            // The double cast first unboxes to int, so the stored value must be boxed as an int;
            // the runtime also accepts an enum whose underlying type is int. It then narrows to
            // byte. In the default unchecked context the narrowing keeps only the low eight bits,
            // so a stored 300 would be written as 44, while values 0 to 255 pass unchanged.
            this.AddElement("CashBoxStorageAction", (byte)(int)this.properties["CashBoxStorageAction"], ref xmlDocument, ref xmlElement);
            // Convert.ToByte accepts a wider set of stored types than a cast. A bool becomes 1 or
            // 0, and a null entry becomes 0. Numbers and numeric strings are converted with a
            // range check that throws OverflowException outside 0 to 255.
            this.AddElement("AvoidMissingMode", Convert.ToByte(this.properties["AvoidMissingMode"]), ref xmlDocument, ref xmlElement);
            this.AddElement("RevalidateThicknessErrors", Convert.ToByte(this.properties["RevalidateThicknessErrors"]), ref xmlDocument, ref xmlElement);
            this.AddElement("ECB6mode", Convert.ToByte(this.properties["ECB6mode"]), ref xmlDocument, ref xmlElement);
            this.AddElement("PickRetry", Convert.ToByte(this.properties["PickRetry"]), ref xmlDocument, ref xmlElement);
            this.AddElement("UpdateFirmware", Convert.ToByte(this.properties["UpdateFirmware"]), ref xmlDocument, ref xmlElement);
            this.AddElement("ContinuousCashIn", Convert.ToByte(this.properties["ContinuousCashIn"]), ref xmlDocument, ref xmlElement);
            // The stored flag is inverted before writing: true is saved as 0 and false as 1, so
            // the element holds the opposite of the dictionary value. Convert.ToBoolean also
            // accepts numbers, treating non-zero as true, and the strings True or False. Any other
            // string throws FormatException.
            this.AddElement("AttemptSuppressDoubleFeed", Convert.ToByte(!Convert.ToBoolean(this.properties["AttemptSuppressDoubleFeed"])), ref xmlDocument, ref xmlElement);
            this.AddElement("NumberOfRetries", this.properties["NumberOfRetries"], ref xmlDocument, ref xmlElement);
            this.AddElement("ReturnNotesOnJamReset", Convert.ToByte(this.properties["ReturnNotesOnJamReset"]), ref xmlDocument, ref xmlElement);
            this.AddElement("ValidationMode", (byte)(int)this.properties["ValidationMode"], ref xmlDocument, ref xmlElement);
            this.AddElement("ValidateWC", (byte)(int)this.properties["ValidateWC"], ref xmlDocument, ref xmlElement);
            this.AddElement("Purge", Convert.ToByte(this.properties["Purge"]), ref xmlDocument, ref xmlElement);
            this.AddElement("PurgeTarget", (byte)(int)this.properties["PurgeTarget"], ref xmlDocument, ref xmlElement);
            this.AddElement("ReplenishmentMethod", (byte)(int)this.properties["ReplenishmentMethod"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotesToCashBoxBeforeStop", this.properties["NotesToCashBoxBeforeStop"], ref xmlDocument, ref xmlElement);
            this.AddElement("ReplenishStopCurrency", this.properties["ReplenishStopCurrency"], ref xmlDocument, ref xmlElement);
            this.AddElement("ReplenishStopDenomination", this.properties["ReplenishStopDenomination"], ref xmlDocument, ref xmlElement);
            this.AddElement("PerformPartialReset", Convert.ToByte(this.properties["PerformPartialReset"]), ref xmlDocument, ref xmlElement);
            this.AddElement("RetrieveNotePicture", Convert.ToByte(this.properties["RetrieveNotePicture"]), ref xmlDocument, ref xmlElement);
            this.AddElement("ChequePictureFormat", Convert.ToByte(this.properties["ChequePictureFormat"]), ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyDestIV", (byte)(int)this.properties["NotClearlyDestIV"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedDestIV", (byte)(int)this.properties["DamagedDestIV"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitDestIV", (byte)(int)this.properties["CounterfeitDestIV"], ref xmlDocument, ref xmlElement);
            this.AddElement("UnRecognizeDestIV", (byte)(int)this.properties["UnRecognizeDestIV"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyDestCL", (byte)(int)this.properties["NotClearlyDestCL"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedDestCL", (byte)(int)this.properties["DamagedDestCL"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitDestCL", (byte)(int)this.properties["CounterfeitDestCL"], ref xmlDocument, ref xmlElement);
            this.AddElement("UnRecognizeDestCL", (byte)(int)this.properties["UnRecognizeDestCL"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyDestWC", (byte)(int)this.properties["NotClearlyDestWC"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedDestWC", (byte)(int)this.properties["DamagedDestWC"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitDestWC", (byte)(int)this.properties["CounterfeitDestWC"], ref xmlDocument, ref xmlElement);
            this.AddElement("UnRecognizeDestWC", (byte)(int)this.properties["UnRecognizeDestWC"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyDestS1", (byte)(int)this.properties["NotClearlyDestS1"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedDestS1", (byte)(int)this.properties["DamagedDestS1"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitDestS1", (byte)(int)this.properties["CounterfeitDestS1"], ref xmlDocument, ref xmlElement);
            this.AddElement("UnRecognizeDestS1", (byte)(int)this.properties["UnRecognizeDestS1"], ref xmlDocument, ref xmlElement);
            // Only feeding priorities 0 through 7 and storing priorities 0 through 5 are written
            // for this model. Any higher-numbered priority entries in the dictionary are left out
            // of the file.
            this.AddElement("PriorityofFeeding0", (byte)(int)this.properties["PriorityofFeeding0"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding1", (byte)(int)this.properties["PriorityofFeeding1"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding2", (byte)(int)this.properties["PriorityofFeeding2"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding3", (byte)(int)this.properties["PriorityofFeeding3"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding4", (byte)(int)this.properties["PriorityofFeeding4"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding5", (byte)(int)this.properties["PriorityofFeeding5"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding6", (byte)(int)this.properties["PriorityofFeeding6"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofFeeding7", (byte)(int)this.properties["PriorityofFeeding7"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring0", (byte)(int)this.properties["PriorityofStoring0"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring1", (byte)(int)this.properties["PriorityofStoring1"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring2", (byte)(int)this.properties["PriorityofStoring2"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring3", (byte)(int)this.properties["PriorityofStoring3"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring4", (byte)(int)this.properties["PriorityofStoring4"], ref xmlDocument, ref xmlElement);
            this.AddElement("PriorityofStoring5", (byte)(int)this.properties["PriorityofStoring5"], ref xmlDocument, ref xmlElement);
            this.AddElement("EscrowPosition", (byte)(int)this.properties["EscrowPosition"], ref xmlDocument, ref xmlElement);
            // RECYCLE_ESCROW is a single constant used both as the element name and as the
            // dictionary key. Changing its value therefore renames the XML element and the
            // looked-up key together.
            this.AddElement(RECYCLE_ESCROW, Convert.ToByte(this.properties[RECYCLE_ESCROW]), ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedCassettePosition", (byte)(int)this.properties["DamagedCassettePosition"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyCassettePosition", (byte)(int)this.properties["NotClearlyCassettePosition"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitCassettePosition", (byte)(int)this.properties["CounterfeitCassettePosition"], ref xmlDocument, ref xmlElement);
            this.AddElement("RejectCassettePosition", (byte)(int)this.properties["RejectCassettePosition"], ref xmlDocument, ref xmlElement);
            // The insertion and presenting timers are passed as stored. The slot lighting options
            // around them go through the int-to-byte cast, so their stored types must differ
            // accordingly.
            this.AddElement("InsertionTimer", this.properties["InsertionTimer"], ref xmlDocument, ref xmlElement);
            this.AddElement("PresentingLimitTimer", this.properties["PresentingLimitTimer"], ref xmlDocument, ref xmlElement);
            this.AddElement("TurnOnTimingExitSlot", (byte)(int)this.properties["TurnOnTimingExitSlot"], ref xmlDocument, ref xmlElement);
            this.AddElement("TurnOnEntrySlotBlinking", (byte)(int)this.properties["TurnOnEntrySlotBlinking"], ref xmlDocument, ref xmlElement);
            this.AddElement("TurnOnEntrySlotLanding", (byte)(int)this.properties["TurnOnEntrySlotLanding"], ref xmlDocument, ref xmlElement);
            this.AddElement("FlickerIntervalExitSlot", this.properties["FlickerIntervalExitSlot"], ref xmlDocument, ref xmlElement);
            this.AddElement("LandingPatternUpdateInterval", this.properties["LandingPatternUpdateInterval"], ref xmlDocument, ref xmlElement);
            this.AddElement("EntrySlotDispenseLighting", (byte)(int)this.properties["EntrySlotDispenseLighting"], ref xmlDocument, ref xmlElement);
            this.AddElement("FlickerIntervalExitSlotDispense", this.properties["FlickerIntervalExitSlotDispense"], ref xmlDocument, ref xmlElement);
            this.AddElement("LEDOnCassetteDetached", Convert.ToByte(this.properties["LEDOnCassetteDetached"]), ref xmlDocument, ref xmlElement);
            // This entry is passed as stored, while LEDOnCassetteDetached just above goes through
            // Convert.ToByte. A bool stored here reaches AddElement as a bool rather than as 1 or
            // 0.
            this.AddElement("DisableLEDBlinkingOnMaintenance", this.properties["DisableLEDBlinkingOnMaintenance"], ref xmlDocument, ref xmlElement);
            this.AddElement("NotClearlyDetection", this.properties["NotClearlyDetection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedDetection", this.properties["DamagedDetection"], ref xmlDocument, ref xmlElement);
            this.AddElement("CounterfeitDetection", this.properties["CounterfeitDetection"], ref xmlDocument, ref xmlElement);
            // The sixteen damage level thresholds are written as stored, in ascending order, with
            // no conversion or range check at this point.
            this.AddElement("DamagedLevel01Detection", this.properties["DamagedLevel01Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel02Detection", this.properties["DamagedLevel02Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel03Detection", this.properties["DamagedLevel03Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel04Detection", this.properties["DamagedLevel04Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel05Detection", this.properties["DamagedLevel05Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel06Detection", this.properties["DamagedLevel06Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel07Detection", this.properties["DamagedLevel07Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel08Detection", this.properties["DamagedLevel08Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel09Detection", this.properties["DamagedLevel09Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel10Detection", this.properties["DamagedLevel10Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel11Detection", this.properties["DamagedLevel11Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel12Detection", this.properties["DamagedLevel12Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel13Detection", this.properties["DamagedLevel13Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel14Detection", this.properties["DamagedLevel14Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel15Detection", this.properties["DamagedLevel15Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("DamagedLevel16Detection", this.properties["DamagedLevel16Detection"], ref xmlDocument, ref xmlElement);
            this.AddElement("CheckRemainingMedia", this.properties["CheckRemainingMedia"], ref xmlDocument, ref xmlElement);
            this.AddElement("DispenseControl", this.properties["DispenseControl"], ref xmlDocument, ref xmlElement);
            // From here to the end every option goes through Convert.ToByte. Bools therefore land
            // as 1 or 0, and any numeric value above 255 aborts the save before the file is
            // touched.
            this.AddElement("DirectDeposit", Convert.ToByte(this.properties["DirectDeposit"]), ref xmlDocument, ref xmlElement);
            this.AddElement("StorageOperationDestination", Convert.ToByte(this.properties["StorageOperationDestination"]), ref xmlDocument, ref xmlElement);
            this.AddElement("TransportDestinationOnExclusiveCassetteFull", Convert.ToByte(this.properties["TransportDestinationOnExclusiveCassetteFull"]), ref xmlDocument, ref xmlElement);
            this.AddElement("TransportDestinationOnRegularCassetteFull", Convert.ToByte(this.properties["TransportDestinationOnRegularCassetteFull"]), ref xmlDocument, ref xmlElement);
            this.AddElement("SanityCheck", Convert.ToByte(this.properties["SanityCheck"]), ref xmlDocument, ref xmlElement);
            this.AddElement("LimitLogDay", Convert.ToByte(this.properties["LimitLogDay"]), ref xmlDocument, ref xmlElement);
            this.AddElement("PreventUnconfiguredStackerCount", Convert.ToByte(this.properties["PreventUnconfiguredStackerCount"]), ref xmlDocument, ref xmlElement);
            this.AddElement("FWAutorecoveryOption", Convert.ToByte(this.properties["FWAutorecoveryOption"]), ref xmlDocument, ref xmlElement);
            // Because this goes through Convert.ToByte, a timeout above 255 stops the save with
            // OverflowException instead of wrapping. Nothing has been written to disk at that
            // point.
            this.AddElement("USBTransmissionTimeout", Convert.ToByte(this.properties["USBTransmissionTimeout"]), ref xmlDocument, ref xmlElement);
            this.AddElement("CompareNoteSerialNumbers", Convert.ToByte(this.properties["CompareNoteSerialNumbers"]), ref xmlDocument, ref xmlElement);
            this.AddElement("StopOnOutputSlotBlock", Convert.ToByte(this.properties["StopOnOutputSlotBlock"]), ref xmlDocument, ref xmlElement);
            this.AddElement("LCIgnorePhysicalCountSensor", Convert.ToByte(this.properties["LCIgnorePhysicalCountSensor"]), ref xmlDocument, ref xmlElement);

            // The settings element is attached to the root only after all its entries have been
            // passed in. The root becomes the document element last, after the declaration.
            // XmlDocument allows a single document element, so appending a second root would
            // throw.
            xmlRoot.AppendChild(xmlElement);
            xmlDocument.AppendChild(xmlRoot);

            // FileInfo refers to the same fixed path. Exists also reports false when the path
            // names a directory or cannot be checked, and in that case Delete is skipped.
            FileInfo file = new FileInfo(settingsPath);
            if (file.Exists)
            {
                // Any previous file is removed before writing. Delete throws on a read-only or
                // locked file, which aborts the save. If Save below then fails, the old file is
                // already gone.
                file.Delete();
            }

            // Save writes the whole document to the full path in the UTF-8 encoding named in the
            // declaration.
            xmlDocument.Save(file.FullName);
        }

        /// <summary>
        /// Initializes the settings of G960Dl model.
        /// </summary>
        private void InitSettingsG960DL()
        {
            // A new dictionary replaces the field, so every key from a previous initialisation is
            // gone, including keys this method does not add. Readers that expect another model's
            // keys will then get KeyNotFoundException. Add throws ArgumentException on a repeated
            // key, so each name below may appear only once.
            this.properties = new Dictionary<string, object>();

            // 1. O Options - Part 1
            this.properties.Add("UpdateFirmware", false);
            this.properties.Add("FirmwarePath", string.Empty);
            this.properties.Add("LogFilesPath", string.Empty);
            // Values are boxed with the exact type shown, and readers must unbox with that same
            // type. MaxNotesIn and MaxNotesOut are ushort here, so a reader has to unbox them as
            // ushort, not as byte or int. Most of the other counters are bytes.
            this.properties.Add("MaxNotesIn", (ushort)250);
            this.properties.Add("MaxNotesOut", (ushort)250);
            this.properties.Add("MaxUnrecognized", (byte)50);
            this.properties.Add("MaxDenominations", (byte)10);
            this.properties.Add("SensorMaintenanceThreshold", (byte)0);
            this.properties.Add("DirectDeposit", false);
            this.properties.Add("ECB6mode", false);
            // Enum entries are stored as enum values, not numbers. A reader that needs the number
            // must cast from the enum type or unbox to its underlying type.
            this.properties.Add("ValidationMode", ValidationMode.Test);
            this.properties.Add("NoShutterControl", false);
            this.properties.Add("ForbidRetry", false);
            // The G960DL-specific options take their types from BelvaNia.ModelEnums.G960DL.
            // ValidationMode and PurgeTarget above use enums from outside that namespace.
            this.properties.Add("Roll3Use", BelvaNia.ModelEnums.G960DL.Roll3Setting.Escrow2);
            this.properties.Add("SafeThickness", (byte)0);
            this.properties.Add("Purge", false);
            this.properties.Add("PurgeTarget", PurgeMode.StackersOnly);
            this.properties.Add("CountSpeedMode", BelvaNia.ModelEnums.G960DL.CountSpeedMode.Standard);
            this.properties.Add("WithdrawNoteCountMode", BelvaNia.ModelEnums.G960DL.WithdrawNoteCountMode.FedNotes);
            this.properties.Add("CheckRejectedNotes", false);
            this.properties.Add("PolymerSkipLength", (byte)0);
            this.properties.Add("RetrieveNotePicture", (byte)0);
            this.properties.Add("ExtractImageMode", BelvaNia.ModelEnums.G960DL.ImageMode.NoImage);
            this.properties.Add("CategorizeOnSN", false);
            this.properties.Add("CategorizeDamagedAsUnrecognized", false);
            this.properties.Add("PathCheckMode", BelvaNia.ModelEnums.G960DL.PathCheckMode.Normal);
            this.properties.Add("PathCheckOperation", BelvaNia.ModelEnums.G960DL.PathCheckOperation.ErrorCheck);
            this.properties.Add("RemainingMediaCheckMode", BelvaNia.ModelEnums.G960DL.RemainingMediaCheckMode.CashPocketCheck);
            this.properties.Add("AcceptFunctionIV", BelvaNia.ModelEnums.G960DL.AcceptFunctionIV.InsertionAndValidation);
            this.properties.Add("AcceptFunctionDD", BelvaNia.ModelEnums.G960DL.AcceptFunctionDD.InsertionAndDeposit);
            this.properties.Add("AcceptFunctionS3", BelvaNia.ModelEnums.G960DL.AcceptFunctionS3.InsertionAndReplenish);
            // The insertion timer and both shutter timers start at 100, and the presenting limit
            // timer starts at 0. All of them are bytes, so 255 is their ceiling.
            this.properties.Add("InsertionTimer", (byte)100);
            this.properties.Add("ShutterInsertCloseMode", BelvaNia.ModelEnums.G960DL.ShutterInsertCloseMode.WhenCompleted);
            this.properties.Add("ShutterTimerAfterInsertion", (byte)100);
            this.properties.Add("ShutterPresentCloseMode", BelvaNia.ModelEnums.G960DL.ShutterPresentCloseMode.AllNotesTaken);
            this.properties.Add("ShutterTimerAfterPresent", (byte)100);
            this.properties.Add("PresentingLimitTimer", (byte)0);
            // The five validation levels, for dispense, reset, rollback, deposit and path check,
            // all start at 0.
            this.properties.Add("ValidationLevelDispense", (byte)0);
            this.properties.Add("ValidationLevelReset", (byte)0);
            this.properties.Add("ValidationLevelRollback", (byte)0);
            this.properties.Add("ValidationLevelDeposit", (byte)0);
            this.properties.Add("ValidationLevelPathCheck", (byte)0);
            this.properties.Add("GenuineDestinationMJ", BelvaNia.ModelEnums.G960DL.GenuineDestinationMJ.Cassette);
            this.properties.Add("GenuineDestinationRJ", BelvaNia.ModelEnums.G960DL.GenuineDestinationRJ.Cassette);
            this.properties.Add("GenuineDestinationS3", BelvaNia.ModelEnums.G960DL.GenuineDestinationS3.Cassette);
            // Several destination keys share one enum type: MJ, PC and DP all use
            // UnrecognizedDestinationXX, and WP reuses the type of WC. A value valid for one of
            // these keys is therefore valid for the others.
            this.properties.Add("UnrecognizedDestinationMJ", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationXX.CassetteA);
            this.properties.Add("UnrecognizedDestinationPC", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationXX.CassetteA);
            this.properties.Add("UnrecognizedDestinationDP", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationXX.CassetteA);
            this.properties.Add("UnrecognizedDestinationRJ", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationRJ.CassetteA);
            this.properties.Add("UnrecognizedDestinationIV", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationIV.CashPocket);
            this.properties.Add("UnrecognizedDestinationDD", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationDD.CashPocket);
            this.properties.Add("UnrecognizedDestinationS3", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationS3.CassetteA);
            this.properties.Add("UnrecognizedDestinationTC", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationTC.RejectA);
            this.properties.Add("UnrecognizedDestinationWC", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationWC.CassetteA);
            this.properties.Add("UnrecognizedDestinationWP", BelvaNia.ModelEnums.G960DL.UnrecognizedDestinationWC.CassetteA);
            this.properties.Add("DamageDestinationMJ", BelvaNia.ModelEnums.G960DL.DamageDestinationMJ.Cassette);
            this.properties.Add("DamageDestinationDP", BelvaNia.ModelEnums.G960DL.DamageDestinationDP.Cassette);
            this.properties.Add("DamageDestinationRJ", BelvaNia.ModelEnums.G960DL.DamageDestinationRJ.Cassette);
            this.properties.Add("DamageDestinationIV", BelvaNia.ModelEnums.G960DL.DamageDestinationIV.CashPocket);
            this.properties.Add("DamageDestinationDD", BelvaNia.ModelEnums.G960DL.DamageDestinationDD.Cassette);
            this.properties.Add("DamageDestinationS3", BelvaNia.ModelEnums.G960DL.DamageDestinationS3.RejectA);
            this.properties.Add("DamageDestinationWC", BelvaNia.ModelEnums.G960DL.DamageDestinationWC.RejectA);
            this.properties.Add("DamageDestinationWP", BelvaNia.ModelEnums.G960DL.DamageDestinationWP.RejectA);
            // Some destinations refer to another category's choice instead of a place. Damaged
            // notes on TC follow the unrecognized destination, and graffiti notes on IV and DD
            // follow the damaged destination.
            this.properties.Add("DamageDestinationTC", BelvaNia.ModelEnums.G960DL.DamageDestinationTC.SameAsUnrecognized);
            this.properties.Add("GrafitiDestinationIV", BelvaNia.ModelEnums.G960DL.GrafitiDestinationIV.SameAsDamaged);
            this.properties.Add("GrafitiDestinationDD", BelvaNia.ModelEnums.G960DL.GrafitiDestinationDD.SameAsDamaged);
            // Twelve not-clear destinations are added. Five have their own types and seven share
            // NotClearDestinationXX, and every one starts at DoNotCategorize.
            this.properties.Add("NotClearDestinationIV", BelvaNia.ModelEnums.G960DL.NotClearDestinationIV.DoNotCategorize);
            this.properties.Add("NotClearDestinationDD", BelvaNia.ModelEnums.G960DL.NotClearDestinationDD.DoNotCategorize);
            this.properties.Add("NotClearDestinationS3", BelvaNia.ModelEnums.G960DL.NotClearDestinationS3.DoNotCategorize);
            this.properties.Add("NotClearDestinationWC", BelvaNia.ModelEnums.G960DL.NotClearDestinationWC.DoNotCategorize);
            this.properties.Add("NotClearDestinationWP", BelvaNia.ModelEnums.G960DL.NotClearDestinationWP.DoNotCategorize);
            this.properties.Add("NotClearDestinationMJ", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationJR", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationRJ", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationPC", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationDP", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationBK", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            this.properties.Add("NotClearDestinationTC", BelvaNia.ModelEnums.G960DL.NotClearDestinationXX.DoNotCategorize);
            // Twelve counterfeit destinations follow. DD and S3 have their own types and the other
            // ten share CounterfeitDestinationXX, all starting at DoNotCategorize.
            this.properties.Add("CounterfeitDestinationDD", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationDD.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationS3", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationS3.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationIV", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationMJ", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationRJ", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationJR", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationPC", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationDP", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationBK", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationWC", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationTC", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            this.properties.Add("CounterfeitDestinationWP", BelvaNia.ModelEnums.G960DL.CounterfeitDestinationXX.DoNotCategorize);
            // The feeding priority slots 0 to 8 form an ordered list. The first five name
            // Cassette1 to Cassette4 and then CassetteA, and slots 5 to 8 hold None.
            this.properties.Add("PriorityofFeeding0", BelvaNia.ModelEnums.G960DL.FeedingPosition.Cassette1);
            this.properties.Add("PriorityofFeeding1", BelvaNia.ModelEnums.G960DL.FeedingPosition.Cassette2);
            this.properties.Add("PriorityofFeeding2", BelvaNia.ModelEnums.G960DL.FeedingPosition.Cassette3);
            this.properties.Add("PriorityofFeeding3", BelvaNia.ModelEnums.G960DL.FeedingPosition.Cassette4);
            this.properties.Add("PriorityofFeeding4", BelvaNia.ModelEnums.G960DL.FeedingPosition.CassetteA);
            this.properties.Add("PriorityofFeeding5", BelvaNia.ModelEnums.G960DL.FeedingPosition.None);
            this.properties.Add("PriorityofFeeding6", BelvaNia.ModelEnums.G960DL.FeedingPosition.None);
            this.properties.Add("PriorityofFeeding7", BelvaNia.ModelEnums.G960DL.FeedingPosition.None);
            this.properties.Add("PriorityofFeeding8", BelvaNia.ModelEnums.G960DL.FeedingPosition.None);
            // Storing priority likewise has nine slots: the four numbered cassettes, then
            // CassetteA, then Collection in slot 5, and None in slots 6 to 8.
            this.properties.Add("PriorityofStoring0", BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette1);
            this.properties.Add("PriorityofStoring1", BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette2);
            this.properties.Add("PriorityofStoring2", BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette3);
            this.properties.Add("PriorityofStoring3", BelvaNia.ModelEnums.G960DL.StoringPosition.Cassette4);
            this.properties.Add("PriorityofStoring4", BelvaNia.ModelEnums.G960DL.StoringPosition.CassetteA);
            this.properties.Add("PriorityofStoring5", BelvaNia.ModelEnums.G960DL.StoringPosition.Collection);
            this.properties.Add("PriorityofStoring6", BelvaNia.ModelEnums.G960DL.StoringPosition.None);
            this.properties.Add("PriorityofStoring7", BelvaNia.ModelEnums.G960DL.StoringPosition.None);
            this.properties.Add("PriorityofStoring8", BelvaNia.ModelEnums.G960DL.StoringPosition.None);
            // LimitLogDay starts at 20 and is stored as a byte.
            this.properties.Add("LimitLogDay", (byte)20);
            // All sixteen damage level thresholds start at 8, each stored as a byte.
            this.properties.Add("DamagedLevel01Detection", (byte)8);
            this.properties.Add("DamagedLevel02Detection", (byte)8);
            this.properties.Add("DamagedLevel03Detection", (byte)8);
            this.properties.Add("DamagedLevel04Detection", (byte)8);
            this.properties.Add("DamagedLevel05Detection", (byte)8);
            this.properties.Add("DamagedLevel06Detection", (byte)8);
            this.properties.Add("DamagedLevel07Detection", (byte)8);
            this.properties.Add("DamagedLevel08Detection", (byte)8);
            this.properties.Add("DamagedLevel09Detection", (byte)8);
            this.properties.Add("DamagedLevel10Detection", (byte)8);
            this.properties.Add("DamagedLevel11Detection", (byte)8);
            this.properties.Add("DamagedLevel12Detection", (byte)8);
            this.properties.Add("DamagedLevel13Detection", (byte)8);
            this.properties.Add("DamagedLevel14Detection", (byte)8);
            this.properties.Add("DamagedLevel15Detection", (byte)8);
            this.properties.Add("DamagedLevel16Detection", (byte)8);
            // ContinuousCashIn is the last entry added and starts as false.
            this.properties.Add("ContinuousCashIn", false);
        }
    }
}
