/*
 * Moves G960 device settings between this class's dictionaries and their outside stores.
 * SaveSettingsG960DL takes values from properties, converts most of them to bytes, and writes them
 * into an XML file under the common application data folder, replacing any earlier file.
 * ReadSettingsG960SP rebuilds the registry dictionary from several HKLM subkeys, and ReadIniG960SP
 * rebuilds the ini dictionary from one INI file; each starts from an empty dictionary, so a
 * missing key or file leaves entries out rather than failing. ReadSettingsG960SP also writes a
 * DirectDeposit default into the Parameters key and adds to cassetteDenominations.
 * ReadFeedingPrioritiesG960SP returns its own dictionary and changes no shared state.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Xml;
using System.Messaging;

using Microsoft.Win32;

namespace BelvaNia
{
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        /// <summary>
        /// Builds a new XmlDocument on every call, in this order: declaration, the settings
        /// elements, then root. It then replaces the file on disk. Each value is read from
        /// properties under the same name as its element, and most are narrowed to a byte first.
        /// Any failed conversion throws before the file is touched, so the old file stays in place.
        /// </summary>
        private void SaveSettingsG960DL()
        {
            //
            // xml pointer and element pointer
            //
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // Both elements are built detached. pxeSettings is filled first and only joins
            // pxeRoot, and pxeRoot only joins doc, after every AddElement call, so the document
            // never holds a half-attached tree.
            System.Xml.XmlElement pxeRoot = null;
            System.Xml.XmlElement pxeSettings = null;

            // explicitly distinct name for variable holdig the xml filepath in order to avoid confusion
            //
            String xmlFilepath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G960Settings.xml");

            //
            // generating xml with proper header specified
            //
            XmlDeclaration xmldecl;
            // The declaration is appended before the root element because XmlDocument requires it
            // to be the first child. Passing null for standalone leaves that attribute out of the
            // header.
            xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            doc.AppendChild(xmldecl);

            //
            // node root 
            //
            pxeRoot = doc.CreateElement("root");

            // settings
            //
            pxeSettings = doc.CreateElement("settings");

            // AddElement ( <name>, <value>, &<XmlDoc>, &<Settings>)
            //
            AddElement("FirmwarePath", this.properties["FirmwarePath"], ref doc, ref pxeSettings);
            // These first settings go to AddElement as the stored objects, with no conversion.
            // Their text in the file therefore follows whatever type is stored in properties.
            AddElement("LogFilesPath", this.properties["LogFilesPath"], ref doc, ref pxeSettings);
            AddElement("MaxNotesIn", this.properties["MaxNotesIn"], ref doc, ref pxeSettings);
            AddElement("MaxNotesOut", this.properties["MaxNotesOut"], ref doc, ref pxeSettings);
            AddElement("MaxUnrecognized", this.properties["MaxUnrecognized"], ref doc, ref pxeSettings);
            AddElement("MaxDenominations", this.properties["MaxDenominations"], ref doc, ref pxeSettings);

            // SensorMaintenanceThreshold is also passed unconverted. The Convert.ToByte calls that
            // follow accept bools (true gives 1, false gives 0), numeric strings and other
            // numbers, but throw OverflowException for anything below 0 or above 255.
            AddElement("SensorMaintenanceThreshold", this.properties["SensorMaintenanceThreshold"], ref doc, ref pxeSettings);
            AddElement("DirectDeposit", Convert.ToByte(this.properties["DirectDeposit"]), ref doc, ref pxeSettings);
            AddElement("UpdateFirmware", Convert.ToByte(this.properties["UpdateFirmware"]), ref doc, ref pxeSettings);
            AddElement("ECB6mode", Convert.ToByte(this.properties["ECB6mode"]), ref doc, ref pxeSettings);

            // The (byte)(int) form first unboxes, so the stored object must be a boxed int; a
            // boxed long or a string throws InvalidCastException. The narrowing cast is unchecked
            // by default and keeps only the low 8 bits, so 300 becomes 44 and -1 becomes 255.
            AddElement("ValidationMode", (byte)(int)this.properties["ValidationMode"], ref doc, ref pxeSettings);
            AddElement("NoShutterControl", Convert.ToByte(this.properties["NoShutterControl"]), ref doc, ref pxeSettings);
            AddElement("ForbidRetry", Convert.ToByte(this.properties["ForbidRetry"]), ref doc, ref pxeSettings);
            AddElement("Roll3Use", (byte)(int)this.properties["Roll3Use"], ref doc, ref pxeSettings);
            AddElement("SafeThickness", Convert.ToByte(this.properties["SafeThickness"]), ref doc, ref pxeSettings);
            AddElement("Purge", Convert.ToByte(this.properties["Purge"]), ref doc, ref pxeSettings);
            AddElement("PurgeTarget", (byte)(int)this.properties["PurgeTarget"], ref doc, ref pxeSettings);

            // This group mixes the two byte conversions with unconverted values. Which form a
            // setting uses decides the type it must be stored as in properties.
            AddElement("CountSpeedMode", (byte)(int)this.properties["CountSpeedMode"], ref doc, ref pxeSettings);
            AddElement("WithdrawNoteCountMode", (byte)(int)this.properties["WithdrawNoteCountMode"], ref doc, ref pxeSettings);
            AddElement("CheckRejectedNotes", Convert.ToByte(this.properties["CheckRejectedNotes"]), ref doc, ref pxeSettings);
            AddElement("DirectDeposit", Convert.ToByte(this.properties["DirectDeposit"]), ref doc, ref pxeSettings);
            // PolymerSkipLength and RetrieveNotePicture are written as stored, unlike their
            // neighbours.
            AddElement("PolymerSkipLength", this.properties["PolymerSkipLength"], ref doc, ref pxeSettings);
            AddElement("RetrieveNotePicture", this.properties["RetrieveNotePicture"], ref doc, ref pxeSettings);
            AddElement("ExtractImageMode", (byte)(int)this.properties["ExtractImageMode"], ref doc, ref pxeSettings);
            AddElement("CategorizeOnSN", Convert.ToByte(this.properties["CategorizeOnSN"]), ref doc, ref pxeSettings);
            AddElement("CategorizeDamagedAsUnrecognized", Convert.ToByte(this.properties["CategorizeDamagedAsUnrecognized"]), ref doc, ref pxeSettings);
            AddElement("PathCheckMode", (byte)(int)this.properties["PathCheckMode"], ref doc, ref pxeSettings);
            AddElement("PathCheckOperation", (byte)(int)this.properties["PathCheckOperation"], ref doc, ref pxeSettings);
            AddElement("RemainingMediaCheckMode", (byte)(int)this.properties["RemainingMediaCheckMode"], ref doc, ref pxeSettings);

            // The three AcceptFunction values must be boxed ints, as explained above.
            AddElement("AcceptFunctionIV", (byte)(int)this.properties["AcceptFunctionIV"], ref doc, ref pxeSettings);
            AddElement("AcceptFunctionDD", (byte)(int)this.properties["AcceptFunctionDD"], ref doc, ref pxeSettings);
            AddElement("AcceptFunctionS3", (byte)(int)this.properties["AcceptFunctionS3"], ref doc, ref pxeSettings);

            // The timer values are passed unconverted, so they keep their full range. The
            // close-mode values are narrowed to one byte.
            AddElement("InsertionTimer", this.properties["InsertionTimer"], ref doc, ref pxeSettings);
            AddElement("ShutterInsertCloseMode", (byte)(int)this.properties["ShutterInsertCloseMode"], ref doc, ref pxeSettings);
            AddElement("ShutterTimerAfterInsertion", this.properties["ShutterTimerAfterInsertion"], ref doc, ref pxeSettings);
            AddElement("ShutterPresentCloseMode", (byte)(int)this.properties["ShutterPresentCloseMode"], ref doc, ref pxeSettings);
            AddElement("ShutterTimerAfterPresent", this.properties["ShutterTimerAfterPresent"], ref doc, ref pxeSettings);
            AddElement("PresentingLimitTimer", this.properties["PresentingLimitTimer"], ref doc, ref pxeSettings);

            // Validation levels are written as stored, with no byte narrowing.
            AddElement("ValidationLevelDispense", this.properties["ValidationLevelDispense"], ref doc, ref pxeSettings);
            AddElement("ValidationLevelReset", this.properties["ValidationLevelReset"], ref doc, ref pxeSettings);
            AddElement("ValidationLevelRollback", this.properties["ValidationLevelRollback"], ref doc, ref pxeSettings);
            AddElement("ValidationLevelDeposit", this.properties["ValidationLevelDeposit"], ref doc, ref pxeSettings);
            AddElement("ValidationLevelPathCheck", this.properties["ValidationLevelPathCheck"], ref doc, ref pxeSettings);

            // From here to the priorities, every destination setting goes through unboxing to int
            // and then truncation to byte. A missing or non-int entry in properties stops the
            // whole save.
            AddElement("GenuineDestinationMJ", (byte)(int)this.properties["GenuineDestinationMJ"], ref doc, ref pxeSettings);
            AddElement("GenuineDestinationRJ", (byte)(int)this.properties["GenuineDestinationRJ"], ref doc, ref pxeSettings);
            AddElement("GenuineDestinationS3", (byte)(int)this.properties["GenuineDestinationS3"], ref doc, ref pxeSettings);

            AddElement("UnrecognizedDestinationMJ", (byte)(int)this.properties["UnrecognizedDestinationMJ"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationPC", (byte)(int)this.properties["UnrecognizedDestinationPC"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationDP", (byte)(int)this.properties["UnrecognizedDestinationDP"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationRJ", (byte)(int)this.properties["UnrecognizedDestinationRJ"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationIV", (byte)(int)this.properties["UnrecognizedDestinationIV"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationDD", (byte)(int)this.properties["UnrecognizedDestinationDD"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationS3", (byte)(int)this.properties["UnrecognizedDestinationS3"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationTC", (byte)(int)this.properties["UnrecognizedDestinationTC"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationWC", (byte)(int)this.properties["UnrecognizedDestinationWC"], ref doc, ref pxeSettings);
            AddElement("UnrecognizedDestinationWP", (byte)(int)this.properties["UnrecognizedDestinationWP"], ref doc, ref pxeSettings);

            AddElement("DamageDestinationMJ", (byte)(int)this.properties["DamageDestinationMJ"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationDP", (byte)(int)this.properties["DamageDestinationDP"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationRJ", (byte)(int)this.properties["DamageDestinationRJ"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationIV", (byte)(int)this.properties["DamageDestinationIV"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationDD", (byte)(int)this.properties["DamageDestinationDD"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationS3", (byte)(int)this.properties["DamageDestinationS3"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationWC", (byte)(int)this.properties["DamageDestinationWC"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationWP", (byte)(int)this.properties["DamageDestinationWP"], ref doc, ref pxeSettings);
            AddElement("DamageDestinationTC", (byte)(int)this.properties["DamageDestinationTC"], ref doc, ref pxeSettings);

            AddElement("GrafitiDestinationIV", (byte)(int)this.properties["GrafitiDestinationIV"], ref doc, ref pxeSettings);
            AddElement("GrafitiDestinationDD", (byte)(int)this.properties["GrafitiDestinationDD"], ref doc, ref pxeSettings);

            AddElement("NotClearDestinationIV", (byte)(int)this.properties["NotClearDestinationIV"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationDD", (byte)(int)this.properties["NotClearDestinationDD"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationS3", (byte)(int)this.properties["NotClearDestinationS3"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationWC", (byte)(int)this.properties["NotClearDestinationWC"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationWP", (byte)(int)this.properties["NotClearDestinationWP"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationMJ", (byte)(int)this.properties["NotClearDestinationMJ"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationJR", (byte)(int)this.properties["NotClearDestinationJR"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationRJ", (byte)(int)this.properties["NotClearDestinationRJ"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationPC", (byte)(int)this.properties["NotClearDestinationPC"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationDP", (byte)(int)this.properties["NotClearDestinationDP"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationBK", (byte)(int)this.properties["NotClearDestinationBK"], ref doc, ref pxeSettings);
            AddElement("NotClearDestinationTC", (byte)(int)this.properties["NotClearDestinationTC"], ref doc, ref pxeSettings);

            AddElement("CounterfeitDestinationDD", (byte)(int)this.properties["CounterfeitDestinationDD"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationS3", (byte)(int)this.properties["CounterfeitDestinationS3"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationIV", (byte)(int)this.properties["CounterfeitDestinationIV"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationMJ", (byte)(int)this.properties["CounterfeitDestinationMJ"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationRJ", (byte)(int)this.properties["CounterfeitDestinationRJ"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationJR", (byte)(int)this.properties["CounterfeitDestinationJR"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationPC", (byte)(int)this.properties["CounterfeitDestinationPC"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationDP", (byte)(int)this.properties["CounterfeitDestinationDP"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationBK", (byte)(int)this.properties["CounterfeitDestinationBK"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationWC", (byte)(int)this.properties["CounterfeitDestinationWC"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationTC", (byte)(int)this.properties["CounterfeitDestinationTC"], ref doc, ref pxeSettings);
            AddElement("CounterfeitDestinationWP", (byte)(int)this.properties["CounterfeitDestinationWP"], ref doc, ref pxeSettings);

            // Nine feeding priorities, numbered 0 to 8, are written. The storing list below is
            // written the same way.
            AddElement("PriorityofFeeding0", (byte)(int)this.properties["PriorityofFeeding0"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding1", (byte)(int)this.properties["PriorityofFeeding1"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding2", (byte)(int)this.properties["PriorityofFeeding2"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding3", (byte)(int)this.properties["PriorityofFeeding3"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding4", (byte)(int)this.properties["PriorityofFeeding4"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding5", (byte)(int)this.properties["PriorityofFeeding5"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding6", (byte)(int)this.properties["PriorityofFeeding6"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding7", (byte)(int)this.properties["PriorityofFeeding7"], ref doc, ref pxeSettings);
            AddElement("PriorityofFeeding8", (byte)(int)this.properties["PriorityofFeeding8"], ref doc, ref pxeSettings);

            AddElement("PriorityofStoring0", (byte)(int)this.properties["PriorityofStoring0"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring1", (byte)(int)this.properties["PriorityofStoring1"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring2", (byte)(int)this.properties["PriorityofStoring2"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring3", (byte)(int)this.properties["PriorityofStoring3"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring4", (byte)(int)this.properties["PriorityofStoring4"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring5", (byte)(int)this.properties["PriorityofStoring5"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring6", (byte)(int)this.properties["PriorityofStoring6"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring7", (byte)(int)this.properties["PriorityofStoring7"], ref doc, ref pxeSettings);
            AddElement("PriorityofStoring8", (byte)(int)this.properties["PriorityofStoring8"], ref doc, ref pxeSettings);

            // LimitLogDay is the last element and uses Convert.ToByte, so values above 255 throw
            // instead of wrapping.
            AddElement("LimitLogDay", Convert.ToByte(this.properties["LimitLogDay"]), ref doc, ref pxeSettings);

            //
            // attach setting node wit root
            //
            pxeRoot.AppendChild(pxeSettings);

            //
            // atach root node to doc
            //
            doc.AppendChild(pxeRoot);

            //
            // deleting xml when exists previously
            // because it will recreated with up to date parameters
            //
            FileInfo xmlFile = new FileInfo(xmlFilepath);
            // The old file is deleted before Save runs. If Save then throws, for example with
            // DirectoryNotFoundException when the folder under CommonApplicationData is missing,
            // no settings file is left on disk.
            if (xmlFile.Exists)
            {
                xmlFile.Delete();
            }

            //
            // saving as xml
            //
            doc.Save(xmlFile.FullName);
        }

        /// <summary>
        /// Replaces the registry dictionary and fills it from five HKLM subkeys, each opened, read
        /// through ReadValue with a default for absent values, and closed. Because Dictionary.Add
        /// throws ArgumentException on a repeated key, every name added across all subkeys,
        /// including the CassetteDenomination value names, must be unique.
        /// </summary>
        private void ReadSettingsG960SP()
        {
            // Initialize registry
            registry = new Dictionary<string, object>();

            // CIM
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_G960CIM\", false);
            // A missing subkey is skipped silently. Its entries are then absent from registry, and
            // code that indexes them must allow for that.
            if (key != null)
            {
                // The CIM prefix keeps these apart from the CDM entries below, which read the same
                // three value names; without it the second Add would throw.
                registry.Add("CIMdllname", (string)ReadValue<string>(key, @"dllname", string.Empty));
                registry.Add("CIMvendor_name", (string)ReadValue<string>(key, @"vendor_name", string.Empty));
                registry.Add("CIMversion", (string)ReadValue<string>(key, @"version", string.Empty));
                key.Close();
            }

            // CDM
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\XFS\SERVICE_PROVIDERS\FJSERV_G960CDM\", false);
            if (key != null)
            {
                // Same three values as CIM, stored under the CDM prefix.
                registry.Add("CDMdllname", (string)ReadValue<string>(key, @"dllname", string.Empty));
                registry.Add("CDMvendor_name", (string)ReadValue<string>(key, @"vendor_name", string.Empty));
                registry.Add("CDMversion", (string)ReadValue<string>(key, @"version", string.Empty));
                key.Close();
            }

            // G960\IniPath\location
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\G960\IniPath\", false);
            if (key != null)
            {
                // The dictionary key matches the value name. The default is an empty string when
                // the value is absent.
                registry.Add("location", (string)ReadValue<string>(key, @"location", string.Empty));
                key.Close();
            }

            // G960\Parameters
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\G960\Parameters\", true);
            // Only this subkey is opened writable, because SetValue is called on it further down.
            // Opening HKLM for writing needs write rights; without them OpenSubKey throws
            // SecurityException instead of returning null.
            if (key != null)
            {
                registry.Add("wECB6mode", (string)ReadValue<string>(key, @"wECB6mode", "0"));
                // VALIDATION_MODE serves as both the dictionary key and the registry value name.
                registry.Add(VALIDATION_MODE, (string)ReadValue<string>(key, VALIDATION_MODE, "0"));


                registry.Add("MainFirm", (string)ReadValue<string>(key, @"MainFirm", string.Empty));
                registry.Add("BVFirm", (string)ReadValue<string>(key, @"BVFirm", string.Empty));
                registry.Add("MixTableFile", (string)ReadValue<string>(key, @"MixTableFile", string.Empty));
                // These entries are stored as int, while nearby ones such as wDamagedDestDD are
                // stored as string. Readers of registry must cast each entry to the type used
                // here.
                registry.Add("wDamagedCassettePosition", Convert.ToInt32(ReadValue<int>(key, @"wDamagedCassettePosition", 0)));
                registry.Add("wUnrecognizedCassettePosition", Convert.ToInt32(ReadValue<int>(key, @"wUnrecognizedCassettePosition", 0)));
                // Damaged destinations are read as strings with per-destination defaults ("6", "4"
                // or "7"). The counterfeit entries after them are ints with a default of 255.
                registry.Add("wDamagedDestDD", (string)ReadValue<string>(key, @"wDamagedDestDD", "6"));
                registry.Add("wDamagedDestDP", (string)ReadValue<string>(key, @"wDamagedDestDP", "6"));
                registry.Add("wDamagedDestIV", (string)ReadValue<string>(key, @"wDamagedDestIV", "4"));
                registry.Add("wDamagedDestMJ", (string)ReadValue<string>(key, @"wDamagedDestMJ", "6"));
                registry.Add("wDamagedDestRJ", (string)ReadValue<string>(key, @"wDamagedDestRJ", "6"));
                registry.Add("wDamagedDestWC", (string)ReadValue<string>(key, @"wDamagedDestWC", "7"));
                registry.Add("wCounterfeitDestIV", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestIV", 255)));
                registry.Add("wCounterfeitDestDP", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestDP", 255)));
                registry.Add("wCounterfeitDestBK", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestBK", 255)));
                registry.Add("wCounterfeitDestWC", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestWC", 255)));
               
                // Graffiti destinations default to 0, while the suspect destinations below default
                // to 255.
                registry.Add("wGraffitiDestDD", Convert.ToInt32(ReadValue<int>(key, @"wGraffitiDestDD", 0)));
                registry.Add("wGraffitiDestIV", Convert.ToInt32(ReadValue<int>(key, @"wGraffitiDestIV", 0)));
                registry.Add("wSuspectDestDP", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestDP", 255)));
                registry.Add("wSuspectDestIV", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestIV", 255)));
                registry.Add("wSuspectDestBK", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestBK", 255)));
                registry.Add("wSuspectDestWC", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestWC", 255)));

                // Adds five entries, bytPriorityofFeeding0 to bytPriorityofFeeding4, as strings
                // defaulting to "0".
                for (int i = 0; i < 5; i++)
                {
                    registry.Add("bytPriorityofFeeding" + i.ToString(), (string)ReadValue<string>(key, @"bytPriorityofFeeding" + i.ToString(), "0"));
                }

                // Same five-entry pattern for the storing priorities.
                for (int i = 0; i < 5; i++)
                {
                    registry.Add("bytPriorityofStoring" + i.ToString(), (string)ReadValue<string>(key, @"bytPriorityofStoring" + i.ToString(), "0"));
                }



                // Counterfeit and suspect destinations for reset and retract, split by CIM and
                // CDM, all default to 255.
                registry.Add("wCounterfeitDestCIMReset", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestCIMReset", 255)));
                registry.Add("wCounterfeitDestCIMRetract", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestCIMRetract", 255)));
                registry.Add("wSuspectDestCIMReset", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestCIMReset", 255)));
                registry.Add("wSuspectDestCIMRetract", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestCIMRetract", 255)));

                registry.Add("wCounterfeitDestCDMReset", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestCDMReset", 255)));
                registry.Add("wCounterfeitDestCDMRetract", Convert.ToInt32(ReadValue<int>(key, @"wCounterfeitDestCDMRetract", 255)));
                registry.Add("wSuspectDestCDMReset", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestCDMReset", 255)));
                registry.Add("wSuspectDestCDMRetract", Convert.ToInt32(ReadValue<int>(key, @"wSuspectDestCDMRetract", 255)));

                registry.Add("ValidateExtraParaCashIn", Convert.ToInt32(ReadValue<int>(key, @"ValidateExtraParaCashIn", 0)));

                // The flag-like values below all default to 0, except the two
                // ResetAreaOfEndExchange values, which default to 1.
                registry.Add("bCashInStatusAfterRetract", Convert.ToInt32(ReadValue<int>(key, @"bCashInStatusAfterRetract", 0)));
                registry.Add("bCDMResetMode", Convert.ToInt32(ReadValue<int>(key, @"bCDMResetMode", 0)));
                registry.Add("bCIMResetMode", Convert.ToInt32(ReadValue<int>(key, @"bCIMResetMode", 0)));
                registry.Add("bPhysicalZeroToLogical", Convert.ToInt32(ReadValue<int>(key, @"bPhysicalZeroToLogical", 0)));
                registry.Add("CashInEndNoBills", Convert.ToInt32(ReadValue<int>(key, @"CashInEndNoBills", 0)));
                registry.Add("RejectNoBills", Convert.ToInt32(ReadValue<int>(key, @"RejectNoBills", 0)));
                registry.Add("ShutterToFalse", Convert.ToInt32(ReadValue<int>(key, @"ShutterToFalse", 0)));
                registry.Add("RetractAreaFirstInReset", Convert.ToInt32(ReadValue<int>(key, @"RetractAreaFirstInReset", 0)));
                registry.Add("ShutterControlModeCIM", Convert.ToInt32(ReadValue<int>(key, @"ShutterControlModeCIM", 0)));
                registry.Add("UnsupportGetP6Signature", Convert.ToInt32(ReadValue<int>(key, @"UnsupportGetP6Signature", 0)));
                registry.Add("usCDMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(key, @"usCDMResetAreaOfEndExchange", 1)));
                registry.Add("usCIMResetAreaOfEndExchange", Convert.ToInt32(ReadValue<int>(key, @"usCIMResetAreaOfEndExchange", 1)));
                // Timer and mode values here are kept as strings, with defaults such as "1" and
                // "100".
                registry.Add("wThirdRollFunction", (string)ReadValue<string>(key, @"wThirdRollFunction", "0"));
                registry.Add("wIgnoreOpenVersion", (string)ReadValue<string>(key, @"wIgnoreOpenVersion", "0"));
                registry.Add("wShutterCloseStartTimer", (string)ReadValue<string>(key, @"wShutterCloseStartTimer", "1"));
                registry.Add("wPresentinglimittimer", (string)ReadValue<string>(key, @"wPresentinglimittimer", "100"));
                registry.Add("wInsertionTimer", (string)ReadValue<string>(key, @"wInsertionTimer", "100"));
                registry.Add("wMediaDrawStartTimer", (string)ReadValue<string>(key, @"wMediaDrawStartTimer", "1"));
                registry.Add("wMediaIndicatorInterval", (string)ReadValue<string>(key, @"wMediaIndicatorInterval", "100"));
                registry.Add("wReadSerialNumber", Convert.ToInt32(ReadValue<int>(key, @"wReadSerialNumber", 0)));
                // Both path values default to an empty string when absent.
                registry.Add("ReadSerialFilePath", (string)ReadValue<string>(key, @"ReadSerialFilePath", ""));
                registry.Add("SaveSNImageInfoToIni", Convert.ToInt32(ReadValue<int>(key, @"SaveSNImageInfoToIni", 0)));
                registry.Add("SNImageSavePath", (string)ReadValue<string>(key, @"SNImageSavePath", ""));
                registry.Add("BlackListedNoteLevelTo", Convert.ToInt32(ReadValue<int>(key, @"BlackListedNoteLevelTo", 0)));
                registry.Add("NotRecognizedNoteLevelTo", Convert.ToInt32(ReadValue<int>(key, @"NotRecognizedNoteLevelTo", 0)));

                // Each retry count defaults to 1.
                registry.Add("wRetryRetract", Convert.ToInt32(ReadValue<int>(key, @"wRetryRetract", 1)));
                registry.Add("wRetryReject", Convert.ToInt32(ReadValue<int>(key, @"wRetryReject", 1)));
                registry.Add("wRetryIV", Convert.ToInt32(ReadValue<int>(key, @"wRetryIV", 1)));
                registry.Add("wRetryDP", Convert.ToInt32(ReadValue<int>(key, @"wRetryDP", 1)));
                registry.Add("wRetryWC", Convert.ToInt32(ReadValue<int>(key, @"wRetryWC", 1)));

                // The trace settings are stored as strings even when numeric; for example,
                // ulTraceSize defaults to "4000000".
                registry.Add("bTraceMode", (string)ReadValue<string>(key, @"bTraceMode", "0"));
                registry.Add("ulTraceSize", (string)ReadValue<string>(key, @"ulTraceSize", "4000000"));
                registry.Add("usTraceGeneration", (string)ReadValue<string>(key, @"usTraceGeneration", "17"));
                // The dictionary key LogFilesPath is filled from the registry value DCTracePath,
                // so the two names differ. The default folder is used when that value is absent.
                registry.Add("LogFilesPath", (string)ReadValue<string>(key, @"DCTracePath", @"C:\G960\LOG\"));

                // When the DirectDeposit value is absent, it is created as DWORD 0 before being
                // read. The read below then finds a real value, and later runs see it in the
                // registry.
                if (key.GetValueNames().Contains("DirectDeposit") == false)
                {
                    key.SetValue("DirectDeposit", 0, RegistryValueKind.DWord);
                }
                registry.Add("DirectDeposit", Convert.ToInt32(ReadValue<int>(key, @"DirectDeposit", 0)));

                registry.Add("OneLogicalPerPhysical", Convert.ToInt32(ReadValue<int>(key, @"OneLogicalPerPhysical", 0)));



                // Closing the writable key releases the handle once all Parameters values have
                // been read.
                key.Close();
            }

            // CassetteDenomination
            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\G960\CassetteDenomination\", false);
            // Every named value under CassetteDenomination becomes a registry entry under its own
            // name, with no prefix. A name equal to any key added earlier makes Add throw.
            if (key != null)
            {
                foreach (string valueName in key.GetValueNames())
                {
                    // The key's unnamed default value appears as an empty name and is skipped.
                    if (!string.IsNullOrEmpty(valueName))
                    {
                        // Only String, Binary and DWord values are copied into registry, each with
                        // a type-matching default. Any other kind, such as QWord or MultiString,
                        // is left out of registry.
                        switch (key.GetValueKind(valueName))
                        {
                            case RegistryValueKind.String:
                                registry.Add(valueName, (string)ReadValue<string>(key, valueName, string.Empty));
                                break;
                            case RegistryValueKind.Binary:
                                registry.Add(valueName, (byte[])ReadValue<byte[]>(key, valueName, new byte[0]));
                                break;
                            case RegistryValueKind.DWord:
                                registry.Add(valueName, Convert.ToInt32(ReadValue<int>(key, valueName, 0)));
                                break;
                        }

                        // This line runs for every non-empty name, whatever its kind, so
                        // cassetteDenominations can list names that have no registry entry. This
                        // method does not clear cassetteDenominations, unlike registry.
                        cassetteDenominations.Add(valueName);
                    }
                }
                key.Close();
            }
        }

        /// <summary>
        /// Opens Parameters read-only and returns a new dictionary holding four entries,
        /// bytPriorityofFeeding0 to bytPriorityofFeeding3, as strings defaulting to "0". When the
        /// subkey is missing, it returns an empty dictionary. Neither the registry field nor the
        /// key's values are changed.
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG960SP()
        {
            Dictionary<string, object> reg = new Dictionary<string, object>();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fujitsu\G960\Parameters\", false);
            if (key != null)
            {

                for (int i = 0; i < 4; i++)
                {
                    reg.Add("bytPriorityofFeeding" + i.ToString(), (string)ReadValue<string>(key, @"bytPriorityofFeeding" + i.ToString(), "0"));
                }
                key.Close();
            }
            return reg;
        }

        /// <summary>
        /// Replaces the ini dictionary and fills it from G960_DP2_initial.ini inside iniFolderPath.
        /// Values come from the PIPE, INIT and OTHER sections and are stored as ReadSetting returns
        /// them.
        /// </summary>
        private void ReadIniG960SP(string iniFolderPath)
        {
            ini = new Dictionary<string, object>();

            // Only the folder's existence is checked. If the folder is missing, ini stays empty
            // and no error is raised.
            if (Directory.Exists(iniFolderPath))
            {
                IniReader iniReader = new IniReader(Path.Combine(iniFolderPath, @"G960_DP2_initial.ini"));
                // Entries are added only when LoadIni returns 0. Any other result, such as a
                // missing file, leaves ini empty.
                if (iniReader.LoadIni() == 0)
                {

                    // Master is the one value read from the PIPE section. ReadStatExecutionTime
                    // comes from OTHER, and the rest come from INIT.
                    ini.Add("Master", iniReader.ReadSetting("PIPE", "Master"));
                    ini.Add("usMaxAcceptedNote", iniReader.ReadSetting("INIT", "usMaxAcceptedNote"));
                    ini.Add("DownLoadOld", iniReader.ReadSetting("INIT", "DownLoadOld"));
                    ini.Add("usEnablePassCheckOnReset", iniReader.ReadSetting("INIT", "usEnablePassCheckOnReset"));
                    ini.Add("usEnablePassCheckOnRetract", iniReader.ReadSetting("INIT", "usEnablePassCheckOnRetract"));
                    ini.Add("ValidationLevelGeneral", iniReader.ReadSetting("INIT", "ValidationLevelGeneral"));
                    ini.Add("ValidationLevelDispense", iniReader.ReadSetting("INIT", "ValidationLevelDispense"));
                    ini.Add("ReadStatExecutionTime", iniReader.ReadSetting("OTHER", "ReadStatExecutionTime"));
                    ini.Add("NotDispensableError", iniReader.ReadSetting("INIT", "NotDispensableError"));
                    ini.Add("wMaxDispenseItems", iniReader.ReadSetting("INIT", "wMaxDispenseItems"));

                    // Purge and PurgeTarget are read from INIT under the same names that
                    // properties uses in SaveSettingsG960DL.
                    ini.Add("Purge", iniReader.ReadSetting("INIT", "Purge"));
                    ini.Add("PurgeTarget", iniReader.ReadSetting("INIT", "PurgeTarget"));

                }
            }
        }
    }
}
