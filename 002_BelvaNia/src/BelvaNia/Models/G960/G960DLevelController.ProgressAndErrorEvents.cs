/*
 * Handles progress and error callbacks from the D-Level link for the G960 controller, stores
 * per-cash-unit note counts in an XML file, and turns currency and denomination values into 4-byte
 * device codes. Progress handling branches on kcIssued and fills fields shared with the rest of
 * the partial class: availableNotes, sensorlLevelValue, deviceState, cashUnits, processedNotes,
 * bvInfo, processedSignature and logInfo. Error handling forwards most errors to listeners, and on
 * error 4 it stops the timer and control thread and disconnects. LoadNoteData and SaveNoteData use
 * the same file path and the same Stacker, CashBox and ExceptBox layout, so what SaveNoteData
 * writes is what LoadNoteData reads back. The GetDenominationCode overloads look codes up in
 * listCurrencyToCode and listDenominationToCode, which are keyed the opposite way from the
 * listCodeTo* maps used to decode signatures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Drawing.Design;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.IO.Pipes;
using System.IO.Compression;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Reflection.Emit;
using System.Data.SqlClient;
using System.Security;
using System.Security.Permissions;
using System.Messaging;
using System.ServiceProcess;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters.Soap;
using Microsoft.PointOfService;

using DLib;

namespace BelvaNia.Models.G960
{
    /// <summary>The G960 Device Control Class</summary>
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Process D-Level Progress Received Event
        /// </summary>
        /// <param name="e">The D-Level Progress Received Event Args</param>
        private void ProcessProgressReceivedEvent(ProgressReceivedEventArgs e)
        {
            // A progress event with a null Progress map is neither parsed nor logged. Otherwise
            // the map is parsed first and then logged, each step in its own try block.
            if (e.Progress != null)
            {
                // Any exception thrown while parsing, such as a failed cast or an element index
                // out of range, is swallowed by the empty catch below. The logging try block still
                // runs afterwards. For the log, each parameter is written as its ASCII name, then
                // the 4-byte length of ToBytes() in machine byte order, then the bytes themselves.
                // For example, "FT" with a 6-byte payload gives 2 + 4 + 6 = 12 bytes.
                try
                {
                    // The same progress map is read differently depending on kcIssued, the command
                    // this controller last issued. Commands with no case here, and RS, leave all
                    // state unchanged, but their parameters are still logged.
                    switch (kcIssued)
                    {
                        // The else-if chain means only the first matching element is used, in the
                        // order JA, J0, JH. If a progress map holds both JA and J0, only the JA
                        // data is extracted. A map with none of these elements and no FX is taken
                        // as cash unit data. A map with FX and none of the others does nothing.
                        case KnownCommands.SI:
                            {
                                // Check if the issued command is SI and the JA Element is present
                                if (e.Progress.ContainsKey("JA"))
                                {
                                    // Get the JA Parameter information
                                    B0 b0 = (B0)Utilities.BytesToStructure<B0>((byte[])e.Progress["JA"].Elements[1].Value, 0);

                                    // Extract the available denomination instance used values
                                    ExtractAvailableDenominations(b0, ref availableNotes);
                                }
                                else if (e.Progress.ContainsKey("J0"))  // Check if the issued command is SI and the J0 Element is present
                                {
                                    // Store the sensor level information
                                    sensorlLevelValue = ((byte[])e.Progress["J0"].Elements[1].Value).ToList();
                                }
                                else if (e.Progress.ContainsKey("JH")) // Check if the issued command is SI and the JH Element is present
                                {
                                    // The whole JH parameter is passed, not one of its elements.
                                    // The helper updates deviceState in place through ref.
                                    ExtractMotorAndSolenoidData(e.Progress["JH"], ref deviceState);
                                }
                                else if (!e.Progress.ContainsKey("FX")) // Check if the issued command is SI and the FX Element is not present
                                {
                                    // Extract the cash unit device information
                                    ExtractDeviceCashUnits(e.Progress, ref cashUnits);
                                }
                            }
                            break;
                        // For IV, the FT check and the F0 check are independent. One progress map
                        // can therefore add a processed note and also raise a unit event.
                        case KnownCommands.IV:
                            {
                                // Check for the FT Parameter
                                DParameter ft = null;
                                // Progress is looked up by element name. TryGetValue leaves ft
                                // null and skips the block when FT is absent.
                                if (e.Progress.TryGetValue("FT", out ft))
                                { // Extract the Note Transportation information
                                    // A fresh ProcessedNote is created for each FT element and
                                    // filled through ref, so each entry in processedNotes is a
                                    // separate object.
                                    ProcessedNote pn = new ProcessedNote();
                                    ExtractNoteTransportation(ft, ref pn);

                                    // Add the data to the progress list
                                    processedNotes.Add(pn);
                                }

                                // Check for the F0 Parameter
                                DParameter f0 = null;
                                if (e.Progress.TryGetValue("F0", out f0))
                                {
                                    // The send factor is the third element of F0. The unboxing
                                    // cast to byte throws unless the boxed value is exactly a
                                    // byte. That exception ends up in the empty catch above, and
                                    // the rest of this case is skipped.
                                    SendFactor sendFactor = (SendFactor)(byte)f0.Elements[2].Value;
                                    // Only InsertNotes and NotesInserted raise events. Any other
                                    // send factor value is ignored.
                                    switch (sendFactor)
                                    {
                                        // Check if the device is ready to insert notes
                                        case SendFactor.InsertNotes:
                                            // Reports to listeners that the device is waiting for
                                            // notes to be inserted.
                                            InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.InsertItems));
                                            break;
                                        // Check if the notes has been inserted
                                        case SendFactor.NotesInserted:
                                            {
                                                // Call the unit event
                                                InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsInserted));
                                            }
                                            break;
                                    }
                                }
                            }
                            break;
                        // WC and S3 share one handler that records only note transport data from
                        // FT. They read no send factor, so no insert events are raised for them.
                        case KnownCommands.WC:
                        case KnownCommands.S3:
                            {
                                // Check for the FT Parameter
                                DParameter ft = null;
                                if (e.Progress.TryGetValue("FT", out ft))
                                {
                                    // Extract the Note Transportation information
                                    ProcessedNote pn = new ProcessedNote();
                                    ExtractNoteTransportation(ft, ref pn);

                                    // Add the data to the progress list
                                    processedNotes.Add(pn);
                                }
                            }
                            break;
                        // Each S0 element is one block. The counter and the list grow together, so
                        // uiBVBlockNumber tracks how many S0 blocks this handler has appended to
                        // bvInfo.
                        case KnownCommands.SB:
                            {
                                // Check for the S0 Parameter
                                DParameter s0 = null;
                                if (e.Progress.TryGetValue("S0", out s0))
                                {
                                    uiBVBlockNumber++;
                                    // bvInfo is created on the first block if it is still null.
                                    // After that, blocks are appended in arrival order.
                                    if (bvInfo == null)
                                        bvInfo = new List<byte[]>();
                                    bvInfo.Add((byte[])s0.Elements[1].Value);
                                }
                            }
                            break;
                        // Each T0 element replaces processedSignature with a new instance, so only
                        // the most recent signature is kept.
                        case KnownCommands.SG:
                            {
                                //  Check for the T0 Parameter
                                DParameter t0 = null;
                                if (e.Progress.TryGetValue("T0", out t0))
                                {
                                    processedSignature = new NoteSignature();
                                    byte[] byte_sig_B3 = (byte[])t0.Elements[1].Value;
                                    // Byte 2 of the T0 payload is the currency code and byte 3 is
                                    // the denomination code. Currency is filled only when both
                                    // codes are in the lookup maps. Otherwise it keeps whatever
                                    // NoteSignature sets by default.
                                    if (listCodeToCurrency.ContainsKey(byte_sig_B3[2]) && listCodeToDenomination.ContainsKey(byte_sig_B3[3]))
                                    {
                                        // NoteID packs the four payload bytes big-endian. For
                                        // example, bytes 0x01, 0x02, 0x05, 0x03 give 0x01020503.
                                        // The OR is computed as an int, and the uint cast keeps
                                        // the bit pattern, so a leading byte of 0x80 gives
                                        // 0x80xxxxxx and not a negative value.
                                        processedSignature.Currency = new Currency
                                        {
                                            NoteID = (uint)(byte_sig_B3[0] << 24 | byte_sig_B3[1] << 16 | Convert.ToUInt16(byte_sig_B3[2]) << 8 | Convert.ToUInt16(byte_sig_B3[3])),
                                            CurrencyCode = listCodeToCurrency[byte_sig_B3[2]],
                                            Denomination = (uint)listCodeToDenomination[byte_sig_B3[3]]
                                        };
                                    }
                                    // Convert.ToByte accepts any convertible numeric value here.
                                    // This differs from the strict unboxing cast used for the F0
                                    // send factor.
                                    processedSignature.Direction = (NoteDirection)Convert.ToByte(t0.Elements[2].Value);
                                }
                                // The t0 variable is reused for T1. The T1 payload is appended to
                                // the same bvInfo list that SB blocks use.
                                if (e.Progress.TryGetValue("T1", out t0))
                                    bvInfo.Add((byte[])t0.Elements[1].Value);
                            }
                            break;
                        case KnownCommands.LG:
                            {
                                // Check for the O0 Parameter
                                DParameter o0 = null;
                                // Log data is gathered only when logInfo has already been created
                                // and the O0 payload is not null. Otherwise O0 blocks are dropped.
                                if (e.Progress.TryGetValue("O0", out o0) && logInfo != null && o0.Elements[1].Value != null)
                                {
                                    // Get the Log Information
                                    byte[] bytes = (byte[])o0.Elements[1].Value;
                                    // The first stored block has its first 4 bytes removed, and
                                    // later blocks are stored whole. For example, a first block of
                                    // 10 bytes stores 6 bytes. A first block of 4 bytes or fewer
                                    // is dropped, so logInfo stays empty and the next block is
                                    // again treated as the first.
                                    if (logInfo.Count == 0 && bytes.Length > 4)
                                        logInfo.Add(bytes.Skip(4).ToArray());
                                    else if (logInfo.Count != 0)
                                        logInfo.Add(bytes);
                                }
                            }
                            break;
                        // RS progress changes no state. Its parameters are still written to the
                        // binary log below.
                        case KnownCommands.RS:
                            break;
                    }
                }
                catch { }

                // Try and log the data
                try
                { logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Param,
                             e.Progress.Values.SelectMany(p => Encoding.ASCII.GetBytes(p.Name).Concat(BitConverter.GetBytes(p.ToBytes().Length)).Concat(p.ToBytes())).ToArray())); }
                catch { }
            }
        }

        /// <summary>
        /// Process Error Occured Event
        /// </summary>
        /// <param name="e">The D-Level Error Event Args</param>
        private void ProcessErrorOccurredEvent(DLib.ErrorOccurredEventArgs e)
        {
            // Error 0x7D00, which is 32000 in decimal, is neither forwarded nor acted on. Every
            // other code is passed to InvokeErrorOccurredEvent.
            if (e.DLibError.Error != 0x00007d00)    // Do not handle the #32000 Series Messages
            {
                // The code is cast to ushort and sent with the description and a third argument of
                // 0.
                InvokeErrorOccurredEvent(new ErrorOccurredEventArgs((ushort)e.DLibError.Error, e.DLibError.Description, 0L));

                // Check if the device has lost connection
                if (e.DLibError.Error == 0x00000004)
                {
                    // On error 4, the state-watch timer and the main control thread are stopped
                    // before dLevel.Disconnect(). VerifyQueue is then called with
                    // KnownCommands.None and the error description, after the link is closed.
                    StopStateWatchTimer();
                    StopMainControlThread();
                    dLevel.Disconnect();
                    VerifyQueue(KnownCommands.None, e.DLibError.Description);
                }
            }
        }

        /// <summary>
        /// Load the note data from the xml file
        /// </summary>
        private void LoadNoteData()
        {
            // The path is under the machine-wide CommonApplicationData folder, and SaveNoteData
            // builds the same path. If the file is missing, nothing is loaded and every cash unit
            // keeps its current Notes.
            string noteDataFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\G960NoteData.xml");
            if (File.Exists(noteDataFile))
            {
                // Open the Note data file for loading
                XmlReader xmlFile = XmlReader.Create(noteDataFile);

                // Load the Note Data XML Document
                XmlDocument doc = new XmlDocument();
                // The whole file is read into memory. The reader is then closed so the file is not
                // held open while nodes are processed. It stays open if Load throws.
                doc.Load(xmlFile);
                xmlFile.Close();

                // Load the stackers
                XmlNodeList nodeList = doc.GetElementsByTagName("Stacker");
                // Stacker sections hold only genuine notes. Each section whose Position parses
                // replaces the matching unit's whole Notes array.
                for (int x = 0; x < nodeList.Count; x++)
                {
                    // Convert the position string to its enumeration
                    CashUnitPosition position = CashUnitPosition.None;
                    // Enum.TryParse is case-sensitive by default and also accepts numeric strings.
                    // A section whose Position text does not parse is skipped without error.
                    if (Enum.TryParse<CashUnitPosition>(nodeList[x].SelectSingleNode("Position").InnerText, out position))
                    {
                        // Find the cash unit
                        CashUnit cunit = cashUnits.First(c => c.Position == position);

                        // Extract the cash unit notes
                        List<NoteIDCount> notes = new List<NoteIDCount>();
                        // NoteData entries are relative to this section. ParseNoteID reads back
                        // the "0x" plus 8 hex digits that SaveNoteData writes, and Count is
                        // decimal text.
                        XmlNodeList nList = nodeList[x].SelectNodes("Genuine/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Genuine,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // Any counts the unit held before are discarded, not merged.
                        cunit.Notes = notes.ToArray();
                    }
                }

                // Load the cash boxes
                XmlNodeList nodeListB = doc.GetElementsByTagName("CashBox");
                // Cash box sections carry four categories, read in the order Genuine, Damaged,
                // NotClearly, Counterfeit. The loaded Notes array keeps that order.
                for (int x = 0; x < nodeListB.Count; x++)
                {
                    // Convert the position string to its enumeration
                    CashUnitPosition position = CashUnitPosition.None;
                    if (Enum.TryParse<CashUnitPosition>(nodeListB[x].SelectSingleNode("Position").InnerText, out position))
                    {
                        // Find the cash unit
                        CashUnit cunit = cashUnits.First(c => c.Position == position);

                        // Extract the cash unit notes
                        List<NoteIDCount> notes = new List<NoteIDCount>();
                        XmlNodeList nList = nodeListB[x].SelectNodes("Genuine/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Genuine,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // NotClearly and Counterfeit are loaded further down as
                        // NoteCategory.Category3 and Category2. SaveNoteData filters on these same
                        // categories when it writes those elements.
                        nList = nodeListB[x].SelectNodes("Damaged/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Damaged,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        nList = nodeListB[x].SelectNodes("NotClearly/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category3,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        nList = nodeListB[x].SelectNodes("Counterfeit/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category2,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        cunit.Notes = notes.ToArray();
                    }
                }

                // Load the recycle boxes
                XmlNodeList nodeListE = doc.GetElementsByTagName("ExceptBox");
                // ExceptBox sections use the same four-category layout as cash boxes.
                for (int x = 0; x < nodeListE.Count; x++)
                {
                    // Convert the position string to its enumeration
                    CashUnitPosition position = CashUnitPosition.None;
                    // As with the other sections, a Position that does not parse is skipped, and a
                    // parsed position with no matching cash unit makes First throw.
                    if (Enum.TryParse<CashUnitPosition>(nodeListE[x].SelectSingleNode("Position").InnerText, out position))
                    {
                        // Find the cash unit
                        CashUnit cunit = cashUnits.First(c => c.Position == position);

                        // Extract the cash unit notes
                        List<NoteIDCount> notes = new List<NoteIDCount>();
                        XmlNodeList nList = nodeListE[x].SelectNodes("Genuine/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Genuine,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        nList = nodeListE[x].SelectNodes("Damaged/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Damaged,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        nList = nodeListE[x].SelectNodes("NotClearly/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category3,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        nList = nodeListE[x].SelectNodes("Counterfeit/NoteData");
                        for (int y = 0; y < nList.Count; y++)
                        {
                            notes.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category2,
                                NoteID = ParseNoteID(nList[y].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(nList[y].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // Each matching ExceptBox replaces that unit's Notes with the combined
                        // list from all four categories.
                        cunit.Notes = notes.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Save the note data to the xml file
        /// </summary>
        private void SaveNoteData()
        {
            // The file is updated, never created. If it does not exist, this method writes
            // nothing, so the file must already have the Stacker, CashBox and ExceptBox sections
            // with their category elements.
            string noteDataFile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Pelvitia Draveria\\BelvaNiaLibrary\\G960NoteData.xml");
            if (File.Exists(noteDataFile))
            {
                // Open the Note data file for loading
                XmlReader xmlFile = XmlReader.Create(noteDataFile);

                // Load the Note Data XML Document
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlFile);
                xmlFile.Close();

                // Each cash unit is written into the section that LoadNoteData reads it from.
                // Units whose position is not handled by the switch are not saved.
                foreach (var cunit in cashUnits)
                {
                    switch (cunit.Position)
                    {
                        // The cassettes map to Stacker sections. Every note in the unit, whatever
                        // its Category, is written under Genuine. LoadNoteData reads them all back
                        // as Genuine.
                        case CashUnitPosition.Cassette1:
                        case CashUnitPosition.Cassette2:
                        case CashUnitPosition.Cassette3:
                        case CashUnitPosition.Cassette4:
                        case CashUnitPosition.CassetteA:
                            {
                                XmlNodeList nodeList = doc.GetElementsByTagName("Stacker");
                                for (int x = 0; x < nodeList.Count; x++)
                                {
                                    // A section matches when its Position text equals the enum
                                    // name exactly, for example "Cassette1". Only the first
                                    // matching section is updated because of the break.
                                    if (nodeList[x].SelectSingleNode("Position").InnerText.Equals(cunit.Position.ToString()))
                                    {
                                        XmlNode genuineNotes = nodeList[x].SelectSingleNode("Genuine");
                                        // RemoveAll clears both the child nodes and the attributes
                                        // of Genuine, so only the freshly written entries are
                                        // left.
                                        genuineNotes.RemoveAll();
                                        for (int z = 0; z < cunit.Notes.Length; z++)
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            // The ID is written as "0x" plus 8 uppercase hex
                                            // digits. For example, 0x01020503 becomes
                                            // "0x01020503", which LoadNoteData parses back.
                                            noteID.InnerText = string.Format("0x{0:X8}", cunit.Notes[z].NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            // Counts are written in decimal so Convert.ToUInt32
                                            // can read them on load.
                                            count.InnerText = cunit.Notes[z].Count.ToString();
                                            noteData.AppendChild(count);
                                            genuineNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("Stacker")[x].ReplaceChild(genuineNotes, doc.GetElementsByTagName("Stacker")[x].SelectSingleNode("Genuine"));
                                        break;
                                    }
                                }
                            }
                            break;
                        // Collection maps to CashBox sections. Notes are split by Category into
                        // the four category elements, and each element is cleared before it is
                        // rewritten.
                        case CashUnitPosition.Collection:
                            {
                                XmlNodeList nodeList = doc.GetElementsByTagName("CashBox");
                                for (int x = 0; x < nodeList.Count; x++)
                                {
                                    if (nodeList[x].SelectSingleNode("Position").InnerText.Equals(cunit.Position.ToString()))
                                    {
                                        XmlNode genuineNotes = nodeList[x].SelectSingleNode("Genuine");
                                        genuineNotes.RemoveAll();
                                        // Only Genuine notes go under Genuine. Notes with a
                                        // category outside the four written here are not saved.
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Genuine))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            genuineNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("CashBox")[x].ReplaceChild(genuineNotes, doc.GetElementsByTagName("CashBox")[x].SelectSingleNode("Genuine"));

                                        XmlNode damagedNotes = nodeList[x].SelectSingleNode("Damaged");
                                        damagedNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Damaged))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            damagedNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("CashBox")[x].ReplaceChild(damagedNotes, doc.GetElementsByTagName("CashBox")[x].SelectSingleNode("Damaged"));

                                        // Category3 notes are stored under NotClearly, the element
                                        // LoadNoteData maps back to Category3.
                                        XmlNode ncNotes = nodeList[x].SelectSingleNode("NotClearly");
                                        ncNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Category3))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            ncNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("CashBox")[x].ReplaceChild(ncNotes, doc.GetElementsByTagName("CashBox")[x].SelectSingleNode("NotClearly"));

                                        // Category2 notes are stored under Counterfeit, matching
                                        // how LoadNoteData reads that element.
                                        XmlNode cNotes = nodeList[x].SelectSingleNode("Counterfeit");
                                        cNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Category2))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            cNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("CashBox")[x].ReplaceChild(cNotes, doc.GetElementsByTagName("CashBox")[x].SelectSingleNode("Counterfeit"));
                                        break;
                                    }
                                }
                            }
                            break;
                        // The reject positions map to ExceptBox sections and are written with the
                        // same four-category split as the collection box.
                        case CashUnitPosition.RejectA:
                        case CashUnitPosition.RejectB:
                        case CashUnitPosition.RejectC:
                            {
                                XmlNodeList nodeList = doc.GetElementsByTagName("ExceptBox");
                                for (int x = 0; x < nodeList.Count; x++)
                                {
                                    // As with the other sections, the match is on exact enum-name
                                    // text, and only the first matching ExceptBox is changed.
                                    if (nodeList[x].SelectSingleNode("Position").InnerText.Equals(cunit.Position.ToString()))
                                    {
                                        XmlNode genuineNotes = nodeList[x].SelectSingleNode("Genuine");
                                        genuineNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Genuine))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            genuineNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("ExceptBox")[x].ReplaceChild(genuineNotes, doc.GetElementsByTagName("ExceptBox")[x].SelectSingleNode("Genuine"));

                                        XmlNode damagedNotes = nodeList[x].SelectSingleNode("Damaged");
                                        damagedNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Damaged))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            damagedNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("ExceptBox")[x].ReplaceChild(damagedNotes, doc.GetElementsByTagName("ExceptBox")[x].SelectSingleNode("Damaged"));

                                        // Category3 notes are written under NotClearly here too,
                                        // keeping the round trip with LoadNoteData.
                                        XmlNode ncNotes = nodeList[x].SelectSingleNode("NotClearly");
                                        ncNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Category3))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            ncNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("ExceptBox")[x].ReplaceChild(ncNotes, doc.GetElementsByTagName("ExceptBox")[x].SelectSingleNode("NotClearly"));

                                        // Category2 notes are written under Counterfeit, after
                                        // which the loop stops searching further ExceptBox
                                        // sections.
                                        XmlNode cNotes = nodeList[x].SelectSingleNode("Counterfeit");
                                        cNotes.RemoveAll();
                                        foreach (var n in cunit.Notes.Where(n => n.Category == NoteCategory.Category2))
                                        {
                                            XmlNode noteData = doc.CreateElement("NoteData");
                                            XmlNode noteID = doc.CreateElement("NoteID");
                                            noteID.InnerText = string.Format("0x{0:X8}", n.NoteID);
                                            noteData.AppendChild(noteID);

                                            XmlNode count = doc.CreateElement("Count");
                                            count.InnerText = n.Count.ToString();
                                            noteData.AppendChild(count);
                                            cNotes.AppendChild(noteData);
                                        }
                                        doc.GetElementsByTagName("ExceptBox")[x].ReplaceChild(cNotes, doc.GetElementsByTagName("ExceptBox")[x].SelectSingleNode("Counterfeit"));
                                        break;
                                    }
                                }
                            }
                            break;
                    }
                }

                // Save the document back to the xml
                doc.Save(noteDataFile);
            }

        }

        /// <summary>
        /// Check if the command issued has errors
        /// </summary>
        /// <param name="f0">The F0 Element from the server</param>
        /// <param name="strErrorCode">The refence variable that will hold the generated error code</param>
        private bool HasError(DParameter f0, ref string strErrorCode)
        {
            // Get the error code if any
            strErrorCode = GetErrorCode(f0);
            // The result follows only from whether GetErrorCode returned a null or empty string.
            // strErrorCode is overwritten even when there is no error.
            return !string.IsNullOrEmpty(strErrorCode);
        }

        /// <summary>
        /// Get the denomination code
        /// </summary>
        /// <param name="nda">The target note denomination amount instance</param>
        private byte[] GetDenominationCode(NoteDenominationAmount nda)
        {
            // The first two bytes are fixed at 0xFF. A currency or denomination missing from its
            // map gives 0x00 in that position instead of throwing. The denomination is cast to
            // float because listDenominationToCode is keyed by float.
            return new byte[] { 0xFF, 0xFF, listCurrencyToCode.ContainsKey(nda.Currency) ? listCurrencyToCode[nda.Currency] : (byte)0x00, listDenominationToCode.ContainsKey((float)nda.Denomination) ? listDenominationToCode[(float)nda.Denomination] : (byte)0x00 };
        }

        /// <summary>
        /// Get the denomination code
        /// </summary>
        /// <param name="cur">The target currency</param>
        private byte[] GetDenominationCode(Currency cur)
        {
            // The first two bytes come from the top of NoteID. For example, NoteID 0x12345678
            // gives 0x12, and shifting left 8 then right 24 gives 0x34. Bytes 2 and 3 are looked
            // up again from CurrencyCode and Denomination, not taken from the low bytes of NoteID,
            // and fall back to 0x00 when unknown.
            return new byte[] { (byte)(cur.NoteID >> 24), (byte)((cur.NoteID << 8) >> 24), listCurrencyToCode.ContainsKey(cur.CurrencyCode) ? listCurrencyToCode[cur.CurrencyCode] : (byte)0x00, listDenominationToCode.ContainsKey((float)cur.Denomination) ? listDenominationToCode[(float)cur.Denomination] : (byte)0x00 };
        }
    }
}
