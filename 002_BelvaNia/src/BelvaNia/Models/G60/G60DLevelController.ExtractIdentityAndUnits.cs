/*
 * Turns the parameter blocks read from a G60 device, keyed by two-character codes, into the
 * driver's cash-unit list, device identity, firmware versions and note lists. ExtractIdentity
 * reads the installed-unit bitmask from "F0" into the presentUnits field, fills DeviceState from
 * "I3", and then calls ExtractNoteCounts. ExtractDeviceCashUnits later reads presentUnits to
 * decide which stacker, cash box and cassette blocks to copy into the list, so the F0 bitmask must
 * have been read before it runs. Most unit updates find the CashUnit for a position, create and
 * append it if it is absent, and write it back into the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DLib;
using WFSImplementation;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Sets the Capacity of each unit in cus from the byte array in element 8 of the "F0"
        /// block. Byte 1 feeds CashBox, bytes 3 to 6 feed Stacker1 to Stacker4, and bytes 9 and 10
        /// feed Cassette1 and Cassette2. Positions with no unit in cus are skipped, and this method
        /// never adds a unit. The catch swallows every exception, so a missing element, a failed
        /// cast or a short array ends the method silently and keeps only the units already updated.
        /// </summary>
        private void ExtractCapacities(Dictionary<string, DParameter> parameters, ref List<CashUnit> cus)
        {
            try
            {
                // With no "F0" block, or with parameters null, nothing in cus changes.
                if (parameters != null && parameters.ContainsKey("F0"))
                {
                    DParameter param = parameters["F0"];

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker1)).Count() > 0)
                    {
                        // Only the first unit at this position is updated if cus holds more than
                        // one.
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker1)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[3], ref unit);
                        // Writing the copy back by index makes the change reach the list even if
                        // CashUnit is a value type.
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker2)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker2)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[4], ref unit);
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker3)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker3)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[5], ref unit);
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker4)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Stacker4)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[6], ref unit);
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Cassette1)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Cassette1)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[9], ref unit);
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.Cassette2)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.Cassette2)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[10], ref unit);
                        cus[kk] = unit;
                    }

                    if (cus.Where(c => c.Position.Equals(CashUnitPosition.CashBox)).Count() > 0)
                    {
                        CashUnit unit = cus.Where(c => c.Position.Equals(CashUnitPosition.CashBox)).First();
                        int kk = cus.IndexOf(unit);
                        byte[] wBA = (byte[]) param.Elements[8].Value;
                        ExtractCapacity(wBA[1], ref unit);
                        cus[kk] = unit;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a status byte of 0x00 to 0x04 onto Empty, Low, OK, High or Full in that order. Any
        /// other value falls to default and leaves cu.Capacity as it was. For example 0x02 sets OK,
        /// while 0x07 changes nothing.
        /// </summary>
        private void ExtractCapacity(byte cap, ref CashUnit cu)
        {
            switch (cap)
            {
                case 0x00:
                    cu.Capacity = CashUnitCapacityStatus.Empty;
                    break;
                case 0x01:
                    cu.Capacity = CashUnitCapacityStatus.Low;
                    break;
                case 0x02:
                    cu.Capacity = CashUnitCapacityStatus.OK;
                    break;
                case 0x03:
                    cu.Capacity = CashUnitCapacityStatus.High;
                    break;
                case 0x04:
                    cu.Capacity = CashUnitCapacityStatus.Full;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Does nothing when parameters is null. From "F0" it rebuilds presentUnits, and from "I3"
        /// it sets the name, OK statuses, supported currencies and version list on ds. It then
        /// always refreshes note counts. Nothing here catches exceptions, so a bad cast, a short
        /// array or an unparsable date string goes up to the caller.
        /// </summary>
        private void ExtractIdentity(Dictionary<string, DParameter> parameters, ref DeviceState ds)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey("F0"))
                {
                    DParameter param = parameters["F0"];
                    List<CashUnitPosition> units = new List<CashUnitPosition>();
                    // Element 10 holds at least three bitmask bytes, and each set bit adds one
                    // position. For example setUnits[0] = 0x23 adds Stacker2, Stacker1 and
                    // CashBox, in that order.
                    byte[] setUnits = (byte[]) param.Elements[10].Value;
                    if ((setUnits[0] & 0x01) == 0x01)
                    {
                        units.Add(CashUnitPosition.Stacker2);
                    }

                    if ((setUnits[0] & 0x02) == 0x02)
                    {
                        units.Add(CashUnitPosition.Stacker1);
                    }

                    if ((setUnits[0] & 0x20) == 0x20)
                    {
                        units.Add(CashUnitPosition.CashBox);
                    }

                    if ((setUnits[1] & 0x80) == 0x80)
                    {
                        units.Add(CashUnitPosition.Stacker3);
                    }

                    if ((setUnits[1] & 0x40) == 0x40)
                    {
                        units.Add(CashUnitPosition.Stacker4);
                    }

                    if ((setUnits[2] & 0x80) == 0x80)
                    {
                        units.Add(CashUnitPosition.Cassette1);
                    }

                    if ((setUnits[2] & 0x40) == 0x40)
                    {
                        units.Add(CashUnitPosition.Cassette2);
                    }

                    // presentUnits follows the order of the checks above, not position order. It
                    // is replaced only when "F0" is present, so otherwise the set from an earlier
                    // call stays in force.
                    presentUnits = units.ToArray();
                }

                if (parameters.ContainsKey("I3"))
                {
                    CultureInfo EN_US = new CultureInfo("en-US");
                    DParameter param = parameters["I3"];
                    ds.Name = "G60";
                    ds.Status.Acceptor = WFSCIM.WFS_CIM_ACCEPTOR_STATUS.WFS_CIM_ACCOK.ToString();
                    ds.Status.Dispenser = WFS_DISPENSER.WFS_CDM_DISPOK.ToString();
                    // The statuses are set to OK whenever an I3 block arrives; this method reads
                    // no status bits from the device for them.
                    ds.Status.BanknoteReader = true.ToString();

                    #region Supported Notes
                    supportedNotes = new List<Currency>();
                    // supportedNotes is a field, so the list rebuilt here is what the rest of the
                    // controller sees until the next I3 block.
                    ExtractSupportedDenominations(param, ref supportedNotes);

                    #endregion

                    ds.SupportedCurrencies = supportedNotes.ToArray();
                    #region Versions
                    List<VersionInfo> versions = new List<VersionInfo>();
                    // Each firmware entry is a six-digit date string followed by its version
                    // element(s). A string whose numeric value is 0, such as "000000", means no
                    // entry, and the version is skipped.
                    string dateCodedString = (string) param.Elements[1].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        // The date string is read as two-digit year, month and day and reassembled
                        // as month/day/20year for en-US parsing. For example "230415" becomes
                        // "04/15/2023", which is April 15, 2023.
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BRU Boot",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version = (string) param.Elements[2].Value
                                     });
                    }

                    dateCodedString = (string) param.Elements[7].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BRU Main",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version = (string) param.Elements[8].Value
                                     });
                    }

                    dateCodedString = (string) param.Elements[18].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BRU Sub",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version = (string) param.Elements[19].Value
                                     });
                    }

                    dateCodedString = (string) param.Elements[24].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BRU Res",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version = (string) param.Elements[25].Value
                                     });
                    }

                    dateCodedString = (string) param.Elements[30].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        // For the BV entries the version is the text of two consecutive elements
                        // joined with no separator, such as "V1" and "23" giving "V123".
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BV Main",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version =
                                             $"{(string) param.Elements[31].Value}{param.Elements[32].Value}"
                                     });
                    }

                    dateCodedString = (string) param.Elements[34].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BV Sub",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version =
                                             $"{(string) param.Elements[35].Value}{param.Elements[36].Value}"
                                     });
                    }

                    dateCodedString = (string) param.Elements[38].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BV Ext1",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version =
                                             $"{(string) param.Elements[39].Value}{param.Elements[40].Value}"
                                     });
                    }

                    dateCodedString = (string) param.Elements[42].Value;
                    if (Convert.ToDouble(dateCodedString) != 0)
                    {
                        versions.Add(new VersionInfo()
                                     {
                                         Name = "BV Ext2",
                                         Date =
                                             DateTime.Parse(
                                                 $"{dateCodedString.Substring(2, 2)}/{dateCodedString.Substring(4, 2)}/20{dateCodedString.Substring(0, 2)}",
                                                 EN_US),
                                         Version =
                                             $"{(string) param.Elements[43].Value}{param.Elements[44].Value}"
                                     });
                    }

                    // Only the entries whose date was non-zero appear, so the array can have
                    // anywhere from none to all eight entries.
                    ds.Versions = versions.ToArray();

                    #endregion
                }

                // Runs whether or not F0 or I3 was present, using presentUnits as it now stands.
                ExtractNoteCounts(parameters);
            }
        }

        /// <summary>
        /// Updates the cashUnits field in a fixed order: total counts from "G0" for each present
        /// position, then stacker counts, then cash box counts. It persists the result with
        /// SaveNoteData last, so the saved data reflects all three updates. presentUnits must
        /// already be set, since the G0 loop walks it.
        /// </summary>
        private void ExtractNoteCounts(Dictionary<string, DParameter> parameters)
        {
            // update total count of notes in each cash-unit
            if (parameters.ContainsKey("G0"))
            {
                // A position left out of presentUnits gets no total from G0 even if G0 holds data
                // for it.
                foreach (CashUnitPosition position in presentUnits)
                {
                    ExtractTotalNotes(parameters["G0"], position, ref cashUnits);
                }
            }

            // update stacker counts
            ExtractStackerNotes(parameters, ref cashUnits);

            // update cash box counts

            ExtractCashBoxNotes(parameters, ref cashUnits);

            SaveNoteData();
        }

        private void ExtractSupportedDenominations(DParameter i3, ref List<Currency> supported)
        {
            // The ref list is replaced outright, so whatever the caller passed in is discarded
            // rather than appended to.
            supported = new List<Currency>();
            // Element 62 holds the number of note descriptors, which follow in elements 63 onward.
            // The unboxing cast requires the element value to be a boxed byte.
            uint numSupported = (byte) i3.Elements[62].Value;
            for (uint i = 0; i < numSupported; i++)
            {
                // The descriptor bytes are copied into a new array, so later changes to it do not
                // touch the element's stored value.
                byte[] noteDesc = new List<byte>(
                    new ArraySegment<byte>((byte[]) i3.Elements[63 + i].Value)).ToArray();
                // A descriptor is kept only if byte 2 is a known currency code and byte 3 a known
                // denomination code; others are silently dropped.
                if (listCodeToCurrency.ContainsKey(noteDesc[2]) && listCodeToDenomination.ContainsKey(noteDesc[3]))
                {
                    // NoteID packs the four descriptor bytes big-endian. Bytes {0x01, 0x02, 0x03,
                    // 0x04} give 0x01020304.
                    supported.Add(new Currency()
                                  {
                                      NoteID =
                                          (((uint) noteDesc[0]) << 24) | ((uint) (noteDesc[1]) << 16) |
                                          (uint)(Convert.ToUInt16(noteDesc[2]) << 8) | (Convert.ToUInt16(noteDesc[3])),
                                      CurrencyCode = listCodeToCurrency[noteDesc[2]],
                                      Denomination = (uint) listCodeToDenomination[noteDesc[3]]
                                  });
                }
            }
        }

        /// <summary>
        /// Rebuilds notes from the non-zero denomination codes of bX, using the same lookup tables
        /// and NoteID packing as the supported-note list. Codes that do not map in both tables are
        /// dropped, so notes can be shorter than the code list.
        /// </summary>
        private void ExtractAvailableDenominations(BX bX, ref List<Currency> notes)
        {
            // Zero entries are removed first and never produce a note.
            uint[] b = bX.DenominationCode.Where(c => c != 0).ToArray();

            notes = new List<Currency>();

            for (int i = 0; i < b.Length; i++)
            {
                // BitConverter.GetBytes uses the machine's byte order. On a little-endian machine
                // a code 0x01020304 gives noteDesc = {0x04, 0x03, 0x02, 0x01}, so the lookups use
                // 0x02 and 0x01 and NoteID comes out as 0x04030201.
                byte[] noteDesc = BitConverter.GetBytes(b[i]);
                if (listCodeToCurrency.ContainsKey(noteDesc[2]) && listCodeToDenomination.ContainsKey(noteDesc[3]))
                {
                    notes.Add(new Currency()
                              {
                                  NoteID =
                                      (((uint) noteDesc[0]) << 24) | ((uint) (noteDesc[1]) << 16) |
                                      (uint)(Convert.ToUInt16(noteDesc[2]) << 8) | (Convert.ToUInt16(noteDesc[3])),
                                  CurrencyCode = listCodeToCurrency[noteDesc[2]],
                                  Denomination = (uint) listCodeToDenomination[noteDesc[3]]
                              });
                }
            }
        }

        private void ExtractA5Param(Dictionary<string, DParameter> parameters)
        {
            // The indexer throws KeyNotFoundException when "J7" is absent, so callers must make
            // sure the block is present.
            J7 a5Param = Utilities.BytesToStructure<J7>(parameters["J7"].ToBytes(), 0);
        }

        private void ExtractJKParam(Dictionary<string, DParameter> parameters)
        {
            JK jkParam = Utilities.BytesToStructure<JK>(parameters["JK"].ToBytes(), 0);
        }

        private void ExtractJ2Param(Dictionary<string, DParameter> parameters)
        {
            J2 j2Param = Utilities.BytesToStructure<J2>(parameters["J2"].ToBytes(), 0);
        }

        /// <summary>
        /// Fills cus from the per-unit blocks in a fixed order: stacker data from JI, cash box from
        /// M9, cassettes from MA and MB, error counters from L4 to LB, currencies from JM, JN and
        /// JO, and finally counts from JK. Units are created in that order, and since a new unit
        /// gets the list count plus one as its Number, the order decides numbering. For example,
        /// starting from an empty list with Stacker1, Stacker2 and CashBox present, they get
        /// numbers 1, 2 and 3. presentUnits must be non-null before this runs.
        /// </summary>
        private void ExtractDeviceCashUnits(Dictionary<string, DParameter> parameters,
                                            ref List<CashUnit> cus)
        {
            #region Stackers

            if (parameters.ContainsKey("JI"))
            {
                // JI elements 1 to 4 correspond to Stacker1 to Stacker4, and each is read only
                // when that stacker is in presentUnits.
                if (presentUnits.Contains(CashUnitPosition.Stacker1))
                {
                    ExtractStackerCashUnit((parameters["JI"].Elements[1]), CashUnitPosition.Stacker1, ref cus);
                }

                if (presentUnits.Contains(CashUnitPosition.Stacker2))
                {
                    ExtractStackerCashUnit((parameters["JI"].Elements[2]), CashUnitPosition.Stacker2, ref cus);
                }

                if (presentUnits.Contains(CashUnitPosition.Stacker3))
                {
                    ExtractStackerCashUnit((parameters["JI"].Elements[3]), CashUnitPosition.Stacker3, ref cus);
                }

                if (presentUnits.Contains(CashUnitPosition.Stacker4))
                {
                    ExtractStackerCashUnit((parameters["JI"].Elements[4]), CashUnitPosition.Stacker4, ref cus);
                }
            }

            #endregion

            #region CashBox

            if (parameters.ContainsKey("M9") && presentUnits.Contains(CashUnitPosition.CashBox))
            {
                ExtractCashBoxCashUnit(parameters["M9"], CashUnitPosition.CashBox, ref cus);
            }

            #endregion

            #region Cassettes

            if (parameters.ContainsKey("MA") && presentUnits.Contains(CashUnitPosition.Cassette1))
            {
                ExtractCassetteCashUnit(parameters["MA"], CashUnitPosition.Cassette1, ref cus);
            }

            if (parameters.ContainsKey("MB") && presentUnits.Contains(CashUnitPosition.Cassette2))
            {
                ExtractCassetteCashUnit(parameters["MB"], CashUnitPosition.Cassette2, ref cus);
            }

            #endregion

            #region Error Stats

            // Unlike the blocks above, error blocks are not checked against presentUnits. An L
            // block for a position with no unit yet creates one here.
            if (parameters.ContainsKey("L4"))
            {
                ExtractStackerErrors(parameters["L4"], CashUnitPosition.Stacker1, ref cus);
            }

            if (parameters.ContainsKey("L5"))
            {
                ExtractStackerErrors(parameters["L5"], CashUnitPosition.Stacker2, ref cus);
            }

            if (parameters.ContainsKey("L6"))
            {
                ExtractStackerErrors(parameters["L6"], CashUnitPosition.Stacker3, ref cus);
            }

            if (parameters.ContainsKey("L7"))
            {
                ExtractStackerErrors(parameters["L7"], CashUnitPosition.Stacker4, ref cus);
            }

            if (parameters.ContainsKey("L9"))
            {
                ExtractCashBoxErrors(parameters["L9"], CashUnitPosition.CashBox, ref cus);
            }

            if (parameters.ContainsKey("LA"))
            {
                ExtractCassetteErrors(parameters["LA"], CashUnitPosition.Cassette1, ref cus);
            }

            if (parameters.ContainsKey("LB"))
            {
                ExtractCassetteErrors(parameters["LB"], CashUnitPosition.Cassette2, ref cus);
            }

            #endregion

            #region Stacker Currencies

            // JM holds Stacker1 and Stacker2 currencies in elements 1 and 2, JN does the same for
            // Stacker3 and Stacker4, and JO for Cassette1 and Cassette2.
            if (parameters.ContainsKey("JM"))
            {
                if (presentUnits.Contains(CashUnitPosition.Stacker1))
                {
                    ExtractCashUnitCurrencies((parameters["JM"].Elements[1]), CashUnitPosition.Stacker1,
                                              ref cus);
                }

                if (presentUnits.Contains(CashUnitPosition.Stacker2))
                    ExtractCashUnitCurrencies((parameters["JM"].Elements[2]), CashUnitPosition.Stacker2, ref cus);
            }

            if (parameters.ContainsKey("JN"))
            {
                if (presentUnits.Contains(CashUnitPosition.Stacker3))
                    ExtractCashUnitCurrencies((parameters["JN"].Elements[1]), CashUnitPosition.Stacker3, ref cus);
                if (presentUnits.Contains(CashUnitPosition.Stacker4))
                    ExtractCashUnitCurrencies((parameters["JN"].Elements[2]), CashUnitPosition.Stacker4, ref cus);
            }

            if (parameters.ContainsKey("JO"))
            {
                if (presentUnits.Contains(CashUnitPosition.Cassette1))
                {
                    ExtractCashUnitCurrencies((parameters["JO"].Elements[1]), CashUnitPosition.Cassette1,
                                              ref cus);
                }

                if (presentUnits.Contains(CashUnitPosition.Cassette2))
                {
                    ExtractCashUnitCurrencies((parameters["JO"].Elements[2]), CashUnitPosition.Cassette2,
                                              ref cus);
                }
            }

            #endregion

            if (parameters.ContainsKey("JK"))
            {
                // Counts run last, after every unit this pass can create already exists in cus.
                ExtractCashUnitCounts(parameters["JK"], ref cus);
            }
        }

        /// <summary>
        /// Copies one stacker's counters into the unit at pos, creating and appending the unit if
        /// cus has none. The element's bytes are mapped onto StackerInfo, and ReverseNumber is
        /// applied to each count before it is stored. On update only the listed fields change, and
        /// Number and the other fields keep their earlier values.
        /// </summary>
        private void ExtractStackerCashUnit(Element el, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool newCU = cus.Where(c => c.Position.Equals(pos)).Count() == 0;

            // When the unit is new the index is not used, so 0 is only a placeholder value.
            int i = newCU ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = newCU
                              ? new CashUnit()
                                {
                                    Position = pos,
                                    CashUnitDeviceType = ControllerDeviceType.Bill
                                }
                              : cus[i];
            StackerInfo si = Utilities.BytesToStructure<StackerInfo>(el.ToBytes(), 0);

            // The maximum is a fixed 100 for every stacker and is not read from the device.
            cu.MaximumCount = 100;
            cu.Count = Utilities.ReverseNumber(si.NotesCurrent);
            cu.DispensedCount = Utilities.ReverseNumber(si.NotesFed);
            cu.CashInCount = Utilities.ReverseNumber(si.NotesStored);
            cu.UnitID = si.StackerID.ToString();

            // Number is set before the Add, so it equals the unit's one-based place in the list at
            // creation. A unit that already exists keeps its Number.
            if (newCU) cu.Number = (uint) (cus.Count + 1);


            if (newCU)
            {
                cus.Add(cu);
                return;
            }

            cus[i] = cu;
        }

        /// <summary>
        /// Find-or-create update of a cassette unit from an MX-mapped block. Only DispensedCount is
        /// taken from the device here; count, capacity and maximum are left as they were.
        /// </summary>
        private void ExtractCassetteCashUnit(DParameter dParameter, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool newCU = cus.Where(c => c.Position.Equals(pos)).Count() == 0;

            int i = newCU ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = newCU
                              ? new CashUnit()
                                {
                                    Position = pos,
                                    CashUnitDeviceType = ControllerDeviceType.Bill
                                }
                              : cus[i];
            MX cm = Utilities.BytesToStructure<MX>(dParameter.ToBytes(), 0);

            cu.DispensedCount = Utilities.ReverseNumber(cm.NotesFed);

            if (newCU) cu.Number = (uint) (cus.Count + 1);

            if (newCU)
            {
                cus.Add(cu);
                return;
            }

            cus[i] = cu;
        }

        /// <summary>
        /// Find-or-create update of the cash box unit from the CashBoxInfo layout. Each call sets a
        /// fixed maximum of 1500, the stored-note count from the device, a dispensed count of 0 and
        /// CashIn mode.
        /// </summary>
        private void ExtractCashBoxCashUnit(DParameter param, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool newCU = cus.Where(c => c.Position.Equals(pos)).Count() == 0;

            int i = newCU ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = newCU
                              ? new CashUnit()
                                {
                                    Position = pos,
                                    CashUnitDeviceType = ControllerDeviceType.Bill
                                }
                              : cus[i];
            CashBoxInfo c = Utilities.BytesToStructure<CashBoxInfo>(param.ToBytes(), 0);

            cu.MaximumCount = 1500;
            cu.CashInCount = Utilities.ReverseNumber(c.NotesStored);
            // Reset on every refresh, so any dispensed count set elsewhere for this unit is
            // overwritten.
            cu.DispensedCount = 0;

            if (newCU) cu.Number = (uint) (cus.Count + 1);

            // Mode is set on every call, not only on creation, so a mode changed elsewhere does
            // not survive a refresh.
            cu.Mode = CashUnitMode.CashIn;

            if (newCU)
            {
                cus.Add(cu);
                return;
            }

            cus[i] = cu;
        }

        /// <summary>
        /// Find-or-create update of a stacker's error counters from the LX layout. It sets feed
        /// jam, mechanical, store jam and degraded-operation counts, each passed through
        /// ReverseNumber.
        /// </summary>
        private void ExtractStackerErrors(DParameter dParameter, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool newCU = cus.Where(c => c.Position.Equals(pos)).Count() == 0;

            int i = newCU ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = newCU
                              ? new CashUnit()
                                {
                                    Position = pos,
                                    CashUnitDeviceType = ControllerDeviceType.Bill
                                }
                              : cus[i];
            LX l = Utilities.BytesToStructure<LX>(dParameter.ToBytes(), 0);

            cu.FeedJamErrors = Utilities.ReverseNumber(l.FeedJamErrors);
            cu.MechErrors = Utilities.ReverseNumber(l.MechanicalErrors);
            cu.StoreJamErrors = Utilities.ReverseNumber(l.StoreJamErrors);
            cu.DegradedOperations = Utilities.ReverseNumber(l.DegradedOperations);

            // Number is assigned just before the append, with the same one-based rule as the other
            // creators.
            if (newCU)
            {
                cu.Number = (uint) (cus.Count + 1);
                cus.Add(cu);
                return;
            }

            cus[i] = cu;
        }

        /// <summary>
        /// Uses the same LX layout as the stacker errors but copies a different subset: feed jams,
        /// invalid feeds and pick retries. Mechanical, store jam and degraded counts of a cassette
        /// are left as they were.
        /// </summary>
        private void ExtractCassetteErrors(DParameter dParameter, CashUnitPosition pos, ref List<CashUnit> cus)
        {
            bool newCU = cus.Where(c => c.Position.Equals(pos)).Count() == 0;

            int i = newCU ? 0 : cus.IndexOf(cus.Where(c => c.Position.Equals(pos)).First());

            CashUnit cu = newCU
                              ? new CashUnit()
                                {
                                    Position = pos,
                                    CashUnitDeviceType = ControllerDeviceType.Bill
                                }
                              : cus[i];

            LX l = Utilities.BytesToStructure<LX>(dParameter.ToBytes(), 0);

            cu.FeedJamErrors = Utilities.ReverseNumber(l.FeedJamErrors);
            cu.InvalidFeeds = Utilities.ReverseNumber(l.InvalidFeeds);
            cu.PickRetries = Utilities.ReverseNumber(l.PickRetries);

            if (newCU)
            {
                cu.Number = (uint) (cus.Count + 1);
                cus.Add(cu);
                return;
            }

            // The updated copy replaces the list entry at the index found earlier, so the unit
            // keeps its place and Number.
            cus[i] = cu;
        }
    }
}
