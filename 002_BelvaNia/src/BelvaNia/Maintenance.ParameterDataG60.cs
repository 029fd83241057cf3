/*
 * Turns one decoded parameter block from a G60 device reply into readable text lines for
 * maintenance output. ExtractParameterDataG60 starts the list with the block name. It then picks a
 * layout by that name, and for A5 also by the command text, and appends tab-indented
 * "label:\tvalue" lines read from fixed element indexes, casting raw values to enums, splitting
 * bytes into nibbles or passing counters through Utilities.ReverseNumber. Some blocks are overlaid
 * onto fixed-layout structures with Utilities.BytesToStructure, and sub-ranges go to shared Decode
 * helpers that append to the same list. The only other output is strError, filled from an F0 block
 * whose end code is E.
 */
using System;
using L78 = BelvaNia.Models.GSR50.LX;
using L9A = BelvaNia.Models.GSR50.LX;
using LBC = BelvaNia.Models.GSR50.LX;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;

using System.Globalization;

using DLib;
using Microsoft.PointOfService;
using System.Runtime.InteropServices.ComTypes;
using System.Net.NetworkInformation;
using System.Management;
using BelvaNia.Models.G60;
using BelvaNia.Models.GSR50;
using BelvaNia.ModelEnums.G60;
using G0 = BelvaNia.Models.G60.G0;
using GX = BelvaNia.Models.G60.GX;
using LX = BelvaNia.Models.G60.LX;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Decode parameter blocks
        /// </summary>
        /// <param name="strCommand">G60 command text</param>
        /// <param name="dCmd">Parameter definition</param>
        /// <param name="par">Parameter block</param>
        /// <param name="data">Parameter block in bytes</param>
        /// <param name="strError">Direct error code</param>
        /// <returns></returns>
        private List<string> ExtractParameterDataG60(string strCommand, DCommand dCmd, DParameter par, byte[] data, ref string strError)
        {
            // Result list: the first entry is the block name, fields follow with one leading tab,
            // and nested items such as denominations or module entries use two tabs.
            List<string> parameterData = new List<string>();
            // Shared by the A1 escrow decode and the L-series cases, where it holds the cash unit
            // position printed as "Position".
            CashUnitPosition cupos = CashUnitPosition.None;
            // Despite its name this is the invariant culture; the I2 case uses it so ParseExact
            // reads the digit strings the same way on any machine culture.
            CultureInfo enUS = CultureInfo.InvariantCulture;

            // Cleared up front so the caller sees an empty error unless the F0 case below finds an
            // end code of E.
            strError = string.Empty;

            // The name goes first so a caller that joins several blocks can tell where each
            // block's lines begin.
            parameterData.Add(par.Name);

            // A name with no matching case adds nothing more, so the result then holds only the
            // name line.
            switch (par.Name)
            {
                // A0 has no labels; each element value is printed in the order the Values
                // collection yields it.
                case "A0": // Basic Setting
                    foreach (Element e in par.Elements.Values)
                    {
                        parameterData.Add(string.Format("\t{0}", e.Value));
                    }
                    break;
                case "A1": // Operation Setting Parameters 1
                    // Only the listed indexes are shown; elements in between (such as 6, 8 to 10
                    // and 13) are skipped.
                    parameterData.Add(string.Format("\tMax Unrecognized:\t{0}", par.Elements[1].Value));
                    parameterData.Add(string.Format("\tMax Denominations:\t{0}", par.Elements[2].Value));
                    // Convert.ToBoolean turns a numeric value into True for any nonzero value and
                    // False for zero, so 0x02 prints as True.
                    parameterData.Add(string.Format("\tPick Retry:\t{0}", Convert.ToBoolean(par.Elements[3].Value)));
                    parameterData.Add(string.Format("\tECB6 Mode:\t{0}", Convert.ToBoolean(par.Elements[4].Value)));
                    // Reset before the by-ref call so the decoder starts from None and not from a
                    // value left by an earlier assignment.
                    cupos = CashUnitPosition.None;
                    bool recycle = false;
                    // The escrow byte is split by the GSR50 helper into a position and a recycle
                    // flag, both returned by ref. The (byte) cast unboxes the element, so it must
                    // hold a byte; any other boxed type throws InvalidCastException.
                    DecodeEscrowModeGSR50((byte)par.Elements[5].Value, ref cupos, ref recycle);
                    parameterData.Add(string.Format("\tEscrow Position:\t{0}", cupos));
                    parameterData.Add(string.Format("\tRecycle Escrow:\t{0}", recycle));
                    parameterData.Add(string.Format("\tPolymer SkipLength:\t{0}", par.Elements[7].Value));
                    parameterData.Add(string.Format("\tCash In Pick Retries:\t{0}", par.Elements[11].Value));
                    parameterData.Add(string.Format("\tInsertion Pick Retries:\t{0}", Convert.ToBoolean(par.Elements[12].Value)));
                    parameterData.Add(string.Format("\tSpeed Adjustment:\t{0}", par.Elements[14].Value));
                    break;
                case "A2": // Operation Setting Parameter 2
                    // Values go through Convert.ToInt32 before the enum cast, so any numeric
                    // element type works. A value with no enum member prints as its number.
                    parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                    // Element 3 packs two 4-bit levels. The cast binds tighter than the shift, so
                    // the byte is shifted right by 4 for the damaged level and masked with 0x0F
                    // for the not-clearly level below: 0x35 prints 0x03 here and 0x05 on the next
                    // line.
                    parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                    parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                    parameterData.Add(string.Format("\tValidate WC:\t{0}", Convert.ToBoolean(par.Elements[4].Value)));
                    parameterData.Add(string.Format("\tCounterfeit Detection:\t0x{0:X2}", (byte)par.Elements[5].Value));
                    // X2 prints the raw value as at least two hex digits, which only works while
                    // the element holds an integral type.
                    parameterData.Add(string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[13].Value));
                    parameterData.Add(string.Format("\tTurn On Timing Exit Slot:\t{0}", par.Elements[14].Value));
                    parameterData.Add(string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[15].Value));
                    // The four WC destination enums are read from elements 17, 19, 20 and 21;
                    // elements 16 and 18 are not shown.
                    parameterData.Add(string.Format("\tUnRecognize Dest WC:\t{0}", (UnrecognizedDestinationWC)Convert.ToInt32(par.Elements[17].Value)));
                    parameterData.Add(string.Format("\tDamage Destination WC:\t{0}", (DamageDestinationWC)Convert.ToInt32(par.Elements[19].Value)));
                    parameterData.Add(string.Format("\tNot Clear Destination WC:\t{0}", (SuspectDestinationWC)Convert.ToInt32(par.Elements[20].Value)));
                    parameterData.Add(string.Format("\tCounterfeit Destination WC:\t{0}",
                        (CounterfeitDestinationWC)Convert.ToInt32(par.Elements[21].Value)));
                    // The helpers take the index where their sub-range starts (24 for feeding
                    // priorities, 32 for dispensing notes) and append their own lines to
                    // parameterData.
                    DecodeFeedingPrioritiesG60(par, 24, ref parameterData);
                    DecodeDispensingNotes(par, 32, ref parameterData);
                    break;
                case "A5": // Default settings
                    // An A5 block carries different fields for each command, so the same index can
                    // mean different things. For example, element 17 is the rollback destination
                    // under BK and the return cassette setting under JR. A command without a case
                    // leaves only the name line.
                    switch (strCommand)
                    {
                        case "BK": // On Site Break Note Operation
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            // These lines cast the element straight to the enum with no
                            // Convert.ToInt32, which unboxes. The element must therefore already
                            // hold the enum's underlying type.
                            parameterData.Add(string.Format("\tRollback Operation Destinations:\t{0}",
                                (RollbackOperationDestinations)par.Elements[17].Value));
                            parameterData.Add(string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[41].Value));
                            parameterData.Add(string.Format("\tIndicator On Timing:\t0x{0:X2}", (IndicatorSlotTimingOn)par.Elements[46].Value));
                            break;
                        // The CL and IV cases read the same indexes. They differ in which
                        // destination enum family is applied to elements 24 and 26 to 28, and IV
                        // also prints elements 49 and 71.
                        case "CL": // Default settings for 2CST-AMT
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                            parameterData.Add(string.Format("\tIV Mode:\t{0}", Convert.ToBoolean(par.Elements[6].Value)));
                            parameterData.Add(string.Format("\tMax Notes In:\t{0}", par.Elements[14].Value));
                            parameterData.Add(string.Format("\tCash In Operation Mode:\t{0}", par.Elements[15].Value));
                            parameterData.Add(string.Format("\tStorage Operation Destination:\t{0}", (ReceiptOperationDestinations)par.Elements[16].Value));
                            parameterData.Add(string.Format("\tInsertionTimer:\t{0}", par.Elements[18].Value));
                            parameterData.Add(string.Format("\tTransport Destination On Exclusive Cassette Full:\t{0}",
                                (CassetteFullDestinations)Convert.ToInt32(par.Elements[19].Value)));
                            parameterData.Add(string.Format("\tUnRecognizeDestIV:\t{0}", (UnrecognizedDestinationCL)Convert.ToInt32(par.Elements[24].Value)));
                            parameterData.Add(string.Format("\tDamagedDestIV:\t{0}", (DamageDestinationCL)Convert.ToInt32(par.Elements[26].Value)));
                            parameterData.Add(string.Format("\tNotClearlyDestIV:\t{0}", (SuspectDestinationCL)Convert.ToInt32(par.Elements[27].Value)));
                            parameterData.Add(string.Format("\tCounterfeitDestIV:\t{0}", (CounterfeitDestinationCL)Convert.ToInt32(par.Elements[28].Value)));
                            // Storing priorities start at element 31. The helper appends its own
                            // lines before the slot timing fields at 40 to 46 are printed.
                            DecodeStoringPrioritiesG60(par, 31, ref parameterData);
                            parameterData.Add(string.Format("\tFlicker Interval Entry Slot:\t{0}", par.Elements[40].Value));
                            parameterData.Add(string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[41].Value));
                            parameterData.Add(string.Format("\tTurn On Timing Entry Slot:\t{0}", (EntrySlotTimingOn)par.Elements[44].Value));
                            parameterData.Add(string.Format("\tTurn Off Timing Entry Slot:\t{0}", (EntrySlotTimingOff)par.Elements[45].Value));
                            parameterData.Add(string.Format("\tIndicator On Timing:\t{0}", (IndicatorSlotTimingOn)par.Elements[46].Value));
                            // Damage levels start at element 50. JR and W1 use the same offset.
                            DecodeDamageLevelsG60(par, 50, ref parameterData);
                            // Element 75 is the count of acceptable denominations. The list itself
                            // starts at 76, and the same count is passed as a uint so the helper
                            // knows how many entries to read.
                            parameterData.Add(string.Format("\tAcceptable Denominations:\t{0}", par.Elements[75].Value));
                            DecodeAcceptableDenominations(par, 76, Convert.ToUInt32(par.Elements[75].Value), ref parameterData, false);
                            break;
                        // Same layout as CL, but destinations are cast to the IV enum family and
                        // every enum goes through Convert.ToInt32 first.
                        case "IV": // Default settings for IV
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                            parameterData.Add(string.Format("\tIV Mode:\t{0}", Convert.ToBoolean(par.Elements[6].Value)));
                            parameterData.Add(string.Format("\tMax Notes In:\t{0}", par.Elements[14].Value));
                            parameterData.Add(string.Format("\tCash In Operation Mode:\t{0}", par.Elements[15].Value));
                            parameterData.Add(string.Format("\tStorage Operation Destination:\t{0}",
                                (ReceiptOperationDestinations)Convert.ToInt32(par.Elements[16].Value)));
                            parameterData.Add(string.Format("\tInsertionTimer:\t{0}", par.Elements[18].Value));
                            parameterData.Add(string.Format("\tTransport Destination On Exclusive Cassette Full:\t{0}",
                                (CassetteFullDestinations)Convert.ToInt32(par.Elements[19].Value)));
                            parameterData.Add(string.Format("\tUnRecognizeDestIV:\t{0}", (UnrecognizedDestinationIV)Convert.ToInt32(par.Elements[24].Value)));
                            parameterData.Add(string.Format("\tDamagedDestIV:\t{0}", (DamageDestinationIV)Convert.ToInt32(par.Elements[26].Value)));
                            parameterData.Add(string.Format("\tNotClearlyDestIV:\t{0}", (SuspectDestinationIV)Convert.ToInt32(par.Elements[27].Value)));
                            parameterData.Add(string.Format("\tCounterfeitDestIV:\t{0}", (CounterfeitDestinationIV)Convert.ToInt32(par.Elements[28].Value)));
                            DecodeStoringPrioritiesG60(par, 31, ref parameterData);
                            parameterData.Add(string.Format("\tFlicker Interval Entry Slot:\t{0}", par.Elements[40].Value));
                            parameterData.Add(string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[41].Value));
                            parameterData.Add(string.Format("\tTurn On Timing Entry Slot:\t{0}", (EntrySlotTimingOn)Convert.ToInt32(par.Elements[44].Value)));
                            parameterData.Add(string.Format("\tTurn Off Timing Entry Slot:\t{0}", (EntrySlotTimingOff)Convert.ToInt32(par.Elements[45].Value)));
                            parameterData.Add(string.Format("\tIndicator On Timing:\t{0}", (IndicatorSlotTimingOn)Convert.ToInt32(par.Elements[46].Value)));
                            // Element 49 is printed raw, with no boolean or enum conversion.
                            parameterData.Add(string.Format("\tDouble Pick Prevention:\t{0}", par.Elements[49].Value));
                            DecodeDamageLevelsG60(par, 50, ref parameterData);
                            parameterData.Add(string.Format("\tFeed Speed Setting: \t{0}", par.Elements[71].Value));
                            parameterData.Add(string.Format("\tAcceptable Denominations:\t{0}", par.Elements[75].Value));
                            DecodeAcceptableDenominations(par, 76, Convert.ToUInt32(par.Elements[75].Value), ref parameterData, false);
                            break;
                        // JR prints its degraded-operation and return-cassette bytes as hex rather
                        // than decoding them, then adds damage levels and the reset mode from
                        // element 72.
                        case "JR": // Default settings for JR
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                            parameterData.Add(string.Format("\tDegraded Operation Setting:\t0x{0:X2}", (byte)par.Elements[12].Value));
                            parameterData.Add(string.Format("\tReturn Cassette Specification:\t0x{0:X2}", (byte)par.Elements[17].Value));
                            parameterData.Add(string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[41].Value));
                            parameterData.Add(string.Format("\tIndicator On Timing:\t{0}", (IndicatorSlotTimingOn)Convert.ToInt32(par.Elements[46].Value)));
                            DecodeDamageLevelsG60(par, 50, ref parameterData);
                            parameterData.Add(string.Format("\tReset Operation Mode:\t{0}", (ResetOperationModes)Convert.ToInt32(par.Elements[72].Value)));
                            break;
                        // MR has only mask and check bytes, all printed as two-digit hex.
                        case "MR": // Default settings for MR
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                            parameterData.Add(string.Format("\tMechanical Error Mask:\t0x{0:X2}", (byte)par.Elements[10].Value));
                            parameterData.Add(string.Format("\tModule Set Check:\t0x{0:X2}", (byte)par.Elements[11].Value));
                            parameterData.Add(string.Format("\tDegraded Operation Setting:\t0x{0:X2}", (byte)par.Elements[12].Value));
                            break;
                        // SG uses just elements 42 and 43, printed as stored.
                        case "SG": // Default settings for SG
                            parameterData.Add(string.Format("\tNote Category:\t{0}", par.Elements[42].Value));
                            parameterData.Add(string.Format("\tNote Index:\t{0}", par.Elements[43].Value));
                            break;
                        // W1 prints two raw specification values from elements 13 and 39 before
                        // the damage levels.
                        case "W1": // Default settings for W1
                            parameterData.Add(string.Format("\tValidation Mode:\t{0}", (ValidationMode)Convert.ToInt32(par.Elements[2].Value)));
                            parameterData.Add(string.Format("\tDamaged Detection:\t0x{0:X2}", (byte)par.Elements[3].Value >> 4));
                            parameterData.Add(string.Format("\tNot Clearly Detection:\t0x{0:X2}", (byte)par.Elements[3].Value & 0x0F));
                            parameterData.Add(string.Format("\tNotes retrieve Recycle Stacker specification:\t{0}", par.Elements[13].Value));
                            parameterData.Add(string.Format("\tRetrieve number of notes specification:\t{0}", par.Elements[39].Value));
                            DecodeDamageLevelsG60(par, 50, ref parameterData);
                            // The flag is inverted: a nonzero element 68 prints False and zero
                            // prints True.
                            parameterData.Add(string.Format("\tValidate During W1:\t{0}", !Convert.ToBoolean(par.Elements[68].Value)));
                            break;
                    }
                    break;
                // A6 pairs update flags at elements 1, 3, 5 and 6 with counts at 17, 19, 21 and
                // 23, one pair per stacker.
                case "A6": // Counters updating status parameter
                    parameterData.Add(string.Format("\tUpdate Stacker1:\t{0}", Convert.ToBoolean(par.Elements[1].Value)));
                    parameterData.Add(string.Format("\tUpdate Stacker2:\t{0}", Convert.ToBoolean(par.Elements[3].Value)));
                    parameterData.Add(string.Format("\tUpdate Stacker3:\t{0}", Convert.ToBoolean(par.Elements[5].Value)));
                    parameterData.Add(string.Format("\tUpdate Stacker4:\t{0}", Convert.ToBoolean(par.Elements[6].Value)));
                    parameterData.Add(string.Format("\tCount for Stacker1:\t{0}", par.Elements[17].Value));
                    parameterData.Add(string.Format("\tCount for Stacker2:\t{0}", par.Elements[19].Value));
                    parameterData.Add(string.Format("\tCount for Stacker3:\t{0}", par.Elements[21].Value));
                    parameterData.Add(string.Format("\tCount for Stacker4:\t{0}", par.Elements[23].Value));
                    break;
                // All eleven currency settings blocks share one layout: category in element 1,
                // denomination count in element 4, codes after it.
                case "B0": // Currency Settings 1
                case "B1": // Currency Settings 2
                case "B2":
                case "B3":
                case "B4":
                case "B5":
                case "B6":
                case "B7":
                case "B8":
                case "B9": // Currency Settings 10
                case "BA": // Currency Settings 11
                    parameterData.Add(string.Format("\tCategory:\t{0}", par.Elements[1].Value));
                    parameterData.Add(string.Format("\tDenominations:\t{0}", par.Elements[4].Value));
                    // If the count fits in the elements left after the header, the codes are
                    // decoded element by element from index 5. Otherwise they are read from the
                    // raw bytes. The uint and int operands compare as long, so a block with fewer
                    // than 4 elements gives a negative right side and takes the raw path. Example:
                    // count 3 with 10 elements gives 3 <= 6, so the helper is used.
                    if (Convert.ToUInt32(par.Elements[4].Value) <= par.Elements.Count - 4)
                    {
                        DecodeAcceptableDenominations(par, 5, Convert.ToUInt32(par.Elements[4].Value),
                            ref parameterData, false);
                    }
                    else
                    {
                        // Raw path: reads count 4-byte values from data starting at byte offset 4.
                        // Each value passes through ReverseNumber and is printed as eight hex
                        // digits.
                        uint[] counts = Utilities.BytesToStructureArray<uint>(data, 4, Convert.ToInt32(par.Elements[4].Value));
                        for (int c = 0; c < counts.Length; c++)
                        {
                            parameterData.Add(string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(counts[c])));
                        }
                    }
                    break;
                case "F0": // Response errors
                    // F0 fields are indexed from 1. End code and send factor come first, followed
                    // by error details and a run of status byte arrays.
                    parameterData.Add(string.Format("\tEnd Code:\t{0}", par.Elements[1].Value));
                    parameterData.Add(string.Format("\tSend Factor:\t{0}", par.Elements[2].Value));
                    // The code is compared as text, so the element's ToString must give exactly
                    // "E".
                    if (par.Elements[1].Value.ToString().Equals("E"))
                    {
                        // Builds the error code from element 4. The first two bytes are read as
                        // ASCII text, then bytes 2 and 3 are added as two hex digits each: bytes
                        // 'A','B',0x1F,0x02 give "AB1F02". Element 4 must be a byte array of at
                        // least four bytes.
                        strError = string.Format("{0}{1:X2}{2:X2}", Encoding.ASCII.GetString((byte[])par.Elements[4].Value).Substring(0, 2),
                            ((byte[])par.Elements[4].Value)[2], ((byte[])par.Elements[4].Value)[3]);
                    }
                    // Printed in every F0 result; it is empty when the end code was not E.
                    parameterData.Add(string.Format("\tError Code:\t{0}", strError));
                    // BitConverter.ToString gives "01-0A-FF" and the Replace turns it into "01 0A
                    // FF". The status arrays below use the same rendering.
                    parameterData.Add(string.Format("\tError Address:\t{0}", BitConverter.ToString((byte[])par.Elements[5].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tError Category:\t{0}", par.Elements[6].Value));
                    parameterData.Add(string.Format("\tNear End:\t{0}", BitConverter.ToString((byte[])par.Elements[8].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tMedia Remaining:\t{0}", BitConverter.ToString((byte[])par.Elements[9].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tSet Status:\t{0}", BitConverter.ToString((byte[])par.Elements[10].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tEnd Status:\t{0}", BitConverter.ToString((byte[])par.Elements[11].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tFirmware Status:\t{0}", BitConverter.ToString((byte[])par.Elements[12].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tVarious Status:\t{0}", BitConverter.ToString((byte[])par.Elements[13].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tMaintenance:\t{0}", BitConverter.ToString((byte[])par.Elements[17].Value).Replace("-", " ")));
                    parameterData.Add(string.Format("\tI/O:\t{0}", BitConverter.ToString((byte[])par.Elements[18].Value).Replace("-", " ")));
                    break;
                case "G0": // Sensor statistical parameters
                    // The block is re-serialized with ToBytes and overlaid from offset 0. Every
                    // counter then passes through ReverseNumber before printing, under three group
                    // headers: feed, store and category counts.
                    G0 g0 = Utilities.BytesToStructure<G0>(par.ToBytes(), 0);
                    parameterData.Add("\tFeed Count");
                    parameterData.Add(string.Format("\tEntry Slot:\t{0}", Utilities.ReverseNumber(g0.FeedCountEntrySlot)));
                    parameterData.Add(string.Format("\tStacker 1:\t{0}", Utilities.ReverseNumber(g0.FeedCountStacker1)));
                    parameterData.Add(string.Format("\tStacker 2:\t{0}", Utilities.ReverseNumber(g0.FeedCountStacker2)));
                    parameterData.Add(string.Format("\tStacker 3:\t{0}", Utilities.ReverseNumber(g0.FeedCountStacker3)));
                    parameterData.Add(string.Format("\tStacker 4:\t{0}", Utilities.ReverseNumber(g0.FeedCountStacker4)));
                    parameterData.Add(string.Format("\tCassette 1:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette1)));
                    parameterData.Add(string.Format("\tCassette 2:\t{0}", Utilities.ReverseNumber(g0.FeedCountCassette2)));
                    parameterData.Add("\tStore Count");
                    parameterData.Add(string.Format("\tExit Slot:\t{0}", Utilities.ReverseNumber(g0.StoreCountExitSlot)));
                    parameterData.Add(string.Format("\tStacker 1:\t{0}", Utilities.ReverseNumber(g0.StoreCountStacker1)));
                    parameterData.Add(string.Format("\tStacker 2:\t{0}", Utilities.ReverseNumber(g0.StoreCountStacker2)));
                    parameterData.Add(string.Format("\tStacker 3:\t{0}", Utilities.ReverseNumber(g0.StoreCountStacker3)));
                    parameterData.Add(string.Format("\tStacker 4:\t{0}", Utilities.ReverseNumber(g0.StoreCountStacker4)));
                    parameterData.Add(string.Format("\tCash Box:\t{0}", Utilities.ReverseNumber(g0.StoreCountCashBox)));
                    parameterData.Add("\tCategory Count");
                    parameterData.Add(string.Format("\tGenuine:\t{0}", Utilities.ReverseNumber(g0.CategoryCountGenuine)));
                    parameterData.Add(string.Format("\tDamaged:\t{0}", Utilities.ReverseNumber(g0.CategoryCountDamaged)));
                    parameterData.Add(string.Format("\tUnrecognized:\t{0}", Utilities.ReverseNumber(g0.CategoryCountNotRecognized)));
                    parameterData.Add(string.Format("\tNot-clearly:\t{0}", Utilities.ReverseNumber(g0.CategoryCountNotClearly)));
                    parameterData.Add(string.Format("\tCounterfeit:\t{0}", Utilities.ReverseNumber(g0.CategoryCountSuspectCounterfeit)));
                    parameterData.Add(string.Format("\tTest:\t{0}", Utilities.ReverseNumber(g0.CategoryCountTestNotes)));
                    break;
                case "G1": // G1 (Entry slot) sensor history parameters
                case "G3": // Re-Direction Unit 1 Sensor Statistics
                case "G4": // Re-Direction Unit 2 Sensor Statistics
                case "G5": // Stacker 1 Sensor Statistics
                case "G6": // Stacker 2 Sensor Statistics
                case "G7": // Stacker 3 Sensor Statistics
                case "G8": // Stacker 4 Sensor Statistics
                case "G9": // Re-Direction Unit 3 Sensor Statistics
                case "GA": // Re-Direction Unit 4 Sensor Statistics
                case "GB": // Re-Direction Unit 5 Sensor Statistics
                case "GC": // Re-Direction Unit 6 Sensor Statistics
                    // G1 and G3 to GC share one structure. Only the unrecognized and test counters
                    // are read from its fields.
                    GX gx = Utilities.BytesToStructure<GX>(par.ToBytes(), 0);
                    parameterData.Add(string.Format("\tNot Recognized:\t{0}", Utilities.ReverseNumber(gx.UnrecognizedNotes)));
                    parameterData.Add(string.Format("\tTest Notes:\t{0}", Utilities.ReverseNumber(gx.TestNotes)));
                    // The structure's DenomCount only decides whether to print the list. The
                    // number of entries comes from the block length instead.
                    if (gx.DenomCount > 0)
                    {
                        // Everything after the first 12 bytes is treated as 2-byte counts, so a
                        // 20-byte block yields 8 bytes and 4 counts. A trailing odd byte is
                        // dropped by the integer division.
                        byte[] denomData = new byte[par.ToBytes().Length - 12];
                        Array.Copy(par.ToBytes(), 12, denomData, 0, denomData.Length);
                        ushort[] counts = Utilities.BytesToStructureArray<ushort>(denomData, 0, denomData.Length / 2);
                        parameterData.Add("\tDenomination counts");
                        for (int d = 0; d < counts.Length; d++)
                        {
                            parameterData.Add(string.Format("\t\t{0}", Utilities.ReverseNumber(counts[d])));
                        }
                    }
                    break;
                // Element 1 must be exactly an 8-digit yyyyMMdd string or ParseExact throws
                // FormatException. The output pattern's "/" comes from the current culture's date
                // separator, because ToString is called without a provider.
                case "I2": // Time Information
                    parameterData.Add(string.Format("\tDate:\t{0}",
                        DateTime.ParseExact(par.Elements[1].Value.ToString(), "yyyyMMdd", enUS).ToString("yyyy/MM/dd")));
                    // Element 2 must be a 6-digit HHmmss string. As with the date, ":" in the
                    // output follows the current culture's time separator.
                    parameterData.Add(
                        string.Format("\tTime:\t{0}", DateTime.ParseExact(par.Elements[2].Value.ToString(), "HHmmss", enUS).ToString("HH:mm:ss")));
                    break;
                case "I3": // Model Information
                    // Element 62 is the count of supported denominations. The codes start at
                    // element 63.
                    parameterData.Add(string.Format("\tSupported Denominations:\t{0}", par.Elements[62].Value));
                    DecodeAcceptableDenominations(par, 63, Convert.ToUInt32(par.Elements[62].Value), ref parameterData, false);
                    parameterData.Add("\tVersion Info");
                    // en-US makes DateTime.Parse read the rebuilt strings below as month/day/year.
                    CultureInfo enUs = new CultureInfo("en-US");
                    List<VersionInfo> lstVers = new List<VersionInfo>();
                    // Each firmware entry pairs a 6-digit date string with the version in the next
                    // element. Digits 0-1 become the year after "20", digits 2-3 the month and
                    // digits 4-5 the day.
                    string strData = (string)par.Elements[1].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BRU Boot",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[2].Value
                        });
                    }
                    // The remaining entries follow the same pattern with date/version index pairs
                    // 7/8, 18/19, 24/25, 30/31, 34/35, 38/39 and 42/43.
                    strData = (string)par.Elements[7].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BRU Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[8].Value
                        });
                    }
                    strData = (string)par.Elements[18].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BRU Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[19].Value
                        });
                    }
                    strData = (string)par.Elements[24].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BRU Res",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[25].Value
                        });
                    }
                    strData = (string)par.Elements[30].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BV Main",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[31].Value
                        });
                    }
                    strData = (string)par.Elements[34].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BV Sub",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[35].Value
                        });
                    }
                    strData = (string)par.Elements[38].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BV Ext1",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[39].Value
                        });
                    }
                    strData = (string)par.Elements[42].Value;
                    if (Convert.ToDouble(strData) != 0)
                    {
                        lstVers.Add(new VersionInfo
                        {
                            Name = "BV Ext2",
                            Date = DateTime.Parse(string.Format("{0}/{1}/20{2}", strData.Substring(2, 2), strData.Substring(4, 2), strData.Substring(0, 2)),
                                enUs),
                            Version = (string)par.Elements[43].Value
                        });
                    }
                    // Each entry prints as "Name:\tVersion of Date", with the date in DateTime's
                    // default current-culture format.
                    foreach (VersionInfo ver in lstVers)
                    {
                        parameterData.Add(string.Format("\t\t{0}:\t{1} of {2}", ver.Name, ver.Version, ver.Date));
                    }
                    parameterData.Add("\tPresent Cash Units");
                    // Element 61 is a byte array read as 22 module ID records. The code below uses
                    // records 1 to 9 according to the unit counts in elements 54 to 57.
                    I3ModuleID[] modules = Utilities.BytesToStructureArray<I3ModuleID>((byte[])par.Elements[61].Value, 0, 22);
                    // Keyed by position, and Add throws on a duplicate key; within one run each
                    // position is added at most once.
                    Dictionary<CashUnitPosition, string> dict = new Dictionary<CashUnitPosition, string>();
                    // Element 54 selects stackers: 1 or more adds stacker 1, 3 or more (except 4)
                    // adds stacker 2, and 2 or more (except 4) adds stacker 3. So 2 gives stackers
                    // 1 and 3, 3 gives all three, and 4 gives only stacker 1.
                    byte unit = (byte)par.Elements[54].Value;
                    if (unit >= 1)
                    {
                        // The front and rear entries of a stacker show the same record. ID and
                        // serial number are ASCII with NUL characters removed and surrounding
                        // spaces trimmed.
                        dict.Add(CashUnitPosition.Stacker1F, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[1].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[1].SerialNumber).Replace("\0", string.Empty).Trim()));
                        dict.Add(CashUnitPosition.Stacker1R, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[1].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[1].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 3 && unit != 4)
                    {
                        dict.Add(CashUnitPosition.Stacker2F, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[2].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[2].SerialNumber).Replace("\0", string.Empty).Trim()));
                        dict.Add(CashUnitPosition.Stacker2R, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[2].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[2].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 2 && unit != 4)
                    {
                        dict.Add(CashUnitPosition.Stacker3F, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[3].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[3].SerialNumber).Replace("\0", string.Empty).Trim()));
                        dict.Add(CashUnitPosition.Stacker3R, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[3].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[3].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    // Element 55 is the cassette count: 1 adds Cassette1 from record 4, and 2 or
                    // more adds further cassettes.
                    unit = (byte)par.Elements[55].Value;
                    if (unit >= 1)
                    {
                        dict.Add(CashUnitPosition.Cassette1, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[4].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[4].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 2)
                    {
                        dict.Add(CashUnitPosition.Cassette2, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[5].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[5].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 3)
                    {
                        dict.Add(CashUnitPosition.Cassette3, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[5].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[5].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    // Element 56 is the cash box count: record 6 for the first box and record 7
                    // for later boxes.
                    unit = (byte)par.Elements[56].Value;
                    if (unit >= 1)
                    {
                        dict.Add(CashUnitPosition.CashBox1, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[6].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[6].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 2)
                    {
                        dict.Add(CashUnitPosition.CashBox2, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[7].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[7].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 3)
                    {
                        dict.Add(CashUnitPosition.CashBox3, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[7].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[7].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    // Element 57 is the except box count: records 8 and 9.
                    unit = (byte)par.Elements[57].Value;
                    if (unit >= 1)
                    {
                        dict.Add(CashUnitPosition.ExceptBox1, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[8].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[8].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    if (unit >= 2)
                    {
                        dict.Add(CashUnitPosition.ExceptBox2, string.Format("\tID: {0} \tSN: {1}", Encoding.ASCII.GetString(modules[9].ModuleID).Replace("\0", string.Empty).Trim(),
                            Encoding.ASCII.GetString(modules[9].SerialNumber).Replace("\0", string.Empty).Trim()));
                    }
                    // Each line is the position name directly followed by the ID/SN text, which
                    // already begins with a tab.
                    foreach (KeyValuePair<CashUnitPosition, string> pair in dict)
                    {
                        parameterData.Add(string.Format("\t\t{0}{1}", pair.Key, pair.Value));
                    }
                    break;
                case "L4": // Stacker 1 specification history parameters
                case "L5": // Stacker 2 specification history parameters
                case "L6": // Stacker 3 specification history parameters
                case "L7": // Stacker 4 specification history parameters
                    // Maps L4 to L7 onto stackers 1 to 4 for the Position line.
                    if (par.Name.Equals("L4")) cupos = CashUnitPosition.Stacker1;
                    else if (par.Name.Equals("L5")) cupos = CashUnitPosition.Stacker2;
                    else if (par.Name.Equals("L6")) cupos = CashUnitPosition.Stacker3;
                    else if (par.Name.Equals("L7")) cupos = CashUnitPosition.Stacker4;
                    // Unlike the cassette and cash box cases, these error counters are printed as
                    // stored, without ReverseNumber.
                    LX lx = Utilities.BytesToStructure<LX>(par.ToBytes(), 0);
                    parameterData.Add(string.Format("\tPosition:\t{0}", cupos));
                    parameterData.Add(string.Format("\tMechanical Errors:\t{0}", lx.MechanicalErrors));
                    parameterData.Add(string.Format("\tStore Jam Errors:\t{0}", lx.StoreJamErrors));
                    parameterData.Add(string.Format("\tFeed Jam Errors:\t{0}", lx.FeedJamErrors));
                    parameterData.Add(string.Format("\tPick Retries:\t{0}", lx.PickRetries));
                    parameterData.Add(string.Format("\tDegraded Operations:\t{0}", lx.DegradedOperations));
                    break;
                case "LA": // Cassette 1 specification history parameters
                case "LB": // Cassette 2 specification history parameters
                    // Maps LA and LB onto cassettes 1 and 2.
                    if (par.Name.Equals("LA")) cupos = CashUnitPosition.Cassette1;
                    else if (par.Name.Equals("LB")) cupos = CashUnitPosition.Cassette2;
                    else if (par.Name.Equals("LR")) cupos = CashUnitPosition.Cassette3;
                    L78 la = Utilities.BytesToStructure<L78>(par.ToBytes(), 0);
                    parameterData.Add(string.Format("\tPosition:\t{0}", cupos));
                    // The mode is not read from the block; it is always printed as Dispense.
                    parameterData.Add(string.Format("\tMode:\t{0}", CashUnitMode.Dispense));
                    // Note counts pass through ReverseNumber, while the error and retry counters
                    // below are printed as stored.
                    parameterData.Add(string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(la.CurrentNotes)));
                    parameterData.Add(string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(la.NotesFed)));
                    parameterData.Add(string.Format("\tFeed Jam Errors:\t{0}", la.FeedJamErrors));
                    parameterData.Add(string.Format("\tInvalid Feed Errors:\t{0}", la.InvalidFeedErrors));
                    parameterData.Add(string.Format("\tPick Retries:\t{0}", la.PickRetries));
                    // The setting date bytes are decoded as ASCII with no trimming, so any padding
                    // bytes stay in the text.
                    parameterData.Add(string.Format("\tSetting Date:\t{0}", Encoding.ASCII.GetString(la.SettingDate)));
                    parameterData.Add(string.Format("\tModule Setting:\t{0}", la.ModuleSetting));
                    parameterData.Add("\tDenominations:");
                    // NumberOfDenominations bounds the loop. Each code passes through
                    // ReverseNumber and is printed as eight hex digits.
                    for (int d = 0; d < la.CassetteParameter.NumberOfDenominations; d++)
                    {
                        parameterData.Add(string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(la.CassetteParameter.DenominationCode[d])));
                    }
                    parameterData.Add("\tContaining Notes:");
                    // The helper appends the stored-note details under the "Containing Notes"
                    // header.
                    DecodetStoredNotes(la.NotesInfo, ref parameterData, true);
                    break;
                case "L9": // Cash box specification parameters
                    // L9 is reported as CashBox1.
                    if (par.Name.Equals("L9")) cupos = CashUnitPosition.CashBox1;
                    else if (par.Name.Equals("LA")) cupos = CashUnitPosition.CashBox2;
                    else if (par.Name.Equals("LT")) cupos = CashUnitPosition.CashBox3;
                    L9A l9 = Utilities.BytesToStructure<L9A>(par.ToBytes(), 0);
                    parameterData.Add(string.Format("\tPosition:\t{0}", cupos));
                    // Unlike the cassette case, the mode comes from the block, cast to
                    // CashUnitMode. A value with no member prints as its number.
                    parameterData.Add(string.Format("\tMode:\t{0}", (CashUnitMode)l9.Mode));
                    parameterData.Add(string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(l9.CurrentNotes)));
                    parameterData.Add(string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(l9.NotesStored)));
                    parameterData.Add(string.Format("\tStore Jam Errors:\t{0}", l9.StoreJamErrors));
                    parameterData.Add(string.Format("\tSetting Date:\t{0}", Encoding.ASCII.GetString(l9.SettingDate)));
                    parameterData.Add(string.Format("\tModule Setting:\t{0}", l9.ModuleSetting));
                    parameterData.Add("\tDenominations:");
                    for (int d = 0; d < l9.CassetteParameter.NumberOfDenominations; d++)
                    {
                        parameterData.Add(string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(l9.CassetteParameter.DenominationCode[d])));
                    }
                    parameterData.Add("\tContaining Notes:");
                    // Same stored-note helper and flag as the cassette case, so both render their
                    // note lists alike.
                    DecodetStoredNotes(l9.NotesInfo, ref parameterData, true);
                    break;
            }

            // The list always holds at least the block name; strError is returned through its ref
            // argument.
            return parameterData;
        }
    }
}
