/*
 * Fills device parameter records from cash unit state: AA element sets for cash boxes and
 * cassettes, BX bundle definitions, and I2 date and time. Each method writes into a DParameter
 * passed by reference. The AA and I2 methods set elements by key, so those keys must already
 * exist; the cash box fills then add denomination elements from key 5 upward. Note IDs are split
 * by bit 0x80, and counts with the bit clear or set are compared between two cash units (or within
 * one) to decide how many elements are added. Cassette and BX fills take their denomination codes
 * from availableNotes through GetDenominationCode.
 */
using AxCX25Lib;
using DLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Messaging;
namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        //-------------------------------------
        private void FillParameterAAForMWCashBox(CashUnit cuE, CashUnit cu, ref DParameter aa)
        {
            // cuE supplies the counts to subtract, and cu supplies the counts to compare against.
            if (aa == null) return;

            //deposit data 0 quantity for refilled notes
            if (cu.Count == 0 || cu.Notes == null) cu.Notes = (new List<NoteIDCount>()).ToArray();

            //dispense notes count
            if (cuE.Notes == null) cuE.Notes = (new List<NoteIDCount>()).ToArray();

            // Any position other than CashBox1 or CashBox2 falls through to 36.
            aa.Elements[(byte)1].Value = cu.Position == CashUnitPosition.CashBox1 ? (byte)34 : cu.Position == CashUnitPosition.CashBox2 ? (byte)35 : (byte)36;
            int ntC5 = (int)cuE.Notes.Where(a => ((a.NoteID & 0x80) == 0)).Sum(a => a.Count);
            int ntC10 = (int)cuE.Notes.Where(a => ((a.NoteID & 0x80) != 0)).Sum(a => a.Count);
            // Both differences are cast to byte, so a negative result wraps. For example, 3 minus
            // 5 gives 254.
            aa.Elements[(byte)3].Value = (byte)(ntC5 - cu.Notes.Where(a => ((a.NoteID & 0x80) == 0)).Sum(a => a.Count));
            aa.Elements[(byte)4].Value = (byte)(cu.Notes.Where(a => ((a.NoteID & 0x80) == 0)).Sum(a => a.Count) - ntC10);

            uint c = 5;
            // Only the first entry of each clear-bit NoteID is used, so counts in later duplicates
            // are ignored.
            foreach (var pn in cu.Notes.Where(a => ((a.NoteID & 0x80) == 0)).GroupBy(a => a.NoteID).Select(a => a.First()))
            {
                long ntt = cuE.Notes.Where(a => (a.NoteID == (pn.NoteID | 0x80))).Sum(a => a.Count);

                uint denCode = 0x80 | pn.NoteID;

                // This adds pn.Count minus ntt elements, or none when ntt is at least pn.Count.
                // For example, Count 5 and ntt 2 loops with i at 5, 4 and 3, adding three elements
                // at keys c, c+1 and c+2.
                for (int i = (int)pn.Count; i > ntt; i--)
                {
                    // c keeps running across denominations, so the keys stay contiguous from 5.
                    aa.Elements.Add(c, new Element(c, "Denomination Code", DataType.BCD, 1, "", Utilities.ReverseNumber((uint)denCode)));
                    c++;
                }
            }
        }
        //-------------------------------------
        

        //-------------------------------------
        private void FillParameterAAForMWCashBoxUncertain(CashUnit cu, ref DParameter aa)
        {
            // Unlike the cash box fill, this has no null checks, so cu.Notes must be non-null.
            aa.Elements[(byte)1].Value = cu.Position == CashUnitPosition.CashBox1 ? (byte)34 : cu.Position == CashUnitPosition.CashBox2 ? (byte)35 : (byte)36;
            aa.Elements[(byte)3].Value = (byte)0;
            aa.Elements[(byte)4].Value = (byte)cu.Notes.Where(a => ((a.NoteID & 0x80) == 0)).Sum(a => a.Count);

            uint c = 5;
            foreach (var pn in cu.Notes.Where(a => ((a.NoteID & 0x80) == 0)).GroupBy(a => a.NoteID).Select(a => a.First()))
            {
                // The bit-set count is read from cu itself rather than from a second unit, so
                // every such note gets an element. For example, 0x05 with count 3 plus 0x85 with
                // count 2 adds two elements coded for 0x85.
                long ntt = cu.Notes.Where(a => (a.NoteID == (pn.NoteID | 0x80))).Sum(a => a.Count);

                uint denCode = 0x80 | pn.NoteID;

                for (int i = 0; i < ntt; i++)
                {
                    aa.Elements.Add(c, new Element(c, "Denomination Code", DataType.BCD, 1, "", Utilities.ReverseNumber((uint)denCode)));
                    c++;
                }
            }
        }
        //-------------------------------------
        
        //-------------------------------------
        private void FillParameterAAForMWCassette(CashUnit cu, ref DParameter aa)
        {
            // Any position other than Cassette1 or Cassette2 maps to 32.
            aa.Elements[(byte)1].Value = cu.Position.Equals(CashUnitPosition.Cassette1) ? (byte)28 : cu.Position.Equals(CashUnitPosition.Cassette2) ? (byte)29 : (byte)32;
            aa.Elements[(byte)2].Value = (byte)0;

            //retract, note ids to dispense
            if (cu.Notes != null && cu.Notes.Length != 0)
            {
                // Key 139 holds the number of denominations, and keys 7+n and 140+n hold the
                // matching count and code pairs.
                aa.Elements[(byte)139].Value = (byte)availableNotes.Count;

                for (int n = 0; n < availableNotes.Count; n++)
                {
                    byte[] btCode = GetDenominationCode(availableNotes[n]);
                    // The note is matched by reading the denomination code bytes as a UInt32 in
                    // host byte order.
                    byte[] btCount = BitConverter.GetBytes((ushort)cu.Notes.FirstOrDefault(i => i.NoteID == BitConverter.ToUInt32(btCode, 0)).Count);
                    // GetBytes follows host byte order, so on a little-endian host the reversal
                    // makes the count big-endian. For example, 300 (0x012C) becomes {0x01, 0x2C}.
                    Array.Reverse(btCount);

                    aa.Elements[(byte)(7 + n)].Value = btCount;
                    aa.Elements[(byte)(140 + n)].Value = btCode;
                }
            }
            else
            {
                // With no per-note breakdown, the unit total goes into the first count slot only.
                byte[] btCount = BitConverter.GetBytes((ushort)cu.Count);
                Array.Reverse(btCount);
                aa.Elements[(byte)7].Value = btCount;
            }
        }
        //-------------------------------------

        //-------------------------------------
        private void FillParameterBXForFP(CashUnit cu, string strBX, byte btCategory, bool blRF, bool blNC, bool blSP, bool blDM, bool blRJ, ref DParameter bX)
        {
            Element el = null;
            // Clearing first means no elements from an earlier call survive.
            bX.Elements.Clear();

            el = new Element(1, "Category", DataType.Byte, 1);
            el.Value = btCategory;
            bX.Elements.Add((byte)1, el);

            el = new Element(2, "Reserved", DataType.Byte, 1);
            bX.Elements.Add((byte)2, el);

            el = new Element(3, "Reserved", DataType.Byte, 1);
            bX.Elements.Add((byte)3, el);

            // When several of these flags are set, NC takes precedence, then SP, DM and RJ. In
            // this branch blRF has no effect.
            if (blNC || blSP || blDM || blRJ)
            {
                //BUNDLE = 0 FOR NON-CONDITIONAL & REJECT BUNDLES
                bX.Elements[(byte)1].Value = (byte)0;

                //bundle size = 1
                el = new Element(4, "Num denoms", DataType.Byte, 1);
                el.Value = (byte)1;
                bX.Elements.Add((byte)4, el);

                //bundle type
                if (blNC) el = new Element(5, "Denom 1", DataType.Byte, 4, null, new byte[] { 0, 0, 0, 1 });
                else if (blSP) el = new Element(5, "Denom 1", DataType.Byte, 4, null, new byte[] { 0, 0, 0, 2 });
                else if (blDM) el = new Element(5, "Denom 1", DataType.Byte, 4, null, new byte[] { 0, 0, 0, 3 });
                else if (blRJ) el = new Element(5, "Denom 1", DataType.Byte, 4, null, new byte[] { 0, 0, 0, 4 });

                bX.Elements.Add((byte)5, el);
            }

            else
            {
                // The loop below adds one element per entry from key 5, so cs must hold at most
                // 251 entries to keep the byte keys from wrapping.
                Currency[] cs = availableNotes.ToArray();

                //REGENERATE CHEST BUNDLES
                if (blRF)
                {
                    // When refilling, only notes matching both the replenish-stop currency and the
                    // replenish-stop denomination remain.
                    cs = cs.Where(a => a.CurrencyCode.Equals(unitSettings.ReplenishStopCurrency) && a.Denomination.Equals(unitSettings.ReplenishStopDenomination)).ToArray();
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(cu.Currency.CurrencyCode)) cs = cs.Where(a => a.CurrencyCode.Equals(cu.Currency.CurrencyCode)).ToArray();
                    // When the denomination is zero, a non-empty cu.Currencies replaces cs
                    // outright, which discards the currency-code filter.
                    if (cu.Currency.Denomination != 0) cs = cs.Where(a => a.Denomination.Equals(cu.Currency.Denomination)).ToArray();
                    else if (cu.Currencies != null && cu.Currencies.Length > 0) cs = cu.Currencies;
                    else cs = (new List<Currency>()).ToArray();
                }

                el = new Element(4, "Num denoms", DataType.Byte, 1);
                // The count goes in element 4, and the denomination elements follow at keys 5 to
                // 4+Length.
                el.Value = (byte)cs.Length;
                bX.Elements.Add((byte)4, el);

                for (int i = 0; i < cs.Length; i++)
                {
                    el = new Element((uint)(5 + i), string.Format("Denom {0}", i + 1), DataType.Byte, 4);
                    el.Value = GetDenominationCode(cs[i]);
                    bX.Elements.Add((byte)(5 + i), el);
                }
            }
        }
        //-------------------------------------
        
        #region [Other]
        //---------------------------------
        private void FillParameterI2(ref DParameter i2)
        {
            // Capturing the time once keeps the date and time fields from the same instant, so
            // they cannot disagree across midnight.
            var dt = DateTime.Now;
            i2.Elements[(uint)1].Value = dt.ToString("yyyyMMdd");
            i2.Elements[(uint)2].Value = dt.ToString("HHmmss");
        }
        //---------------------------------
        #endregion
    }
}
