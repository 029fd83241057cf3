/*
 * Fills the request parameters of device commands from controller state and cash unit data, each
 * method writing values into numbered Elements of a DParameter passed by ref. The A5, A6, A9 and
 * AA helpers choose element slots from the unit's CashUnitPosition, and a position with no
 * matching case leaves the parameter unchanged. Counts become two-byte values either by reversing
 * BitConverter output, which is big-endian on little-endian hosts, or by passing them through
 * Utilities.ReverseNumber. One A9 overload instead builds whole SS commands from thicknessMap,
 * three currencies per command, and appends them to the caller's queue.
 */
using DLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Command A5 OperateSensor
        /// <summary>
        /// Writes the shared usTransactionNumber and the given cat and idx into A5. No other
        /// element is touched, so the rest of A5 keeps whatever values it already had.
        /// </summary>
        private void FillParameterA5ForSG(byte cat, ushort idx, ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[42].Value = cat;
            a5.Elements[43].Value = idx;
        }
        #endregion

        #region A8 Withdraw
        /// <summary>
        /// Overload without a cash unit: it sets only the transaction number, validation mode and
        /// store interval. Elements 20, 21 and 51 are left as they were.
        /// </summary>
        private void FillParameterA5ForW1(ref DParameter a5)
        {
            a5.Elements[1].Value = this.usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[22].Value = unitSettings.CashBoxStoreIntervalW1;
        }

        /// <summary>
        /// Same as the overload above, plus the unit's count and the two masks that
        /// GetMaskForWithdraw21 and GetMaskForWithdraw51 compute from its position.
        /// </summary>
        private void FillParameterA5ForW1(CashUnit cu, ref DParameter a5)
        {
            a5.Elements[1].Value = this.usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // The cast to ushort keeps only the low 16 bits, so a count above 65535 wraps around.
            a5.Elements[20].Value = Utilities.ReverseNumber((ushort)cu.Count);
            a5.Elements[21].Value = GetMaskForWithdraw21(cu.Position);
            a5.Elements[22].Value = unitSettings.CashBoxStoreIntervalW1;
            a5.Elements[51].Value = GetMaskForWithdraw51(cu.Position);
        }
        #endregion

        #region A6 Initialize Cash Handling
        /// <summary>
        /// Each handled position sets a flag byte of 1 and its count in a slot exactly 16 higher.
        /// For example, Stacker2F uses elements 3 and 19, and ExceptBox1 uses 11 and 27. Only the
        /// eight cases listed write anything.
        /// </summary>
        private void FillParameterA6ForCR(CashUnit cu, ref DParameter a6)
        {
            // Example: a count of 300 (0x012C) gives {0x2C, 0x01} on a little-endian host, and
            // after the reverse it is {0x01, 0x2C}.
            byte[] cnt = BitConverter.GetBytes((ushort)cu.Count);
            Array.Reverse(cnt);
            switch (cu.Position)
            {
                case CashUnitPosition.Stacker1F:
                    a6.Elements[1].Value = (byte)1;
                    a6.Elements[17].Value = cnt;
                    break;
                case CashUnitPosition.Stacker1R:
                    a6.Elements[2].Value = (byte)1;
                    a6.Elements[18].Value = cnt;
                    break;
                case CashUnitPosition.Stacker2F:
                    a6.Elements[3].Value = (byte)1;
                    a6.Elements[19].Value = cnt;
                    break;
                case CashUnitPosition.Stacker2R:
                    a6.Elements[4].Value = (byte)1;
                    a6.Elements[20].Value = cnt;
                    break;
                case CashUnitPosition.Stacker3F:
                    a6.Elements[5].Value = (byte)1;
                    a6.Elements[21].Value = cnt;
                    break;
                case CashUnitPosition.Stacker3R:
                    a6.Elements[6].Value = (byte)1;
                    a6.Elements[22].Value = cnt;
                    break;
                case CashUnitPosition.ExceptBox1:
                    a6.Elements[11].Value = (byte)1;
                    a6.Elements[27].Value = cnt;
                    break;
                case CashUnitPosition.ExceptBox2:
                    a6.Elements[12].Value = (byte)1;
                    a6.Elements[28].Value = cnt;
                    break;
            }
        }
        #endregion

        #region A9 Set Note Validation Parameter
        private void FillParameterA9(CashUnit cu, ref DParameter a9)
        {
            // Forces the serial number to exactly 12 characters. "AB123" is padded to "AB123" plus
            // seven spaces, and a longer serial is cut to its first 12 characters.
            string serial = cu.SerialNumber.Length > 12 ? cu.SerialNumber.Substring(0, 12) : cu.SerialNumber.PadRight(12, ' ');
            // The front and rear stackers of one level share a single flag and serial slot, so if
            // both are filled in turn, the later call's serial replaces the earlier one.
            switch (cu.Position)
            {
                case CashUnitPosition.Stacker1F:
                case CashUnitPosition.Stacker1R:
                    a9.Elements[26].Value = (byte)1;
                    a9.Elements[52].Value = serial;
                    break;
                case CashUnitPosition.Stacker2F:
                case CashUnitPosition.Stacker2R:
                    a9.Elements[27].Value = (byte)1;
                    a9.Elements[53].Value = serial;
                    break;
                case CashUnitPosition.Stacker3F:
                case CashUnitPosition.Stacker3R:
                    a9.Elements[28].Value = (byte)1;
                    a9.Elements[54].Value = serial;
                    break;
                case CashUnitPosition.Cassette1:
                    a9.Elements[29].Value = (byte)1;
                    a9.Elements[55].Value = serial;
                    break;
                case CashUnitPosition.Cassette2:
                    a9.Elements[30].Value = (byte)1;
                    a9.Elements[56].Value = serial;
                    break;
                case CashUnitPosition.Cassette3:
                    a9.Elements[45].Value = (byte)1;
                    a9.Elements[71].Value = serial;
                    break;
                case CashUnitPosition.CashBox1:
                    a9.Elements[31].Value = (byte)1;
                    a9.Elements[57].Value = serial;
                    break;
                case CashUnitPosition.CashBox2:
                    a9.Elements[32].Value = (byte)1;
                    a9.Elements[58].Value = serial;
                    break;
                case CashUnitPosition.CashBox3:
                    a9.Elements[47].Value = (byte)1;
                    a9.Elements[73].Value = serial;
                    break;
                case CashUnitPosition.ExceptBox1:
                    a9.Elements[33].Value = (byte)1;
                    a9.Elements[59].Value = serial;
                    break;
                case CashUnitPosition.ExceptBox2:
                    a9.Elements[34].Value = (byte)1;
                    a9.Elements[60].Value = serial;
                    break;
            }
        }

        /// <summary>
        /// Packs the thicknessMap entries in groups of three into the A9 data of SS commands and
        /// adds each command to cmdArray in map order. For example, five map entries make two
        /// commands: one with three entries and one with two.
        /// </summary>
        private void FillParameterA9(ref List<CommandQueueEntry> cmdArray)
        {
            // Any exception is caught and discarded. Commands added before the failure stay in
            // cmdArray, and the caller is not told that anything went wrong.
            try
            {
                List<THICKNESS_ENTRY> currencies = new List<THICKNESS_ENTRY>();
                foreach (var item in thicknessMap)
                {
                    currencies.Add(new THICKNESS_ENTRY()
                    {
                        CurrencyCode = Encoding.ASCII.GetBytes(item.Key),
                        LengthMaximum = item.Value.Length,
                        Count = item.Value.NoteCount,
                        Average = item.Value.Average,
                        Minimum = item.Value.Minimum
                    });
                    // A full group of three goes out right away, and the list is cleared so that
                    // the next three entries start a new command.
                    if (currencies.Count == 3)
                    {
                        var cmd = dLevel.CreateCommand(KnownCommands.SS.ToString(), false);
                        DParameter p = cmd.requestParams["A9"];
                        p.Elements[1].Value = (byte)1;
                        // Here element 49 is given a new array whose length is exactly the three
                        // entries' bytes combined.
                        p.Elements[49].Value = currencies.SelectMany(b => b.GetBytes()).ToArray();
                        // Storing p back under "A9" makes the dictionary hold the edited
                        // parameter, whether or not reading it returned a copy.
                        cmd.requestParams["A9"] = p;
                        cmdArray.Add(new CommandQueueEntry(KnownCommands.SS, cmd, false));
                        currencies.Clear();
                    }
                }
                // Handles the last one or two entries that did not fill a group.
                if (currencies.Count > 0)
                {
                    var data = currencies.SelectMany(b => b.GetBytes()).ToArray();
                    var cmd = dLevel.CreateCommand(KnownCommands.SS.ToString(), false);
                    DParameter p = cmd.requestParams["A9"];
                    p.Elements[1].Value = (byte)1;
                    // Unlike the full-group case, this copies into the buffer element 49 already
                    // holds. The buffer keeps its length, and any bytes past the copied data stay
                    // as they were.
                    Buffer.BlockCopy(data, 0, (byte[])p.Elements[49].Value, 0, data.Length);
                    cmd.requestParams["A9"] = p;
                    cmdArray.Add(new CommandQueueEntry(KnownCommands.SS, cmd, false));
                }
            }
            catch { }
        }

        #endregion

        #region AA Operate MW
        /// <summary>
        /// Maps the position to a single unit code in element 1. A position with no case leaves
        /// element 1 unchanged, but every element from 3 onward is still written.
        /// </summary>
        private void FillParameterAAForMWResetting(CashUnit cu, ref DParameter aa)
        {
            switch (cu.Position)
            {
                case CashUnitPosition.Stacker1F:
                    aa.Elements[1].Value = (byte)1;
                    break;
                case CashUnitPosition.Stacker1R:
                    aa.Elements[1].Value = (byte)2;
                    break;
                case CashUnitPosition.Stacker2F:
                    aa.Elements[1].Value = (byte)3;
                    break;
                case CashUnitPosition.Stacker2R:
                    aa.Elements[1].Value = (byte)4;
                    break;
                case CashUnitPosition.Stacker3F:
                    aa.Elements[1].Value = (byte)5;
                    break;
                case CashUnitPosition.Stacker3R:
                    aa.Elements[1].Value = (byte)6;
                    break;
                case CashUnitPosition.Cassette1:
                    aa.Elements[1].Value = (byte)7;
                    break;
                case CashUnitPosition.Cassette2:
                    aa.Elements[1].Value = (byte)8;
                    break;
                case CashUnitPosition.Cassette3:
                    aa.Elements[1].Value = (byte)23;
                    break;
                case CashUnitPosition.CashBox1:
                    aa.Elements[1].Value = (byte)9;
                    break;
                case CashUnitPosition.CashBox2:
                    aa.Elements[1].Value = (byte)10;
                    break;
                case CashUnitPosition.CashBox3:
                    aa.Elements[1].Value = (byte)25;
                    break;
                case CashUnitPosition.ExceptBox1:
                    aa.Elements[1].Value = (byte)11;
                    break;
                case CashUnitPosition.ExceptBox2:
                    aa.Elements[1].Value = (byte)12;
                    break;
            }
            aa.Elements[3].Value = Utilities.ReverseNumber(cu.DispensedCount);
            aa.Elements[4].Value = Utilities.ReverseNumber(cu.CashInCount);
            aa.Elements[5].Value = cu.MechErrors;
            aa.Elements[6].Value = cu.StoreJamErrors;
            aa.Elements[7].Value = cu.FeedJamErrors;
            aa.Elements[8].Value = cu.InvalidFeeds;
            aa.Elements[9].Value = cu.PickRetries;
            aa.Elements[10].Value = cu.DegradedOperations;
            // A date that is missing or shorter than 12 bytes becomes 12 spaces. Otherwise the
            // whole array is decoded as ASCII, so a longer array gives a string longer than 12
            // characters.
            aa.Elements[12].Value = cu.SettingDate == null || cu.SettingDate.Length < 12 ? new string(' ', 12) : Encoding.ASCII.GetString(cu.SettingDate);
            aa.Elements[13].Value = cu.NumberOfSettings;
            aa.Elements[14].Value = cu.DegradedOperationsTotal;
            aa.Elements[15].Value = (byte)cu.Status;
            aa.Elements[16].Value = (byte)cu.Mode;
            // A null array is replaced with 40 zero bytes here, and with 20 zero bytes on the next
            // line, so these elements always hold a buffer of some kind.
            aa.Elements[18].Value = cu.MotorActivations == null ? new byte[40] : cu.MotorActivations;
            aa.Elements[19].Value = cu.SolenoidOperations == null ? new byte[20] : cu.SolenoidOperations;
        }

        /// <summary>
        /// Writes one class slot per currency, plus two fixed entries, into the A parameter. Each
        /// class gets four counts and a denomination code, with the four count blocks placed 128
        /// elements apart.
        /// </summary>
        private void FillParameterAAForMWCashBox(CashUnit cu, ref DParameter aa)
        {
            // When the unit reports zero notes, its note list is cleared so that every count
            // computed below is zero.
            if (cu.Count == 0)
                cu.Notes = null;
            // CashBox1 maps to 30 and CashBox2 to 31. Every other position, not only CashBox3,
            // falls through to 33.
            aa.Elements[1].Value = cu.Position == CashUnitPosition.CashBox1 ? (byte)30 : cu.Position == CashUnitPosition.CashBox2 ? (byte)31 : (byte)33;
            // The total adds up the counts of all notes except the two excluded NoteIDs, and it
            // wraps above 65535 because of the ushort cast.
            byte[] tmp = BitConverter.GetBytes((ushort)(cu.Notes == null ? 0 : cu.Notes.Where(n => n.NoteID != 0x7070001F && n.NoteID != 0x0000201F).Sum(x => x.Count)));
            Array.Reverse(tmp);
            aa.Elements[3].Value = tmp; // Number of notes
            aa.Elements[4].Value = (ushort)0; // High denomination total amount, Mei's not support
            // Starts from every available note. A currency code on the unit narrows the list to
            // that code, and also to a single denomination when one is set. With no code, a
            // non-empty Currencies array is used instead.
            List<Currency> tmpCurrencies = new List<Currency>(availableNotes);
            if (!string.IsNullOrWhiteSpace(cu.Currency.CurrencyCode))
            {
                tmpCurrencies = tmpCurrencies.Where(x => x.CurrencyCode == cu.Currency.CurrencyCode).ToList();
                if (cu.Currency.Denomination != 0)
                    tmpCurrencies = tmpCurrencies.Where(x => x.Denomination == cu.Currency.Denomination).ToList();
            }
            else if (cu.Currencies != null && cu.Currencies.Length > 0)
                tmpCurrencies = cu.Currencies.ToList();
            // The two fixed entries are always added after the filtered list, so the class count
            // in element 519 is the filter result plus 2.
            tmpCurrencies.Add(new Currency() { NoteID = 0x70071F1F, CurrencyCode = "BVCHK", Denomination = 0 });
            tmpCurrencies.Add(new Currency() { NoteID = 0x00002001, CurrencyCode = "CHQE", Denomination = 0 });
            aa.Elements[519].Value = (byte)tmpCurrencies.Count;
            for (int i = 0; i < tmpCurrencies.Count; i++)
            {
                byte[] btCode = null;
                // The two fixed entries get hard-coded four-byte codes that match their NoteIDs'
                // bytes from highest to lowest. Every other currency gets its code from
                // GetDenominationCode.
                if (tmpCurrencies[i].CurrencyCode.Equals("BVCHK"))
                {
                    // VCHK
                    btCode = new byte[4] { 0x70, 0x7, 0x1f, 0x1f };
                }
                else if (tmpCurrencies[i].CurrencyCode.Equals("CHQE"))
                {
                    // CHQE
                    btCode = new byte[4] { 0x00, 0x00, 0x20, 0x01 };
                }
                else
                {
                    btCode = GetDenominationCode(tmpCurrencies[i]);
                }
                // Each count takes the first note whose NoteID, Region and Version all match, so
                // later duplicates are ignored. The Region literals written with a leading zero,
                // such as 086, are ordinary decimal numbers in C#.
                byte[] tmp1 = BitConverter.GetBytes((ushort)(cu.Notes == null ? 0 :
                    cu.Notes.FirstOrDefault(z =>
                        z.NoteID == tmpCurrencies[i].NoteID &&
                        z.Region == 5 &&
                        z.Version == 247).Count));
                Array.Reverse(tmp1);
                // Class i lands at 6+i, 134+i, 262+i and 390+i for its four counts, and its code
                // lands at 520+i. For example, i = 2 uses elements 8, 136, 264, 392 and 522.
                aa.Elements[6 + (uint)i].Value = tmp1; // Count of class A1 to T1
                byte[] tmp2 = BitConverter.GetBytes((ushort)(cu.Notes == null ? 0 :
                    cu.Notes.FirstOrDefault(z =>
                        z.NoteID == tmpCurrencies[i].NoteID &&
                        z.Region == 086 &&
                        z.Version == 0xFE).Count));
                Array.Reverse(tmp2);
                aa.Elements[134 + (uint)i].Value = tmp2; // Count of class A2 to T2
                byte[] tmp3 = BitConverter.GetBytes((ushort)(cu.Notes == null ? 0 :
                    cu.Notes.FirstOrDefault(z => z.NoteID == tmpCurrencies[i].NoteID &&
                        z.Region == 085 &&
                        z.Version == 0xFE).Count));
                Array.Reverse(tmp3);
                aa.Elements[262 + (uint)i].Value = tmp3; // Count of class A3 to T3
                byte[] tmp4 = BitConverter.GetBytes((ushort)(cu.Notes == null ? 0 :
                    cu.Notes.FirstOrDefault(z => 
                        z.NoteID == tmpCurrencies[i].NoteID &&
                        z.Region == 092 &&
                        z.Version == 0xFE).Count));
                Array.Reverse(tmp4);
                aa.Elements[390 + (uint)i].Value = tmp4; // Count of class A4 to T4
                aa.Elements[520 + (uint)i].Value = btCode; // Denomination code of class A to T
            } 
        }
        #endregion
    }
}
