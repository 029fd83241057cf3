/*
 * Turns the device's raw parameter blocks, each a keyed set of numbered elements, into the
 * controller's device-state and cash-unit models. ExtractIdentity reads block I3 for the name, OK
 * statuses, supported notes and firmware versions, and block F0 for which unit positions are
 * fitted, stored in presentUnits. ExtractDeviceCashUnits then fills a list of CashUnit objects
 * under objLock, block by block, and relies on presentUnits from an earlier F0 read. The per-unit
 * helpers each find the unit for a position, or create it, update some fields and store it back.
 * The denomination helpers build Currency entries only from codes found in listCodeToCurrency and
 * listCodeToDenomination.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region helpers

        /// <summary>
        /// Updates ds and the controller fields from whichever of the I3 and F0 blocks are present.
        /// A missing block leaves the related fields at their previous values.
        /// </summary>
        private void ExtractIdentity(Dictionary<string, DParameter> parameters, ref DeviceState ds)
        {
            // A null dictionary leaves ds and every field unchanged.
            if (parameters != null)
            {
                //I3 Device info
                if (parameters.ContainsKey("I3"))
                {
                    // en-US reads the built dates below as month/day/year, whatever the current
                    // culture is.
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("en-US");

                    DParameter p = parameters["I3"];
                    // The raw I3 block is kept in i3DevInfo so other code can reach it after this
                    // call.
                    i3DevInfo = p;
                    Dictionary<uint, Element> elements = (Dictionary<uint, Element>)p.Elements;

                    // Name and the three OK statuses are set every time I3 arrives, whatever the
                    // block contains.
                    ds.Name = "G960";//- static
                    ds.Status.Acceptor = WFSImplementation.WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCOK.ToString();
                    ds.Status.Dispenser = WFSImplementation.WFS_DISPENSER.WFS_CDM_DISPOK.ToString();
                    ds.Status.BanknoteReader = true.ToString();

                    //supported denominations - I3
                    this.supportedNotes = new List<Currency>();
                    // The list just created is replaced inside ExtractSupportedDenominations. It
                    // also appends two fixed non-note entries, so SupportedCurrencies always ends
                    // with them.
                    ExtractSupportedDenominations( p, ref this.supportedNotes);
                    ds.SupportedCurrencies = this.supportedNotes.ToArray();

                    //bru/bv version
                    List<VersionInfo> vi = new List<VersionInfo>();
                    // Each date element is read as six characters, YYMMDD. For example, "230415"
                    // becomes "04/15/2023", which parses to 15 April 2023. An all-zero date such
                    // as "000000" converts to 0 and that version entry is skipped. A non-numeric
                    // or shorter string throws.
                    string val = (string)elements[1].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BRU Boot",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = (string)elements[2].Value,
                        });
                    val = (string)elements[7].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BRU Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = (string)elements[8].Value,
                        });
                    val = (string)elements[18].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BRU Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = (string)elements[19].Value,
                        });
                    val = (string)elements[24].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BRU Res",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = (string)elements[25].Value,
                        });
                    // BV entries join two elements into one version string. A null first part is
                    // treated as empty, and the second part is appended through string
                    // concatenation.
                    val = (string)elements[30].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BV Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = ((string)elements[31].Value ?? string.Empty) + elements[32].Value,
                        });
                    val = (string)elements[34].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BV Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = ((string)elements[35].Value ?? string.Empty) + elements[36].Value,
                        });
                    val = (string)elements[38].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BV Ext1",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = ((string)elements[39].Value ?? string.Empty) + elements[40].Value,
                        });
                    val = (string)elements[42].Value;
                    if (Convert.ToDouble(val) != 0)
                        vi.Add(new VersionInfo()
                        {
                            Name = "BV Ext2",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", val.Substring(2, 2), val.Substring(4, 2), val.Substring(0, 2)), ci),
                            Version = ((string)elements[43].Value ?? string.Empty) + elements[44].Value,
                        });

                    // Versions is replaced as a whole, so an entry skipped above disappears from
                    // the state.
                    ds.Versions= vi.ToArray();
                }
                //clean file - cassette id
                if (parameters.ContainsKey("F0"))
                {
                    // F0 is kept in f0UnitState. Element 14 holds one byte per slot of
                    // unitPositions, and a nonzero byte means that unit is fitted.
                    f0UnitState = parameters["F0"];
                    byte[] ba =((Dictionary<uint, Element>)f0UnitState.Elements)[14].ToBytes();
                    List<CashUnitPosition> cups = new List<CashUnitPosition>();
                    // Stops at the shorter of the byte array and unitPositions, so extra bytes or
                    // extra positions are ignored.
                    for (int i = 0; i < ba.Length && i < unitPositions.Length; i++)
                    {
                        if (ba[i] != 0)
                        {
                            cups.Add(unitPositions[i]);
                        }
                    }
                    //is collection box present
                    byte[] flags = ((Dictionary<uint, Element>)f0UnitState.Elements)[10].ToBytes();
                    // Bit 0x20 of byte 3 of element 10 marks the collection box as present. It has
                    // no slot in the element 14 bytes.
                    if ((flags[3] & 0x20) > 0) cups.Add(CashUnitPosition.Collection);
                    // presentUnits is replaced, not merged. ExtractDeviceCashUnits only looks at
                    // positions listed here, so F0 must have been read before it runs.
                    presentUnits = cups.ToArray();
                }
            }
        }

        /// <summary>
        /// Rebuilds supported from I3. Element 0x40 holds the entry count, and elements 0x41, 0x42
        /// and so on hold one entry each.
        /// </summary>
        private void ExtractSupportedDenominations(DParameter i3, ref List<Currency> supported)
        {
            supported = new List<Currency>();
            // The element value goes through Convert.ToUInt16 and then Utilities.ReverseNumber
            // before it is used as the loop count.
            uint count = Utilities.ReverseNumber(Convert.ToUInt16(((Dictionary<uint, Element>)i3.Elements)[0x40].Value));
            for (uint i = 0; i < count; i++)
            {
                // Only the first four bytes of each entry are used. Byte 2 is looked up as a
                // currency and byte 3 as a denomination.
                byte[] demo = ((byte[])((Dictionary<uint, Element>)i3.Elements)[0x41 + i].Value).Take(4).ToArray();

                // Entries whose currency or denomination byte is not in the lookup tables are
                // dropped without error.
                if (listCodeToCurrency.ContainsKey(demo[2]) && listCodeToDenomination.ContainsKey(demo[3]))
                {
                    // NoteID packs the four bytes with byte 0 highest. For example, bytes
                    // {0x01,0x02,0x03,0x04} give 0x01020304.
                    supported.Add(new Currency()
                    {
                        NoteID = (((uint)Convert.ToUInt16(demo[0]) << 24)) | (((uint)Convert.ToUInt16(demo[1]) << 16)) | (((uint)Convert.ToUInt16(demo[2]) << 8)) | Convert.ToUInt16(demo[3]),
                        CurrencyCode = listCodeToCurrency[demo[2]],
                        Denomination = (uint)listCodeToDenomination[demo[3]],
                    });
                }
            }
            // availableNotes is seeded only when it is null or empty. The copy is taken before the
            // two fixed entries below are appended, so they never appear in it.
            if (availableNotes == null || availableNotes.Count == 0) availableNotes = supported.ToList();
            // These two fixed entries are added on every call, even when no note entry matched.
            supported.Add(new Currency() { NoteID = 0x70071F1F, CurrencyCode = "BVCHK", Denomination = 0 });
            supported.Add(new Currency() { NoteID = 0x2001, CurrencyCode = "CHQE", Denomination = 0 });
        }

        /// <summary>
        /// Replaces notes with a fresh list, so any list the caller passed in is discarded. The
        /// loop runs NumberOfDenominations times and is not capped here.
        /// </summary>
        private void ExtractAvailableDenominations(B0 bX, ref List<Currency> notes)//from cassette belonging to it
        {
            notes = new List<Currency>();
            for (int i = 0; i < bX.NumberOfDenominations; i++)
            {
                // BitConverter.GetBytes uses host byte order. On a little-endian host with a
                // 32-bit code, 0x04030201 gives bytes {01,02,03,04}, which the shifts below pack
                // as NoteID 0x01020304.
                byte[] demo = BitConverter.GetBytes(bX.DenominationCode[i]);

                if (listCodeToCurrency.ContainsKey(demo[2]) && listCodeToDenomination.ContainsKey(demo[3]))
                {
                    notes.Add(new Currency()
                    {
                        NoteID = ((uint)demo[0]<<24) | (uint)demo[1]<<16 | (uint)Convert.ToUInt16(demo[2])<<8 |Convert.ToUInt16(demo[3]),
                        CurrencyCode = listCodeToCurrency[demo[2]],
                        Denomination = (uint)listCodeToDenomination[demo[3]],
                    });
                }
            }
        }
        /// <summary>
        /// Same decoding as the B0 overload. ExtractCassetteDenom caps NumberOfDenominations at 128
        /// before it calls this one.
        /// </summary>
        private void ExtractAvailableDenominations(B1 bX, ref List<Currency> notes)//from cashbox belonging cassette
        {
            notes = new List<Currency>();
            for (int i = 0; i < bX.NumberOfDenominations; i++)
            {
                byte[] demo = BitConverter.GetBytes(bX.DenominationCode[i]);

                if (listCodeToCurrency.ContainsKey(demo[2]) && listCodeToDenomination.ContainsKey(demo[3]))
                {
                    notes.Add(new Currency()
                    {
                        NoteID = ((uint)demo[0] << 24) | (uint)demo[1] << 16 | (uint)Convert.ToUInt16(demo[2]) << 8 | Convert.ToUInt16(demo[3]),
                        CurrencyCode = listCodeToCurrency[demo[2]],
                        Denomination = (uint)listCodeToDenomination[demo[3]],
                    });
                }
            }
        }
        /// <summary>
        /// Element 2 of the block is converted to a ulong array and element 3 to a uint array. The
        /// base class's unitMaintenance then decodes them into the motor and solenoid status
        /// entries of ds.
        /// </summary>
        private void ExtractMotorAndSolenoidData(DParameter jH, ref DeviceState ds)
        {
            ulong[] motorData = Utilities.BytesToStructureArray<ulong>(((Dictionary<uint, Element>)jH.Elements)[2].ToBytes(), 0, 64);
            ds.Status.Motors = base.unitMaintenance.DecodeMotorData(motorData);

            uint[] solData = Utilities.BytesToStructureArray<uint>(((Dictionary<uint, Element>)jH.Elements)[3].ToBytes(), 0, 48);
            ds.Status.Solenoids = base.unitMaintenance.DecodeSolenoidData(solData);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="notesInfo"></param>
        /// <param name="cu">Storage unit notes</param>
        private void ExtractStoredNotes(NotesInfoParameter[] notesInfo, ref CashUnit cu,bool blOnlyExistingCurrency = true)
        {
            // Builds per-note records, then collapses them into counts per category and NoteID.
            // The result replaces cu.Notes entirely.
            List<NoteIDCount> notes = new List<NoteIDCount>();
            foreach (var ni in notesInfo)
            {
                // Bits 2 and 3 of DenominationData, so demoPresent is between 0 and 3.
                byte demoPresent = (byte)((ni.DenominationData & 0x0F)>>2);
                // The high nibble of Category, between 0 and 15.
                byte category = (byte)((ni.Category & 0xF0)>>4);

                byte pubCode = (byte)(ni.PubllicationCode & 7);
                byte reCode = (byte)((Utilities.ReverseNumber(ni.RecognitionGenerationCode & 0xF0))>>24 );

                // && binds tighter than ||. A record is kept when both demoPresent and category
                // are nonzero, or when demoPresent is 0 and both the currency and unit codes are
                // nonzero.
                if ((demoPresent != 0) && (category != 0) || (demoPresent == 0) && ni.CurrencyCode != 0 && ni.UnitCode != 0)
                {
                    var nid = new NoteIDCount();
                    // Because of the test above, category 0 is reached only when demoPresent is 0.
                    // Categories 3 to 7 leave Category at its default value.
                    if (category == 0) nid.Category = NoteCategory.Genuine;
                    else if (category == 1) nid.Category = NoteCategory.Category3;
                    else if (category == 2) nid.Category = NoteCategory.Category2;
                    else if ((category >= 8) && (category <= 15)) nid.Category = NoteCategory.Damaged;
                    // Only records with demoPresent 0 get a NoteID. Others keep the default
                    // NoteID, so they all group together for each category.
                    if (demoPresent == 0)
                    {
                        byte[] bytesNote = new byte[4];
                        bytesNote[3] = reCode;
                        bytesNote[2] = pubCode;
                        bytesNote[1] = ni.CurrencyCode;
                        bytesNote[0] = ni.UnitCode;
                        // BitConverter.ToUInt32 uses host byte order. On a little-endian host,
                        // UnitCode becomes the lowest byte and reCode the highest.
                        nid.NoteID = BitConverter.ToUInt32(bytesNote, 0);
                    }

                    notes.Add(nid);
                }else if (demoPresent == 1 || demoPresent == 2 || demoPresent == 3)//no currency return id = 0 and count
                {
                    // Reached when demoPresent is 1 to 3 and category is 0. These are counted with
                    // Category None. Records with demoPresent 0 and a zero currency or unit code
                    // are dropped.
                    notes.Add(new NoteIDCount() { Category = NoteCategory.None});
                }
            }
            List<NoteIDCount> noteCounts = new List<NoteIDCount>();
            // Each distinct pair of Category and NoteID becomes one entry. For example, three
            // Damaged records with the same NoteID and one None record give two entries, with
            // counts 3 and 1.
            foreach (var item in notes.GroupBy(n => new { n.Category, n.NoteID }).Select(group => new { group.Key, Count= group.Count()}))
            {
                noteCounts.Add(new NoteIDCount() { Category = item.Key.Category, NoteID = item.Key.NoteID, Count = (uint)item.Count });
            }
            cu.Notes = noteCounts.ToArray();
        }

        /// <summary>
        /// Fills cus from the J and L/M blocks, one position at a time. Every call is gated on
        /// presentUnits, which must be non-null, so positions F0 did not report are never created
        /// or updated.
        /// </summary>
        private void ExtractDeviceCashUnits(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            // The whole update holds objLock, so no other section locking objLock interleaves with
            // a partial update of cus.
            lock (objLock)
            {
                //JK
                if (parameters.ContainsKey("JK") && ((Dictionary<uint, Element>)parameters["JK"].Elements).Count > 0 && ((Dictionary<uint, Element>)parameters["JK"].Elements)[1].Value != null)
                {
                    // Element 1 of JK is read as an array of JK records. Records 0 to 8 map in
                    // order to Cassette1 through Cassette8 and CassetteA.
                    JK[] jK = Utilities.BytesToStructureArray<JK>((byte[])((Dictionary<uint, Element>)parameters["JK"].Elements)[1].Value, 0, 12);

                    // Creation order decides numbering. A unit first created here gets Number set
                    // to its place in cus.
                    if (presentUnits.Contains(CashUnitPosition.Cassette1)) ExtractCassetteInfo(jK[0], CashUnitPosition.Cassette1, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette2)) ExtractCassetteInfo(jK[1], CashUnitPosition.Cassette2, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette3)) ExtractCassetteInfo(jK[2], CashUnitPosition.Cassette3, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette4)) ExtractCassetteInfo(jK[3], CashUnitPosition.Cassette4, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette5)) ExtractCassetteInfo(jK[4], CashUnitPosition.Cassette5, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette6)) ExtractCassetteInfo(jK[5], CashUnitPosition.Cassette6, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette7)) ExtractCassetteInfo(jK[6], CashUnitPosition.Cassette7, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette8)) ExtractCassetteInfo(jK[7], CashUnitPosition.Cassette8, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.CassetteA)) ExtractCassetteInfo(jK[8], CashUnitPosition.CassetteA, ref cus);
                }

                //JB
                if (parameters.ContainsKey("JB") && ((Dictionary<uint, Element>)parameters["JB"].Elements).Count > 4)
                {
                    // Each of JB, JC and JD covers three cassettes, using elements 1, 3 and 5. A
                    // block is used only if it has more than four elements.
                    if (presentUnits.Contains(CashUnitPosition.Cassette1)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JB"].Elements)[1], CashUnitPosition.Cassette1, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette2)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JB"].Elements)[3], CashUnitPosition.Cassette2, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette3)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JB"].Elements)[5], CashUnitPosition.Cassette3, ref cus);
                }
                //JC
                if (parameters.ContainsKey("JC") && ((Dictionary<uint, Element>)parameters["JC"].Elements).Count > 4)
                {
                    if (presentUnits.Contains(CashUnitPosition.Cassette4)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JC"].Elements)[1], CashUnitPosition.Cassette4, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette5)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JC"].Elements)[3], CashUnitPosition.Cassette5, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette6)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JC"].Elements)[5], CashUnitPosition.Cassette6, ref cus);
                }
                //JD
                if (parameters.ContainsKey("JD") && ((Dictionary<uint, Element>)parameters["JD"].Elements).Count > 4)
                {
                    if (presentUnits.Contains(CashUnitPosition.Cassette7)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JD"].Elements)[1], CashUnitPosition.Cassette7, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.Cassette8)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JD"].Elements)[3], CashUnitPosition.Cassette8, ref cus);
                    if (presentUnits.Contains(CashUnitPosition.CassetteA)) ExtractCassetteDenom(((Dictionary<uint, Element>)parameters["JD"].Elements)[5], CashUnitPosition.CassetteA, ref cus);
                }

                //L6
                if (parameters.ContainsKey("L6") && presentUnits.Contains(CashUnitPosition.Cassette1)) ExtractCassetteStats(parameters["L6"], CashUnitPosition.Cassette1, ref cus);
                //L7
                if (parameters.ContainsKey("L7") && presentUnits.Contains(CashUnitPosition.Cassette2)) ExtractCassetteStats(parameters["L7"], CashUnitPosition.Cassette2, ref cus);
                //L8
                if (parameters.ContainsKey("L8") && presentUnits.Contains(CashUnitPosition.Cassette3)) ExtractCassetteStats(parameters["L8"], CashUnitPosition.Cassette3, ref cus);
                //L9
                if (parameters.ContainsKey("L9") && presentUnits.Contains(CashUnitPosition.Cassette4)) ExtractCassetteStats(parameters["L9"], CashUnitPosition.Cassette4, ref cus);
                //LA
                if (parameters.ContainsKey("LA") && presentUnits.Contains(CashUnitPosition.Cassette5)) ExtractCassetteStats(parameters["LA"], CashUnitPosition.Cassette5, ref cus);
                //LB
                if (parameters.ContainsKey("LB") && presentUnits.Contains(CashUnitPosition.Cassette6)) ExtractCassetteStats(parameters["LB"], CashUnitPosition.Cassette6, ref cus);
                //LC
                if (parameters.ContainsKey("LC") && presentUnits.Contains(CashUnitPosition.Cassette7)) ExtractCassetteStats(parameters["LC"], CashUnitPosition.Cassette7, ref cus);
                //LD
                if (parameters.ContainsKey("LD") && presentUnits.Contains(CashUnitPosition.Cassette8)) ExtractCassetteStats(parameters["LD"], CashUnitPosition.Cassette8, ref cus);
                //LE
                if (parameters.ContainsKey("LE") && presentUnits.Contains(CashUnitPosition.CassetteA)) ExtractCassetteStats(parameters["LE"], CashUnitPosition.CassetteA, ref cus);

                //LI
                if (parameters.ContainsKey("LI") && presentUnits.Contains(CashUnitPosition.RejectA)) ExtractCashBoxStats(parameters["LI"], CashUnitPosition.RejectA, ref cus);
                // Reject and collection units take statistics from their L block and counts from
                // the matching M block. Both are applied only when that unit is present.
                if (parameters.ContainsKey("MI") && presentUnits.Contains(CashUnitPosition.RejectA)) ExtractCassetteCounts(parameters["MI"], CashUnitPosition.RejectA, ref cus);
                //LJ
                if (parameters.ContainsKey("LJ") && presentUnits.Contains(CashUnitPosition.RejectB)) ExtractCashBoxStats(parameters["LJ"], CashUnitPosition.RejectB, ref cus);
                if (parameters.ContainsKey("MJ") && presentUnits.Contains(CashUnitPosition.RejectB)) ExtractCassetteCounts(parameters["MJ"], CashUnitPosition.RejectB, ref cus);
                //LK
                if (parameters.ContainsKey("LK") && presentUnits.Contains(CashUnitPosition.RejectC)) ExtractCashBoxStats(parameters["LK"], CashUnitPosition.RejectC, ref cus);
                if (parameters.ContainsKey("MK") && presentUnits.Contains(CashUnitPosition.RejectC)) ExtractCassetteCounts(parameters["MK"], CashUnitPosition.RejectC, ref cus);
                //LO
                if (parameters.ContainsKey("LO") && presentUnits.Contains(CashUnitPosition.Collection)) ExtractCashBoxStats(parameters["LO"], CashUnitPosition.Collection, ref cus);
                if (parameters.ContainsKey("MO") && presentUnits.Contains(CashUnitPosition.Collection)) ExtractCassetteCounts(parameters["MO"], CashUnitPosition.Collection, ref cus);
            }
        }
        /// <summary>
        /// Sets the fixed capacity, the fed and stored counters, the number and the mode for the
        /// unit at pos. Missing units are marked only when first created.
        /// </summary>
        private void ExtractCassetteInfo(JK jK, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            // A position is matched by Equals. If several units share a position, the first one is
            // updated.
            bool create = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int index = create ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = create ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[index];
            // Capacity is a fixed 500 for every cassette, whatever the block says.
            cu.MaximumCount = 500;
            cu.DispensedCount = Utilities.ReverseNumber(jK.FedNotes);
            cu.CashInCount = Utilities.ReverseNumber(jK.StoredNotes);

            // A new unit is numbered before it is added. With two units already in cus, it gets
            // Number 3.
            if (create) cu.Number = (uint)(cus.Count + 1);
            // When ExtractMissingStatus(pos) is false, the unit is set to Recycle. When it is
            // true, Status becomes Missing only for a newly created unit, and an existing unit
            // keeps its previous status.
            if (!ExtractMissingStatus(pos))
            {
                cu.Mode = CashUnitMode.Recycle;//all are recyclable
            }else if(create) cu.Status = CashUnitStatus.Missing;
            if (create) 
                cus.Add(cu);
            else cus[index] = cu;
        }
        /// <summary>
        /// Reads a B1 record from one J-block element. It sets the note count and status, plus the
        /// unit's main currency and full currency list.
        /// </summary>
        private void ExtractCassetteDenom(Element elB, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool create = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int index = create ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = create ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[index];
            B1 bj = Utilities.BytesToStructure<B1>(elB.ToBytes(), 0);
            // Caps the denomination count at 128, which bounds the loop in
            // ExtractAvailableDenominations.
            if (bj.NumberOfDenominations > 128) bj.NumberOfDenominations = 128;
            cu.Count = Utilities.ReverseNumber(bj.Count);
            // Enum.Parse takes the device status's text form. A name or number maps to
            // CashUnitStatus, and any other text throws.
            cu.Status = (CashUnitStatus)Enum.Parse(typeof(CashUnitStatus), bj.Status.ToString());
            List<Currency> currencies = new List<Currency>();
            ExtractAvailableDenominations(bj, ref currencies);
            if (currencies != null && currencies.Count > 0)
            {
                // A single denomination is reported as is, and more than one distinct value is
                // reported as 0. For example, {20,20} gives 20 and {20,50} gives 0. The currency
                // code is always taken from the first entry.
                cu.Currency = new Currency() { CurrencyCode = currencies[0].CurrencyCode, Denomination = currencies.Select(c => c.Denomination).Distinct().Count() > 1 ? 0 : currencies[0].Denomination };//0 Mixed denominations in the storage unit
            }
            else if (currencies == null || currencies.Count == 0)
                cu.Currency = new Currency() { CurrencyCode = string.Empty, Denomination = 0 };
            // ExtractAvailableDenominations always assigns a new list, so the empty case above
            // sets an empty code and Currencies to an empty array.
            if (currencies != null)
                cu.Currencies = currencies.ToArray();
            if (create)
                cus.Add(cu);
            else cus[index] = cu;
        }
        /// <summary>
        /// Copies one unit's statistics from an L block: note counts by category, the jam, feed and
        /// retry counters, and the cleared time as SettingDate.
        /// </summary>
        private void ExtractCassetteStats(DParameter lX, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool create = cus.Where(c => c.Position.Equals(pos)).Count() == 0;
            int index = create ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = create ? new CashUnit() { Position = pos, CashUnitDeviceType = ControllerDeviceType.Bill } : cus[index];
            // The LX record is read from the whole parameter's bytes, not from a single element.
            LX lx = Utilities.BytesToStructure<LX>(lX.ToBytes(), 0);
            // cu.Notes is rebuilt from the block each time, so counts from earlier reads are not
            // carried over.
            ExtractStoredNotes(lx.NotesInfo, ref cu);
            cu.StoreJamErrors = lx.StoreJamErrors;
            cu.FeedJamErrors = lx.FeedJamErrors;
            cu.InvalidFeeds = lx.InvalidFeedErrors;
            cu.PickRetries = lx.PickRetries;

            cu.SettingDate = lx.ClearedTime;
            cu.MechErrors = lx.MechanicalErrors;
            cu.FeedRetries = lx.FeedRetries;
            cu.FeedMotorStepUps = lx.FeedMotorStepUps;
            cu.EmptyRetries = lx.EmptyRetries;
            cu.PressRetries = lx.PressRetries;
            cu.CommErrors = lx.CommErrors;
            if (create)
                cus.Add(cu);
            else cus[index] = cu;
        }
        #endregion
    }
}
