/*
 * Turns one decoded GSR50 parameter block into indented, human-readable text lines for a
 * maintenance view. ExtractParameterDataGSR50 switches on the block's two-character name and reads
 * values from par.Elements by numeric index, or maps raw bytes onto model structures through
 * Utilities. Each value becomes a label/value line in a list that starts with the name. Some
 * blocks are re-read before printing: the AA counters choose another request layout from dCmd by
 * position code, and the J7–JD blocks wrap inner blocks that are rebuilt through dLevel and passed
 * to ExtractParameterData. The strCommand argument selects which fields of an A5 block are shown.
 * Any exception ends decoding quietly, and the lines gathered so far are returned.
 */
using System;
using L78 = BelvaNia.Models.GSR50.LX;
using L9A = BelvaNia.Models.GSR50.LX;
using LBC = BelvaNia.Models.GSR50.LX;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Messaging;
using System.ServiceProcess;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using BelvaNia.Models.CX25;
using BelvaNia.Models.GSR50;
using BelvaNia.ModelEnums.GSR50;
using DLib;

namespace BelvaNia
{
    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Returns the lines for one parameter, with par.Name as the first entry and every further
        /// line starting with a tab. strCommand only matters for an A5 block, where it picks the
        /// field set. dCmd is only used to fetch the alternative AA layouts. data is the raw block
        /// and is read directly by the AA, B-series, J4 and J5 cases, where the element view does
        /// not cover the whole payload. strError is written in this method only by the F0 case, but
        /// the nested ExtractParameterData calls in the J cases also receive it by reference.
        /// </summary>
        private List<string> ExtractParameterDataGSR50(string strCommand, DCommand dCmd, DParameter par, byte[] data,
            ref string strError)
        {
            // Filled in order and returned even when decoding stops part-way, because the outer
            // catch swallows the exception and control falls through to the return.
            var output = new List<string>();

            // Scratch slot for a cash unit position. A1 passes it to DecodeEscrowModeGSR50 by
            // reference, and the L-series cases set it only to get the enum's text for their
            // Position line.
            var bu = CashUnitPosition.None;
            // The invariant culture keeps the fixed-width timestamp parsing (yyyyMMdd, HHmmss,
            // yyMMddHHmmss) independent of the machine's regional settings.
            var enCul = System.Globalization.CultureInfo.InvariantCulture;
            // Cleared first, so the caller never gets back a value left over from an earlier call.
            // For every block except F0 (and blocks that nest one), the caller receives an empty
            // string.
            strError = string.Empty;

            // The name line is added before the try, so a block that fails on its very first field
            // still yields a one-line result naming it.
            output.Add(par.Name);
            try
            {
                // Each case addresses fields by their numeric element index within the block. Gaps
                // between the indexes a case uses are fields this method does not print; to show
                // another field, add a line with its index.
                switch (par.Name)
                {
                    case "A0":
                        {
                            // A0 has no field map here. Every element value is printed without a
                            // label, one per line, in the enumeration order of the Values
                            // collection.
                            foreach (var e in par.Elements.Values)
                            {
                                output.Add((string.Format("\t{0}", e.Value)));
                            }
                        }

                        break;
                    case "A1":
                        {
                            // A1 prints a fixed selection of elements: 1–7, 14–17, 27, 28, 30 and
                            // 31. Elements 8–13, 18–26 and 29 are not shown.
                            output.Add((string.Format("\tMax Unrecognized:\t{0}", par.Elements[1].Value)));
                            output.Add((string.Format("\tMax Denominations:\t{0}", par.Elements[2].Value)));
                            // Convert.ToBoolean turns any non-zero number into True, so a stored 2
                            // prints True just like 1. The same applies to the other flag fields
                            // in this method.
                            output.Add((string.Format("\tPick Retry:\t{0}", Convert.ToBoolean(par.Elements[3].Value))));
                            output.Add((string.Format("\tECB6 Mode:\t{0}", Convert.ToBoolean(par.Elements[4].Value))));
                            // bu and ra are reset just before the call because
                            // DecodeEscrowModeGSR50 fills both through ref parameters from the
                            // single byte in element 5. The next two lines print the decoded
                            // position and the recycle flag.
                            bu = CashUnitPosition.None;
                            var ra = false;
                            DecodeEscrowModeGSR50((byte) par.Elements[5].Value, ref bu, ref ra);
                            output.Add((string.Format("\tEscrow Position:\t{0}", bu)));
                            output.Add((string.Format("\tRecycle Escrow:\t{0}", ra)));
                            output.Add((string.Format("\tEscrow Capacity:\t{0}", par.Elements[6].Value)));
                            output.Add((string.Format("\tPolymer SkipLength:\t{0}", par.Elements[7].Value)));
                            // After element 7, A1 jumps to element 14. The remaining fields are
                            // printed as their stored values, without enum casts or byte
                            // reordering.
                            output.Add((string.Format("\tNumber Of Retries:\t{0}", par.Elements[14].Value)));
                            output.Add((string.Format("\tSanity Check:\t{0}", Convert.ToBoolean(par.Elements[15].Value))));
                            output.Add((string.Format("\tCheck Remaining Media:\t{0}", par.Elements[16].Value)));
                            output.Add((string.Format("\tDispense Control:\t{0}", par.Elements[17].Value)));
                            output.Add((string.Format("\tUSB Transmission Timeout:\t{0}", par.Elements[27].Value)));
                            output.Add((string.Format("\tNote Info Setting:\t{0}", par.Elements[28].Value)));
                            output.Add((string.Format("\tCashBox Storage Action:\t{0}", par.Elements[30].Value)));
                            output.Add((string.Format("\tAutorecovery Option:\t{0}", par.Elements[31].Value)));
                        }

                        break;
                    case "A2":
                        {
                            // The validation mode is stored as a number and cast to the
                            // ValidationMode enum. C# enum casts do not check range, so a value
                            // with no matching member prints as its plain number instead of
                            // failing.
                            output.Add((string.Format("\tValidation Mode:\t{0}", (ValidationMode) Convert.ToInt32(par.Elements[2].Value))));
                            // Element 3 packs two levels into one byte: the high nibble (shift
                            // right by 4) is the damaged level and the low nibble (mask 0x0F) is
                            // the not-clearly level. A stored 0x35 prints Damaged Detection 0x03
                            // and Not Clearly Detection 0x05.
                            output.Add((string.Format("\tDamaged Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) >> 4)));
                            output.Add((string.Format("\tNot Clearly Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) & 0x0F)));
                            output.Add((string.Format("\tValidate WC:\t{0}", (BelvaNia.ModelEnums.GSR50.DispenseValidationModeDL) Convert.ToInt32(par.Elements[4].Value))));
                            output.Add((string.Format("\tCounterfeit Detection:\t0x{0:X2}", (byte) par.Elements[5].Value)));
                            // Report Setting in element 13 is formatted with X2 directly from its
                            // boxed value. This formats as hex only while the stored value is an
                            // integer type.
                            output.Add((string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[13].Value)));
                            output.Add((string.Format("\tTurn On Timing Exit Slot:\t{0}", par.Elements[14].Value)));
                            output.Add((string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[15].Value)));
                            // The four destination fields at elements 17, 19, 20 and 21 each cast
                            // to their own GSR50 enum. An undefined code still prints, as its
                            // number.
                            output.Add((string.Format("\tUnRecognize Dest WC:\t{0}", (BelvaNia.ModelEnums.GSR50.UnrecognizedDestinationWC) Convert.ToInt32(par.Elements[17].Value))));
                            output.Add((string.Format("\tDamage Destination WC:\t{0}", (BelvaNia.ModelEnums.GSR50.DamageDestinationWC) Convert.ToInt32(par.Elements[19].Value))));
                            output.Add((string.Format("\tNot Clear Destination WC:\t{0}", (BelvaNia.ModelEnums.GSR50.NotClearDestinationWC) Convert.ToInt32(par.Elements[20].Value))));
                            output.Add((string.Format("\tCounterfeit Destination WC:\t{0}", (BelvaNia.ModelEnums.GSR50.CounterfeitDestinationWC) Convert.ToInt32(par.Elements[21].Value))));
                            // Feeding priorities start at element 24, and damage levels start at
                            // element 72 further down. Both helpers append straight into output,
                            // so their lines appear at exactly the point where each call sits.
                            DecodeFeedingPrioritiesGSR50(par, 24, ref output);
                            // Up to eight denomination/count pairs are stored three elements
                            // apart. Slot ru uses element 32+3·ru for the code and 33+3·ru for the
                            // count, so ru=0 reads 32/33 and ru=7 reads 53/54. The third element
                            // of each triple is not read in this loop.
                            for (var ru = 0; ru < 8; ru++)
                            {
                                // A slot is printed only when its code element holds a byte array
                                // and its count is non-zero, so empty slots produce no lines. The
                                // type test comes first and && short-circuits, so the ushort cast
                                // is only tried once the code element has passed.
                                if ((par.Elements[(uint) (32 + ru*3)].Value is byte[]) && (ushort) par.Elements[(uint) (33 + ru*3)].Value != 0)
                                {
                                    // The four code bytes are read into a uint with BitConverter
                                    // in host byte order and then passed through
                                    // Utilities.ReverseNumber before being shown in hex. The count
                                    // goes through the same ReverseNumber step, and the slot
                                    // number is printed one-based.
                                    var cul = BitConverter.ToUInt32((byte[]) par.Elements[(uint) (32 + ru*3)].Value, 0);
                                    output.Add((string.Format("\tDenom {0}:\t0x{1:X4}", ru + 1, Utilities.ReverseNumber(cul))));
                                    output.Add((string.Format("\tCount {0}:\t{1}", ru + 1, Utilities.ReverseNumber((ushort) par.Elements[(uint) (33 + ru*3)].Value))));
                                }
                            }
                            // The serial-number comparison setting is unboxed as a byte, so
                            // element 70 must hold a boxed byte or the cast throws and ends the
                            // decode.
                            output.Add((string.Format("\tCompare note SN:\t{0}", (byte) par.Elements[70].Value)));
                            DecodeDamageLevelsGSR50(par, 72, ref output);
                        }

                        break;
                    case "A5":
                        // Which settings of an A5 block are shown depends on the command it
                        // belongs to. A strCommand not listed here, including an empty one, leaves
                        // only the name line for this block.
                        switch (strCommand)
                        {
                            // BK shows the two exit-slot light timings (14, 15) and the return
                            // cassette specification byte from element 48 as two-digit hex.
                            case "BK":
                                output.Add((string.Format("\tTurn On Timing Exit Slot:\t{0}", par.Elements[14].Value)));
                                output.Add((string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[15].Value)));
                                output.Add((string.Format("\tReturn Cassette Specification:\t0x{0:X2}", (byte) par.Elements[48].Value)));
                                break;
                            // CL and IV share their first ten fields (elements 2–10), the storing
                            // priorities from element 31, the damage levels from element 66, the
                            // serial comparison byte at 89 and the denomination list. An edit to
                            // one case's copy of these lines is not picked up by the other.
                            case "CL":
                                output.Add((string.Format("\tValidation Mode:\t{0}", (ValidationMode) Convert.ToInt32(par.Elements[2].Value))));
                                output.Add((string.Format("\tDamaged Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) >> 4)));
                                output.Add((string.Format("\tNot Clearly Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) & 0x0F)));
                                // Here element 4 is shown as a Direct Deposit flag, while the A2
                                // case shows element 4 as a dispense validation enum. What an
                                // index means depends on the block name and command being decoded.
                                output.Add((string.Format("\tDirect Deposit:\t{0}", Convert.ToBoolean(par.Elements[4].Value))));
                                output.Add((string.Format("\tCounterfeit Detection:\t0x{0:X2}", (byte) par.Elements[5].Value)));
                                // Max notes and the insertion timer (elements 6 and 7) print their
                                // stored values. Report Setting moves to element 8 in this layout,
                                // compared with 13 in A2.
                                output.Add((string.Format("\tMax Notes In:\t{0}", par.Elements[6].Value)));
                                output.Add((string.Format("\tInsertionTimer:\t{0}", par.Elements[7].Value)));
                                output.Add((string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[8].Value)));
                                // Elements 9 and 10 are cast to the receipt destination and
                                // cassette-full destination enums; undefined codes print as
                                // numbers.
                                output.Add((string.Format("\tStorage Operation Destination:\t{0}", (BelvaNia.ModelEnums.GSR50.ReceiptOperationDestinations) Convert.ToInt32(par.Elements[9].Value))));
                                output.Add((string.Format("\tTransport Destination On Exclusive Cassette Full:\t{0}", (BelvaNia.ModelEnums.GSR50.CassetteFullDestinations) Convert.ToInt32(par.Elements[10].Value))));
                                // Storing priorities start at element 31 and damage levels at
                                // element 66 for CL, IV and S1 alike. Both helpers write into
                                // output in the order of these calls.
                                DecodeStoringPrioritiesGSR50(par, 31, ref output);
                                DecodeDamageLevelsGSR50(par, 66, ref output);
                                output.Add((string.Format("\tCompare note SN:\t{0}", (byte) par.Elements[89].Value)));
                                // The acceptable denomination count in element 91 is printed and
                                // also tells DecodeAcceptableDenominations how many codes to read,
                                // starting at element 92. CL, IV and S1 pass false as the last
                                // argument.
                                output.Add((string.Format("\tAcceptable Denominations:\t{0}", par.Elements[91].Value)));
                                DecodeAcceptableDenominations(par, 92, Convert.ToUInt32(par.Elements[91].Value), ref output, false);
                                break;
                            // IV adds to the CL fields: the entry and exit slot light settings
                            // (11–15), the cash box store interval in element 22, and four
                            // IV-specific destination enums at 24, 26, 27 and 28.
                            case "IV":
                                output.Add((string.Format("\tValidation Mode:\t{0}", (ValidationMode) Convert.ToInt32(par.Elements[2].Value))));
                                output.Add((string.Format("\tDamaged Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) >> 4)));
                                output.Add((string.Format("\tNot Clearly Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) & 0x0F)));
                                output.Add((string.Format("\tDirect Deposit:\t{0}", Convert.ToBoolean(par.Elements[4].Value))));
                                output.Add((string.Format("\tCounterfeit Detection:\t0x{0:X2}", (byte) par.Elements[5].Value)));
                                output.Add((string.Format("\tMax Notes In:\t{0}", par.Elements[6].Value)));
                                output.Add((string.Format("\tInsertionTimer:\t{0}", par.Elements[7].Value)));
                                output.Add((string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[8].Value)));
                                output.Add((string.Format("\tStorage Operation Destination:\t{0}", (BelvaNia.ModelEnums.GSR50.ReceiptOperationDestinations) Convert.ToInt32(par.Elements[9].Value))));
                                output.Add((string.Format("\tTransport Destination On Exclusive Cassette Full:\t{0}", (BelvaNia.ModelEnums.GSR50.CassetteFullDestinations) Convert.ToInt32(par.Elements[10].Value))));
                                output.Add((string.Format("\tTurn On Entry Slot Landing:\t{0}", par.Elements[11].Value)));
                                output.Add((string.Format("\tTurn On Entry Slot Blinking:\t{0}", par.Elements[12].Value)));
                                output.Add((string.Format("\tLanding Pattern Update Interval:\t{0}", par.Elements[13].Value)));
                                output.Add((string.Format("\tTurn On Timing Exit Slot:\t{0}", par.Elements[14].Value)));
                                output.Add((string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[15].Value)));
                                output.Add((string.Format("\tCashBox Store Interval IV:\t{0}", par.Elements[22].Value)));
                                output.Add((string.Format("\tUnRecognizeDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.UnrecognizedDestinationIV) Convert.ToInt32(par.Elements[24].Value))));
                                output.Add((string.Format("\tDamagedDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.DamageDestinationIV) Convert.ToInt32(par.Elements[26].Value))));
                                output.Add((string.Format("\tNotClearlyDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.NotClearDestinationIV) Convert.ToInt32(par.Elements[27].Value))));
                                output.Add((string.Format("\tCounterfeitDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.CounterfeitDestinationIV) Convert.ToInt32(par.Elements[28].Value))));
                                DecodeStoringPrioritiesGSR50(par, 31, ref output);
                                DecodeDamageLevelsGSR50(par, 66, ref output);
                                output.Add((string.Format("\tCompare note SN:\t{0}", (byte) par.Elements[89].Value)));
                                // IV converts the element-91 count to uint before printing it,
                                // while CL and S1 print the element's value directly. The shown
                                // number is the same either way.
                                output.Add((string.Format("\tAcceptable Denominations:\t{0}", Convert.ToUInt32(par.Elements[91].Value))));
                                DecodeAcceptableDenominations(par, 92, Convert.ToUInt32(par.Elements[91].Value), ref output, false);
                                break;
                            // JR prints element 39 negated, so a stored 0 reads as Return Notes On
                            // Jam Reset True and any non-zero value reads as False. Element 44 is
                            // shown as stored.
                            case "JR":
                                output.Add((string.Format("\tTurn On Timing Exit Slot:\t{0}", par.Elements[14].Value)));
                                output.Add((string.Format("\tFlicker Interval Exit Slot:\t{0}", par.Elements[15].Value)));
                                output.Add((string.Format("\tReturn Notes On Jam Reset:\t{0}", !Convert.ToBoolean(par.Elements[39].Value))));
                                output.Add((string.Format("\tPerform Partial Reset:\t{0}", Convert.ToBoolean(par.Elements[44].Value))));
                                // The degraded operation and return cassette settings (47, 48) are
                                // unboxed as bytes and shown as two hex digits, leaving their bit
                                // meanings to the reader.
                                output.Add((string.Format("\tDegraded Operation Setting:\t0x{0:X2}", (byte) par.Elements[47].Value)));
                                output.Add((string.Format("\tReturn Cassette Specification:\t0x{0:X2}", (byte) par.Elements[48].Value)));
                                break;
                            // MR shows the partial reset flag and three setting bytes (45–47) as
                            // two-digit hex. Elements 46 and 47 overlap with the JR selection.
                            case "MR":
                                output.Add((string.Format("\tPerform Partial Reset:\t{0}", Convert.ToBoolean(par.Elements[44].Value))));
                                output.Add((string.Format("\tMechanical Error Mask:\t0x{0:X2}", (byte) par.Elements[45].Value)));
                                output.Add((string.Format("\tModule Set Check:\t0x{0:X2}", (byte) par.Elements[46].Value)));
                                output.Add((string.Format("\tDegraded Operation Setting:\t0x{0:X2}", (byte) par.Elements[47].Value)));
                                break;
                            // S1 shares elements 2–5 and 8 with CL, then adds its own fields: a
                            // two-byte note count from element 17, the loading cassette in 18, a
                            // stop flag in 19, and S1-specific destination enums at 24–28.
                            case "S1":
                                output.Add((string.Format("\tValidation Mode:\t{0}", (ValidationMode) Convert.ToInt32(par.Elements[2].Value))));
                                output.Add((string.Format("\tDamaged Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) >> 4)));
                                output.Add((string.Format("\tNot Clearly Detection:\t0x{0:X2}", ((byte) par.Elements[3].Value) & 0x0F)));
                                output.Add((string.Format("\tDirect Deposit:\t{0}", Convert.ToBoolean(par.Elements[4].Value))));
                                output.Add((string.Format("\tCounterfeit Detection:\t0x{0:X2}", (byte) par.Elements[5].Value)));
                                output.Add((string.Format("\tReport Setting:\t0x{0:X2}", par.Elements[8].Value)));
                                // Element 17 is a raw two-byte array here. It is read as UInt16 in
                                // host order and then passed through ReverseNumber, the same
                                // pattern used for the A6 counts.
                                output.Add((string.Format("\tReplenishment Note Count:\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[17].Value, 0)))));
                                output.Add((string.Format("\tLoading Cassette Number:\t{0}", par.Elements[18].Value)));
                                output.Add((string.Format("\tStop After Note in Cash Box:\t{0}", Convert.ToBoolean(par.Elements[19].Value))));
                                output.Add((string.Format("\tUnRecognizeDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.UnrecognizedDestinationS1) Convert.ToInt32(par.Elements[24].Value))));
                                output.Add((string.Format("\tDamagedDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.DamageDestinationS1) Convert.ToInt32(par.Elements[26].Value))));
                                output.Add((string.Format("\tNotClearlyDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.NotClearDestinationS1) Convert.ToInt32(par.Elements[27].Value))));
                                output.Add((string.Format("\tCounterfeitDestIV:\t{0}", (BelvaNia.ModelEnums.GSR50.CounterfeitDestinationS1) Convert.ToInt32(par.Elements[28].Value))));
                                DecodeStoringPrioritiesGSR50(par, 31, ref output);
                                // The replenishment method from element 40 is printed between the
                                // storing priorities and the damage levels, following the order of
                                // the calls rather than grouping with the other S1 fields.
                                output.Add((string.Format("\tReplenishment Method:\t{0}", (BelvaNia.ModelEnums.GSR50.ReplenishmentMethods) Convert.ToInt32(par.Elements[40].Value))));
                                DecodeDamageLevelsGSR50(par, 66, ref output);
                                output.Add((string.Format("\tCompare note SN:\t{0}", (byte) par.Elements[89].Value)));
                                output.Add((string.Format("\tAcceptable Denominations:\t{0}", par.Elements[91].Value)));
                                DecodeAcceptableDenominations(par, 92, Convert.ToUInt32(par.Elements[91].Value), ref output, false);
                                break;
                            // SG shows only elements 42 and 43, printed as stored.
                            case "SG":
                                output.Add((string.Format("\tNote Category:\t{0}", par.Elements[42].Value)));
                                output.Add((string.Format("\tNote Index:\t{0}", par.Elements[43].Value)));
                                break;
                            case "W1":
                                // W1 gets its validation mode through Enum.Parse on the value's
                                // text instead of a numeric cast. Enum.Parse accepts either a
                                // member name or a numeric string, and throws on anything else,
                                // which ends the decode through the outer catch.
                                output.Add((string.Format("\tValidation Mode:\t{0}", (ValidationMode) Enum.Parse(typeof (ValidationMode), par.Elements[2].Value.ToString()))));
                                // The notes-to-extract count is unboxed as ushort, so element 20
                                // must hold a boxed ushort exactly; a value of any other boxed
                                // type makes the cast throw.
                                output.Add((string.Format("\tNotes To Extract:\t{0}", Utilities.ReverseNumber((ushort) par.Elements[20].Value))));
                                output.Add((string.Format("\tWithdraw Mask 1:\t0x{0:X2}", par.Elements[21].Value)));
                                // The two withdraw masks sit far apart, at elements 21 and 51, and
                                // are printed with the X2 hex format.
                                output.Add((string.Format("\tWithdraw Mask 2:\t0x{0:X2}", par.Elements[51].Value)));
                                break;
                        }

                        break;
                    case "A6":
                        {
                            // A6 pairs each update flag with a count 16 elements later. Flags 1–6,
                            // 11 and 12 match counts 17–22, 27 and 28, so Stacker1F uses 1/17 and
                            // ExceptBox2 uses 12/28.
                            output.Add((string.Format("\tUpdate Stacker1F:\t{0}", Convert.ToBoolean(par.Elements[1].Value))));
                            output.Add((string.Format("\tUpdate Stacker1R:\t{0}", Convert.ToBoolean(par.Elements[2].Value))));
                            output.Add((string.Format("\tUpdate Stacker2F:\t{0}", Convert.ToBoolean(par.Elements[3].Value))));
                            output.Add((string.Format("\tUpdate Stacker2R:\t{0}", Convert.ToBoolean(par.Elements[4].Value))));
                            output.Add((string.Format("\tUpdate Stacker3F:\t{0}", Convert.ToBoolean(par.Elements[5].Value))));
                            output.Add((string.Format("\tUpdate Stacker3R:\t{0}", Convert.ToBoolean(par.Elements[6].Value))));
                            output.Add((string.Format("\tUpdate ExceptBox1:\t{0}", Convert.ToBoolean(par.Elements[11].Value))));
                            output.Add((string.Format("\tUpdate ExceptBox2:\t{0}", Convert.ToBoolean(par.Elements[12].Value))));
                            // Each count is a two-byte array converted with BitConverter.ToUInt16
                            // in host order and then passed through ReverseNumber before printing.
                            output.Add((string.Format("\tCount for Stacker1F:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[17].Value, 0)))));
                            output.Add((string.Format("\tCount for Stacker1R:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[18].Value, 0)))));
                            output.Add((string.Format("\tCount for Stacker2F:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[19].Value, 0)))));
                            output.Add((string.Format("\tCount for Stacker2R:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[20].Value, 0)))));
                            output.Add((string.Format("\tCount for Stacker3F:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[21].Value, 0)))));
                            output.Add((string.Format("\tCount for Stacker3R:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[22].Value, 0)))));
                            output.Add((string.Format("\tCount for ExceptBox1:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[27].Value, 0)))));
                            output.Add((string.Format("\tCount for ExceptBox2:\t{0}",
                                Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[28].Value, 0)))));
                        }

                        break;
                    case "AA":
                        // The position code in element 1 picks one of four layouts. Codes 1–12, 23
                        // and 25 use the current block. Codes 0, 13–22, 24, 26–29 and 32 re-read
                        // data as AA2829. Codes 30, 31 and 33 use AA3031, and 34–36 use AA3436.
                        // Any other code leaves only the name line.
                        if (((((byte) par.Elements[1].Value > 0) && ((byte) par.Elements[1].Value <= 12)) || ((byte) par.Elements[1].Value == 23)) ||
                            ((byte) par.Elements[1].Value == 25))
                        {
                            // Only codes from the first range reach this switch, and each has its
                            // own label. Code 23 is Cassette3 and code 25 is CashBox3, which sit
                            // outside the 1–12 run.
                            switch ((byte) par.Elements[1].Value)
                            {
                                case 1:
                                    output.Add("\tPosition: Stacker1F");
                                    break;

                                case 2:
                                    output.Add("\tPosition: Stacker1R");
                                    break;

                                case 3:
                                    output.Add("\tPosition: Stacker2F");
                                    break;

                                case 4:
                                    output.Add("\tPosition: Stacker2R");
                                    break;

                                case 5:
                                    output.Add("\tPosition: Stacker3F");
                                    break;

                                case 6:
                                    output.Add("\tPosition: Stacker3R");
                                    break;

                                case 7:
                                    output.Add("\tPosition: Cassette1");
                                    break;

                                case 8:
                                    output.Add("\tPosition: Cassette2");
                                    break;

                                case 9:
                                    output.Add("\tPosition: CashBox1");
                                    break;

                                case 10:
                                    output.Add("\tPosition: CashBox2");
                                    break;

                                case 11:
                                    output.Add("\tPosition: ExceptBox1");
                                    break;

                                case 12:
                                    output.Add("\tPosition: ExceptBox2");
                                    break;

                                case 23:
                                    output.Add("\tPosition: Cassette3");
                                    break;

                                case 25:
                                    output.Add("\tPosition: CashBox3");
                                    break;
                            }

                            // The eight counters in elements 3–10 are each unboxed as uint and
                            // passed through ReverseNumber. An element holding another boxed type
                            // makes the cast throw and stops the decode.
                            output.Add((string.Format("\tDispensed Count:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[3].Value))));
                            output.Add((string.Format("\tCash In Count:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[4].Value))));
                            output.Add((string.Format("\tMechanical Errors:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[5].Value))));
                            output.Add((string.Format("\tStore Jam Errors:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[6].Value))));
                            output.Add((string.Format("\tFeed Jam Errors:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[7].Value))));
                            output.Add((string.Format("\tInvalid Feeds:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[8].Value))));
                            output.Add((string.Format("\tPick Retries:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[9].Value))));
                            output.Add((string.Format("\tDegraded Operations:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[10].Value))));
                            // Status and mode are numeric codes cast to CashUnitStatus and
                            // CashUnitMode; an undefined code prints as its number.
                            output.Add((string.Format("\tCash Unit Status:\t{0}", (CashUnitStatus) Convert.ToInt32(par.Elements[15].Value))));
                            output.Add((string.Format("\tCash Unit Mode:\t{0}", (CashUnitMode) Convert.ToInt32(par.Elements[16].Value))));


                            // The setting date in element 12 is parsed only when the settings
                            // count in element 13 is non-zero, so a zero count skips the parse
                            // entirely. The string must match yyMMddHHmmss exactly, and it is
                            // reprinted as MM/dd/yyyy HH:mm:ss.
                            if (Utilities.ReverseNumber((uint) par.Elements[13].Value) != 0)
                            {
                               output.Add((string.Format("\tSetting Date:\t{0}",
                                                          DateTime.ParseExact(
                                                                              (string) par.Elements[12].Value,
                                                                              "yyMMddHHmmss",
                                                                              CultureInfo.InvariantCulture).
                                               ToString("MM/dd/yyyy HH:mm:ss"))));
                            }

                            output.Add((string.Format("\tNumber Of Settings:\t{0}",
                                Utilities.ReverseNumber((uint) par.Elements[13].Value))));
                            // The three totals in elements 14, 18 and 19 are printed as stored,
                            // without the ReverseNumber step used for the counters above.
                            output.Add((string.Format("\tDegraded Operations Total:\t{0}", par.Elements[14].Value)));
                            output.Add((string.Format("\tMotor Activations:\t{0}", par.Elements[18].Value)));
                            output.Add((string.Format("\tSolenoid Operations:\t{0}", par.Elements[19].Value)));
                        }
                        else if (((byte) par.Elements[1].Value <= 29) || ((byte) par.Elements[1].Value == 32))
                        {
                            // For these codes the block is rebuilt from the raw data using the
                            // AA2829 request layout taken from dCmd. From here on par refers to
                            // that parameter, and the position code is read again from its element
                            // 1.
                            par = dCmd.requestParams["AA2829"];
                            par.FromBytes(data);
                            switch ((byte) par.Elements[1].Value)
                            {
                                case 28:
                                    output.Add("\tPosition: Cassette1");
                                    break;
                                case 29:
                                    output.Add("\tPosition: Cassette2");
                                    break;
                                case 32:
                                    output.Add("\tPosition: Cassette3");
                                    break;
                            }
                            // Element 2 is printed negated, so a stored 0 shows Clear Pick Count
                            // True.
                            output.Add((string.Format("\tClear Pick Count:\t{0}", !Convert.ToBoolean(par.Elements[2].Value))));
                            // When element 139 holds a denomination count, code di comes from
                            // element 140+di and its count from element 7+di. Entry 0 therefore
                            // pairs 140 with 7, and entry 2 pairs 142 with 9. With no
                            // denominations, element 7 is shown as a single two-byte note count
                            // instead.
                            if ((byte) par.Elements[139].Value != 0)
                            {
                                output.Add((string.Format("\tDenominations:\t{0}", par.Elements[139].Value)));
                                // The loop bound is converted from element 139 on every pass. The
                                // int index compares against the uint bound after both widen to
                                // long, so there is no sign issue.
                                for (var di = 0; di < Convert.ToUInt32(par.Elements[139].Value); di++)
                                {
                                    // Each code is read as a uint in host order, passed through
                                    // ReverseNumber and printed as at least four hex digits,
                                    // followed by the count element's value as stored.
                                    output.Add((string.Format("\t\t0x{0:X4} - {1}", Utilities.ReverseNumber(BitConverter.ToUInt32((byte[]) par.Elements[(uint) (140 + di)].Value, 0)),
                                        par.Elements[(uint) (7 + di)].Value)));
                                }
                            }
                            else
                            {
                                // The no-denomination fallback reads element 7 as two bytes, in
                                // host order, and passes the result through ReverseNumber.
                                output.Add((string.Format("\tNote Count:\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[7].Value, 0)))));
                            }
                        }
                        else if (((byte) par.Elements[1].Value <= 31) || ((byte) par.Elements[1].Value == 33))
                        {
                            // Codes 30, 31 and 33 re-read data with the AA3031 layout. This case
                            // reads it as four count tables starting at elements 6, 134, 262 and
                            // 390, a code list from element 520, and the list length in element
                            // 519.
                            par = dCmd.requestParams["AA3031"];
                            par.FromBytes(data);
                            switch ((byte) par.Elements[1].Value)
                            {
                                case 30:
                                    output.Add("\tPosition: CashBox1");
                                    break;
                                case 31:
                                    output.Add("\tPosition: CashBox2");
                                    break;
                                case 33:
                                    output.Add("\tPosition: CashBox3");
                                    break;
                            }
                            // denomCount from element 519 bounds all four loops, so every table
                            // prints the same number of rows with codes from the same elements.
                            var denomCount = Convert.ToUInt32(par.Elements[519].Value);
                            var unrecognizedBytes = (byte[]) par.Elements[3].Value;
                            // Array.Reverse flips the two bytes before BitConverter.ToInt16 reads
                            // them in host order; on a little-endian machine the stored bytes 00
                            // 05 become 5. This count is signed, unlike the unsigned table counts
                            // below.
                            Array.Reverse(unrecognizedBytes);
                            output.Add((string.Format("\tUnrecognized Notes:\t{0}", BitConverter.ToInt16(unrecognizedBytes, 0))));
                            output.Add("\tGenuine Notes:");
                            // Each genuine row pairs code element 520+di with count element 6+di.
                            // With denomCount 3 it reads codes 520–522 and counts 6–8.
                            for (uint di = 0; di < denomCount; di++)
                            {
                                // The code array is reversed in place before BitConverter.ToUInt32
                                // reads it, and the code is shown as eight hex digits.
                                var codeBytes = (byte[]) par.Elements[520 + di].Value;
                                Array.Reverse(codeBytes);
                                output.Add((string.Format("\t\t0x{0:X8} - {1}", BitConverter.ToUInt32(codeBytes, 0),
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[6 + di].Value, 0)))));
                            }
                            // The damaged, not-clearly and counterfeit tables start at elements
                            // 134, 262 and 390, 128 elements apart. Each reads its code from
                            // element 520+di and has no Array.Reverse call of its own.
                            output.Add("\tDamaged Notes:");
                            for (uint di = 0; di < denomCount; di++)
                            {
                                var codeBytes = (byte[]) par.Elements[520 + di].Value;
                                output.Add((string.Format("\t\t0x{0:X8} - {1}", BitConverter.ToUInt32(codeBytes, 0),
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[134 + di].Value, 0)))));
                            }
                            output.Add("\tNot Clearly Notes:");
                            for (uint di = 0; di < denomCount; di++)
                            {
                                var codeBytes = (byte[]) par.Elements[520 + di].Value;
                                output.Add((string.Format("\t\t0x{0:X8} - {1}", BitConverter.ToUInt32(codeBytes, 0),
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[262 + di].Value, 0)))));
                            }
                            output.Add("\tCounterfeit Notes:");
                            for (uint di = 0; di < denomCount; di++)
                            {
                                var codeBytes = (byte[]) par.Elements[520 + di].Value;
                                output.Add((string.Format("\t\t0x{0:X8} - {1}", BitConverter.ToUInt32(codeBytes, 0),
                                    Utilities.ReverseNumber(BitConverter.ToUInt16((byte[]) par.Elements[390 + di].Value, 0)))));
                            }
                        }
                        else if ((byte) par.Elements[1].Value <= 36)
                        {
                            // Codes 34–36 re-read data with the AA3436 layout. This case prints
                            // elements 3 and 4 as Deleted and Added, followed by a list of codes
                            // taken straight from the raw bytes.
                            par = dCmd.requestParams["AA3436"];
                            par.FromBytes(data);
                            switch ((byte) par.Elements[1].Value)
                            {
                                case 34:
                                    output.Add("\tPosition: CashBox1");
                                    break;
                                case 35:
                                    output.Add("\tPosition: CashBox2");
                                    break;
                                case 36:
                                    output.Add("\tPosition: CashBox3");
                                    break;
                            }
                            output.Add((string.Format("\tDeleted:\t{0}", par.Elements[3].Value)));
                            output.Add((string.Format("\tAdded:\t{0}", par.Elements[4].Value)));
                            // Bytes after the first four are read as packed uint codes. Sixteen
                            // bytes of data leave 12 bytes and three codes, and leftover bytes
                            // beyond a multiple of four are not counted. Data of four bytes or
                            // fewer prints no list.
                            if (data.Length > 4)
                            {
                                // The copy starts at byte offset 4 so the mapped array begins at
                                // the first code. Its length decides how many whole uints are
                                // requested.
                                var eka = new byte[(data.Length - 4)];
                                Buffer.BlockCopy(data, 4, eka, 0, (data.Length - 4));
                                var fab = Utilities.BytesToStructureArray<uint>(eka, 0, (eka.Length/4));
                                for (var ru = 0; ru < fab.Length; ru++)
                                {
                                    var yz = fab[ru];
                                    // Each code is passed through ReverseNumber and printed in hex
                                    // without zero padding, unlike the eight-digit codes
                                    // elsewhere.
                                    output.Add((string.Format("\t\t0x{0:X}", Utilities.ReverseNumber(yz))));
                                }
                            }
                        }
                        break;
                    case "B0":
                        // A B0 block with a denomination count of zero in element 4 prints nothing
                        // but its name.
                        if ((byte) par.Elements[4].Value != 0)
                        {
                            output.Add((string.Format("\tDenominations:\t{0}", par.Elements[4].Value)));
                            // If the element view holds enough entries for the announced count
                            // (count ≤ Elements.Count − 4), codes are read from element 5 onward.
                            // Otherwise they are read straight from the raw data at byte offset 4.
                            // With 20 elements, a count of 16 uses the elements and 17 falls back
                            // to the bytes.
                            if ((Convert.ToUInt32(par.Elements[4].Value) <= (par.Elements.Count - 4)))
                            {
                                // B0 is the only caller in this method that passes true as the
                                // last argument to DecodeAcceptableDenominations; the A5, B1–BE
                                // and I3 cases pass false.
                                DecodeAcceptableDenominations(par, 5, Convert.ToUInt32(par.Elements[4].Value), ref output, true);
                            }
                            else
                            {
                                // Fallback path: the count from element 4 sets how many uints are
                                // mapped from data starting at byte 4. Each one is passed through
                                // ReverseNumber and shown as eight hex digits.
                                var bab = Utilities.BytesToStructureArray<uint>(data, 4, Convert.ToInt32(par.Elements[4].Value));
                                for (var eo = 0; eo < bab.Length; eo++)
                                {
                                    var co = bab[eo];
                                    output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(co))));
                                }
                            }
                        }

                        break;
                    // B1 through BE share one decoder. Unlike B0, they require a non-zero category
                    // in element 1 instead of a non-zero count, and they print that category
                    // first.
                    case "B1":
                    case "B2":
                    case "B3":
                    case "B4":
                    case "B5":
                    case "B6":
                    case "B7":
                    case "B8":
                    case "B9":
                    case "BA":
                    case "BB":
                    case "BC":
                    case "BD":
                    case "BE":
                        if ((byte) par.Elements[1].Value != 0)
                        {
                            output.Add((string.Format("\tCategory:\t{0}", par.Elements[1].Value)));
                            output.Add((string.Format("\tDenominations:\t{0}", par.Elements[4].Value)));
                            // Same element-count test and raw-data fallback as B0, so a list
                            // longer than the element view is still printed from data.
                            if ((Convert.ToUInt32(par.Elements[4].Value) <= (par.Elements.Count - 4)))
                            {
                                DecodeAcceptableDenominations(par, 5, Convert.ToUInt32(par.Elements[4].Value), ref output, false);
                            }
                            else
                            {
                                // The count comes from element 4 and the codes from data starting
                                // at byte 4, as in B0's fallback.
                                var dab = Utilities.BytesToStructureArray<uint>(data, 4, Convert.ToInt32(par.Elements[4].Value));
                                for (var eo = 0; eo < dab.Length; eo++)
                                {
                                    var epa = dab[eo];
                                    output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(epa))));
                                }
                            }
                        }

                        break;
                    // F0 prints the end code and send factor, then builds an error string only
                    // when the end code is the text E.
                    case "F0":
                        {
                            output.Add((string.Format("\tEnd Code:\t{0}", par.Elements[1].Value)));
                            output.Add((string.Format("\tSend Factor:\t{0}", par.Elements[2].Value)));
                            // The comparison uses the value's text, so any boxed value whose
                            // ToString gives E matches, whatever its underlying type.
                            if (par.Elements[1].Value.ToString().Equals("E"))
                            {
                                // The error string joins the first two bytes of element 4 as ASCII
                                // with bytes 2 and 3 as two-digit hex, so bytes 41 42 01 2F become
                                // AB012F. It goes to strError for the caller and is also printed
                                // on the next line. When the end code is not E, both stay empty.
                                strError = string.Format("{0}{1:X2}{2:X2}",
                                    Encoding.ASCII.GetString((byte[]) par.Elements[4].Value).Substring(0, 2),
                                    ((byte[]) par.Elements[4].Value)[2], ((byte[]) par.Elements[4].Value)[3]);
                            }
                            output.Add((string.Format("\tError Code:\t{0}", strError)));
                            // Raw byte fields are shown with BitConverter.ToString, with its
                            // dashes replaced by spaces, so the bytes 01 and A0 print as 01 A0.
                            output.Add((string.Format("\tError Address:\t{0}", BitConverter.ToString((byte[]) par.Elements[5].Value).Replace("-", " "))));
                            // The category byte is formatted as two uppercase hex digits and used
                            // as the key into errorCategories, so 0x0A looks up 0A. A key with no
                            // entry prints only the code.
                            var ga = ((byte) par.Elements[6].Value).ToString("X2");
                            var gb = errorCategories.ContainsKey(ga) ? errorCategories[ga] : string.Empty;
                            output.Add((string.Format("\tError Category:\t{0}    {1}", ga, gb)));
                            output.Add((string.Format("\tNear End:\t{0}", BitConverter.ToString((byte[]) par.Elements[8].Value).Replace("-", " "))));
                            output.Add((string.Format("\tMedia Remaining:\t{0}", BitConverter.ToString((byte[]) par.Elements[9].Value).Replace("-", " "))));
                            output.Add((string.Format("\tModule Status:\t{0}", BitConverter.ToString((byte[]) par.Elements[10].Value).Replace("-", " "))));
                            output.Add((string.Format("\tEnd Status:\t{0}", BitConverter.ToString((byte[]) par.Elements[11].Value).Replace("-", " "))));
                            output.Add((string.Format("\tNumber of Notes:\t{0}", BitConverter.ToString((byte[]) par.Elements[12].Value).Replace("-", " "))));
                            // Program Structure in element 14 is printed with its own ToString,
                            // while the neighbouring structure and status fields are byte arrays
                            // shown as spaced hex.
                            output.Add((string.Format("\tProgram Structure:\t{0}", par.Elements[14].Value)));
                            output.Add((string.Format("\tMechanical Structure:\t{0}", BitConverter.ToString((byte[]) par.Elements[15].Value).Replace("-", " "))));
                            output.Add((string.Format("\tFirmware Status:\t{0}", BitConverter.ToString((byte[]) par.Elements[16].Value).Replace("-", " "))));
                            output.Add((string.Format("\tVarious:\t{0}", BitConverter.ToString((byte[]) par.Elements[17].Value).Replace("-", " "))));
                            output.Add((string.Format("\tMaintenance:\t{0}", BitConverter.ToString((byte[]) par.Elements[19].Value).Replace("-", " "))));
                            output.Add((string.Format("\tI/O:\t{0}", BitConverter.ToString((byte[]) par.Elements[20].Value).Replace("-", " "))));
                        }

                        break;
                    case "F1":
                        // F1 maps the byte array in element 0 through
                        // Utilities.BytesToStructure<F1>, so field positions come from that layout
                        // rather than from element indexes.
                        var ga1 = Utilities.BytesToStructure<F1>((byte[]) par.Elements[0].Value, 0);
                        // The last command is shown as ASCII text and the error code as hex with
                        // no separators, unlike the space-separated dumps after it.
                        output.Add((string.Format("\tLast Command:\t{0}", Encoding.ASCII.GetString(ga1.CommandCode))));
                        output.Add((string.Format("\tError Code:\t{0}", BitConverter.ToString(ga1.ErrorCode).Replace("-", ""))));
                        output.Add((string.Format("\tMaintenance:\t{0}", BitConverter.ToString(ga1.MaintenanceRequest).Replace("-", " "))));
                        output.Add((string.Format("\tI/O:\t{0}", BitConverter.ToString(ga1.IOData).Replace("-", " "))));
                        // The cash status section is skipped when CashStatus is null. Otherwise
                        // twelve entries are mapped from it.
                        if (ga1.CashStatus != null)
                        {
                            output.Add("\tCash Status");
                            var gc = Utilities.BytesToStructureArray<CASH_STATUS_FORMAT>(ga1.CashStatus, 0, 12);
                            for (var gd = 0; gd < gc.Length; gd++)
                            {
                                // Entry gd is labelled with unitPositions[gd], so the labels and
                                // the twelve status entries are matched purely by index. The code
                                // and count are passed through ReverseNumber, and the near-end
                                // status is printed as stored.
                                output.Add((string.Format("\t\t{0}", unitPositions[gd])));
                                output.Add((string.Format("\t\t\tDenomination Code:\t0x{0:X8}", Utilities.ReverseNumber(BitConverter.ToUInt32(gc[gd].bDenominationCode, 0)))));
                                output.Add((string.Format("\t\t\tNote Count:\t{0}", Utilities.ReverseNumber(BitConverter.ToUInt16(gc[gd].bCurrenctCount, 0)))));
                                output.Add((string.Format("\t\t\tNear End:\t{0}", gc[gd].bNearEndStstus)));
                            }
                        }
                        break;
                    case "FE":
                        {
                            // Element 2 is the number of records packed into element 3; zero
                            // prints nothing beyond the name.
                            var ge = (byte) par.Elements[2].Value;
                            if (ge > 0)
                            {
                                // That many records are mapped through
                                // BytesToStructureArray<Models.GSR50.FE> from the start of element
                                // 3's bytes.
                                var gf = Utilities.BytesToStructureArray<Models.GSR50.FE>((byte[]) par.Elements[3].Value, 0, ge);
                                for (var gg = 0; gg < gf.Length; gg++)
                                {
                                    var fe = gf[gg];
                                    var ga = fe.ErrorCategory.ToString("X2");
                                    var gb = errorCategories.ContainsKey(ga) ? errorCategories[ga] : string.Empty;
                                    // Each record shows its two-byte error code as four hex digits
                                    // after ReverseNumber, then the category in hex and its
                                    // description from errorCategories, which is blank when the
                                    // category is unknown.
                                    output.Add((string.Format("\t0x{0:X4}\t{1}    {2}", Utilities.ReverseNumber(BitConverter.ToUInt16(fe.ErrorCode, 0)), ga, gb)));
                                }
                            }
                        }

                        break;
                    case "FT":
                        // The block's serialized length decides the layout. If it equals
                        // Marshal.SizeOf of Models.GSR50.FT, the short form is used; any other
                        // length is mapped as FT2, whose branch adds thickness and length
                        // readings. ToBytes is called again to produce the bytes that are mapped.
                        if (par.ToBytes().Length == Marshal.SizeOf(typeof (Models.GSR50.FT)))
                        {
                            var gg = Utilities.BytesToStructure<Models.GSR50.FT>(par.ToBytes(), 0);
                            // Location, category and orientation are numeric codes cast to
                            // NoteLocation, ProcessedNoteCategory and NoteDirection; an undefined
                            // value prints as its number.
                            output.Add((string.Format("\tFeeding Location:\t{0}", (NoteLocation) gg.FeedingLocation)));
                            output.Add((string.Format("\tDestination:\t{0}", (NoteLocation) gg.Destination)));
                            output.Add((string.Format("\tNote Category:\t{0}", (ProcessedNoteCategory) gg.NoteCategory)));
                            output.Add((string.Format("\tNote Direction:\t{0}", (NoteDirection) gg.Orientation)));
                            output.Add((string.Format("\tNote ID:\t0x{0:X8}", Utilities.ReverseNumber(BitConverter.ToUInt32(gg.DenominationCode, 0)))));
                            // The serial number is decoded as ASCII with NUL padding turned into
                            // spaces, so a short serial may be followed by trailing blanks.
                            output.Add((string.Format("\tSerial Number:\t{0}", Encoding.ASCII.GetString(gg.SerialNumber).Replace('\0', ' '))));
                        }
                        else
                        {
                            var gh = Utilities.BytesToStructure<Models.GSR50.FT2>(par.ToBytes(), 0);
                            output.Add((string.Format("\tFeeding Location:\t{0}", (NoteLocation) gh.FeedingLocation)));
                            output.Add((string.Format("\tDestination:\t{0}", (NoteLocation) gh.Destination)));
                            output.Add((string.Format("\tNote Category:\t{0}", (ProcessedNoteCategory) gh.NoteCategory)));
                            output.Add((string.Format("\tNote Direction:\t{0}", (NoteDirection) gh.Orientation)));
                            output.Add((string.Format("\tNote ID:\t0x{0:X8}", Utilities.ReverseNumber(BitConverter.ToUInt32(gh.DenominationCode, 0)))));
                            output.Add((string.Format("\tSerial Number:\t{0}", Encoding.ASCII.GetString(gh.SerialNumber).Replace('\0', ' '))));
                            // The three thickness values and the two length values exist only in
                            // the FT2 form and are passed through ReverseNumber before printing.
                            output.Add((string.Format("\tThickness 1:\t{0}", Utilities.ReverseNumber(gh.Thickness1))));
                            output.Add((string.Format("\tThickness 2:\t{0}", Utilities.ReverseNumber(gh.Thickness2))));
                            output.Add((string.Format("\tThickness 3:\t{0}", Utilities.ReverseNumber(gh.Thickness3))));
                            output.Add((string.Format("\tLength BV:\t{0}", Utilities.ReverseNumber(gh.LengthBV))));
                            output.Add((string.Format("\tLength BRU:\t{0}", Utilities.ReverseNumber(gh.LengthBRU))));
                        }
                        break;
                    case "G0":
                        {
                            // G0 maps the whole serialized block through BytesToStructure<G0>.
                            // Every counter is passed through ReverseNumber and grouped under the
                            // Feed Count, Store Count and Category Count headings.
                            var gi = Utilities.BytesToStructure<G0>(par.ToBytes(), 0);
                            output.Add("\tFeed Count");
                            output.Add((string.Format("\tEntry Slot:\t{0}", Utilities.ReverseNumber(gi.FeedCountEntrySlot))));
                            output.Add((string.Format("\tDR 1F:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling1Front))));
                            output.Add((string.Format("\tDR 1R:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling1Rear))));
                            output.Add((string.Format("\tDR 2F:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling2Front))));
                            output.Add((string.Format("\tDR 2R:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling2Rear))));
                            output.Add((string.Format("\tDR 3F:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling3Front))));
                            output.Add((string.Format("\tDR 3R:\t{0}", Utilities.ReverseNumber(gi.FeedCountDualRecycling3Rear))));
                            output.Add((string.Format("\tLC1:\t{0}", Utilities.ReverseNumber(gi.FeedCountLoadingCassette1))));
                            output.Add((string.Format("\tLC2:\t{0}", Utilities.ReverseNumber(gi.FeedCountLoadingCassette2))));
                            output.Add("\tStore Count");
                            output.Add((string.Format("\tExit Slot:\t{0}", Utilities.ReverseNumber(gi.StoreCountExitSlot))));
                            output.Add((string.Format("\tDR 1F:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling1Front))));
                            output.Add((string.Format("\tDR 1R:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling1Rear))));
                            output.Add((string.Format("\tDR 2F:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling2Front))));
                            output.Add((string.Format("\tDR 2R:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling2Rear))));
                            output.Add((string.Format("\tDR 3F:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling3Front))));
                            output.Add((string.Format("\tDR 3R:\t{0}", Utilities.ReverseNumber(gi.StoreCountDualRecycling3Rear))));
                            output.Add((string.Format("\tCB1:\t{0}", Utilities.ReverseNumber(gi.StoreCountCashBox1))));
                            output.Add((string.Format("\tCB2:\t{0}", Utilities.ReverseNumber(gi.StoreCountCashBox2))));
                            output.Add((string.Format("\tEB1:\t{0}", Utilities.ReverseNumber(gi.StoreCountExceptionBox1))));
                            output.Add((string.Format("\tEB2:\t{0}", Utilities.ReverseNumber(gi.StoreCountExceptionBox2))));
                            output.Add("\tCategory Count");
                            output.Add((string.Format("\tGenuine:\t{0}", Utilities.ReverseNumber(gi.CategoryCountGenuine))));
                            output.Add((string.Format("\tDamaged:\t{0}", Utilities.ReverseNumber(gi.CategoryCountDamaged))));
                            output.Add((string.Format("\tUnrecognized:\t{0}", Utilities.ReverseNumber(gi.CategoryCountNotRecognized))));
                            output.Add((string.Format("\tTest:\t{0}", Utilities.ReverseNumber(gi.CategoryCountTestNotes))));
                            output.Add((string.Format("\tECB6 Not-clearly:\t{0}", Utilities.ReverseNumber(gi.CategoryCountNotClearly))));
                            output.Add((string.Format("\tECB6 Counterfeit:\t{0}", Utilities.ReverseNumber(gi.CategoryCountSuspectCounterfeit))));
                            // The last two lines print ReasonCountOthers and
                            // ReasonCountSuspectCounterfeitNote under the Not-clearly and
                            // Counterfeit labels. These are separate from the category counters
                            // printed above them.
                            output.Add((string.Format("\tNot-clearly:\t{0}", Utilities.ReverseNumber(gi.ReasonCountOthers))));
                            output.Add((string.Format("\tCounterfeit:\t{0}", Utilities.ReverseNumber(gi.ReasonCountSuspectCounterfeitNote))));
                        }

                        break;
                    case "G1":
                    case "G3":
                    case "G4":
                    case "G5":
                    case "G6":
                    case "G7":
                    case "G8":
                    case "G9":
                    case "GA":
                    case "GB":
                    case "GC":
                    case "GD":
                        // These twelve names share one layout. Element 0 is read through
                        // BytesToStructure<GX> for UnrecognizedNotes, TestNotes and DenomCount,
                        // and the bytes after the first 12 are read as two-byte counts.
                        var gj = Utilities.BytesToStructure<GX>((byte[]) par.Elements[0].Value, 0);
                        output.Add((string.Format("\tNot Recognized:\t{0}", Utilities.ReverseNumber(gj.UnrecognizedNotes))));
                        output.Add((string.Format("\tTest Notes:\t{0}", Utilities.ReverseNumber(gj.TestNotes))));
                        // The count list is shown only when DenomCount is positive, but the number
                        // of counts printed comes from the buffer length, not from DenomCount.
                        if (gj.DenomCount > 0)
                        {
                            // Everything after the 12-byte header is copied out and split into
                            // ushorts. A 20-byte buffer leaves 8 bytes and four counts, and an odd
                            // trailing byte is dropped by the integer division.
                            var gk = new byte[(((byte[]) par.Elements[0].Value).Length - 12)];
                            Buffer.BlockCopy((byte[]) par.Elements[0].Value, 12, gk, 0, gk.Length);
                            var gl = Utilities.BytesToStructureArray<ushort>(gk, 0, (gk.Length/2));
                            output.Add("\tDenomination counts");
                            for (var gm = 0; gm < gl.Length; gm++)
                            {
                                // Each count is printed on its own line after ReverseNumber, with
                                // no denomination label; its position in the list is the only link
                                // to a denomination.
                                output.Add((string.Format("\t\t{0}", Utilities.ReverseNumber(gl[gm]))));
                            }
                        }

                        break;
                    // GI, GJ and GK use the same header skip and count split as G1–GD, but print a
                    // category heading instead of the unrecognized and test totals.
                    case "GI":
                        var gn = Utilities.BytesToStructure<GX>((byte[]) par.Elements[0].Value, 0);
                        output.Add("\tDamaged:");
                        if (gn.DenomCount > 0)
                        {
                            var go = new byte[(((byte[]) par.Elements[0].Value).Length - 12)];
                            Buffer.BlockCopy((byte[]) par.Elements[0].Value, 12, go, 0, go.Length);
                            var gp = Utilities.BytesToStructureArray<ushort>(go, 0, (go.Length/2));
                            output.Add("\tDenomination counts");
                            for (var gq = 0; gq < gp.Length; gq++)
                            {
                                output.Add((string.Format("\t\t{0}", Utilities.ReverseNumber(gp[gq]))));
                            }
                        }
                        break;
                    case "GJ":
                        var gr = Utilities.BytesToStructure<GX>((byte[]) par.Elements[0].Value, 0);
                        output.Add("\tNot-clearly:");
                        if (gr.DenomCount > 0)
                        {
                            var gs = new byte[(((byte[]) par.Elements[0].Value).Length - 12)];
                            Buffer.BlockCopy((byte[]) par.Elements[0].Value, 12, gs, 0, gs.Length);
                            var gt = Utilities.BytesToStructureArray<ushort>(gs, 0, (gs.Length/2));
                            output.Add("\tDenomination counts");
                            for (var gu = 0; gu < gt.Length; gu++)
                            {
                                output.Add((string.Format("\t\t{0}", Utilities.ReverseNumber(gt[gu]))));
                            }
                        }
                        break;
                    case "GK":
                        var gv = Utilities.BytesToStructure<GX>((byte[]) par.Elements[0].Value, 0);
                        output.Add("\tSuspect-counterfeit:");
                        if (gv.DenomCount > 0)
                        {
                            var gw = new byte[(((byte[]) par.Elements[0].Value).Length - 12)];
                            Buffer.BlockCopy((byte[]) par.Elements[0].Value, 12, gw, 0, gw.Length);
                            var gx = Utilities.BytesToStructureArray<ushort>(gw, 0, (gw.Length/2));
                            output.Add("\tDenomination counts");
                            for (var gy = 0; gy < gx.Length; gy++)
                            {
                                output.Add((string.Format("\t\t{0}", Utilities.ReverseNumber(gx[gy]))));
                            }
                        }
                        break;
                    // GL reads its header through BytesToStructure<GL> and prints its two totals
                    // without ReverseNumber. It then lists counts after the 12-byte header, like
                    // the G cases.
                    case "GL":
                        var gz = Utilities.BytesToStructure<GL>((byte[]) par.Elements[0].Value, 0);
                        output.Add((string.Format("\tNot Validated:\t{0}", gz.NonvalidatedNotes)));
                        output.Add((string.Format("\tNot Recognized:\t{0}", gz.UnrecognizedNotes)));
                        if (gz.DenomCount > 0)
                        {
                            var ha = new byte[(((byte[]) par.Elements[0].Value).Length - 12)];
                            Buffer.BlockCopy((byte[]) par.Elements[0].Value, 12, ha, 0, ha.Length);
                            var hb = Utilities.BytesToStructureArray<ushort>(ha, 0, (ha.Length/2));
                            output.Add("\tDenomination counts");
                            for (var hc = 0; hc < hb.Length; hc++)
                            {
                                // Each count is labelled with the code at the same index in
                                // availableDenominations, or 0 when that list is shorter than the
                                // count list. Labels and counts line up only by position.
                                output.Add((string.Format("\t0x{0:X8}\t{1}", hc < availableDenominations.Count ? availableDenominations[hc] : 0,
                                    Utilities.ReverseNumber(hb[hc]))));
                            }
                        }
                        break;
                    case "I2":
                        // I2 has its own try, so a malformed date or time is ignored here. The
                        // time line is added only after the date parses, so a bad date hides both
                        // lines.
                        try
                        {
                            // The date must be exactly eight digits in yyyyMMdd and is reprinted
                            // with slashes. The time uses HHmmss and is reprinted with colons.
                            output.Add((string.Format("\tDate:\t{0}",
                                DateTime.ParseExact(par.Elements[1].Value.ToString(), "yyyyMMdd", enCul).ToString(
                                    "yyyy/MM/dd"))));
                            output.Add((string.Format("\tTime:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "HHmmss", enCul).ToString("HH:mm:ss"))));
                        }
                        catch
                        {
                        }
                        break;
                    case "I3":
                        // Twenty-two module records are mapped from element 61. Record 1 supplies
                        // the identifier shown first and the stacker 1 details below, and later
                        // records feed the other cash unit lines.
                        var hd = Utilities.BytesToStructureArray<I3ModuleID>((byte[]) par.Elements[61].Value, 0, 22);
                        output.Add((string.Format("\tIdentifier:\t{0}", Encoding.ASCII.GetString(hd[1].ModuleID).Replace("\0", string.Empty).Trim())));
                        // The capability flags are single bits. In element 67, bit 0x02 is
                        // thickness info and bit 0x04 is autorecovery, so 0x06 makes both True.
                        // Element 62 bit 0x10 and element 68 bit 0x01 give the other two.
                        output.Add((string.Format("\tSupporting Thickness Info:\t{0}", (((byte) par.Elements[67].Value) & 0x02) > 0)));
                        output.Add((string.Format("\tSupporting Autorecovery:\t{0}", (((byte) par.Elements[67].Value) & 0x04) > 0)));
                        output.Add((string.Format("\tSupporting Enhanced Info:\t{0}", (((byte) par.Elements[62].Value) & 0x10) > 0)));
                        output.Add((string.Format("\tBV Supporting UV:\t{0}", (((byte) par.Elements[68].Value) & 0x01) > 0)));
                        // The supported denomination count in element 69 drives
                        // DecodeAcceptableDenominations from element 70, the same pattern the A5
                        // cases use with 91/92.
                        output.Add((string.Format("\tSupported Denominations:\t{0}", par.Elements[69].Value)));
                        DecodeAcceptableDenominations(par, 70, Convert.ToUInt32(par.Elements[69].Value), ref output, false);
                        output.Add("\tVersion Info");
                        // An en-US culture parses the rebuilt dates because the strings are
                        // assembled in month/day/year order.
                        var he = new System.Globalization.CultureInfo("en-US");
                        var hf = new List<VersionInfo>();
                        // Each version entry has a six-character date string in year, month, day
                        // order. Characters 2–3 become the month, 4–5 the day and 0–1 the year,
                        // prefixed with 20 and parsed as MM/dd/20yy.
                        var hg = (string) par.Elements[1].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BRU Boot",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = (string) par.Elements[2].Value
                            });
                        }
                        // The other BRU entries follow the same pattern, with date/version pairs
                        // at elements 7/8, 18/19 and 24/25.
                        hg = (string) par.Elements[7].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BRU Main",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = (string) par.Elements[8].Value
                            });
                        }
                        hg = (string) par.Elements[18].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BRU Sub",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = (string) par.Elements[19].Value
                            });
                        }
                        hg = (string) par.Elements[24].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BRU Res",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = (string) par.Elements[25].Value
                            });
                        }
                        hg = (string) par.Elements[30].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            // BV entries build their version by joining two string elements, here
                            // 31 and 32, where the BRU entries use a single element.
                            hf.Add(new VersionInfo
                            {
                                Name = "BV Main",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = ((string) par.Elements[31].Value) + ((string) par.Elements[32].Value)
                            });
                        }
                        hg = (string) par.Elements[34].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BV Sub",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = ((string) par.Elements[35].Value) + ((string) par.Elements[36].Value)
                            });
                        }
                        hg = (string) par.Elements[38].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BV Ext1",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = ((string) par.Elements[39].Value) + ((string) par.Elements[40].Value)
                            });
                        }
                        hg = (string) par.Elements[42].Value;
                        if (Convert.ToDouble(hg) != 0)
                        {
                            hf.Add(new VersionInfo
                            {
                                Name = "BV Ext2",
                                Date =
                                    DateTime.Parse(
                                        String.Format("{0}/{1}/20{2}", hg.Substring(2, 2), hg.Substring(4, 2), hg.Substring(0, 2)),
                                        he),
                                Version = ((string) par.Elements[43].Value) + ((string) par.Elements[44].Value)
                            });
                        }

                        // Versions are printed only after all entries are collected, and only for
                        // entries that passed the zero check. The date uses the current culture's
                        // short date format.
                        foreach (var hh in hf)
                        {
                            output.Add((string.Format("\t\t{0}:\t{1} of {2}", hh.Name, hh.Version, hh.Date.ToShortDateString())));
                        }
                        output.Add("\tPresent Cash Units");
                        // Each present cash unit is added once under its own key, so Add never
                        // meets a duplicate key within one call.
                        var hi = new Dictionary<CashUnitPosition, string>();
                        // Element 54 is the stacker count. A value of 1 or more adds 1F and 1R
                        // from record 1, 2 or more adds 2F/2R from record 2, and 3 or more adds
                        // 3F/3R from record 3. A count of 4 is excluded from the second and third
                        // pairs, so it shows only stacker 1.
                        var hj = (byte) par.Elements[54].Value;
                        if (hj >= 1)
                            hi.Add(CashUnitPosition.Stacker1F,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[1].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[1].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 1)
                            hi.Add(CashUnitPosition.Stacker1R,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[1].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[1].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if ((hj >= 2) && (hj != 4))
                            hi.Add(CashUnitPosition.Stacker2F,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[2].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[2].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if ((hj >= 2) && (hj != 4))
                            hi.Add(CashUnitPosition.Stacker2R,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[2].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[2].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if ((hj >= 3) && (hj != 4))
                            hi.Add(CashUnitPosition.Stacker3F,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[3].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[3].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if ((hj >= 3) && (hj != 4))
                            hi.Add(CashUnitPosition.Stacker3R,
                                String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[3].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[3].SerialNumber).Replace("\0", string.Empty).Trim()));
                        // Element 55 counts cassettes; Cassette1 and Cassette2 take their ID and
                        // serial from records 4 and 5.
                        hj = (byte) par.Elements[55].Value;
                        if (hj >= 1)
                            hi.Add(CashUnitPosition.Cassette1, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[4].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[4].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 2)
                            hi.Add(CashUnitPosition.Cassette2, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[5].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[5].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 3)
                            hi.Add(CashUnitPosition.Cassette3, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[5].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[5].SerialNumber).Replace("\0", string.Empty).Trim()));
                        // Element 56 counts cash boxes; CashBox1 and CashBox2 take their ID and
                        // serial from records 6 and 7.
                        hj = (byte) par.Elements[56].Value;
                        if (hj >= 1)
                            hi.Add(CashUnitPosition.CashBox1, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[6].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[6].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 2)
                            hi.Add(CashUnitPosition.CashBox2, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[7].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[7].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 3)
                            hi.Add(CashUnitPosition.CashBox3, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[7].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[7].SerialNumber).Replace("\0", string.Empty).Trim()));
                        // Element 57 counts exception boxes, which are read from records 8 and 9.
                        hj = (byte) par.Elements[57].Value;
                        if (hj >= 1)
                            hi.Add(CashUnitPosition.ExceptBox1, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[8].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[8].SerialNumber).Replace("\0", string.Empty).Trim()));
                        if (hj >= 2)
                            hi.Add(CashUnitPosition.ExceptBox2, String.Format("\tMID: {0} \tSN: {1}",
                                        Encoding.ASCII.GetString(hd[9].ModuleID).Replace("\0", string.Empty).Trim(),
                                        Encoding.ASCII.GetString(hd[9].SerialNumber).Replace("\0", string.Empty).Trim()));
                        // Each line joins the position name with the tab-prefixed module ID and
                        // serial built above.
                        foreach (var kvp in hi)
                        {
                            output.Add((string.Format("\t\t{0}{1}", kvp.Key, kvp.Value)));
                        }

                        break;
                    case "J0":
                        output.Add("\tSensor Level Information");
                        // J0 passes only the raw bytes of element 2 to DecodeSensorData, with null
                        // for the other four arguments, and prints the part code and maintenance
                        // level of each sensor it returns.
                        var dc = DecodeSensorData(null, null, (byte[]) par.Elements[2].Value, null, null).SensorInfos;
                        for (var hk = 0; hk < dc.Length; hk++)
                        {
                            var yy = dc[hk];
                            output.Add((string.Format("\tSensor {0}\tLevel: {1}", yy.PartInfo.Code,
                                yy.MaintenanceLevelValue)));
                        }
                        break;
                    case "J1":
                        // J1 reads fourteen 64-bit values from element 2's bytes and gives them to
                        // DecodeMotorData. Each motor is printed with its part code, activation
                        // count and near-life flag.
                        var hl = Utilities.BytesToStructureArray<ulong>(par.Elements[2].ToBytes(), 0, 14);
                        var dd = DecodeMotorData(hl);
                        for (var hk = 0; hk < dd.Length; hk++)
                        {
                            var hm = dd[hk];
                            output.Add((string.Format("\tMotor {0}\tActivations: {1}\tNear life: {2}", hm.PartInfo.Code,
                                hm.ActivationTimes, hm.NearLife)));
                        }
                        break;
                    case "J2":
                        // J2 reads twenty-one 32-bit values from element 2's bytes for
                        // DecodeSolenoidData and prints each solenoid's code, operation count and
                        // near-life flag.
                        var hn = Utilities.BytesToStructureArray<uint>(par.Elements[2].ToBytes(), 0, 21);
                        var de = DecodeSolenoidData(hn);
                        for (var hk = 0; hk < de.Length; hk++)
                        {
                            var ho = de[hk];
                            output.Add((string.Format("\tSolenoid {0}\tOperations: {1}\tNear life: {2}",
                                ho.PartInfo.Code, ho.OperationTimes, ho.NearLife)));
                        }
                        break;
                    case "J4":
                        try
                        {
                            // The cleared timestamp is shown only when its text has some digit
                            // other than 0, so an all-zero stamp is skipped rather than parsed.
                            if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                            // The record count in element 3 is passed through ReverseNumber, and
                            // that many J4 records are then mapped from the raw data starting at
                            // byte 20.
                            var hp = Utilities.ReverseNumber(Convert.ToUInt32(par.Elements[3].Value));
                            var hq = Utilities.BytesToStructureArray<Models.GSR50.J4>(data, 20, (int) hp);
                            for (var hk = 0; hk < hq.Length; hk++)
                            {
                                // A function code of 0xFFFF marks an event record. It shows only
                                // the received time and a description from eventDescriptions,
                                // looked up by the command code after ReverseNumber.
                                if (hq[hk].FunctinoCode == 0xFFFF)
                                {
                                    output.Add(
                                        (string.Format("\t{0}             \t{1} - {2:X2}", DecodeTS(hq[hk].ReceivedTime),
                                            eventDescriptions[Utilities.ReverseNumber(hq[hk].CommandCode)],
                                            Utilities.ReverseNumber(hq[hk].ErrorCode))));
                                }
                                else
                                {
                                    // Other records show both the received and sent times, and the
                                    // command code's bytes as ASCII text in the host byte order of
                                    // BitConverter.GetBytes. The error code is shown after
                                    // ReverseNumber.
                                    output.Add(
                                        (String.Format("\t{0} - {1}\t{2} - {3:X2}", DecodeTS(hq[hk].ReceivedTime),
                                            DecodeTS(hq[hk].SentTime),
                                            Encoding.ASCII.GetString(BitConverter.GetBytes(hq[hk].CommandCode)),
                                            Utilities.ReverseNumber(hq[hk].ErrorCode))));
                                }
                            }

                        }
                        catch
                        {
                        }

                        break;
                    case "J5":
                        try
                        {
                            if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                            // J5 walks the raw data in 18-byte records from byte 16, so records
                            // start at 16, 34, 52 and so on. Each record is a 12-character
                            // yyMMddHHmmss stamp followed by a 6-character code.
                            for (var hk = 16; hk < data.Length; hk += 18)
                            {
                                // A record whose stamp contains only NULs and zeros is skipped. A
                                // trailing partial record makes GetString throw; the local catch
                                // absorbs it, and the lines already added are kept.
                                if (!string.IsNullOrEmpty((Encoding.ASCII.GetString(data, hk, 12).Trim('\0', '0'))))
                                {
                                    var hr = DateTime.ParseExact(Encoding.ASCII.GetString(data, hk, 12), "yyMMddHHmmss", enCul);
                                    var hs = hr.ToString("yyyy/MM/dd HH:mm:ss");
                                    // The six-character code is uppercased before printing.
                                    var ht = Encoding.ASCII.GetString(data, (hk + 12), 6).ToUpper();
                                    output.Add((string.Format("\t{0}\t{1}", hs, ht)));
                                }
                            }
                        }
                        catch
                        {
                        }

                        break;
                    case "J6":
                        try
                        {
                            if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                            // Each element in 4–19 and 24–33 is a 32-byte buffer of eight
                            // four-byte counts. They are printed under the element's own name,
                            // from +31% or over down to −6% or under, giving 26 groups in all.
                            for (uint hk = 4; hk < 20; hk++)
                            {
                                output.Add((string.Format("\t{0}", par.Elements[hk].Name)));
                                byte[] hu = ((byte[]) par.Elements[hk].Value);
                                output.Add((string.Format("\t\t+31% or over Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 0)))));
                                output.Add((string.Format("\t\t+26% – +30% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 4)))));
                                output.Add((string.Format("\t\t+21% – +25% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 8)))));
                                output.Add((string.Format("\t\t+16% – +20% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 12)))));
                                output.Add((string.Format("\t\t+11% – +15% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 16)))));
                                output.Add((string.Format("\t\t+6% – +10% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 20)))));
                                output.Add((string.Format("\t\t-5% – +5% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 24)))));
                                output.Add((string.Format("\t\t-6% or under Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 28)))));
                            }
                            // Elements 20–23 are not shown. The second range is printed with the
                            // same eight buckets and byte offsets 0–28.
                            for (uint hk = 24; hk < 34; hk++)
                            {
                                output.Add((string.Format("\t{0}", par.Elements[hk].Name)));
                                byte[] hu = ((byte[]) par.Elements[hk].Value);
                                output.Add((string.Format("\t\t+31% or over Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 0)))));
                                output.Add((string.Format("\t\t+26% – +30% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 4)))));
                                output.Add((string.Format("\t\t+21% – +25% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 8)))));
                                output.Add((string.Format("\t\t+16% – +20% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 12)))));
                                output.Add((string.Format("\t\t+11% – +15% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 16)))));
                                output.Add((string.Format("\t\t+6% – +10% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 20)))));
                                output.Add((string.Format("\t\t-5% – +5% Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 24)))));
                                output.Add((string.Format("\t\t-6% or under Number of notes\t{0}",
                                    Utilities.ReverseNumber(BitConverter.ToUInt32(hu, 28)))));

                            }
                        }
                        catch
                        {
                        }
                        break;
                    case "J7":
                        try
                        {
                            // J7 wraps a B0 block. Element 2 is loaded into a fresh parameter from
                            // dLevel and passed to ExtractParameterData with an empty command and
                            // no DCommand, and the returned lines are appended here.
                            var ib = dLevel.CreateParameter("B0");
                            ib.FromBytes((byte[]) par.Elements[2].Value);
                            output.AddRange(ExtractParameterData(string.Empty, null, ib,
                                (byte[]) par.Elements[2].Value, ref strError));
                        }
                        catch
                        {
                            /*ignore */
                        }
                        break;
                    case "J8":
                        try
                        {
                            // J8 holds three nested blocks: A1 from element 3, A2 from element 4
                            // and A5 from element 7. Each is rebuilt with dLevel.CreateParameter
                            // and FromBytes before its lines are appended.
                            var ic = dLevel.CreateParameter("A1");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.AddRange(ExtractParameterData(string.Empty, null, ic,
                                (byte[]) par.Elements[3].Value, ref strError));
                            ic = dLevel.CreateParameter("A2");
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.AddRange(ExtractParameterData(string.Empty, null, ic,
                                (byte[]) par.Elements[4].Value, ref strError));
                            ic = dLevel.CreateParameter("A5");
                            ic.FromBytes((byte[]) par.Elements[7].Value);
                            // The A5 block's command comes from element 5 as ASCII. It is printed
                            // as its own line and passed as strCommand, so the nested decode can
                            // choose the matching field set.
                            var id = Encoding.ASCII.GetString((byte[]) par.Elements[5].Value);
                            output.Add(id);
                            output.AddRange(ExtractParameterData(id, null, ic, (byte[]) par.Elements[7].Value, ref strError));
                        }
                        catch
                        {
                        }

                        break;
                    case "J9":
                        try
                        {
                            // One A5 parameter is loaded from element 3 and decoded under the IV
                            // command. It is then reloaded from element 4 with FromBytes and
                            // decoded under DP. Each command name is written into the output
                            // before its set.
                            var ic = dLevel.CreateParameter("A5");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.Add("IV");
                            output.AddRange(ExtractParameterData("IV", null, ic, (byte[]) par.Elements[3].Value, ref strError));
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.Add("DP");
                            output.AddRange(ExtractParameterData("DP", null, ic, (byte[]) par.Elements[4].Value, ref strError));
                        }
                        catch
                        {
                        }

                        break;
                    case "JA":
                        try
                        {
                            // Same two-pass pattern as J9, with TO for element 3 and MR for
                            // element 4.
                            var ic = dLevel.CreateParameter("A5");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.Add("TO");
                            output.AddRange(ExtractParameterData("TO", null, ic, (byte[]) par.Elements[3].Value, ref strError));
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.Add("MR");
                            output.AddRange(ExtractParameterData("MR", null, ic, (byte[]) par.Elements[4].Value, ref strError));
                        }
                        catch
                        {
                        }

                        break;
                    case "JB":
                        try
                        {
                            // Same two-pass pattern, with RJ for element 3 and JR for element 4.
                            var ic = dLevel.CreateParameter("A5");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.Add("RJ");
                            output.AddRange(ExtractParameterData("RJ", null, ic, (byte[]) par.Elements[3].Value, ref strError));
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.Add("JR");
                            output.AddRange(ExtractParameterData("JR", null, ic, (byte[]) par.Elements[4].Value, ref strError));
                        }
                        catch
                        {
                        }

                        break;
                    case "JC":
                        try
                        {
                            // Same two-pass pattern, with S1 for element 3 and CL for element 4.
                            var ic = dLevel.CreateParameter("A5");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.Add("S1");
                            output.AddRange(ExtractParameterData("S1", null, ic, (byte[]) par.Elements[3].Value, ref strError));
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.Add("CL");
                            output.AddRange(ExtractParameterData("CL", null, ic, (byte[]) par.Elements[4].Value, ref strError));
                        }
                        catch
                        {
                        }

                        break;
                    case "JD":
                        try
                        {
                            // JD nests an I3 block from element 3 and an F0 block from element 4.
                            // strError is passed by reference, so a nested decode can set the
                            // caller's error string.
                            var ic = dLevel.CreateParameter("I3");
                            ic.FromBytes((byte[]) par.Elements[3].Value);
                            output.AddRange(ExtractParameterData("I3", null, ic, (byte[]) par.Elements[3].Value, ref strError));
                            ic = dLevel.CreateParameter("F0");
                            ic.FromBytes((byte[]) par.Elements[4].Value);
                            output.AddRange(ExtractParameterData("F0", null, ic, (byte[]) par.Elements[4].Value, ref strError));
                        }
                        catch
                        {
                        }
                        break;
                    case "L0":
                        // L0 maps the whole serialized block through BytesToStructure<LX> and
                        // prints its pick count after ReverseNumber. The thickness figures come
                        // from the entries of its SCOID array.
                        var gj1 = Utilities.BytesToStructure<LX>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPick Count:\t{0}", Utilities.ReverseNumber(gj1.NotesFed))));
                        if (gj1.SCOID != null)
                        {
                            var gk1 = new List<THICKNESS_ENTRY>();
                            var thicknessEntries = gj1.SCOID;
                            for (var gm = 0; gm < thicknessEntries.Length; gm++)
                            {
                                var yy = thicknessEntries[gm];
                                try
                                {
                                    // An entry contributes only when its four LinuxDate bytes are
                                    // not all zero. Three THICKNESS_ENTRY records are then mapped
                                    // from its SCOID bytes, and those with a zero Count are
                                    // dropped. A failure on one entry is ignored and the next
                                    // entry is tried.
                                    if (BitConverter.ToUInt32(yy.LinuxDate, 0) > 0)
                                    {
                                        var thicknessEntry = Utilities.BytesToStructureArray<THICKNESS_ENTRY>(yy.SCOID, 0, 3);
                                        gk1.AddRange(thicknessEntry.Where(e => e.Count != 0));
                                    }
                                }
                                catch
                                {
                                    /*ignore */
                                }
                            }
                            // The collected entries are printed last-first, so the last entry
                            // gathered appears at the top.
                            for (var gg = gk1.Count - 1; gg >= 0; gg--)
                            {
                                var gz1 = gk1[gg];
                                var hb1 = Encoding.ASCII.GetString(gz1.CurrencyCode).Replace("\0", "");
                                output.Add((string.Format("\tCurrency:\t{0}", hb1)));
                                output.Add((string.Format("\tCount:\t{0}", gz1.Count)));
                                output.Add((string.Format("\tAverage:\t{0}", gz1.Average)));
                                output.Add((string.Format("\tMinimum:\t{0}", gz1.Minimum)));
                            }
                        }
                        break;
                    case "L1":
                    case "L2":
                    case "L3":
                    case "L4":
                    case "L5":
                    case "L6":
                        var hc1 = string.Empty;
                        if (par.Name.Equals("L0"))
                        {
                            hc1 = "Top Module";
                        }
                        else if (par.Name.Equals("L1"))
                        {
                            bu = CashUnitPosition.Stacker1F;
                            hc1 = bu.ToString();
                        }
                        else if (par.Name.Equals("L2"))
                        {
                            bu = CashUnitPosition.Stacker1R;
                            hc1 = bu.ToString();
                        }
                        else if (par.Name.Equals("L3"))
                        {
                            bu = CashUnitPosition.Stacker2F;
                            hc1 = bu.ToString();
                        }
                        else if (par.Name.Equals("L4"))
                        {
                            bu = CashUnitPosition.Stacker2R;
                            hc1 = bu.ToString();
                        }
                        else if (par.Name.Equals("L5"))
                        {
                            bu = CashUnitPosition.Stacker3F;
                            hc1 = bu.ToString();
                        }
                        else if (par.Name.Equals("L6"))
                        {
                            bu = CashUnitPosition.Stacker3R;
                            hc1 = bu.ToString();
                        }
                        // Six stacker names share this layout. The Position text comes from the
                        // name chain above, and most counters are passed through ReverseNumber
                        // before printing.
                        var hd1 = Utilities.BytesToStructure<LX>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", hc1)));
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(hd1.ModuleID).Replace("\0", string.Empty))));
                        // The serial number and unit ID are formatted by ExtractSerialNumber and
                        // ExtractCashUnitID from the raw structure arrays.
                        output.Add((string.Format("\tSerial Number:\t{0}", ExtractSerialNumber(hd1.SerialNumber))));
                        output.Add((string.Format("\tUnit ID:\t{0}", ExtractCashUnitID(hd1.SCOID))));
                        // For stackers the mode comes from the structure. The cassette, cash box
                        // and exception box cases print a fixed mode instead.
                        output.Add((string.Format("\tMode:\t{0}", (CashUnitMode) hd1.Mode)));
                        output.Add((string.Format("\tStatus:\t{0}", (CashUnitStatus) hd1.Status)));
                        output.Add((string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(hd1.CurrentNotes))));
                        output.Add((string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(hd1.NotesFed))));
                        output.Add((string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(hd1.NotesStored))));
                        output.Add((string.Format("\tMechanical Errors:\t{0}", Utilities.ReverseNumber(hd1.MechanicalErrors))));
                        output.Add((string.Format("\tStore Jam Errors:\t{0}", Utilities.ReverseNumber(hd1.StoreJamErrors))));
                        output.Add((string.Format("\tFeed Jam Errors:\t{0}", Utilities.ReverseNumber(hd1.FeedJamErrors))));
                        output.Add((string.Format("\tInvalid Feed Errors:\t{0}", Utilities.ReverseNumber(hd1.InvalidFeedErrors))));
                        output.Add((string.Format("\tPick Retries:\t{0}", Utilities.ReverseNumber(hd1.PickRetries))));
                        // Degraded operations are printed as stored, without ReverseNumber, unlike
                        // the error and retry counters above.
                        output.Add((string.Format("\tDegraded Operations:\t{0}", hd1.DegradedOperations)));
                        // The setting date is parsed only when ModuleSetting is non-zero. The
                        // stamp must be exactly yyMMddHHmmss, or the outer catch ends the output
                        // here.
                        if (hd1.ModuleSetting != 0)
                        {
                            output.Add((string.Format("\tSetting Date:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(hd1.SettingDate), "yyMMddHHmmss", CultureInfo.InvariantCulture)
                                    .ToString("MM/dd/yyyy HH:mm:ss"))));
                        }
                        output.Add((string.Format("\tModule Setting:\t{0}", hd1.ModuleSetting)));
                        output.Add((string.Format("\tModule Total Operations:\t{0}", hd1.ModuleTotalOperations)));
                        output.Add("\tDenominations:");
                        // NumberOfDenominations bounds the code list in CassetteParameter. Each
                        // code goes through ReverseNumber and is printed as eight hex digits.
                        for (var gm = 0; gm < hd1.CassetteParameter.NumberOfDenominations; gm++)
                        {
                            output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(hd1.CassetteParameter.DenominationCode[gm]))));
                        }
                        output.Add("\tContaining Notes:");
                        // DecodetStoredNotes appends the stored-note details to the same list. All
                        // three callers in this method pass true.
                        DecodetStoredNotes(hd1.NotesInfo, ref output, true);
                        break;
                    case "LD":
                    case "LE":
                    case "LF":
                        var ie = string.Empty;
                        if (par.Name.Equals("LD"))
                        {
                            ie = "Recycling Frame 1";
                        }
                        else if (par.Name.Equals("LE"))
                        {
                            ie = "Recycling Frame 2";
                        }
                        else if (par.Name.Equals("LF"))
                        {
                            ie = "Recycling Frame 3";
                        }
                        // Recycling frames use the same LX layout but print frame-level data:
                        // timestamps, IDs, SCO lists, and motor, solenoid and sensor readings.
                        var id1 = Utilities.BytesToStructure<LX>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", ie)));
                        try
                        {
                            // The timestamps are parsed only when the cleared stamp has some byte
                            // other than ASCII 0 (0x30). Both parses share this local try, so a
                            // bad cleared stamp also hides the written one without ending the
                            // decode.
                            if (id1.ClearedTime.Where(ct => ct != 0x30).Count() != 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(id1.ClearedTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                                output.Add((string.Format("\tWritten:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(id1.WriteTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                        }
                        catch
                        {
                            /*ignore */
                        }
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(id1.ModuleID).Replace("\0", string.Empty))));
                        // SCO IDs are listed in order until the first blank entry, which ends the
                        // list even if later entries hold text.
                        for (var gm = 0; gm < id1.SCOID.Length; gm++)
                        {
                            var ie1 = id1.SCOID[gm];
                            var if1 = Encoding.ASCII.GetString(ie1.SCOID).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(if1))
                            {
                                output.Add((string.Format("\tSCO ID:\t{0}", if1)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        // SCO serials follow the same rule and stop at the first blank entry.
                        for (var gm = 0; gm < id1.SerialNumber.Length; gm++)
                        {
                            var ig = id1.SerialNumber[gm];
                            var ih = Encoding.ASCII.GetString(ig.SerialNumber).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(ih))
                            {
                                output.Add((string.Format("\tSCO Serial:\t{0}", ih)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Two motor counters and two solenoid counters come from the first two
                        // array slots and go through ReverseNumber. The sensor level is printed as
                        // stored.
                        output.Add((string.Format("\tRFM Activations:\t{0}", Utilities.ReverseNumber(id1.MotorActivation[0]))));
                        output.Add((string.Format("\tRRM Activations:\t{0}", Utilities.ReverseNumber(id1.MotorActivation[1]))));
                        output.Add((string.Format("\tRAGMG Operations:\t{0}", Utilities.ReverseNumber(id1.SolenoidOperation[0]))));
                        output.Add((string.Format("\tRBGMG Operations:\t{0}", Utilities.ReverseNumber(id1.SolenoidOperation[1]))));
                        output.Add((string.Format("\tRTG Level:\t{0}", id1.SensorLevelValue[0])));
                        break;
                    case "L7":
                    case "L8":
                    case "LR":
                        var ja = string.Empty;
                        if (par.Name.Equals("L7"))
                        {
                            bu = CashUnitPosition.Cassette1;
                            ja = bu.ToString();
                        }
                        else if (par.Name.Equals("L8"))
                        {
                            bu = CashUnitPosition.Cassette2;
                            ja = bu.ToString();
                        }
                        else if (par.Name.Equals("LR"))
                        {
                            bu = CashUnitPosition.Cassette3;
                            ja = bu.ToString();
                        }
                        else if (par.Name.Equals("LI"))
                        {
                            ja = "Loading Cassette Frame 1";
                        }
                        else if (par.Name.Equals("LJ"))
                        {
                            ja = "Loading Cassette Frame 2";
                        }
                        else if (par.Name.Equals("LU"))
                        {
                            ja = "Loading Cassette Frame 3";
                        }
                        // L78, L9A and LBC are all aliases of LX, so every L-series case maps one
                        // structure layout. This case prints the cassette-side counters.
                        var jb = Utilities.BytesToStructure<L78>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", ja)));
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(jb.ModuleID).Replace("\0", string.Empty))));
                        output.Add((string.Format("\tSerial Number:\t{0}", ExtractSerialNumber(jb.SerialNumber))));
                        output.Add((string.Format("\tUnit ID:\t{0}", ExtractCashUnitID(jb.SCOID))));
                        // Mode is always printed as Dispense for these cassettes, whatever the
                        // structure holds.
                        output.Add((string.Format("\tMode:\t{0}", CashUnitMode.Dispense)));
                        output.Add((string.Format("\tStatus:\t{0}", (CashUnitStatus) jb.Status)));
                        output.Add((string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(jb.CurrentNotes))));
                        output.Add((string.Format("\tDispensed Count:\t{0}", Utilities.ReverseNumber(jb.NotesFed))));
                        output.Add((string.Format("\tFeed Jam Errors:\t{0}", Utilities.ReverseNumber(jb.FeedJamErrors))));
                        output.Add((string.Format("\tInvalid Feed Errors:\t{0}", Utilities.ReverseNumber(jb.InvalidFeedErrors))));
                        output.Add((string.Format("\tPick Retries:\t{0}", Utilities.ReverseNumber(jb.PickRetries))));
                        // As with the stackers, the setting date is parsed only for a non-zero
                        // ModuleSetting and must match yyMMddHHmmss exactly.
                        if (jb.ModuleSetting != 0)
                        {
                            output.Add((string.Format("\tSetting Date:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(jb.SettingDate), "yyMMddHHmmss", CultureInfo.InvariantCulture)
                                    .ToString("MM/dd/yyyy HH:mm:ss"))));
                        }
                        output.Add((string.Format("\tModule Setting:\t{0}", jb.ModuleSetting)));
                        output.Add("\tDenominations:");
                        for (var gm = 0; gm < jb.CassetteParameter.NumberOfDenominations; gm++)
                        {
                            output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(jb.CassetteParameter.DenominationCode[gm]))));
                        }
                        output.Add("\tContaining Notes:");
                        // The stored-note details are appended with the same DecodetStoredNotes
                        // call as the stackers and cash boxes.
                        DecodetStoredNotes(jb.NotesInfo, ref output, true);
                        break;
                    case "LG":
                    case "LH":
                    case "LS":
                        var jc = string.Empty;
                        if (par.Name.Equals("LI"))
                        {
                            ja = "Loading Cassette Frame 1";
                        }
                        else if (par.Name.Equals("LJ"))
                        {
                            ja = "Loading Cassette Frame 2";
                        }
                        else if (par.Name.Equals("LU"))
                        {
                            ja = "Loading Cassette Frame 3";
                        }
                        var jd = Utilities.BytesToStructure<L78>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", jc)));
                        // This case tests each timestamp separately and ignores both NUL and ASCII
                        // 0 bytes. It has no local try, so a malformed stamp ends the whole decode
                        // through the outer catch.
                        if (jd.ClearedTime.Where(ct => ct != 0x00 && ct != 0x30 ).Count() > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(jd.ClearedTime), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        if (jd.WriteTime.Where(wt => wt != 0x00 && wt != 0x30).Count() > 0)
                        {
                            output.Add((string.Format("\tWritten:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(jd.WriteTime), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(jd.ModuleID).Replace("\0", string.Empty))));
                        // SCO IDs and serials stop at the first blank entry, as in the recycling
                        // frames.
                        for (var gm = 0; gm < jd.SCOID.Length; gm++)
                        {
                            var je = jd.SCOID[gm];
                            var kg = Encoding.ASCII.GetString(je.SCOID).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(kg))
                            {
                                output.Add((string.Format("\tSCO ID:\t{0}", kg)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        for (var gm = 0; gm < jd.SerialNumber.Length; gm++)
                        {
                            var kh = jd.SerialNumber[gm];
                            var ki = Encoding.ASCII.GetString(kh.SerialNumber).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(ki))
                            {
                                output.Add((string.Format("\tSCO Serial:\t{0}", ki)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Only motor slot 4, solenoid slot 0 and sensor slots 0 and 1 are shown;
                        // the motor and solenoid values go through ReverseNumber.
                        output.Add((string.Format("\tDCM Activations:\t{0}", Utilities.ReverseNumber(jd.MotorActivation[4]))));
                        output.Add((string.Format("\tCMG Operations:\t{0}", Utilities.ReverseNumber(jd.SolenoidOperation[0]))));
                        output.Add((string.Format("\tCIN Level:\t{0}", jd.SensorLevelValue[0])));
                        output.Add((string.Format("\tCPIC Level:\t{0}", jd.SensorLevelValue[1])));
                        break;
                    case "L9":
                    case "LA":
                    case "LT":
                        var kj = string.Empty;
                        if (par.Name.Equals("L9"))
                        {
                            bu = CashUnitPosition.CashBox1;
                            kj = bu.ToString();
                        }
                        else if (par.Name.Equals("LA"))
                        {
                            bu = CashUnitPosition.CashBox2;
                            kj = bu.ToString();
                        }
                        else if (par.Name.Equals("LT"))
                        {
                            bu = CashUnitPosition.CashBox3;
                            kj = bu.ToString();
                        }
                        // Cash boxes print a fixed CashIn mode and only the storing side of the
                        // counters: current notes, stored notes and store jams.
                        var kk = Utilities.BytesToStructure<L9A>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", kj)));
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(kk.ModuleID).Replace("\0", string.Empty))));
                        output.Add((string.Format("\tSerial Number:\t{0}", ExtractSerialNumber(kk.SerialNumber))));
                        output.Add((string.Format("\tUnit ID:\t{0}", ExtractCashUnitID(kk.SCOID))));
                        output.Add((string.Format("\tMode:\t{0}", CashUnitMode.CashIn)));
                        output.Add((string.Format("\tStatus:\t{0}", (CashUnitStatus) kk.Status)));
                        output.Add((string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(kk.CurrentNotes))));
                        output.Add((string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(kk.NotesStored))));
                        output.Add((string.Format("\tStore Jam Errors:\t{0}", Utilities.ReverseNumber(kk.StoreJamErrors))));
                        // The setting date follows the same ModuleSetting rule and yyMMddHHmmss
                        // format as the other unit cases.
                        if (kk.ModuleSetting != 0)
                        {
                            output.Add((string.Format("\tSetting Date:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(kk.SettingDate), "yyMMddHHmmss", CultureInfo.InvariantCulture)
                                    .ToString("MM/dd/yyyy HH:mm:ss"))));
                        }
                        output.Add((string.Format("\tModule Setting:\t{0}", kk.ModuleSetting)));
                        output.Add("\tDenominations:");
                        for (var gm = 0; gm < kk.CassetteParameter.NumberOfDenominations; gm++)
                        {
                            output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(kk.CassetteParameter.DenominationCode[gm]))));
                        }
                        output.Add("\tContaining Notes:");
                        DecodetStoredNotes(kk.NotesInfo, ref output, true);
                        break;
                    case "LI":
                    case "LJ":
                    case "LU":
                        var kl = string.Empty;
                        if (par.Name.Equals("LI"))
                        {
                            kl = "Cash Box Frame 1";
                        }
                        else if (par.Name.Equals("LJ"))
                        {
                            kl = "Cash Box Frame 2";
                        }
                        else if (par.Name.Equals("LU"))
                        {
                            kl = "Cash Box Frame 3";
                        }
                        // Cash box frames read the same layout through the L9A alias and print
                        // frame-level data like the recycling frames.
                        var km = Utilities.BytesToStructure<L9A>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", kl)));
                        try
                        {
                            // Same local-try rule as the recycling frames: any non-0x30 byte in
                            // the cleared stamp triggers both parses, and a parse failure skips
                            // both lines.
                            if (km.ClearedTime.Where(ct => ct != 0x30).Count() != 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(km.ClearedTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                                output.Add((string.Format("\tWritten:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(km.WriteTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                        }
                        catch
                        {
                            /*ignore */
                        }
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(km.ModuleID).Replace("\0", string.Empty))));
                        output.Add((string.Format("\tMech errors:\t{0}", km.StoreJamErrors)));
                        // SCO IDs and serials stop at the first blank entry.
                        for (var gm = 0; gm < km.SCOID.Length; gm++)
                        {
                            var kn = km.SCOID[gm];
                            var ko = Encoding.ASCII.GetString(kn.SCOID).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(ko))
                            {
                                output.Add((string.Format("\tSCO ID:\t{0}", ko)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        for (var gm = 0; gm < km.SerialNumber.Length; gm++)
                        {
                            var kp = km.SerialNumber[gm];
                            var kq = Encoding.ASCII.GetString(kp.SerialNumber).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(kq))
                            {
                                output.Add((string.Format("\tSCO Serial:\t{0}", kq)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Motor slots 0 and 4, solenoid slot 0 and sensor slots 0–2 are shown for
                        // cash box frames; the sensor levels are printed as stored.
                        output.Add((string.Format("\tBM Activations:\t{0}", Utilities.ReverseNumber(km.MotorActivation[0]))));
                        output.Add((string.Format("\tDCM Activations:\t{0}", Utilities.ReverseNumber(km.MotorActivation[4]))));
                        output.Add((string.Format("\tBGMG Operations:\t{0}", Utilities.ReverseNumber(km.SolenoidOperation[0]))));
                        output.Add((string.Format("\tBTG Level:\t{0}", km.SensorLevelValue[0])));
                        output.Add((string.Format("\tBIN Level:\t{0}", km.SensorLevelValue[1])));
                        output.Add((string.Format("\tBCLR Level:\t{0}", km.SensorLevelValue[2])));
                        break;
                    case "LB":
                    case "LC":
                        var kr = string.Empty;
                        if (par.Name.Equals("LB"))
                        {
                            bu = CashUnitPosition.ExceptBox1;
                            kr = bu.ToString();
                        }
                        else if (par.Name.Equals("LC"))
                        {
                            bu = CashUnitPosition.ExceptBox2;
                            kr = bu.ToString();
                        }
                        // Exception boxes print a fixed CashIn mode and no module ID or serial.
                        // The store jam count is printed as stored, and no stored-note detail is
                        // shown.
                        var ks = Utilities.BytesToStructure<LBC>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", kr)));
                        output.Add((string.Format("\tMode:\t{0}", CashUnitMode.CashIn)));
                        output.Add((string.Format("\tStatus:\t{0}", (CashUnitStatus) ks.Status)));
                        output.Add((string.Format("\tCurrent Count:\t{0}", Utilities.ReverseNumber(ks.CurrentNotes))));
                        output.Add((string.Format("\tCash In Count:\t{0}", Utilities.ReverseNumber(ks.NotesStored))));
                        output.Add((string.Format("\tStore Jam Errors:\t{0}", ks.StoreJamErrors)));
                        if (ks.ModuleSetting != 0)
                        {
                            output.Add((string.Format("\tSetting Date:\t{0}",
                                DateTime.ParseExact(Encoding.ASCII.GetString(ks.SettingDate), "yyMMddHHmmss", CultureInfo.InvariantCulture)
                                    .ToString("MM/dd/yyyy HH:mm:ss"))));
                        }
                        output.Add((string.Format("\tModule Setting:\t{0}", ks.ModuleSetting)));
                        output.Add("\tDenominations");
                        // The denomination list is printed with the same NumberOfDenominations
                        // bound and ReverseNumber step as the other unit cases.
                        for (var gm = 0; gm < ks.CassetteParameter.NumberOfDenominations; gm++)
                        {
                            output.Add((string.Format("\t\t0x{0:X8}", Utilities.ReverseNumber(ks.CassetteParameter.DenominationCode[gm]))));
                        }
                        break;
                    case "LK":
                    case "LL":
                        var kt = string.Empty;
                        if (par.Name.Equals("LI"))
                        {
                            kr = "Exception Box Frame 1";
                        }
                        else if (par.Name.Equals("LJ"))
                        {
                            kr = "Exception Box Frame 2";
                        }
                        // Exception box frames follow the cash box frame pattern, ending with
                        // motor slot 4, solenoid slot 0 and sensor slots 0 and 1.
                        var ku = Utilities.BytesToStructure<LBC>(par.ToBytes(), 0);
                        output.Add((string.Format("\tPosition:\t{0}", kt)));
                        try
                        {
                            // The cleared and written stamps share a local try; only a cleared
                            // stamp that is entirely ASCII 0 skips both parses.
                            if (ku.ClearedTime.Where(ct => ct != 0x30).Count() != 0)
                            {
                                output.Add((string.Format("\tCleared:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(ku.ClearedTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                                output.Add((string.Format("\tWritten:\t{0}",
                                    DateTime.ParseExact(Encoding.ASCII.GetString(ku.WriteTime), "yyMMddHHmmss", enCul).ToString(
                                        "yyyy/MM/dd HH:mm:ss"))));
                            }
                        }
                        catch
                        {
                            /*ignore */
                        }
                        output.Add((string.Format("\tModule ID:\t{0}", Encoding.ASCII.GetString(ku.ModuleID).Replace("\0", string.Empty))));
                        // SCO IDs and serials stop at the first blank entry.
                        for (var gm = 0; gm < ku.SCOID.Length; gm++)
                        {
                            var kv = ku.SCOID[gm];
                            var kw = Encoding.ASCII.GetString(kv.SCOID).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(kw))
                            {
                                output.Add((string.Format("\tSCO ID:\t{0}", kw)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        for (var gm = 0; gm < ku.SerialNumber.Length; gm++)
                        {
                            var kx = ku.SerialNumber[gm];
                            var ky = Encoding.ASCII.GetString(kx.SerialNumber).Replace("\0", string.Empty);
                            if (!string.IsNullOrWhiteSpace(ky))
                            {
                                output.Add((string.Format("\tSCO Serial:\t{0}", ky)));
                            }
                            else
                            {
                                break;
                            }
                        }
                        output.Add((string.Format("\tDCM Activations:\t{0}", Utilities.ReverseNumber(ku.MotorActivation[4]))));
                        output.Add((string.Format("\tEMG Operations:\t{0}", Utilities.ReverseNumber(ku.SolenoidOperation[0]))));
                        output.Add((string.Format("\tEIN Level:\t{0}", ku.SensorLevelValue[0])));
                        output.Add((string.Format("\tEBIN Level:\t{0}", ku.SensorLevelValue[1])));
                        break;
                    case "M0":
                        // Same all-zero test for the cleared stamp as J4–J6, but with no local
                        // try, so a malformed stamp ends the decode through the outer catch.
                        if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        // Elements 4 through 27 are 24 uint counters, each printed under its own
                        // element name after ReverseNumber.
                        for (uint hk = 4; hk < 28; hk++)
                        {
                            output.Add((String.Format("\t{0}:\t{1}", par.Elements[hk].Name,
                                Utilities.ReverseNumber((uint) par.Elements[hk].Value))));
                        }
                        break;
                    case "M1":
                        if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        // M1 prints counters 3–8 and then 11, so elements 9 and 10 are not shown.
                        for (uint hk = 3; hk < 9; hk++)
                        {
                            output.Add((String.Format("\t{0}:\t{1}", par.Elements[hk].Name,
                                Utilities.ReverseNumber((uint) par.Elements[hk].Value))));
                        }
                        output.Add((String.Format("\t{0}:\t{1}", par.Elements[11].Name,
                            Utilities.ReverseNumber((uint) par.Elements[11].Value))));
                        break;
                    case "M3":
                        if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        // Elements 3–13 except 11 and 12 are M3 blocks, giving nine groups. Each
                        // group starts with a blank spacer line and the element name.
                        for (uint hk = 3; hk <= 13u; hk++)
                        {
                            if (!((hk == 11u) || (hk == 12u)))
                            {
                                output.Add((" "));
                                output.Add((string.Format("\t{0}", par.Elements[hk].Name)));
                                var hv = Utilities.BytesToStructure<M3>((byte[]) par.Elements[hk].Value, 0);
                                output.Add(
                                    (string.Format("\tTransactions:\t{0}", Utilities.ReverseNumber(hv.Transactions))));
                                output.Add((string.Format("\tTotal notes:\t{0}", Utilities.ReverseNumber(hv.Total))));
                                // Only the groups from elements 3, 6 and 9 show the per-category
                                // note counts. The others show transactions, total and the last
                                // two counters.
                                if ((hk == 3) || (hk == 6) || (hk == 9u))
                                {
                                    output.Add(
                                        (string.Format("\tGenuine notes:\t{0}", Utilities.ReverseNumber(hv.Genuine))));
                                    output.Add(
                                        (string.Format("\tDamaged notes:\t{0}", Utilities.ReverseNumber(hv.Damaged))));
                                    output.Add((string.Format("\tNotRecognized notes:\t{0}",
                                        Utilities.ReverseNumber(hv.NotRecognized))));
                                    output.Add(
                                        (string.Format("\tNotClearly notes:\t{0}",
                                            Utilities.ReverseNumber(hv.NotClearly))));
                                    output.Add((string.Format("\tCounterfeit notes:\t{0}",
                                        Utilities.ReverseNumber(hv.Counterfeit))));
                                    output.Add(
                                        (string.Format("\tTest notes:\t{0}", Utilities.ReverseNumber(hv.Test))));
                                }
                                output.Add((string.Format("\tFax fed:\t{0}", Utilities.ReverseNumber(hv.MaxFed))));
                                output.Add((string.Format("\tErrors:\t{0}", Utilities.ReverseNumber(hv.Errors))));
                            }
                        }
                        break;
                    case "M4":
                        if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        // Elements 3–48 form 23 pairs. Odd index hk holds total retries and hk+1
                        // the successful ones, so the first pair is 3/4 and the last is 47/48.
                        for (uint hk = 3; hk < 48; hk += 2)
                        {
                            output.Add((String.Format("\t{0}\t{1}", par.Elements[hk].Name,
                                String.Format("{0} - Total comm retries",
                                    Utilities.ReverseNumber((uint) par.Elements[hk].Value)))));
                            output.Add((String.Format("\t\t{0}",
                                String.Format("{0} - Successfull comm retries",
                                    Utilities.ReverseNumber((uint) par.Elements[hk + 1].Value)))));
                        }
                        break;
                    case "M5":
                        if (par.Elements[2].Value.ToString().Replace("0", string.Empty).Length > 0)
                        {
                            output.Add((string.Format("\tCleared:\t{0}",
                                DateTime.ParseExact(par.Elements[2].Value.ToString(), "yyMMddHHmmss", enCul).ToString(
                                    "yyyy/MM/dd HH:mm:ss"))));
                        }
                        // Elements 3–17 except 4 are M5 blocks: fourteen groups of six counters,
                        // each passed through ReverseNumber.
                        for (uint hk = 3; hk <= 17u; hk++)
                        {
                            if (hk != 4u)
                            {
                                output.Add((" "));
                                output.Add((string.Format("\t{0}", par.Elements[hk].Name)));
                                var hw = Utilities.BytesToStructure<M5>((byte[]) par.Elements[hk].Value, 0);
                                output.Add(
                                    (string.Format("\tAbnormalSkew:\t{0}", Utilities.ReverseNumber(hw.AbnormalSkew))));
                                output.Add((string.Format("\tAbnormalApproach:\t{0}",
                                    Utilities.ReverseNumber(hw.AbnormalApproach))));
                                output.Add((string.Format("\tAbnormalThickness:\t{0}",
                                    Utilities.ReverseNumber(hw.AbnormalThickness))));
                                output.Add((string.Format("\tLongEdgeTooLong:\t{0}",
                                    Utilities.ReverseNumber(hw.LongEdgeTooLong))));
                                output.Add((string.Format("\tShortEdgeTooShort:\t{0}",
                                    Utilities.ReverseNumber(hw.ShortEdgeTooShort))));
                                output.Add((string.Format("\tSuspectCounterfeitNote:\t{0}",
                                    Utilities.ReverseNumber(hw.SuspectCounterfeitNote))));
                            }
                        }
                        break;
                    case "M6":
                    case "M7":
                    case "M8":
                    case "M9":
                        // M6–M9 hold three T_REP blocks in elements 2–4. Each block has nine
                        // operation sections with the same nine counters.
                        for (uint hk = 2; hk <= 4u; hk++)
                        {
                            output.Add((" "));
                            output.Add(par.Elements[hk].Name);
                            var hx = (T_REP) Utilities.BytesToStructure<T_REP>((byte[]) par.Elements[hk].Value, 0);
                            // A block whose cleared stamp is all ASCII 0 prints only its name.
                            // Otherwise the stamp is parsed in its own try, and every section is
                            // printed whether or not the parse worked.
                            if (hx.ClearedTime.Where(ct => ct != 0x30).Count() != 0)
                            {
                                try
                                {
                                    if (hx.ClearedTime.Where(ct => ct != 0x30).Count() != 0)
                                    {
                                        output.Add((String.Format("\tCleared:\t{0}",
                                            DateTime.ParseExact(Encoding.ASCII.GetString(hx.ClearedTime), "yyMMddHHmmss",
                                                enCul)
                                                .ToString("yyyy/MM/dd HH:mm:ss"))));
                                    }
                                }
                                catch
                                {
                                    /*ignore */
                                }
                                output.Add((" "));
                                // Each section is preceded by a blank spacer line and its heading
                                // without a tab, followed by nine counters passed through
                                // ReverseNumber.
                                output.Add(("Accept"));
                                output.Add(
                                    (string.Format("\tTransactions:\t{0}",
                                        Utilities.ReverseNumber(hx.Accept.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Accept.Total))));
                                output.Add(
                                    (string.Format("\tGenuine:\t{0}", Utilities.ReverseNumber(hx.Accept.Genuine))));
                                output.Add(
                                    (string.Format("\tDamaged:\t{0}", Utilities.ReverseNumber(hx.Accept.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Accept.NotRecognized))));
                                output.Add(
                                    (string.Format("\tNotClearly:\t{0}",
                                        Utilities.ReverseNumber(hx.Accept.NotClearly))));
                                output.Add(
                                    (string.Format("\tCounterfeit:\t{0}",
                                        Utilities.ReverseNumber(hx.Accept.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.Accept.SetErrors))));
                                output.Add(
                                    (string.Format("\tOtherErrors:\t{0}", Utilities.ReverseNumber(hx.Accept.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Deposit"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Deposit.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Deposit.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Deposit.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Deposit.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Deposit.NotRecognized))));
                                output.Add(
                                    (string.Format("\tNotClearly:\t{0}",
                                        Utilities.ReverseNumber(hx.Deposit.NotClearly))));
                                output.Add(
                                    (string.Format("\tCounterfeit:\t{0}",
                                        Utilities.ReverseNumber(hx.Deposit.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.Deposit.SetErrors))));
                                output.Add(
                                    (string.Format("\tOtherErrors:\t{0}", Utilities.ReverseNumber(hx.Deposit.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Rollback"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Rollback.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.NotRecognized))));
                                output.Add(
                                    (string.Format("\tNotClearly:\t{0}",
                                        Utilities.ReverseNumber(hx.Rollback.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.Rollback.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Rollback.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Dispense"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Dispense.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.NotRecognized))));
                                output.Add(
                                    (string.Format("\tNotClearly:\t{0}",
                                        Utilities.ReverseNumber(hx.Dispense.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.Dispense.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Dispense.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Capture"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Capture.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.NotRecognized))));
                                output.Add(
                                    (string.Format("\tNotClearly:\t{0}", Utilities.ReverseNumber(hx.Capture.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.Capture.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Capture.OtherErrors))));
                                output.Add((" "));
                                output.Add(("JamReset"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.JamReset.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.NotRecognized))));
                                output.Add((string.Format("\tNotClearly:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.Counterfeit))));
                                output.Add(
                                    (string.Format("\tSetErrors:\t{0}",
                                        Utilities.ReverseNumber(hx.JamReset.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.JamReset.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Replenish"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Replenish.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.NotRecognized))));
                                output.Add((string.Format("\tNotClearly:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.Counterfeit))));
                                output.Add((string.Format("\tSetErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Replenish.OtherErrors))));
                                output.Add((" "));
                                output.Add(("Withdraw"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.Transactions))));
                                output.Add(
                                    (string.Format("\tTotal:\t{0}", Utilities.ReverseNumber(hx.Withdraw.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.NotRecognized))));
                                output.Add((string.Format("\tNotClearly:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.Counterfeit))));
                                output.Add((string.Format("\tSetErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.Withdraw.OtherErrors))));
                                output.Add((" "));
                                output.Add(("AcceptPicked"));
                                output.Add((string.Format("\tTransactions:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.Transactions))));
                                output.Add((string.Format("\tTotal:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.Total))));
                                output.Add((string.Format("\tGenuine:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.Genuine))));
                                output.Add((string.Format("\tDamaged:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.Damaged))));
                                output.Add((string.Format("\tNotRecognized:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.NotRecognized))));
                                output.Add((string.Format("\tNotClearly:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.NotClearly))));
                                output.Add((string.Format("\tCounterfeit:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.Counterfeit))));
                                output.Add((string.Format("\tSetErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.SetErrors))));
                                output.Add((string.Format("\tOtherErrors:\t{0}",
                                    Utilities.ReverseNumber(hx.AcceptPicked.OtherErrors))));
                            }
                        }
                        break;
                }
            }
            catch
            {
                /*ignore */
            }
            // Reached both on success and after the outer catch, so the caller can tell a complete
            // list from one cut short only by its contents.
            return output;
        }
    }
}
