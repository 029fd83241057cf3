/*
 * Moves G60 device settings between this class's in-memory tables and their outside stores.
 * SaveSettingsG60DL writes values from the properties table as an XML file in the machine-wide
 * application data folder, converting many of them to bytes. ReadSettingsG60SP rebuilds the
 * registry table from four keys under HKEY_LOCAL_MACHINE. ReadFeedingPrioritiesG60SP returns only
 * the six feeding priorities and leaves that table untouched. ReadIniG60 rebuilds the ini table
 * from a fixed-name INI file. Both rebuilding readers replace their dictionary before reading, so
 * a missing source leaves an empty or partly filled table rather than values from an earlier read.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Xml;
using System.Windows.Forms;
using System.Management;

using Microsoft.Win32;
using BelvaNia.Properties;
using System.Security.Principal;

namespace BelvaNia
{
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        /// <summary>
        /// Builds a document shaped as root, then settings, then one child per setting, and writes
        /// it to disk. Children are added through AddElement in call order, so the element order in
        /// the file follows these lines. Each listed key must be readable from properties when this
        /// runs.
        /// </summary>
        private void SaveSettingsG60DL()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = null;
            XmlElement settings = null;
            // CommonApplicationData is shared by all users of the machine. Only the file is
            // handled below; the folder is not created here, so Save throws
            // DirectoryNotFoundException if the folder is missing.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G60Settings.xml");
            XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(declaration);
            root = doc.CreateElement("root");
            // All setting elements are collected under this detached element first; it is attached
            // to root, and root to the document, only after the last AddElement call.
            settings = doc.CreateElement("settings");            

            // These values are passed as the stored objects with no conversion, so their text form
            // in the file is left to AddElement.
            AddElement("FirmwarePath", properties["FirmwarePath"], ref doc, ref settings);
            AddElement("LogFilesPath", properties["LogFilesPath"], ref doc, ref settings);
            AddElement("MaxNotesOut", properties["MaxNotesOut"], ref doc, ref settings);
            AddElement("MaxNotesIn", properties["MaxNotesIn"], ref doc, ref settings);
            AddElement("MaxUnrecognized", properties["MaxUnrecognized"], ref doc, ref settings);
            AddElement("MaxDenominations", properties["MaxDenominations"], ref doc, ref settings);
            AddElement("PolymerSkipLength", properties["PolymerSkipLength"], ref doc, ref settings);

            // Two narrowing styles are mixed from here on. Convert.ToByte accepts any convertible
            // value and checks its range: true gives 1, 255 gives 255, and 256 throws
            // OverflowException. The (Byte)(int) form first unboxes, so the stored object must be
            // exactly an int, and a boxed long or byte throws InvalidCastException. It then
            // truncates without a check: 300 becomes 44, because 300 - 256 = 44.
            AddElement("PickRetry", Convert.ToByte(properties["PickRetry"]), ref doc, ref settings);
            AddElement("PresentOnReset", Convert.ToByte(properties["PresentOnReset"]), ref doc, ref settings);
            // This is the unboxing cast, so LoadingCassetteRetry must be held as an int. An
            // out-of-range value is silently wrapped rather than rejected.
            AddElement("LoadingCassetteRetry", (Byte)(int)properties["LoadingCassetteRetry"], ref doc, ref settings);
            AddElement("InsertionSlotRetry", (Byte)(int)properties["InsertionSlotRetry"], ref doc, ref settings);
            AddElement("PerformRollerWinding", Convert.ToByte(properties["PerformRollerWinding"]), ref doc, ref settings);
            AddElement("ReduceStackerSpeed", Convert.ToByte(properties["ReduceStackerSpeed"]), ref doc, ref settings);
            AddElement("ECB6mode", Convert.ToByte(properties["ECB6mode"]), ref doc, ref settings);
            AddElement("UpdateFirmware", Convert.ToByte(properties["UpdateFirmware"]), ref doc, ref settings);
            AddElement("ValidationMode", (Byte)(int)properties["ValidationMode"], ref doc, ref settings);
            AddElement("ValidateDuringW1", Convert.ToByte(properties["ValidateDuringW1"]), ref doc, ref settings);
            AddElement("Purge", Convert.ToByte(properties["Purge"]), ref doc, ref settings);
            AddElement("PurgeTarget", (Byte)(int)properties["PurgeTarget"], ref doc, ref settings);
            // The plural retry counts and the stacker settings go out unconverted, unlike the
            // byte-converted flags just above.
            AddElement("CashCassetteRetries", properties["CashCassetteRetries"], ref doc, ref settings);
            AddElement("InsertionSlotRetries", properties["InsertionSlotRetries"], ref doc, ref settings);
            AddElement("StackerRollerSetting", properties["StackerRollerSetting"], ref doc, ref settings);
            AddElement("StackerSpeedSetting", properties["StackerSpeedSetting"], ref doc, ref settings);

            // InvalidateNotesWC, ErrorMaskMR, CassetteCheckMR and CashInOperationMode pass through
            // as stored. The mode values in this group are narrowed with the unboxing cast and
            // need int values.
            AddElement("InvalidateNotesWC", properties["InvalidateNotesWC"], ref doc, ref settings);
            AddElement("SerailNumberComparsionMode", (Byte)(int)properties["SerailNumberComparsionMode"], ref doc, ref settings);
            AddElement("ErrorMaskMR", properties["ErrorMaskMR"], ref doc, ref settings);
            AddElement("CassetteCheckMR", properties["CassetteCheckMR"], ref doc, ref settings);
            AddElement("DegradedOperationOnResetError", Convert.ToByte(properties["DegradedOperationOnResetError"]), ref doc, ref settings);
            AddElement("ResetOperationMode", (Byte)(int)properties["ResetOperationMode"], ref doc, ref settings);
            AddElement("CashInOperationMode", properties["CashInOperationMode"], ref doc, ref settings);
            AddElement("ReplenishFeedSpeed", (Byte)(int)properties["ReplenishFeedSpeed"], ref doc, ref settings);
            AddElement("CashInDoublePickPrevention", Convert.ToByte(properties["CashInDoublePickPrevention"]), ref doc, ref settings);
            AddElement("RetrieveNotePicture", Convert.ToByte(properties["RetrieveNotePicture"]), ref doc, ref settings);

            // One destination per note class for each of the IV, CL and WC groups. Every one of
            // these uses the unboxing cast, so each property must hold an int.
            AddElement("NotClearlyDestIV", (Byte)(int)properties["NotClearlyDestIV"], ref doc, ref settings);
            AddElement("DamagedDestIV", (Byte)(int)properties["DamagedDestIV"], ref doc, ref settings);
            AddElement("CounterfeitDestIV", (Byte)(int)properties["CounterfeitDestIV"], ref doc, ref settings);
            AddElement("UnRecognizeDestIV", (Byte)(int)properties["UnRecognizeDestIV"], ref doc, ref settings);
            AddElement("NotClearlyDestCL", (Byte)(int)properties["NotClearlyDestCL"], ref doc, ref settings);
            AddElement("DamagedDestCL", (Byte)(int)properties["DamagedDestCL"], ref doc, ref settings);
            AddElement("CounterfeitDestCL", (Byte)(int)properties["CounterfeitDestCL"], ref doc, ref settings);
            AddElement("UnRecognizeDestCL", (Byte)(int)properties["UnRecognizeDestCL"], ref doc, ref settings);
            AddElement("NotClearlyDestWC", (Byte)(int)properties["NotClearlyDestWC"], ref doc, ref settings);
            AddElement("DamagedDestWC", (Byte)(int)properties["DamagedDestWC"], ref doc, ref settings);
            AddElement("CounterfeitDestWC", (Byte)(int)properties["CounterfeitDestWC"], ref doc, ref settings);
            AddElement("UnRecognizeDestWC", (Byte)(int)properties["UnRecognizeDestWC"], ref doc, ref settings);
            AddElement("NotClearlyDestS1", Convert.ToByte(properties["NotClearlyDestIV"]), ref doc, ref settings);
            AddElement("DamagedDestS1", (Byte)(int)properties["DamagedDestIV"], ref doc, ref settings);
            AddElement("CounterfeitDestS1", (Byte)(int)properties["CounterfeitDestIV"], ref doc, ref settings);
            AddElement("UnRecognizeDestS1", (Byte)(int)properties["UnRecognizeDestIV"], ref doc, ref settings);

            // Six feeding priorities, indices 0 to 5, and four storing priorities, indices 0 to 3.
            // These counts match the loops that read bytPriorityofFeeding and bytPriorityofStoring
            // from the registry further down.
            AddElement("PriorityofFeeding0", (Byte)(int)properties["PriorityofFeeding0"], ref doc, ref settings);
            AddElement("PriorityofFeeding1", (Byte)(int)properties["PriorityofFeeding1"], ref doc, ref settings);
            AddElement("PriorityofFeeding2", (Byte)(int)properties["PriorityofFeeding2"], ref doc, ref settings);
            AddElement("PriorityofFeeding3", (Byte)(int)properties["PriorityofFeeding3"], ref doc, ref settings);
            AddElement("PriorityofFeeding4", (Byte)(int)properties["PriorityofFeeding4"], ref doc, ref settings);
            AddElement("PriorityofFeeding5", (Byte)(int)properties["PriorityofFeeding5"], ref doc, ref settings);
            AddElement("PriorityofStoring0", (Byte)(int)properties["PriorityofStoring0"], ref doc, ref settings);
            AddElement("PriorityofStoring1", (Byte)(int)properties["PriorityofStoring1"], ref doc, ref settings);
            AddElement("PriorityofStoring2", (Byte)(int)properties["PriorityofStoring2"], ref doc, ref settings);
            AddElement("PriorityofStoring3", (Byte)(int)properties["PriorityofStoring3"], ref doc, ref settings);

            // Cassette positions are int-unboxed, while RecycleEscrow uses Convert.ToByte and
            // therefore also accepts a bool.
            AddElement("EscrowPosition", (Byte)(int)properties["EscrowPosition"], ref doc, ref settings);
            AddElement("DamagedCassettePosition", (Byte)(int)properties["DamagedCassettePosition"], ref doc, ref settings);
            AddElement("NotClearlyCassettePosition", (Byte)(int)properties["NotClearlyCassettePosition"], ref doc, ref settings);
            AddElement("CounterfeitCassettePosition", (Byte)(int)properties["CounterfeitCassettePosition"], ref doc, ref settings);
            AddElement("RecycleEscrow", Convert.ToByte(properties["RecycleEscrow"]), ref doc, ref settings);

            // The timers and flicker intervals are written as stored. Only the on/off timing
            // values are narrowed to bytes.
            AddElement("InsertionTimer", properties["InsertionTimer"], ref doc, ref settings);            
            AddElement("PresentingLimitTimer", properties["PresentingLimitTimer"], ref doc, ref settings);
            AddElement("WaitBeforePresenting", properties["WaitBeforePresenting"], ref doc, ref settings);
            AddElement("FlickerIntervalEntrySlot", properties["FlickerIntervalEntrySlot"], ref doc, ref settings);
            AddElement("FlickerIntervalExitSlot", properties["FlickerIntervalExitSlot"], ref doc, ref settings);
            AddElement("TurnOnTimingEntrySlot", (Byte)(int)properties["TurnOnTimingEntrySlot"], ref doc, ref settings);
            AddElement("TurnOffTimingEntrySlot", (Byte)(int)properties["TurnOffTimingEntrySlot"], ref doc, ref settings);
            AddElement("TurnOnTimingExitSlot", (Byte)(int)properties["TurnOnTimingExitSlot"], ref doc, ref settings);
            AddElement("IndicatorOnTiming", (Byte)(int)properties["IndicatorOnTiming"], ref doc, ref settings);

            // The damaged levels are written with two-digit suffixes, 01 to 16. ReadIniG60 reads
            // unpadded INI keys, DamagedLevel1 to DamagedLevel16, so the two sets of names do not
            // match one for one.
            AddElement("NotClearlyDetection", properties["NotClearlyDetection"], ref doc, ref settings);
            AddElement("DamagedDetection", properties["DamagedDetection"], ref doc, ref settings);
            AddElement("CounterfeitDetection", properties["CounterfeitDetection"], ref doc, ref settings);
            AddElement("DamagedLevel01Detection", properties["DamagedLevel01Detection"], ref doc, ref settings);
            AddElement("DamagedLevel02Detection", properties["DamagedLevel02Detection"], ref doc, ref settings);
            AddElement("DamagedLevel03Detection", properties["DamagedLevel03Detection"], ref doc, ref settings);
            AddElement("DamagedLevel04Detection", properties["DamagedLevel04Detection"], ref doc, ref settings);
            AddElement("DamagedLevel05Detection", properties["DamagedLevel05Detection"], ref doc, ref settings);
            AddElement("DamagedLevel06Detection", properties["DamagedLevel06Detection"], ref doc, ref settings);
            AddElement("DamagedLevel07Detection", properties["DamagedLevel07Detection"], ref doc, ref settings);
            AddElement("DamagedLevel08Detection", properties["DamagedLevel08Detection"], ref doc, ref settings);
            AddElement("DamagedLevel09Detection", properties["DamagedLevel09Detection"], ref doc, ref settings);
            AddElement("DamagedLevel10Detection", properties["DamagedLevel10Detection"], ref doc, ref settings);
            AddElement("DamagedLevel11Detection", properties["DamagedLevel11Detection"], ref doc, ref settings);
            AddElement("DamagedLevel12Detection", properties["DamagedLevel12Detection"], ref doc, ref settings);
            AddElement("DamagedLevel13Detection", properties["DamagedLevel13Detection"], ref doc, ref settings);
            AddElement("DamagedLevel14Detection", properties["DamagedLevel14Detection"], ref doc, ref settings);
            AddElement("DamagedLevel15Detection", properties["DamagedLevel15Detection"], ref doc, ref settings);
            AddElement("DamagedLevel16Detection", properties["DamagedLevel16Detection"], ref doc, ref settings);

            // These destinations use Convert.ToByte, so each stored value must fall in 0 to 255 or
            // the save throws before anything is written.
            AddElement("RollbackOperationDestination", Convert.ToByte(properties["RollbackOperationDestination"]), ref doc, ref settings);
            AddElement("StorageOperationDestination", Convert.ToByte(properties["StorageOperationDestination"]), ref doc, ref settings);
            AddElement("TransportDestinationOnExclusiveCassetteFull", Convert.ToByte(properties["TransportDestinationOnExclusiveCassetteFull"]), ref doc, ref settings);

            // LimitLogDay is range-checked by Convert.ToByte: 256 throws OverflowException and
            // aborts the save.
            AddElement("LimitLogDay", Convert.ToByte(properties["LimitLogDay"]), ref doc, ref settings);

            // Attaching here keeps the declaration as the document's first child and root as its
            // only element.
            root.AppendChild(settings);
            doc.AppendChild(root);

            // The existing file is deleted before Save. If Save then throws, the earlier file is
            // already gone.
            FileInfo fileInfo = new FileInfo(path);
            if (fileInfo.Exists)
            {
                fileInfo.Delete();
            }

            doc.Save(fileInfo.FullName);
        }

        /// <summary>
        /// Fills a new registry dictionary from four HKLM keys, each opened read-only. When a key
        /// is absent, OpenSubKey returns null and that key's entries are simply missing from the
        /// dictionary, so readers of registry must allow for absent entries. Every read supplies a
        /// default, so a present key with a missing value still yields an entry. Add throws on a
        /// duplicate name, and within one call each name is added once.
        /// </summary>
        private void ReadSettingsG60SP()
        {
            this.registry = new Dictionary<string, object>();
            // The second argument, false, opens the key read-only, so no write access to HKLM is
            // needed.
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_G60CIM\", false);
            if (key != null)
            {
                // An absent value yields String.Empty for the DLL name, vendor name and version.
                // The CIM and CDM entries are told apart only by their name prefix.
                registry.Add("CIMdllname", (string)ReadValue<string>(key, "dllname", String.Empty));
                registry.Add("CIMvendor_name", (String)ReadValue<string>(key, "vendor_name", String.Empty));
                registry.Add("CIMversion", (string)ReadValue<string>(key, "version", String.Empty));
                // The key is closed before the variable is reused for the next subkey, so each
                // handle is released as soon as its values are read.
                key.Close();
            }
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_G60CDM\", false);
            if (key != null)
            {
                registry.Add("CDMdllname", (string)ReadValue<string>(key, "dllname", String.Empty));
                registry.Add("CDMvendor_name", (String)ReadValue<string>(key, "vendor_name", String.Empty));
                registry.Add("CDMversion", (string)ReadValue<string>(key, "version", String.Empty));
                key.Close();
            }

            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelvitia\G60U\IniPath\", false);
            if (key != null)
            {
                registry.Add("location", (string)ReadValue<string>(key, "location", String.Empty));
                key.Close();
            }
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelvitia\G60U\Parameters\", false);
            if (key != null)
            {
                // The value names are captured once, here, for the Contains checks on the optional
                // entries further down.
                var names = key.GetValueNames();

                registry.Add("MainFirm", (string)ReadValue<string>(key, "MainFirm", String.Empty));
                registry.Add("BVFirm", (string)ReadValue<string>(key, "BVFirm", String.Empty));
                registry.Add("MixTableFile", (string)ReadValue<string>(key, "MixTableFile", String.Empty));
                // The value DCTracePath is stored under the name LogFilesPath. When the value is
                // absent, it defaults to a fixed trace folder.
                registry.Add("LogFilesPath", (string)ReadValue<string>(key, "DCTracePath", @"C:\G60U\LOG\"));
                registry.Add("ReadSerialFilePath", (string)ReadValue<string>(key, "ReadSerialFilePath", @"C:\G60U\ReadSerial"));
                
                // These three entries are held as UInt16, unlike most entries in this key, which
                // are strings. Convert.ToUInt16 throws OverflowException for a negative value or
                // one above 65535.
                registry.Add("bytReceiptOperation", Convert.ToUInt16(ReadValue<ushort>(key, "bytReceiptOperation", 0x00)));
                registry.Add("bytRollBackCasMode", Convert.ToUInt16(ReadValue<ushort>(key, "bytRollBackCasMode", 0x00)));
                registry.Add("bytDstExclusiveCasFull", Convert.ToUInt16(ReadValue<ushort>(key, "bytDstExclusiveCasFull", 0x00)));
                // Numeric-looking defaults such as "4000000" and "17" are kept as strings, so
                // consumers must parse them themselves.
                registry.Add("ulTraceSize", (string)ReadValue<string>(key, "ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", (string)ReadValue<string>(key, "usTraceGeneration", "17"));
                registry.Add("wMediaIndicatorInterval", (string)ReadValue<string>(key, "wMediaIndicatorInterval", "0"));
                registry.Add("wInsertionTimer", (string)ReadValue<string>(key, "wInsertionTimer", "0"));
                registry.Add("wPresentinglimittimer", (string)ReadValue<string>(key, "wPresentinglimittimer", "0"));
                registry.Add("wECB6mode", (string)ReadValue<string>(key, "wECB6mode", "0"));
                // Here the registry value name and the dictionary name are the same constant, so a
                // lookup uses VALIDATION_MODE rather than a literal.
                registry.Add(VALIDATION_MODE, (string)ReadValue<string>(key, VALIDATION_MODE, "0"));
                registry.Add("wSuspectDestWC", (string)ReadValue<string>(key, "wSuspectDestWC", "0"));
                registry.Add("wDamagedDestWC", (string)ReadValue<string>(key, "wDamagedDestWC", "0"));
                registry.Add("wSuspectDestIV", (string)ReadValue<string>(key, "wSuspectDestIV", "0"));
                // In this group the damaged, counterfeit and unrecognised IV destinations default
                // to "1", while every other destination defaults to "0".
                registry.Add("wDamagedDestIV", (string)ReadValue<string>(key, "wDamagedDestIV", "1"));
                registry.Add("wCounterfeitDestIV", (string)ReadValue<string>(key, "wCounterfeitDestIV", "1"));
                registry.Add("wUnRecognizeDestIV", (string)ReadValue<string>(key, "wUnRecognizeDestIV", "1"));
                registry.Add("wSuspectDestReplenish", (string)ReadValue<string>(key, "wSuspectDestReplenish", "0"));
                registry.Add("wDamageDestReplenish", (string)ReadValue<string>(key, "wDamageDestReplenish", "0"));
                registry.Add("wCounterfeitDestReplenish", (string)ReadValue<string>(key, "wCounterfeitDestReplenish", "0"));
                registry.Add("wUnRecognizeDestReplenish", (string)ReadValue<string>(key, "wUnRecognizeDestReplenish", "0"));
                
                // Builds names bytPriorityofFeeding0 to bytPriorityofFeeding5 and
                // bytPriorityofStoring0 to bytPriorityofStoring3, each defaulting to "0".
                // ReadFeedingPrioritiesG60SP repeats the feeding loop with the same names and
                // defaults.
                for (int i = 0; i < 6; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), (string)ReadValue<string>(key, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                for (int i = 0; i < 4; i++)
                {
                    registry.Add("bytPriorityofStoring" + i.ToString(), (string)ReadValue<string>(key, "bytPriorityofStoring" + i.ToString(), "0"));
                }
                
                // The escrow position is remapped before it is stored: "9" becomes "1" and "8"
                // becomes "4", and any other value, including the default "1", is kept. The match
                // is an exact string comparison, so "09" is not remapped.
                var escrowPosValue = (string)ReadValue<string>(key, ESCROW_POSITION, "1");
                if (escrowPosValue.Equals(9.ToString()))
                {
                    escrowPosValue = 1.ToString();
                }
                else if (escrowPosValue.Equals(8.ToString()))
                {
                    escrowPosValue = 4.ToString();
                }
                registry.Add(ESCROW_POSITION, escrowPosValue);                
                registry.Add("wDamagedCassettePosition", (string)ReadValue<string>(key, "wDamagedCassettePosition", "0"));
                registry.Add("wSuspectCassettePosition", (string)ReadValue<string>(key, "wSuspectCassettePosition", "0"));
                registry.Add("wCounterfeitCassettePosition", (string)ReadValue<string>(key, "wCounterfeitCassettePosition", "0"));
                // RECYCLE_ESCROW is stored as Int32 and defaults to 0.
                registry.Add(RECYCLE_ESCROW, Convert.ToInt32(ReadValue<int>(key, RECYCLE_ESCROW, 0x00)));

                // Indicator-on defaults to 1. The other flags in this block default to 0, and all
                // of them are stored as Int32.
                registry.Add("wMediaIndicatorOn", Convert.ToInt32(ReadValue<Int32>(key, "wMediaIndicatorOn", 1)));
                registry.Add("wMediaIndicatorOff", Convert.ToInt32(ReadValue<Int32>(key, "wMediaIndicatorOff", 0)));
                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<Int32>(key, "bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<Int32>(key, "CashInEndNoBills", 0)));
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<Int32>(key, "bCashInStatusAfterRetract", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<Int32>(key, "RejectNoBills", 0)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<Int32>(key, "RetractAreaFirstInReset", 0)));                
                registry.Add("ValidateResetParam", Convert.ToInt32(ReadValue<Int32>(key, "ValidateResetParam", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<Int32>(key, "ShutterToFalse", 0)));
                registry.Add("DispNoValidation", Convert.ToInt32(ReadValue<Int32>(key, "DispNoValidation", 0)));                
                registry.Add("NotDispensable", Convert.ToInt32(ReadValue<Int32>(key, "NotDispensable", 0)));
                // These values are added only when the subkey actually lists them, so consumers
                // can tell an absent value from a stored 0. Contains compares the names exactly,
                // including case, so a value stored as escrowmediaremain would be skipped.
                if (names.Contains("EscrowMediaRemain"))
                {
                    registry.Add("EscrowMediaRemain", Convert.ToInt32(ReadValue<Int32>(key, "EscrowMediaRemain", 0)));
                }
                if (names.Contains("wCashInModeDispense"))
                {
                    registry.Add("wCashInModeDispense", Convert.ToInt32(ReadValue<Int32>(key, "wCashInModeDispense", 0)));
                }
                if (names.Contains("wRetryWC"))
                {
                    registry.Add("wRetryWC", Convert.ToInt32(ReadValue<Int32>(key, "wRetryWC", 0)));
                }
                if (names.Contains("wOneNoteCashIn"))
                {
                    registry.Add("wOneNoteCashIn", Convert.ToInt32(ReadValue<Int32>(key, "wOneNoteCashIn", 0)));
                }
                if (names.Contains("NotifyRemainofInputPosCashIn"))
                {
                    registry.Add("NotifyRemainofInputPosCashIn", Convert.ToInt32(ReadValue<Int32>(key, "NotifyRemainofInputPosCashIn", 0)));
                }
                if (names.Contains("InvalidFeedingCountermeasure"))
                {
                    registry.Add("InvalidFeedingCountermeasure", Convert.ToInt32(ReadValue<Int32>(key, "InvalidFeedingCountermeasure", 0)));
                }
                if (names.Contains("NotExecReadSerialNumber"))
                {
                    registry.Add("NotExecReadSerialNumber", Convert.ToInt32(ReadValue<Int32>(key, "NotExecReadSerialNumber", 0)));
                }

                // bTraceMode stays a string defaulting to "0", while the serial-reading flags
                // below are Int32.
                registry.Add("bTraceMode", (string)ReadValue<string>(key, "bTraceMode", "0"));
                                
                registry.Add("wReadSerialNumber", Convert.ToInt32(ReadValue<Int32>(key, "wReadSerialNumber", 0)));
                registry.Add("ReadSerialEachCashIn", Convert.ToInt32(ReadValue<Int32>(key, "ReadSerialEachCashIn", 0)));
                registry.Add("NoReplenishEmptyError", Convert.ToInt32(ReadValue<Int32>(key, "NoReplenishEmptyError", 0)));                
                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<Int32>(key, "OneLogicalPerPhysical", 0)));
                key.Close();
            }
        }

        /// <summary>
        /// Opens the same Parameters key read-only and returns a new dictionary holding only the
        /// six feeding priorities, with the same names and defaults as ReadSettingsG60SP. The
        /// registry field is not touched. When the key is absent, the returned dictionary is empty
        /// rather than null.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG60SP()
        {
            var priorities = new Dictionary<string, object>();
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Pelvitia\G60U\Parameters\", false);
            if (key != null)
            {
                for (int i = 0; i < 6; i++)
                {
                    priorities.Add("bytPriorityofFeeding" + i.ToString(), (string)ReadValue<string>(key, "bytPriorityofFeeding" + i.ToString(), "0"));
                }
                key.Close();
            }
            return priorities;
        }

        /// <summary>
        /// Rebuilds the ini dictionary from the file G60U_DP2_initial.ini in the given folder. The
        /// dictionary is replaced first, so if the folder does not exist, or LoadIni does not
        /// return 0, ini ends up empty. Values are stored exactly as ReadSetting returns them,
        /// without conversion.
        /// </summary>
        private void ReadIniG60(string iniFolderPath)
        {
            this.ini = new Dictionary<string, object>();
            if (Directory.Exists(iniFolderPath))
            {
                // Only the folder's existence is checked here, and the file name is fixed. No
                // file-existence check appears in this method.
                var iniReader = new IniReader(Path.Combine(iniFolderPath, "G60U_DP2_initial.ini"));
                var succeed = iniReader.LoadIni();
                // Only a return code of 0 leads to reading. Any other code leaves the dictionary
                // empty, with no error raised here.
                if (succeed == 0)
                {
                    // Master is the one entry read from section PIPE. Every other entry comes from
                    // section INIT.
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    ini.Add("usMaxAcceptedNote", iniReader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("DirtyBillDetectionLevel", iniReader.ReadSetting("INIT", "DirtyBillDetectionLevel"));
                    ini.Add("EjectOperationTime", iniReader.ReadSetting("INIT", "EjectOperationTime"));
                    ini.Add("PolymerSkipLength", iniReader.ReadSetting("INIT", "PolymerSkipLength"));
                    ini.Add("NotDispensableError", iniReader.ReadSetting("INIT", "NotDispensableError"));
                    ini.Add("wMaxDispenseItems", iniReader.ReadSetting("INIT", "wMaxDispenseItems"));
                    ini.Add("FallbackOpeRecyclerStacker", iniReader.ReadSetting("INIT", "FallbackOpeRecyclerStacker"));
                    ini.Add("TimesOfNotesInsertedInEscrowOnRefilling", iniReader.ReadSetting("INIT", "TimesOfNotesInsertedInEscrowOnRefilling"));
                    ini.Add("ValidationLevel", iniReader.ReadSetting("INIT", "ValidationLevel"));
                    ini.Add("ValidationLevelDispense", iniReader.ReadSetting("INIT", "ValidationLevelDispense"));
                    ini.Add("ValidationLevelReplenish", iniReader.ReadSetting("INIT", "ValidationLevelReplenish"));
                    ini.Add("ValidationLevelWithdraw", iniReader.ReadSetting("INIT", "ValidationLevelWithdraw"));
                    ini.Add("Purge", iniReader.ReadSetting("INIT", "Purge"));
                    ini.Add("PurgeTarget", iniReader.ReadSetting("INIT", "PurgeTarget"));
                    // These INI keys have no zero padding, unlike the DamagedLevel01Detection to
                    // DamagedLevel16Detection elements written by SaveSettingsG60DL.
                    ini.Add("DamagedLevel1", iniReader.ReadSetting("INIT", "DamagedLevel1"));
                    ini.Add("DamagedLevel2", iniReader.ReadSetting("INIT", "DamagedLevel2"));
                    ini.Add("DamagedLevel3", iniReader.ReadSetting("INIT", "DamagedLevel3"));
                    ini.Add("DamagedLevel4", iniReader.ReadSetting("INIT", "DamagedLevel4"));
                    ini.Add("DamagedLevel5", iniReader.ReadSetting("INIT", "DamagedLevel5"));
                    ini.Add("DamagedLevel6", iniReader.ReadSetting("INIT", "DamagedLevel6"));
                    ini.Add("DamagedLevel7", iniReader.ReadSetting("INIT", "DamagedLevel7"));
                    ini.Add("DamagedLevel8", iniReader.ReadSetting("INIT", "DamagedLevel8"));
                    ini.Add("DamagedLevel9", iniReader.ReadSetting("INIT", "DamagedLevel9"));
                    ini.Add("DamagedLevel10", iniReader.ReadSetting("INIT", "DamagedLevel10"));
                    ini.Add("DamagedLevel11", iniReader.ReadSetting("INIT", "DamagedLevel11"));
                    ini.Add("DamagedLevel12", iniReader.ReadSetting("INIT", "DamagedLevel12"));
                    ini.Add("DamagedLevel13", iniReader.ReadSetting("INIT", "DamagedLevel13"));
                    ini.Add("DamagedLevel14", iniReader.ReadSetting("INIT", "DamagedLevel14"));
                    ini.Add("DamagedLevel15", iniReader.ReadSetting("INIT", "DamagedLevel15"));
                    ini.Add("DamagedLevel16", iniReader.ReadSetting("INIT", "DamagedLevel16"));
                    ini.Add("CashBoxStoreIntervalW1", iniReader.ReadSetting("INIT", "CashBoxStoreIntervalW1"));
                    ini.Add("CashBoxStoreIntervalDP", iniReader.ReadSetting("INIT", "CashBoxStoreIntervalDP"));
                    ini.Add("CashBoxStoreIntervalTO", iniReader.ReadSetting("INIT", "CashBoxStoreIntervalTO"));
                    ini.Add("CashBoxStoreIntervalRJ", iniReader.ReadSetting("INIT", "CashBoxStoreIntervalRJ"));
                    ini.Add("CashInOpeModeSet", iniReader.ReadSetting("INIT", "CashInOpeModeSet"));
                    ini.Add("IgnoreNoteInsrtionSlotMediaRemain", iniReader.ReadSetting("INIT", "IgnoreNoteInsrtionSlotMediaRemain"));
                    ini.Add("NoteTooCloseTransportMode", iniReader.ReadSetting("INIT", "NoteTooCloseTransportMode"));
                    ini.Add("ImproveRollingNoteWC", iniReader.ReadSetting("INIT", "ImproveRollingNoteWC"));
                    ini.Add("NotifyInOutMediaChangeInfo", iniReader.ReadSetting("INIT", "NotifyInOutMediaChangeInfo"));
                    ini.Add("CashCassetteRetry", iniReader.ReadSetting("INIT", "CashCassetteRetry"));
                    ini.Add("InslotRetry", iniReader.ReadSetting("INIT", "InslotRetry"));
                    // The INI key 81RTRetry is stored under the dictionary name txt81RTRetry, so
                    // lookups must use that stored name.
                    ini.Add("txt81RTRetry", iniReader.ReadSetting("INIT", "81RTRetry"));
                    ini.Add("NotToManip", iniReader.ReadSetting("INIT", "NotToManip"));
                    ini.Add("DamagedFullControl", iniReader.ReadSetting("INIT", "DamagedFullControl"));
                    ini.Add("CashInRecovery", iniReader.ReadSetting("INIT", "CashInRecovery"));
                    ini.Add("BKRecovery", iniReader.ReadSetting("INIT", "BKRecovery"));
                    // This entry is stored under the name PresentONReset. Default dictionary keys
                    // compare case, so it is a different key from the PresentOnReset property
                    // written to the XML file.
                    ini.Add("PresentONReset", iniReader.ReadSetting("INIT", "PresentONReset"));
                    ini.Add("DispenseOrder", iniReader.ReadSetting("INIT", "DispenseOrder"));
                    ini.Add("DecisionEscrowOnRefilling", iniReader.ReadSetting("INIT", "DecisionEscrowOnRefilling"));
                    // Six lamp-timing entries, one for each operation suffix, are read and stored
                    // under the same names as their INI keys.
                    ini.Add("DispSlotLampLightTimingIVCashIn", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingIVCashIn"));
                    ini.Add("DispSlotLampLightTimingIVRefill", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingIVRefill"));
                    ini.Add("DispSlotLampLightTimingCL", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingCL"));
                    ini.Add("DispSlotLampLightTimingBK", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingBK"));
                    ini.Add("DispSlotLampLightTimingJR", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingJR"));
                    ini.Add("DispSlotLampLightTimingWC", iniReader.ReadSetting("INIT", "DispSlotLampLightTimingWC"));
                }
            }
        }
    }
}
