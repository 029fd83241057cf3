/*
 * Turns raw GSR50 maintenance records into readable values. It picks the newest serial number and
 * cash unit ID from arrays of log records, reads firmware versions from fixed element positions of
 * a DParameter, and maps escrow mode bytes to a stacker position and recycle flag. It also appends
 * priority and damage-level lines to a caller's list, formats BCD timestamps and fills the
 * event-code description table. The helpers do not call one another; the only state they share is
 * the eventDescriptions field, which FillEventDictionary replaces. The serial-number, cash-unit
 * and version helpers swallow exceptions and return whatever they had found before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DLib;
using BelvaNia.Models.GSR50;
using BelvaNia.ModelEnums.GSR50;
using System.Linq.Expressions;



namespace BelvaNia
{
    /// <summary>
    /// Implements the Methods and Properties defined in IMaintenance and manages the Maintenance functionalities
    /// </summary>
    public partial class Maintenance : IMaintenance
    {
        #region Private Methods
        /// <summary>
        /// Given the list of GSR period managers, returns the most recent serial number
        /// </summary>
        /// <param name="sns"></param>
        /// <returns></returns>
        private string ExtractSerialNumber(LXSerialNumber[] sns)
        {
            // Stays empty when no record wins. tstampMax starts at DateTime.MinValue.Ticks, which
            // is 0, so a record whose date parses to 0 ticks or fails to parse can never be
            // selected.
            string outStr = string.Empty;
            string tstamp = string.Empty, serst;
            long tstampMax = DateTime.MinValue.Ticks; long tstampMin = 0;

            // A null array skips the loop, and the method returns the empty string.
            if (sns != null)
                foreach (LXSerialNumber sn in sns)
                {
                    // Inside this try, the first record whose serial bytes are all zero ends the
                    // whole loop through break, so records after it are never examined. Any other
                    // exception, such as a null field or a timestamp shorter than 12 characters,
                    // skips only that record.
                    try
                    {
                        // v3.0.7.18 - Need to check if array content is empty
                        if (sn.SerialNumber.Where(x => x != 0x00).Count() == 0)
                            break;

                        // The timestamp bytes are read as ASCII text laid out as yyMMddHHmmss. The
                        // next statement reorders them to MM/dd/yy HH:mm:ss, so "240315134502"
                        // becomes "03/15/24 13:45:02".
                        tstamp = Encoding.ASCII.GetString(sn.SerialDateTime);

                        serst = tstamp.Substring(2, 2) + "/"
                                + tstamp.Substring(4, 2) + "/"
                                + tstamp.Substring(0, 2) + " "
                                + tstamp.Substring(6, 2) + ":"
                                + tstamp.Substring(8, 2) + ":"
                                + tstamp.Substring(10, 2);
                        try
                        {
                            // The invariant culture reads the reordered text as month/day/year.
                            // The two-digit year is expanded by the calendar's two-digit-year
                            // rule.
                            tstampMin = DateTime.Parse(serst, System.Globalization.CultureInfo.InvariantCulture).Ticks;
                        }
                        catch { tstampMin = 0; }

                        // The comparison is strictly greater, so when two records carry the same
                        // time the one earlier in the array is kept.
                        if (tstampMin > tstampMax)
                        {
                            tstampMax = tstampMin;
                            outStr = Encoding.ASCII.GetString(sn.SerialNumber);
                            // Serial numbers are NUL-padded byte arrays, so the padding is
                            // stripped before the value is returned.
                            outStr = outStr.Replace("\0", "");
                        }
                    }
                    catch { }
                } // chiude on sns

            return outStr;

        }

        /// <summary>
        /// Given the list of SCO log periods, returns the most recent end of cash unit ID
        /// </summary>
        /// <param name="uids"></param>
        /// <returns></returns>
        private string ExtractCashUnitID(LXSCO[] uids)
        {
            // Stays empty when no record qualifies, including when uids is null.
            string outStr = string.Empty;
            // Starts at 0, so only records whose LinuxDate reads as a positive Int32 can be
            // chosen.
            long tstamp = 0;

            if (uids != null)
                foreach (LXSCO sn in uids)
                {
                    // Inside this try, a record whose SCOID is empty once NULs are removed ends
                    // the whole loop through break, so later records are ignored. Other
                    // exceptions, such as a LinuxDate shorter than 4 bytes, skip just that record.
                    try
                    {
                        // v3.0.7.18 - Need to check if array content is empty
                        if (String.IsNullOrEmpty(Encoding.ASCII.GetString(sn.SCOID).Replace("\0", "")))
                            break;

                        // LinuxDate is read as a 32-bit integer from its first four bytes, in the
                        // platform's byte order. The comparison is strictly greater, so on equal
                        // dates the first record in the array wins.
                        if (BitConverter.ToInt32(sn.LinuxDate, 0) > tstamp)
                        {
                            tstamp = BitConverter.ToInt32(sn.LinuxDate, 0);
                            // The ID is stored only together with the timestamp that beat the
                            // previous maximum, so the two always belong to the same record.
                            outStr = Encoding.ASCII.GetString(sn.SCOID).Replace("\0", "");
                        }
                    }
                    catch { }
                } // chiude on 

            return outStr;
        }

        /// <summary>
        /// Helpder Method to extract version from DLib DParameter gor GSR50
        /// </summary>
        /// <param name="par"></param>
        /// <returns></returns>
        private List<VersionInfo> GetLogVersionsDL(DParameter par)
        {
            // One try wraps every entry. If an element is missing, holds something other than a
            // string, or has a bad date, the entries added before the failure are returned and the
            // later ones are dropped.
            List<VersionInfo> vi = new List<VersionInfo>();
            try
            {
                // The en-US culture makes the built date strings parse as month/day/year.
                System.Globalization.CultureInfo us_cult = new System.Globalization.CultureInfo("en-US");
                string s;

                // BRU BOOT 
                s = (string)par.Elements[1].Value;
                // The element holds a yyMMdd date string. A value of zero, such as "000000", means
                // the component is absent and no entry is added. Otherwise "240315" is rebuilt as
                // "03/15/2024" and parsed. The version text comes from the element that follows
                // the date.
                if (Convert.ToDouble((string)par.Elements[1].Value) != 0)
                    vi.Add(new VersionInfo()
                    {
                        Name = "BRU Boot",
                        Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                        Version = (string)par.Elements[2].Value
                    });

                //BRU Main
                s = (string)par.Elements[7].Value;
                // Same pattern as BRU Boot: the date is at element 7 and the version at element 8.
                if (Convert.ToDouble((string)par.Elements[7].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BRU Main",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[8].Value
                });

                // BRU SUB
                s = (string)par.Elements[18].Value;
                // Same pattern: the date is at element 18 and the version at element 19.
                if (Convert.ToDouble((string)par.Elements[18].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BRU Sub",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[19].Value
                });

                // BRU RES
                s = (string)par.Elements[24].Value;
                // Same pattern: the date is at element 24 and the version at element 25.
                if (Convert.ToDouble((string)par.Elements[24].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BRU Res",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[25].Value
                });

                // BV MAIN  
                s = (string)par.Elements[30].Value;
                // For the BV components the version is the concatenation of the two elements after
                // the date, here elements 31 and 32.
                if (Convert.ToDouble((string)par.Elements[30].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BV Main",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[31].Value + (string)par.Elements[32].Value
                });


                // BV SUB
                s = (string)par.Elements[34].Value;
                // Same BV pattern: the date is at element 34 and the version joins elements 35 and
                // 36.
                if (Convert.ToDouble((string)par.Elements[34].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BV Sub",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[35].Value + (string)par.Elements[36].Value
                });

                // BV EXT1 
                s = (string)par.Elements[38].Value;
                // Same BV pattern: the date is at element 38 and the version joins elements 39 and
                // 40.
                if (Convert.ToDouble((string)par.Elements[38].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BV Ext1",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[39].Value + (string)par.Elements[40].Value
                });

                // BV EXT2 
                s = (string)par.Elements[42].Value;
                // Same BV pattern: the date is at element 42 and the version joins elements 43 and
                // 44.
                if (Convert.ToDouble((string)par.Elements[42].Value) != 0)
                    vi.Add(new VersionInfo()
                {
                    Name = "BV Ext2",
                    Date = DateTime.Parse(s.Substring(2, 2) + "/" + s.Substring(4, 2) + "/20" + s.Substring(0, 2), us_cult),
                    Version = (string)par.Elements[43].Value + (string)par.Elements[44].Value
                });
            }
            catch { }

            // Components whose date element is zero are left out, so the list can hold anywhere
            // from none to eight entries.
            return vi;
        }

        /// <summary>
        /// Decode Escrow Mode from GSR50 SCO file
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="pos"></param>
        /// <param name="recycle"></param>
        private void DecodeEscrowModeGSR50(byte mode, ref CashUnitPosition pos, ref bool recycle)
        {
            // The low nibble selects the stacker and a high nibble of 1 marks the reject variant,
            // which sets recycle. For example, 0x12 gives Stacker2F with recycle set to true.
            // recycle is only ever set to true, never cleared, so the caller must initialise it. A
            // mode not listed here leaves both pos and recycle unchanged.
            switch (mode)
            {
                case 0x01:              // NORMAL
                    pos = CashUnitPosition.Stacker1F;
                    break;

                case 0x11:              // REJECT
                    pos = CashUnitPosition.Stacker1F;
                    recycle = true;
                    break;

                case 0x02:              // NORMAL
                    pos = CashUnitPosition.Stacker2F;
                    break;

                case 0x12:              // REJECT
                    pos = CashUnitPosition.Stacker2F;
                    recycle = true;
                    break;

                case 0x03:              // NORMAL
                    pos = CashUnitPosition.Stacker3F;
                    break;

                case 0x13:              // REJECT
                    pos = CashUnitPosition.Stacker3F;
                    recycle = true;
                    break;

                // Mode 0x21 maps to Stacker1F without touching recycle, the same result as 0x01.
                case 0x21:        // WARNING -> loading never happened
                    pos = CashUnitPosition.Stacker1F;
                    break;
            }
        }

        /// <summary>
        /// Decodes Feeding Priorities for feeding modules (shutters) in GSR50
        /// </summary>
        /// <param name="par"></param>
        /// <param name="uiStartingIndex"></param>
        /// <param name="decoded"></param>
        private void DecodeFeedingPrioritiesGSR50(DParameter par, uint uiStartingIndex, ref List<string> decoded)
        {
            // Reads eight consecutive elements starting at uiStartingIndex and labels them
            // Feeding0 to Feeding7. Each value is cast to FeedingPosition, so a number with no
            // named enum member prints as the number itself. An index past the end of Elements
            // throws to the caller, because there is no catch here.
            for (uint i = 0; i < 8; i++)
                decoded.Add("\tPriority of Feeding" + i + ":\t" + (FeedingPosition)(Convert.ToInt32(par.Elements[uiStartingIndex + i].Value)));
        }

        /// <summary>
        /// Decodes Storing Priorities for storing modules (Stackers) in GSR50
        /// </summary>
        /// <param name="par"></param>
        /// <param name="uiStartingIndex"></param>
        /// <param name="decoded"></param>
        private void DecodeStoringPrioritiesGSR50(DParameter par, uint uiStartingIndex, ref List<string> decoded)
        {
            // Reads six consecutive elements starting at uiStartingIndex as Storing0 to Storing5,
            // each cast to StoringPosition. Unnamed values print as numbers, and out-of-range
            // indexes throw to the caller.
            for (uint i = 0; i < 6; i++)
                decoded.Add("\tPriority of Storing" + i + ":\t" + (StoringPosition)(Convert.ToInt32(par.Elements[uiStartingIndex + i].Value)));

        }
        /// <summary>
        /// Decodes Damage levels in GSR50
        /// </summary>
        /// <param name="par"></param>
        /// <param name="uiStartingIndex"></param>
        /// <param name="decoded"></param>
        private void DecodeDamageLevelsGSR50(DParameter par, uint uiStartingIndex, ref List<string> decoded)
        {
            // Reads sixteen consecutive elements, with 1-based labels in two hex digits. For i = 9
            // the line reads "DamagedLevel0ADetection:" followed by the value in hex, for example
            // 0x05. Convert.ToByte throws on values above 255, and nothing here catches it.
            for (uint i = 0; i < 16; i++)
                decoded.Add(string.Format("\tDamagedLevel{0:X2}" + "Detection:\t0x{1:X2}", i + 1, Convert.ToByte(par.Elements[uiStartingIndex + i].Value)));
        }

        /// <summary>
        /// Helper method to decode bcd timestamp (hhmmss)
        /// </summary>
        /// <param name="ts"></param>
        /// <returns></returns>
        private string DecodeTS(byte[] ts)
        {
            // Each of the first six bytes is printed as two hex digits, which shows BCD digits
            // unchanged. The bytes are year, month, day, hour, minute and second, so
            // {0x24,0x03,0x15,0x13,0x45,0x02} gives "2024/03/15 13:45:02". A shorter array throws.
            return string.Format("20{0:X2}/{1:X2}/{2:X2} {3:X2}:{4:X2}:{5:X2}", ts[0], ts[1], ts[2], ts[3], ts[4], ts[5]);
        }

        /// <summary>
        /// Based upon gsr50 specs provides a map between event codes and descriptions
        /// </summary>
        private void FillEventDictionary()
        {
            // A new dictionary replaces any earlier one, so calling the method again does not hit
            // the duplicate-key exception that Add would raise. Codes not listed here have no
            // entry.
            eventDescriptions = new Dictionary<ushort, string>();

            eventDescriptions.Add(0x01, "Power ON");
            eventDescriptions.Add(0x02, "24V missing");
            // In the 0x1_ and 0x2_ groups, the high nibble tells setting (1) from pulling out (2).
            // The low nibble names the unit: 1 to 3 are the recycling stackers, 4, 5 and A are the
            // loading cassettes, 6, 7 and B are the cash boxes, and 8 and 9 are the exception
            // boxes.
            eventDescriptions.Add(0x11, "Recycling stacker 1 setting detection");
            eventDescriptions.Add(0x12, "Recycling stacker 2 setting detection");
            eventDescriptions.Add(0x13, "Recycling stacker 3 setting detection");
            eventDescriptions.Add(0x14, "Loading cassette 1 setting detection");
            eventDescriptions.Add(0x15, "Loading cassette 2 setting detection");
            eventDescriptions.Add(0x16, "Cash box 1 setting detection");
            eventDescriptions.Add(0x17, "Cash box 2 setting detection");
            eventDescriptions.Add(0x18, "Exception box 1 setting detection");
            eventDescriptions.Add(0x19, "Exception box 2 setting detection");
            eventDescriptions.Add(0x1A, "Loading cassette 3 setting detection");
            eventDescriptions.Add(0x1B, "Cash box 3 setting detection");
            eventDescriptions.Add(0x21, "Recycling stacker 1 pulling out detection");
            eventDescriptions.Add(0x22, "Recycling stacker 2 pulling out detection");
            eventDescriptions.Add(0x23, "Recycling stacker 3 pulling out detection");
            eventDescriptions.Add(0x24, "Loading cassette 1 pulling out detection");
            eventDescriptions.Add(0x25, "Loading cassette 2 pulling out detectionv");
            eventDescriptions.Add(0x26, "Cash box 1 pulling out detection");
            eventDescriptions.Add(0x27, "Cash box 2 pulling out detection");
            eventDescriptions.Add(0x28, "Exception box 1 pulling out detection");
            eventDescriptions.Add(0x29, "Exception box 2 pulling out detection");
            eventDescriptions.Add(0x2A, "Loading cassette 3 pulling out detection");
            eventDescriptions.Add(0x2B, "Cash box 3 pulling out detection");
            // Cash box near-full (0x3_) and full (0x4_) events use low nibble 1 to 3 for cash
            // boxes 1 to 3.
            eventDescriptions.Add(0x31, "Cash box 1 Near full detection");
            eventDescriptions.Add(0x32, "Cash box 2 Near full detection");
            eventDescriptions.Add(0x33, "Cash box 3 Near full detection");
            eventDescriptions.Add(0x41, "Cash box 1 Full detection");
            eventDescriptions.Add(0x42, "Cash box 2 Full detection");
            eventDescriptions.Add(0x43, "Cash box 3 Full detection");
            eventDescriptions.Add(0x51, "RAS Entry");
            eventDescriptions.Add(0x52, "RAS Exit");
            eventDescriptions.Add(0x61, "System down is detected");
            eventDescriptions.Add(0x62, "Lack of memory is detected");
            eventDescriptions.Add(0x71, "Response send error");
            // Code 0x81 is the general memory access error. Codes 0x82 to 0x9E give the area where
            // the error occurred.
            eventDescriptions.Add(0x81, "Module memory access error");
            eventDescriptions.Add(0x82, "Module memory access error detail (FRAM)");
            eventDescriptions.Add(0x83, "Module memory access error detail (J4)");
            eventDescriptions.Add(0x84, "Module memory access error detail (L0)");
            eventDescriptions.Add(0x85, "Module memory access error detail (L1)");
            eventDescriptions.Add(0x86, "Module memory access error detail (L2)");
            eventDescriptions.Add(0x87, "Module memory access error detail (L3)");
            eventDescriptions.Add(0x88, "Module memory access error detail (L4)");
            eventDescriptions.Add(0x89, "Module memory access error detail (L5)");
            eventDescriptions.Add(0x8A, "Module memory access error detail (L6)");
            eventDescriptions.Add(0x8B, "Module memory access error detail (L7)");
            eventDescriptions.Add(0x8C, "Module memory access error detail (L8)");
            eventDescriptions.Add(0x8D, "Module memory access error detail (L9)");
            eventDescriptions.Add(0x8E, "Module memory access error detail (LA)");
            eventDescriptions.Add(0x8F, "Module memory access error detail (LB)");
            eventDescriptions.Add(0x90, "Module memory access error detail (LC)");
            eventDescriptions.Add(0x91, "Module memory access error detail (LD)");
            eventDescriptions.Add(0x92, "Module memory access error detail (LE)");
            eventDescriptions.Add(0x93, "Module memory access error detail (LF)");
            eventDescriptions.Add(0x94, "Module memory access error detail (LG)");
            eventDescriptions.Add(0x95, "Module memory access error detail (LH)");
            eventDescriptions.Add(0x96, "Module memory access error detail (LI)");
            eventDescriptions.Add(0x97, "Module memory access error detail (LJ)");
            eventDescriptions.Add(0x98, "Module memory access error detail (LK)");
            eventDescriptions.Add(0x99, "Module memory access error detail (LL)");
            eventDescriptions.Add(0x9A, "Module memory access error detail (Firm data)");
            eventDescriptions.Add(0x9B, "Module memory access error detail (LR)");
            eventDescriptions.Add(0x9C, "Module memory access error detail (LS)");
            eventDescriptions.Add(0x9D, "Module memory access error detail (LT)");
            eventDescriptions.Add(0x9E, "Module memory access error detail (LU)");
        }
        #endregion
    }
}
