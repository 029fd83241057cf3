/*
 * Handles the device library's progress and error callbacks for the G60 controller, keeps
 * per-cash-unit note counts in an XML file under the common application data folder, and supplies
 * helpers that turn settings and positions into the bytes that device commands use. Progress
 * packets are dispatched on the command currently in flight (kcIssued) under lockObject. Their
 * parameter elements are copied into shared fields such as availableNotes, cashUnits, bvInfo,
 * logInfo and processedSignature. LoadNoteData fills the Notes of the cashUnits entries from the
 * XML file, and SaveNoteData writes them back into the same file; both do nothing when the file is
 * absent. GetErrorCode returns an error string and also sets usErrorCode, so HasError updates that
 * field too.
 */
using DLib;
using BelvaNia.ModelEnums;
using BelvaNia.ModelEnums.G60;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using System.IO;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Parameter names are read according to kcIssued, so the same name (F0, for instance)
        /// means different things for IV and CL. The whole switch and the binary log write run
        /// under lockObject, so one packet is handled against a single kcIssued value and shared
        /// result fields are not updated concurrently. A packet whose Progress is null is neither
        /// processed nor logged.
        /// </summary>
        private void ProcessProgressReceivedEvent(DLib.ProgressReceivedEventArgs e)
        {
            if (e.Progress != null)
            {
                lock (lockObject)
                {
                    //単独コマンドのみ
                    switch (kcIssued)
                    {
                        case KnownCommands.SI:
                            // The keys are tested in the order JL, J0, J7, then anything without
                            // FX, and only the first match runs. A packet holding both JL and J0
                            // therefore updates only availableNotes.
                            if (e.Progress.ContainsKey("JL"))
                            {
                                // Element 1 of JL holds raw bytes that are read into a BX
                                // structure from offset 0. ExtractAvailableDenominations then
                                // writes into availableNotes through ref.
                                BX bx = Utilities.BytesToStructure<BX>((byte[])((Dictionary<uint, Element>)e.Progress["JL"].Elements)[1].Value, 0);
                                this.ExtractAvailableDenominations(bx, ref availableNotes);
                            }
                            else if (e.Progress.ContainsKey("J0"))
                            {
                                // The list is rebuilt from the J0 bytes on each packet, so earlier
                                // values are replaced rather than appended to.
                                sensorlLevelValue = ((byte[])((Dictionary<uint, Element>)e.Progress["J0"].Elements)[1].Value).ToList();
                            }
                            else if (e.Progress.ContainsKey("J7"))
                            {
                                this.ExtractA5Param(e.Progress);
                            }
                            else if (!e.Progress.ContainsKey("FX"))
                            {
                                // Any remaining SI packet that lacks FX is treated as cash unit
                                // data and parsed into cashUnits by reference.
                                this.ExtractDeviceCashUnits(e.Progress, ref cashUnits);
                            }
                            break;
                        case KnownCommands.IV:
                            // All cases of a switch share one scope, so later cases reuse this dp
                            // and reset it to null before their own lookups.
                            DParameter dp = null;
                            //シャッター完全開通知
                            if (e.Progress.TryGetValue("F0", out dp))
                            {
                                // Element 2 is unboxed as byte first and then converted to
                                // SendFactor, because an object holding a byte can only be unboxed
                                // to byte or to an enum backed by byte.
                                switch ((SendFactor)(byte)((Dictionary<uint, Element>)dp.Elements)[2].Value)
                                {
                                    // Only ShutterOpenEnd and NotesInserted raise events for IV;
                                    // every other factor is ignored.
                                    case SendFactor.ShutterOpenEnd:
                                        //紙幣投入指示
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service,EventType.InsertItems));
                                        break;
                                    case SendFactor.NotesInserted:
                                        //紙幣投入完了
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service,EventType.ItemsInserted));
                                        break;
                                }
                            }
                            break;
                        // SB, WC and S1 share one branch that appends the S0 element 1 bytes to
                        // bvInfo, one entry per packet in arrival order. bvInfo has to exist
                        // before these commands run, because it is used here without the null test
                        // that PI and PN apply.
                        case KnownCommands.SB:
                        case KnownCommands.WC:
                        case KnownCommands.S1:
                            dp = null;
                            if (e.Progress.TryGetValue("S0", out dp))
                            {
                                bvInfo.Add((byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value);
                            }
                            break;
                        case KnownCommands.PI:
                            dp = null;
                            // An S3 packet is skipped while bvInfo is null, so nothing is
                            // collected until bvInfo has been created.
                            if (e.Progress.TryGetValue("S3", out dp) && bvInfo != null)
                            {
                                bvInfo.Add((byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value);
                            }
                            break;
                        case KnownCommands.PN:
                            dp = null;
                            // S4 is handled like S3: its element 1 bytes are added only when
                            // bvInfo exists.
                            if (e.Progress.TryGetValue("S4", out dp) && bvInfo != null)
                            {
                                bvInfo.Add((byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value);
                            }
                            break;
                        case KnownCommands.CL:
                            // The G0 counts and the F0 notification are checked independently, so
                            // one CL packet can both update note counts and raise an event.
                            if (e.Progress.ContainsKey("G0"))
                            {
                                ExtractNoteCounts(e.Progress);
                            }

                            dp = null;
                            if (e.Progress.TryGetValue("F0", out dp))
                            {
                                switch ((SendFactor)(byte)((Dictionary<uint, Element>)dp.Elements)[2].Value)
                                {
                                    // ChangeDirection is recognised but raises nothing.
                                    // InsertNotes raises InsertItems here, whereas IV raises the
                                    // same event on ShutterOpenEnd.
                                    case SendFactor.ChangeDirection:
                                        break;
                                    case SendFactor.InsertNotes:
                                        //紙幣投入指示
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service,EventType.InsertItems));
                                        break;
                                    case SendFactor.NotesInserted:
                                        //紙幣投入完了
                                        InvokeUnitEvent(new UnitEventArgs(EventClass.Service, EventType.ItemsInserted));
                                        break;
                                }
                            }
                            break;
                        case KnownCommands.SG:
                            dp = null;
                            if (e.Progress.TryGetValue("T0", out dp))
                            {
                                // Each T0 packet replaces processedSignature with a new object. If
                                // either lookup below fails, Currency keeps its default and only
                                // Direction is set.
                                processedSignature = new NoteSignature();
                                byte[] data = (byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value;
                                // Bytes 2 and 3 of the T0 data are looked up as currency and
                                // denomination codes, and both must be present in their tables.
                                if ((listCodeToCurrency.ContainsKey(data[2]))
                                    && (listCodeToDenomination.ContainsKey(data[3])))
                                {
                                    // NoteID packs the four data bytes big-endian; bytes 01 02 03
                                    // 04 give 0x01020304. The Convert.ToUInt16 calls only widen
                                    // and do not change the values.
                                    processedSignature.Currency = new Currency()
                                    {
                                        NoteID = (uint)data[0] << 24 | (uint)data[1] << 16 | (uint)Convert.ToUInt16(data[2]) << 8 | Convert.ToUInt16(data[3]),
                                        CurrencyCode = listCodeToCurrency[data[2]],
                                        Denomination = (uint)listCodeToDenomination[data[3]],
                                    };
                                }
                                // Convert.ToByte accepts any convertible numeric element, so
                                // element 2 need not be boxed as a byte here.
                                processedSignature.Direction = (NoteDirection)Convert.ToByte(((Dictionary<uint, Element>)dp.Elements)[2].Value);
                            }
                            // The out parameter overwrites dp, so no reset is needed before the T1
                            // lookup. T1 bytes go into bvInfo without a null test, so bvInfo must
                            // exist for SG.
                            if (e.Progress.TryGetValue("T1", out dp))
                            {
                                bvInfo.Add((byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value);
                            }
                            break;
                        case KnownCommands.LG:
                            dp = null;
                            if (e.Progress.TryGetValue("O0", out dp) && logInfo != null)
                            {
                                // The first 8 bytes of each O0 payload are dropped before storing.
                                // A 20-byte payload stores 12 bytes, and a payload of 8 bytes or
                                // fewer adds an empty array. The packet is ignored while logInfo
                                // is null.
                                logInfo.Add(((byte[])((Dictionary<uint, Element>)dp.Elements)[1].Value).Skip(8).ToArray());
                            }
                            break;
                        // This command, the ones that follow it and the default case do nothing
                        // beyond the binary log written after the switch.
                        case KnownCommands.IC:
                            break;
                        case KnownCommands.SN:
                            break;
                        case KnownCommands.DP:
                            break;
                        case KnownCommands.BK:
                            break;
                        case KnownCommands.RS:
                            //処理なし
                            break;
                        case KnownCommands.DB:
                            //処理なし
                            break;
                        case KnownCommands.W1:
                            break;
                        default:
                            break;
                    }
                    //ログ出力
                    logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Param, e.Progress.Values.SelectMany(p => Encoding.ASCII.GetBytes(p.Name).Concat(BitConverter.GetBytes(p.ToBytes().Length)).Concat(p.ToBytes())).ToArray()));
                }
            }
        }

        private void ProcessErrorOccurredEvent(DLib.ErrorOccurredEventArgs e)
        {
            // Errors with code 32000 are not forwarded. All other codes are raised through
            // InvokeErrorOccurredEvent.
            if (e.DLibError.Error != 32000)
            {
                // The cast keeps only the low 16 bits of the error code; for example, 70000
                // becomes 4464.
                InvokeErrorOccurredEvent(new BelvaNia.ErrorOccurredEventArgs((ushort)e.DLibError.Error, e.DLibError.Description,0));
            }
        }
        
        /// <summary>
        /// Reads Stacker and CashBox elements in document order, and each one whose Position parses
        /// replaces the Notes of the matching cash unit. Stacker elements supply only Genuine
        /// entries. CashBox elements supply Genuine, Damaged, NotClearly (Category3) and
        /// Counterfeit (Category2) entries, in that order. If the file does not exist, cashUnits
        /// stays as it is.
        /// </summary>
        private void LoadNoteData()
        {
            string noteDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G60NoteData.xml");
            if (File.Exists(noteDataPath))
            {
                //初期在高情報取得
                XmlReader xreader = XmlReader.Create(noteDataPath);

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(xreader);
                // The reader is closed right after the document is loaded, so the file is not held
                // open while SaveNoteData may later write to it.
                xreader.Close();
                XmlNodeList nodelist = xdoc.GetElementsByTagName("Stacker");
                for (int i = 0; i < nodelist.Count; i++)
                {
                    CashUnitPosition pos = CashUnitPosition.None;
                    // Enum.TryParse is case-sensitive and also accepts numeric text. A Position
                    // that parses to neither skips the element. Every Position element must exist,
                    // because InnerText is read from it directly.
                    if (Enum.TryParse(nodelist[i].SelectSingleNode("Position").InnerText, out pos))
                    {
                        // First throws InvalidOperationException when no cash unit has this
                        // position, so each parsed Position must match a unit in cashUnits.
                        CashUnit cashUnit = cashUnits.First(c => c.Position == pos);
                        List<NoteIDCount> lstNoteIDCount = new List<NoteIDCount>();
                        XmlNodeList noteList = nodelist[i].SelectNodes(@"Genuine/NoteData");
                        for (int j = 0; j < noteList.Count; j++)
                        {
                            // NoteID and Count child elements are required. Count must be a
                            // decimal text that fits in a uint, or Convert.ToUInt32 throws.
                            lstNoteIDCount.Add(new NoteIDCount
                            {
                                Category = NoteCategory.Genuine,
                                NoteID = ParseNoteID(noteList[j].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(noteList[j].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // Notes is replaced as a whole, so a stacker with no Genuine/NoteData
                        // children ends up with an empty array.
                        cashUnit.Notes = lstNoteIDCount.ToArray();
                    }
                }

                nodelist = xdoc.GetElementsByTagName("CashBox");
                for (int i = 0; i < nodelist.Count; i++)
                {
                    CashUnitPosition pos = CashUnitPosition.None;
                    if (Enum.TryParse(nodelist[i].SelectSingleNode("Position").InnerText, out pos))
                    {
                        // Same lookup as for stackers: a parsed CashBox Position with no matching
                        // cash unit throws.
                        CashUnit cashUnit = cashUnits.First(c => c.Position == pos);
                        List<NoteIDCount> lstNoteIDCount = new List<NoteIDCount>();
                        XmlNodeList noteList = nodelist[i].SelectNodes(@"Genuine/NoteData");
                        for (int j = 0; j < noteList.Count; j++)
                        {
                            lstNoteIDCount.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Genuine,
                                NoteID = ParseNoteID(noteList[j].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(noteList[j].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // Damaged entries follow the genuine ones in the same list.
                        noteList = nodelist[i].SelectNodes(@"Damaged/NoteData");
                        for (int j = 0; j < noteList.Count; j++)
                        {
                            lstNoteIDCount.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Damaged,
                                NoteID = ParseNoteID(noteList[j].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(noteList[j].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // NotClearly entries are stored under NoteCategory.Category3, and
                        // SaveNoteData writes Category3 back to NotClearly.
                        noteList = nodelist[i].SelectNodes(@"NotClearly/NoteData");
                        for (int j = 0; j < noteList.Count; j++)
                        {
                            lstNoteIDCount.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category3,
                                NoteID = ParseNoteID(noteList[j].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(noteList[j].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // Counterfeit entries are stored under NoteCategory.Category2, and
                        // SaveNoteData writes Category2 back to Counterfeit.
                        noteList = nodelist[i].SelectNodes(@"Counterfeit/NoteData");
                        for (int j = 0; j < noteList.Count; j++)
                        {
                            lstNoteIDCount.Add(new NoteIDCount()
                            {
                                Category = NoteCategory.Category2,
                                NoteID = ParseNoteID(noteList[j].SelectSingleNode("NoteID").InnerText),
                                Count = Convert.ToUInt32(noteList[j].SelectSingleNode("Count").InnerText)
                            });
                        }
                        // The cash box's Notes becomes the four category lists joined in order.
                        cashUnit.Notes = lstNoteIDCount.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Rewrites the existing XML in place. For each cash unit at Stacker1–4 or CashBox, the
        /// first element whose Position text equals the enum name has its category children cleared
        /// and refilled. The document is then saved to the same path. Units at other positions are
        /// skipped, as are units with no matching element, and nothing is written when the file is
        /// missing.
        /// </summary>
        private void SaveNoteData()
        {
            string noteDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pelvitia Draveria\BelvaNiaLibrary\G60NoteData.xml");
            if (File.Exists(noteDataPath))
            {
                //初期在高情報取得
                XmlReader xreader = XmlReader.Create(noteDataPath);

                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(xreader);
                xreader.Close();
                foreach (CashUnit cashUnit in cashUnits)
                {
                    switch (cashUnit.Position)
                    {
                        case CashUnitPosition.Stacker1:
                        case CashUnitPosition.Stacker2:
                        case CashUnitPosition.Stacker3:
                        case CashUnitPosition.Stacker4:
                            XmlNodeList nodelist = xdoc.GetElementsByTagName("Stacker");
                            for (int i = 0; i < nodelist.Count; i++)
                            {
                                // Matching compares against the enum name, so the file must hold
                                // names such as "Stacker1". A numeric Position would be read by
                                // LoadNoteData but never matched here.
                                if (nodelist[i].SelectSingleNode("Position").InnerText.Equals(cashUnit.Position.ToString()))
                                {
                                    //Genuine
                                    XmlNode node = nodelist[i].SelectSingleNode("Genuine");
                                    // RemoveAll clears both the children and the attributes of
                                    // Genuine. Every note of a stacker is written under Genuine
                                    // whatever its Category.
                                    node.RemoveAll();
                                    foreach (NoteIDCount nidCount in cashUnit.Notes)
                                    {
                                        XmlNode ndNote = xdoc.CreateElement("NoteData");
                                        XmlNode ndID = xdoc.CreateElement("NoteID");
                                        // NoteID is written as 0x followed by eight uppercase hex
                                        // digits; for example, 258 becomes "0x00000102".
                                        ndID.InnerText = string.Format("0x{0:X8}", nidCount.NoteID);
                                        ndNote.AppendChild(ndID);
                                        XmlNode ndCount = xdoc.CreateElement("Count");
                                        ndCount.InnerText = nidCount.Count.ToString();
                                        ndNote.AppendChild(ndCount);
                                        node.AppendChild(ndNote);
                                    }
                                    // node is the same Genuine element selected above, so the
                                    // edits are already in the document when this call runs.
                                    xdoc.GetElementsByTagName("Stacker")[i].ReplaceChild(node, xdoc.GetElementsByTagName("Stacker")[i].SelectSingleNode("Genuine"));
                                    // Only the first Stacker element with a matching Position is
                                    // updated.
                                    break;
                                }
                            }
                            break;
                        // The cash box splits Notes by category into the same four elements
                        // LoadNoteData reads. Each of Genuine, Damaged, NotClearly and Counterfeit
                        // must already exist, since RemoveAll is called on whatever
                        // SelectSingleNode returns.
                        case CashUnitPosition.CashBox:
                            nodelist = xdoc.GetElementsByTagName("CashBox");
                            for (int i = 0; i < nodelist.Count; i++)
                            {
                                if (nodelist[i].SelectSingleNode("Position").InnerText.Equals(cashUnit.Position.ToString()))
                                {
                                    //Genuine
                                    XmlNode node = nodelist[i].SelectSingleNode("Genuine");
                                    node.RemoveAll();
                                    foreach (NoteIDCount nidCount in cashUnit.Notes.Where(n => n.Category == NoteCategory.Genuine))
                                    {
                                        XmlNode ndNote = xdoc.CreateElement("NoteData");
                                        XmlNode ndID = xdoc.CreateElement("NoteID");
                                        ndID.InnerText = string.Format("0x{0:X8}", nidCount.NoteID);
                                        ndNote.AppendChild(ndID);
                                        XmlNode ndCount = xdoc.CreateElement("Count");
                                        ndCount.InnerText = nidCount.Count.ToString();
                                        ndNote.AppendChild(ndCount);
                                        node.AppendChild(ndNote);
                                    }
                                    xdoc.GetElementsByTagName("CashBox")[i].ReplaceChild(node, xdoc.GetElementsByTagName("CashBox")[i].SelectSingleNode("Genuine"));
                                    //damaged
                                    node = nodelist[i].SelectSingleNode("Damaged");
                                    // Damaged is rebuilt only from notes whose Category is
                                    // Damaged.
                                    node.RemoveAll();
                                    foreach (NoteIDCount nidCount in cashUnit.Notes.Where(n => n.Category == NoteCategory.Damaged))
                                    {
                                        XmlNode ndNote = xdoc.CreateElement("NoteData");
                                        XmlNode ndID = xdoc.CreateElement("NoteID");
                                        ndID.InnerText = string.Format("0x{0:X8}", nidCount.NoteID);
                                        ndNote.AppendChild(ndID);
                                        XmlNode ndCount = xdoc.CreateElement("Count");
                                        ndCount.InnerText = nidCount.Count.ToString();
                                        ndNote.AppendChild(ndCount);
                                        node.AppendChild(ndNote);
                                    }
                                    xdoc.GetElementsByTagName("CashBox")[i].ReplaceChild(node, xdoc.GetElementsByTagName("CashBox")[i].SelectSingleNode("Damaged"));
                                    //NotClearly
                                    node = nodelist[i].SelectSingleNode("NotClearly");
                                    // NotClearly is filled from Category3 notes, which keeps the
                                    // mapping that LoadNoteData uses.
                                    node.RemoveAll();
                                    foreach (NoteIDCount nidCount in cashUnit.Notes.Where(n => n.Category == NoteCategory.Category3))
                                    {
                                        XmlNode ndNote = xdoc.CreateElement("NoteData");
                                        XmlNode ndID = xdoc.CreateElement("NoteID");
                                        ndID.InnerText = string.Format("0x{0:X8}", nidCount.NoteID);
                                        ndNote.AppendChild(ndID);
                                        XmlNode ndCount = xdoc.CreateElement("Count");
                                        ndCount.InnerText = nidCount.Count.ToString();
                                        ndNote.AppendChild(ndCount);
                                        node.AppendChild(ndNote);
                                    }
                                    xdoc.GetElementsByTagName("CashBox")[i].ReplaceChild(node, xdoc.GetElementsByTagName("CashBox")[i].SelectSingleNode("NotClearly"));
                                    //Counterfeit
                                    node = nodelist[i].SelectSingleNode("Counterfeit");
                                    // Counterfeit is filled from Category2 notes, which keeps the
                                    // mapping that LoadNoteData uses.
                                    node.RemoveAll();
                                    foreach (NoteIDCount nidCount in cashUnit.Notes.Where(n => n.Category == NoteCategory.Category2))
                                    {
                                        XmlNode ndNote = xdoc.CreateElement("NoteData");
                                        XmlNode ndID = xdoc.CreateElement("NoteID");
                                        ndID.InnerText = string.Format("0x{0:X8}", nidCount.NoteID);
                                        ndNote.AppendChild(ndID);
                                        XmlNode ndCount = xdoc.CreateElement("Count");
                                        ndCount.InnerText = nidCount.Count.ToString();
                                        ndNote.AppendChild(ndCount);
                                        node.AppendChild(ndNote);
                                    }
                                    xdoc.GetElementsByTagName("CashBox")[i].ReplaceChild(node, xdoc.GetElementsByTagName("CashBox")[i].SelectSingleNode("Counterfeit"));
                                    // Stops at the first matching CashBox element.
                                    break;
                                }
                            }
                            break;
                    }                    
                }
                //書出
                xdoc.Save(noteDataPath);
            }
        }

        /// <summary>
        /// True when the sensor coded PH_A8 is On. FirstOrDefault yields null when no such sensor
        /// exists, and the property then throws, so deviceState must list this sensor.
        /// </summary>
        private bool HasNotesInReservoir
        {
            get
            {
                SensorInfo sensorInfo = deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code.Equals("PH_A8"));
                return sensorInfo.CurrentState.Equals(SensorState.On);
            }
        }

        private bool HasNotesInInput
        {
            get
            {
                // Only the first sensor in list order coded PH_A1 or PH_A7 decides the result. If
                // PH_A1 comes first and is Off, the result is false even when PH_A7 is On.
                SensorInfo sensorInfo = deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code.Equals("PH_A1") || s.PartInfo.Code.Equals("PH_A7"));
                return sensorInfo.CurrentState.Equals(SensorState.On);
            }
        }

        private bool HasNotesInOutput
        {
            get
            {
                // True when the sensor coded PH_A6 is On; as with the others, that sensor must be
                // present.
                SensorInfo sensorInfo = deviceState.Status.Sensors.FirstOrDefault(s => s.PartInfo.Code.Equals("PH_A6"));
                return sensorInfo.CurrentState.Equals(SensorState.On);
            }
        }

        /// <summary>
        /// strErrorCode is always overwritten, with an empty string when there is no error.
        /// GetErrorCode also updates usErrorCode.
        /// </summary>
        private bool HasError(DParameter f0, ref string strErrorCode)
        {
            strErrorCode = GetErrorCode(f0);
            return !string.IsNullOrEmpty(strErrorCode);
        }

        /// <summary>
        /// Builds a 4-byte code with 0xFF in the first two bytes, followed by the currency code and
        /// the denomination code. Any value missing from a lookup table becomes 0x00. Denomination
        /// is cast to float to match the key type of the table.
        /// </summary>
        private byte[] GetDenominationCode(NoteDenominationAmount nda)
        {
            return new byte[4]
            {
                0xFF,
                0xFF,
                listCurrencyToCode.ContainsKey(nda.Currency) ? listCurrencyToCode[nda.Currency] : (byte)0x00,
                listDenominationToCode.ContainsKey((float)nda.Denomination) ? listDenominationToCode[(float)nda.Denomination] : (byte)0x00
            };
        }

        /// <summary>
        /// The first two bytes are the top two bytes of NoteID. For 0x12345678, &gt;&gt; 24 gives
        /// 0x12, and &lt;&lt; 8 &gt;&gt; 24 drops the top byte and gives 0x34. The last two bytes
        /// come from the lookup tables, not from NoteID.
        /// </summary>
        private byte[] GetDenominationCode(Currency cur)
        {
            return new byte[4]
            {
                (byte)(cur.NoteID >> 24),
                (byte)(cur.NoteID << 8 >> 24),
                listCurrencyToCode.ContainsKey(cur.CurrencyCode) ? listCurrencyToCode[cur.CurrencyCode] : (byte)0x00,
                listDenominationToCode.ContainsKey((float)cur.Denomination) ? listDenominationToCode[(float)cur.Denomination] : (byte)0x00
            };
        }

        /// <summary>
        /// Stacker1–4 map to 1–4, or to 10–13 when RecycleEscrow is set. FullEscrow1 maps to 9,
        /// FullEscrow4 to 14, and any other position to 0. For example, Stacker3 with RecycleEscrow
        /// set gives 12.
        /// </summary>
        private byte GetEscrowModeG60()
        {
            byte escrowMode = 0;
            switch ((EscrowPositions)unitSettings.EscrowPosition)
            {
                case EscrowPositions.Stacker1:
                    escrowMode = (byte)(unitSettings.RecycleEscrow ? 10 : 1);
                    break;
                case EscrowPositions.Stacker2:
                    escrowMode = (byte)(unitSettings.RecycleEscrow ? 11 : 2);
                    break;
                case EscrowPositions.Stacker3:
                    escrowMode = (byte)(unitSettings.RecycleEscrow ? 12 : 3);
                    break;
                case EscrowPositions.Stacker4:
                    escrowMode = (byte)(unitSettings.RecycleEscrow ? 13 : 4);
                    break;
                case EscrowPositions.FullEscrow1:
                    escrowMode = 9;
                    break;
                case EscrowPositions.FullEscrow4:
                    escrowMode = 14;
                    break;
                default:
                    break;
            }
            return escrowMode;
        }
 
        /// <summary>
        /// エラーコードを取得する
        /// </summary>
        private string GetErrorCode(DParameter f0)
        {
            // When f0 or its Elements is null, the method returns an empty string and leaves
            // usErrorCode unchanged.
            string strErrorCode = string.Empty;
            if (f0 != null && f0.Elements != null)
            {
                // Object.Equals with "E" is true only when element 1 holds the string "E".
                if (((Dictionary<uint, Element>)f0.Elements)[1].Value.Equals("E"))
                {
                    byte[] errorCode = (byte[])((Dictionary<uint, Element>)f0.Elements)[4].Value;
                    // Bytes 0–1 of element 4 are read as ASCII and bytes 2–3 are added as
                    // two-digit uppercase hex. For example, bytes 'A','B',0x01,0x2F give "AB012F",
                    // and usErrorCode becomes 0x012F, which is 303.
                    strErrorCode = string.Format("{0}{1:X2}{2:X2}", Encoding.ASCII.GetString(errorCode, 0, 2), errorCode[2], errorCode[3]);
                    this.usErrorCode = (ushort)(errorCode[2] << 8 | errorCode[3]);
                }
                else
                {
                    // A non-error F0 resets usErrorCode to 0, while the returned string stays
                    // empty.
                    this.usErrorCode = 0;
                }
            }
            return strErrorCode;
        }   

        /// <summary>
        /// Gives one bit per stacker, bits 0–3. Combining the masks for Stacker1 and Stacker3 with
        /// OR gives 0x05, and any other position gives 0.
        /// </summary>
        private byte GetMaskForWithdraw13(CashUnitPosition pos)
        {
            byte mask = 0x00;
            switch (pos)
            {
                case CashUnitPosition.Stacker1:
                    mask = 0x01;
                    break;
                case CashUnitPosition.Stacker2:
                    mask = 0x02;
                    break;
                case CashUnitPosition.Stacker3:
                    mask = 0x04;
                    break;
                case CashUnitPosition.Stacker4:
                    mask = 0x08;
                    break;
            }
            return mask;
        }

        /// <summary>
        /// Only Cassette3 maps to a bit (0x01); every other position gives 0.
        /// </summary>
        private byte GetMaskForWithdraw51(CashUnitPosition pos)
        {
            byte mask = 0x00;
            switch (pos)
            {
                case CashUnitPosition.Cassette3:
                    mask = 0x01;
                    break;
            }
            return mask;
        }

        /// <summary>
        /// The name of pos is parsed as a CashUnitPosition. When no member has that name, or that
        /// unit is not in presentUnits, FeedingPosition.None is used instead. The returned byte is
        /// the numeric value of the resulting FeedingPosition.
        /// </summary>
        private byte GetFeedingPosition(FeedingPosition pos)
        {
            CashUnitPosition cuP = CashUnitPosition.None;
            if (!Enum.TryParse(pos.ToString(), out cuP) || !presentUnits.Contains(cuP))
            {
                pos = FeedingPosition.None;
            }
            return (byte)pos;
        }


    }

}
