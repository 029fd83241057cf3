/*
 * Loads the G960DL device settings from an XML file in the machine-wide application data folder
 * into this class's shared properties dictionary, and gives back the nine feeding-priority entries
 * as their own dictionary. ReadSettingsG960DL swaps in a fresh dictionary and fills it one key at
 * a time through ReadValue. Each call gets the key, the parsed settings node and the dictionary
 * that was replaced. ReadFeedingPrioritiesG960DL then reads keys PriorityofFeeding0 to
 * PriorityofFeeding8 back out of that same dictionary, so it relies on those keys having been
 * added first.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;
using BelvaNia;
using G960Fcl = BelvaNia.ModelEnums.G960DL;
using System.Data.SQLite;
using BelvaNia.ModelEnums.G960DL;

namespace BelvaNia
{
    /// <summary>
    /// Provides settings for the control.
    /// </summary>
    public partial class Settings : DynamicObject, ISettings, IDisposable
    {
        #region G9-60 Settings

        /// <summary>
        /// Reads the specific settings for G960DL.
        /// </summary>
        private void ReadSettingsG960DL()
        {
            // The file location is the CommonApplicationData folder combined with a fixed relative
            // path, so every user on the machine resolves the same file. The relative part uses
            // backslash separators inside a verbatim literal, so it is written for Windows-style
            // paths.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G960Settings.xml");
            // When the file is absent the whole method does nothing. this.properties keeps
            // whatever it held before, and none of the keys below are added.
            if (File.Exists(path))
            {
                // CloseInput = true ties the file stream's lifetime to the reader, so closing the
                // reader also releases the handle opened by File.OpenRead.
                XmlReader reader = XmlReader.Create(File.OpenRead(path), new XmlReaderSettings { CloseInput = true });
                XmlDocument cfg = new XmlDocument();
                // Load reads the whole document into memory; the reader is no longer needed once
                // it returns. Malformed XML makes Load throw before any property is touched.
                cfg.Load(reader);
                // Closing here releases the file stream, because the reader was created with
                // CloseInput set. The rest of the method works only on the in-memory XmlDocument.
                reader.Close();
                // cfg["root"] returns the first child element named root, or null if there is
                // none, and a null there makes this line throw. SelectSingleNode("settings") takes
                // the first matching child of root. Its result is what every ReadValue call below
                // receives.
                var settingsXml = cfg["root"].SelectSingleNode("settings");
                // The dictionary in use before this call is kept aside and handed to every
                // ReadValue call as its third argument. It has to be captured before the next line
                // replaces the field.
                var tempProperty = this.properties;
                // The field is replaced before any value is read. If one of the ReadValue calls or
                // an Add throws partway through, this.properties is left holding only the keys
                // added up to that point.
                this.properties = new Dictionary<string, object>();
                // Each entry uses the same string as both the dictionary key and the name passed
                // to ReadValue. Dictionary.Add throws on a repeated key, so any new setting needs
                // a name not already used in this list. Lookups use the default case-sensitive
                // comparer, so readers must match the spelling exactly, as in
                // ReadFeedingPrioritiesG960DL.
                this.properties.Add("FirmwarePath", ReadValue<string>("FirmwarePath", ref settingsXml, tempProperty));
                this.properties.Add("LogFilesPath", ReadValue<string>("LogFilesPath", ref settingsXml, tempProperty));
                // The type argument fixes the type requested for each setting. Note counts ask for
                // ushort and the single-value limits for byte, so code reading these entries later
                // has to unbox to the same type.
                this.properties.Add("MaxNotesIn", ReadValue<ushort>("MaxNotesIn", ref settingsXml, tempProperty));
                this.properties.Add("MaxNotesOut", ReadValue<ushort>("MaxNotesOut", ref settingsXml, tempProperty));
                this.properties.Add("MaxUnrecognized", ReadValue<byte>("MaxUnrecognized", ref settingsXml, tempProperty));
                this.properties.Add("MaxDenominations", ReadValue<byte>("MaxDenominations", ref settingsXml, tempProperty));
                this.properties.Add("SensorMaintenanceThreshold", ReadValue<byte>("SensorMaintenanceThreshold", ref settingsXml, tempProperty));
                this.properties.Add("DirectDeposit", ReadValue<bool>("DirectDeposit", ref settingsXml, tempProperty));
                this.properties.Add("UpdateFirmware", ReadValue<bool>("UpdateFirmware", ref settingsXml, tempProperty));
                this.properties.Add("ECB6mode", ReadValue<bool>("ECB6mode", ref settingsXml, tempProperty));
                // ValidationMode and PurgeMode come from the BelvaNia.ModelEnums.G960DL namespace
                // imported directly. The G960Fcl alias names the same namespace, so both spellings
                // refer to types in one place.
                this.properties.Add("ValidationMode", ReadValue<ValidationMode>("ValidationMode", ref settingsXml, tempProperty));
                this.properties.Add("NoShutterControl", ReadValue<bool>("NoShutterControl", ref settingsXml, tempProperty));
                this.properties.Add("ForbidRetry", ReadValue<bool>("ForbidRetry", ref settingsXml, tempProperty));
                this.properties.Add("Roll3Use", ReadValue<G960Fcl.Roll3Setting>("Roll3Use", ref settingsXml, tempProperty));
                this.properties.Add("SafeThickness", ReadValue<byte>("SafeThickness", ref settingsXml, tempProperty));
                this.properties.Add("Purge", ReadValue<bool>("Purge", ref settingsXml, tempProperty));
                this.properties.Add("PurgeTarget", ReadValue<PurgeMode>("PurgeTarget", ref settingsXml, tempProperty));
                this.properties.Add("CountSpeedMode", ReadValue<G960Fcl.CountSpeedMode>("CountSpeedMode", ref settingsXml, tempProperty));
                this.properties.Add("WithdrawNoteCountMode", ReadValue<G960Fcl.WithdrawNoteCountMode>("WithdrawNoteCountMode", ref settingsXml, tempProperty));
                this.properties.Add("CheckRejectedNotes", ReadValue<bool>("CheckRejectedNotes", ref settingsXml, tempProperty));
                this.properties.Add("PolymerSkipLength", ReadValue<byte>("PolymerSkipLength", ref settingsXml, tempProperty));
                this.properties.Add("RetrieveNotePicture", ReadValue<byte>("RetrieveNotePicture", ref settingsXml, tempProperty));
                this.properties.Add("ExtractImageMode", ReadValue<G960Fcl.ImageMode>("ExtractImageMode", ref settingsXml, tempProperty));
                this.properties.Add("CategorizeOnSN", ReadValue<bool>("CategorizeOnSN", ref settingsXml, tempProperty));
                this.properties.Add("CategorizeDamagedAsUnrecognized", ReadValue<bool>("CategorizeDamagedAsUnrecognized", ref settingsXml, tempProperty));
                this.properties.Add("PathCheckMode", ReadValue<G960Fcl.PathCheckMode>("PathCheckMode", ref settingsXml, tempProperty));
                this.properties.Add("PathCheckOperation", ReadValue<G960Fcl.PathCheckOperation>("PathCheckOperation", ref settingsXml, tempProperty));
                this.properties.Add("RemainingMediaCheckMode", ReadValue<G960Fcl.RemainingMediaCheckMode>("RemainingMediaCheckMode", ref settingsXml, tempProperty));
                this.properties.Add("AcceptFunctionIV", ReadValue<G960Fcl.AcceptFunctionIV>("AcceptFunctionIV", ref settingsXml, tempProperty));
                this.properties.Add("AcceptFunctionDD", ReadValue<G960Fcl.AcceptFunctionDD>("AcceptFunctionDD", ref settingsXml, tempProperty));
                this.properties.Add("AcceptFunctionS3", ReadValue<G960Fcl.AcceptFunctionS3>("AcceptFunctionS3", ref settingsXml, tempProperty));
                this.properties.Add("InsertionTimer", ReadValue<byte>("InsertionTimer", ref settingsXml, tempProperty));
                this.properties.Add("ShutterInsertCloseMode", ReadValue<G960Fcl.ShutterInsertCloseMode>("ShutterInsertCloseMode", ref settingsXml, tempProperty));
                this.properties.Add("ShutterTimerAfterInsertion", ReadValue<byte>("ShutterTimerAfterInsertion", ref settingsXml, tempProperty));
                this.properties.Add("ShutterPresentCloseMode", ReadValue<G960Fcl.ShutterPresentCloseMode>("ShutterPresentCloseMode", ref settingsXml, tempProperty));
                this.properties.Add("ShutterTimerAfterPresent", ReadValue<byte>("ShutterTimerAfterPresent", ref settingsXml, tempProperty));
                this.properties.Add("PresentingLimitTimer", ReadValue<byte>("PresentingLimitTimer", ref settingsXml, tempProperty));
                this.properties.Add("ValidationLevelDispense", ReadValue<byte>("ValidationLevelDispense", ref settingsXml, tempProperty));
                this.properties.Add("ValidationLevelReset", ReadValue<byte>("ValidationLevelReset", ref settingsXml, tempProperty));
                this.properties.Add("ValidationLevelRollback", ReadValue<byte>("ValidationLevelRollback", ref settingsXml, tempProperty));
                this.properties.Add("ValidationLevelDeposit", ReadValue<byte>("ValidationLevelDeposit", ref settingsXml, tempProperty));
                this.properties.Add("ValidationLevelPathCheck", ReadValue<byte>("ValidationLevelPathCheck", ref settingsXml, tempProperty));
                this.properties.Add("GenuineDestinationMJ", ReadValue<G960Fcl.GenuineDestinationMJ>("GenuineDestinationMJ", ref settingsXml, tempProperty));
                this.properties.Add("GenuineDestinationRJ", ReadValue<G960Fcl.GenuineDestinationRJ>("GenuineDestinationRJ", ref settingsXml, tempProperty));
                this.properties.Add("GenuineDestinationS3", ReadValue<G960Fcl.GenuineDestinationS3>("GenuineDestinationS3", ref settingsXml, tempProperty));
                // Several keys share one enum type here and in the groups below; for example, the
                // MJ, PC and DP unrecognized destinations all request UnrecognizedDestinationXX.
                // The type argument, not the key suffix, decides which enum each value is read as.
                this.properties.Add("UnrecognizedDestinationMJ", ReadValue<G960Fcl.UnrecognizedDestinationXX>("UnrecognizedDestinationMJ", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationPC", ReadValue<G960Fcl.UnrecognizedDestinationXX>("UnrecognizedDestinationPC", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationDP", ReadValue<G960Fcl.UnrecognizedDestinationXX>("UnrecognizedDestinationDP", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationRJ", ReadValue<G960Fcl.UnrecognizedDestinationRJ>("UnrecognizedDestinationRJ", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationIV", ReadValue<G960Fcl.UnrecognizedDestinationIV>("UnrecognizedDestinationIV", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationDD", ReadValue<G960Fcl.UnrecognizedDestinationDD>("UnrecognizedDestinationDD", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationS3", ReadValue<G960Fcl.UnrecognizedDestinationS3>("UnrecognizedDestinationS3", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationTC", ReadValue<G960Fcl.UnrecognizedDestinationTC>("UnrecognizedDestinationTC", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationWC", ReadValue<G960Fcl.UnrecognizedDestinationWC>("UnrecognizedDestinationWC", ref settingsXml, tempProperty));
                this.properties.Add("UnrecognizedDestinationWP", ReadValue<G960Fcl.UnrecognizedDestinationWC>("UnrecognizedDestinationWP", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationMJ", ReadValue<G960Fcl.DamageDestinationMJ>("DamageDestinationMJ", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationDP", ReadValue<G960Fcl.DamageDestinationDP>("DamageDestinationDP", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationRJ", ReadValue<G960Fcl.DamageDestinationRJ>("DamageDestinationRJ", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationIV", ReadValue<G960Fcl.DamageDestinationIV>("DamageDestinationIV", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationDD", ReadValue<G960Fcl.DamageDestinationDD>("DamageDestinationDD", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationS3", ReadValue<G960Fcl.DamageDestinationS3>("DamageDestinationS3", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationWC", ReadValue<G960Fcl.DamageDestinationWC>("DamageDestinationWC", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationWP", ReadValue<G960Fcl.DamageDestinationWP>("DamageDestinationWP", ref settingsXml, tempProperty));
                this.properties.Add("DamageDestinationTC", ReadValue<G960Fcl.DamageDestinationTC>("DamageDestinationTC", ref settingsXml, tempProperty));
                this.properties.Add("GrafitiDestinationIV", ReadValue<G960Fcl.GrafitiDestinationIV>("GrafitiDestinationIV", ref settingsXml, tempProperty));
                this.properties.Add("GrafitiDestinationDD", ReadValue<G960Fcl.GrafitiDestinationDD>("GrafitiDestinationDD", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationIV", ReadValue<G960Fcl.NotClearDestinationIV>("NotClearDestinationIV", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationDD", ReadValue<G960Fcl.NotClearDestinationDD>("NotClearDestinationDD", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationS3", ReadValue<G960Fcl.NotClearDestinationS3>("NotClearDestinationS3", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationWC", ReadValue<G960Fcl.NotClearDestinationWC>("NotClearDestinationWC", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationWP", ReadValue<G960Fcl.NotClearDestinationWP>("NotClearDestinationWP", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationMJ", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationMJ", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationJR", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationJR", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationRJ", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationRJ", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationPC", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationPC", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationDP", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationDP", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationBK", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationBK", ref settingsXml, tempProperty));
                this.properties.Add("NotClearDestinationTC", ReadValue<G960Fcl.NotClearDestinationXX>("NotClearDestinationTC", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationDD", ReadValue<G960Fcl.CounterfeitDestinationDD>("CounterfeitDestinationDD", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationS3", ReadValue<G960Fcl.CounterfeitDestinationS3>("CounterfeitDestinationS3", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationIV", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationIV", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationMJ", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationMJ", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationRJ", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationRJ", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationJR", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationJR", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationPC", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationPC", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationDP", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationDP", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationBK", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationBK", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationWC", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationWC", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationTC", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationTC", ref settingsXml, tempProperty));
                this.properties.Add("CounterfeitDestinationWP", ReadValue<G960Fcl.CounterfeitDestinationXX>("CounterfeitDestinationWP", ref settingsXml, tempProperty));

                // Nine feeding priorities, suffixed 0 through 8, are stored as separate keys.
                // ReadFeedingPrioritiesG960DL rebuilds these exact names with a loop from 0 to 8.
                // Changing the count or the naming here means changing that loop as well, or its
                // lookups will throw.
                this.properties.Add("PriorityofFeeding0", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding0", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding1", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding1", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding2", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding2", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding3", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding3", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding4", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding4", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding5", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding5", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding6", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding6", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding7", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding7", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofFeeding8", ReadValue<G960Fcl.FeedingPosition>("PriorityofFeeding8", ref settingsXml, tempProperty));

                // Nine storing priorities follow the same 0 to 8 suffix scheme as the feeding
                // ones, each read as a StoringPosition. Nothing in this file collects them back
                // into a separate dictionary.
                this.properties.Add("PriorityofStoring0", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring0", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring1", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring1", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring2", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring2", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring3", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring3", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring4", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring4", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring5", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring5", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring6", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring6", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring7", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring7", ref settingsXml, tempProperty));
                this.properties.Add("PriorityofStoring8", ReadValue<G960Fcl.StoringPosition>("PriorityofStoring8", ref settingsXml, tempProperty));

                // Sixteen damage detection levels use two-digit, zero-padded suffixes from 01 to
                // 16. Unlike the priority keys, a loop rebuilding these names would need to pad
                // single digits, for example "DamagedLevel07Detection" rather than
                // "DamagedLevel7Detection".
                this.properties.Add("DamagedLevel01Detection", ReadValue<byte>("DamagedLevel01Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel02Detection", ReadValue<byte>("DamagedLevel02Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel03Detection", ReadValue<byte>("DamagedLevel03Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel04Detection", ReadValue<byte>("DamagedLevel04Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel05Detection", ReadValue<byte>("DamagedLevel05Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel06Detection", ReadValue<byte>("DamagedLevel06Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel07Detection", ReadValue<byte>("DamagedLevel07Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel08Detection", ReadValue<byte>("DamagedLevel08Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel09Detection", ReadValue<byte>("DamagedLevel09Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel10Detection", ReadValue<byte>("DamagedLevel10Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel11Detection", ReadValue<byte>("DamagedLevel11Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel12Detection", ReadValue<byte>("DamagedLevel12Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel13Detection", ReadValue<byte>("DamagedLevel13Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel14Detection", ReadValue<byte>("DamagedLevel14Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel15Detection", ReadValue<byte>("DamagedLevel15Detection", ref settingsXml, tempProperty));
                this.properties.Add("DamagedLevel16Detection", ReadValue<byte>("DamagedLevel16Detection", ref settingsXml, tempProperty));

                // These are the last two entries. After this Add the dictionary holds every key
                // listed in this method, and tempProperty goes out of scope, leaving the earlier
                // dictionary referenced only if something else still holds it.
                this.properties.Add("LimitLogDay", ReadValue<byte>("LimitLogDay", ref settingsXml, tempProperty));
                this.properties.Add("ContinuousCashIn", ReadValue<bool>("ContinuousCashIn", ref settingsXml, tempProperty));
            }
        }

        /// <summary>
        /// Reads the feeding priorities from settings
        /// </summary>
        private Dictionary<string, object> ReadFeedingPrioritiesG960DL()
        {
            // A new dictionary is built on each call, so callers get a separate collection. Adding
            // or removing entries in it does not change this.properties.
            Dictionary<string, object> feedingPriorities = new Dictionary<string, object>();
            // With no properties dictionary at all, the method returns the empty dictionary. This
            // is the only case that yields an empty result instead of nine entries.
            if (this.properties != null)
            {
                // The key variable is reassigned on every pass, so its initial empty value is
                // never used as a lookup key.
                string key = string.Empty;
                // The bound of 9 matches the nine PriorityofFeeding entries added by
                // ReadSettingsG960DL, numbered 0 to 8.
                for (int i = 0; i < 9; i++)
                {
                    // For single-digit integers ToString gives one plain digit, so i = 3 builds
                    // "PriorityofFeeding3", exactly the key added in ReadSettingsG960DL.
                    key = "PriorityofFeeding" + i.ToString();
                    // The indexer throws KeyNotFoundException when a key is absent. That happens
                    // if properties is non-null but was never filled by ReadSettingsG960DL, for
                    // example when the XML file did not exist and the field still holds a
                    // dictionary without these keys. The value is copied as a boxed object without
                    // being converted, so it keeps whatever type ReadValue produced.
                    object value = this.properties[key];
                    // Keys are added in ascending order from 0 to 8 and are unique within the
                    // loop, so Add cannot hit a duplicate here.
                    feedingPriorities.Add(key, value);
                }
            }

            // On the normal path the result holds exactly nine entries, keyed PriorityofFeeding0
            // to PriorityofFeeding8, with the same objects stored in this.properties.
            return feedingPriorities;
        }
        #endregion
    }
}
