// Stand-in for DLib.Gsr50DLevelDriver: the D-Level USB driver of the GSR50 recycler, playing the device (Gsr50Device: six
// stackers 1F-3R, a loading cassette and a cash box holding notes, the entry and exit slots) with the GSR50's reply layouts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DLib
{
    public class Gsr50DLevelDriver : DLevelDriver
    {
        /// <summary>The GSR50 attached to this machine: its notes outlive the connections</summary>
        public static readonly Gsr50Device Device = new Gsr50Device();

        /// <summary>Size of an LX block (a unit's information: L0-LC)</summary>
        private const int LXSize = 3952;

        /// <summary>The GSR50's A5 has 91 elements (91: the number of notes accepted, their codes after it); A8 (the session key) one</summary>
        protected override Dictionary<string, int> RequestElementCounts
        {
            get { return new Dictionary<string, int> { { "A5", 91 }, { "A8", 1 } }; }
        }

        /// <summary>An HT (halt) sent while a command waits for notes stops it</summary>
        protected override void Sent(DCommand command)
        {
            if (command.Name == "HT")
                Device.Halted = true;
        }

        /// <summary>
        /// F0 of the GSR50: 8 the units' capacity states, 10 the modules set (and 24 V), 12 the notes each unit holds (two
        /// bytes each, in the controller's unit order), 20 the I/O port, where bit 10 (byte 1, 0x40) is TOUT2, the exit slot's sensor
        /// </summary>
        protected override void FillState(DParameter f0)
        {
            Gsr50Device device = Device;
            lock (device)
            {
                byte[] capacities = new byte[16];
                for (int i = 0; i < 6; i++)
                    capacities[1 + i] = device.Stackers[i].CapacityStatus;
                capacities[9] = device.Cassette.CapacityStatus;
                capacities[11] = device.CashBox.CapacityStatus;
                f0.Elements[8].Value = capacities;
                f0.Elements[10].Value = new byte[] { 0x80 | 0x40 | 0x20 | 0x08 | 0x02, 0, 0x80 | 0x40, 0x01, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
                f0.Elements[12].Value = BigEndian(2, device.Stackers.Select(s => (long)s.Notes.Count)
                    .Concat(new long[] { device.Cassette.Notes.Count, 0, device.CashBox.Notes.Count, 0, 0, 0 }).ToArray());
                byte[] io = new byte[16];
                io[1] = (byte)(device.ExitSlot.Count > 0 ? 0x40 : 0);
                f0.Elements[20].Value = io;
            }
        }

        protected override IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            Gsr50Device device = Device;
            if (command.Name == "IV")
                return CashIn(device, command, ref errorCode);
            lock (device)
            {
                device.LogCommand(command.Name);
                List<DParameter> reply = new List<DParameter>();
                switch (command.Name)
                {
                    case "ID":
                        reply.Add(Identity(device));
                        break;
                    case "SI":
                        Information(device, command);
                        break;
                    case "NS":
                    case "MR":
                    case "JR":
                    case "RJ":
                        reply.AddRange(Totals(device));
                        break;
                    case "FP":
                        Configure(device, command);
                        break;
                    case "CR":
                        SetCounts(device, command.requestParams["A6"]);
                        break;
                    case "MW":
                        Write(device, command);
                        break;
                    case "EK":
                        device.SessionKey = command.requestParams["A8"].Elements[1].Value as byte[];
                        break;
                    case "HT":
                        device.Halted = false;
                        break;
                    case "ST":
                        // the customer takes the notes of the exit slot: they are seen on one poll, gone on the next
                        if (device.ExitSlot.Count > 0 && ++device.ExitSlotPolls > 1)
                        {
                            device.ExitSlot.Clear();
                            device.ExitSlotPolls = 0;
                        }
                        break;
                    case "WC":
                        reply.AddRange(Dispense(device, command.requestParams["A2"], ref errorCode));
                        break;
                    case "DP":
                        device.LastCashIn.Clear();
                        break;
                    case "BK":
                        int[] returned = new int[device.AcceptedNotes.Count];
                        foreach (KeyValuePair<NoteUnit, byte[]> note in device.LastCashIn)
                        {
                            note.Key.Notes.Remove(note.Value);
                            note.Key.Stored--;
                            device.ExitSlot.Add(note.Value);
                            int known = device.AcceptedNotes.FindIndex(n => SameNote(n, note.Value));
                            if (known >= 0) returned[known]++;
                        }
                        device.LastCashIn.Clear();
                        reply.Add(Parameter("G1", NotesPerDenomination(0, returned)));
                        break;
                    case "W1":
                        reply.AddRange(Withdraw(device, command.requestParams["A5"]));
                        break;
                    case "S1":
                        reply.AddRange(Replenish(device, command.requestParams["A5"]));
                        break;
                    default:
                        RunCommon(device, command, ref errorCode);
                        break;
                }
                return reply;
            }
        }

        /// <summary>
        /// I3 in the GSR50's layout: versions (1-44), the number of stacker modules (54), cassettes (55), cash boxes (56),
        /// exception boxes (57), 22 module IDs and serial numbers (61), flags (62, 67, 68), the number of notes known (69) and their codes (70...)
        /// </summary>
        private static DParameter Identity(Gsr50Device device)
        {
            object[] values = IdentityValues(device, 69);
            values[53] = (byte)3;
            values[54] = (byte)1;
            values[55] = (byte)1;
            values[56] = (byte)0;
            byte[] modules = new byte[22 * 32];
            string[] names = { "GSR50", "DRM1", "DRM2", "DRM3", "CST1", null, "CRB1" };
            for (int i = 0; i < names.Length; i++)
                if (names[i] != null)
                {
                    Encoding.ASCII.GetBytes(names[i]).CopyTo(modules, i * 32);
                    Encoding.ASCII.GetBytes(string.Format("SN{0:D4}", i + 1)).CopyTo(modules, i * 32 + 16);
                }
            values[60] = modules;
            values[61] = values[66] = values[67] = (byte)0;
            values[68] = (byte)device.SupportedNotes.Count;
            return Parameter("I3", values);
        }

        /// <summary>
        /// SI: answers, as progress reports, what A0 asks for: J7 the notes accepted, J0 sensor levels, J1 motors, J2
        /// solenoids, JE the firmware download history, each on its own; the unit blocks (L0 the device, L1-L6 the stackers,
        /// L7 the cassette, L9 the cash box) and J8 (the A1 settings held) together. Each J answer is its length, then its data.
        /// </summary>
        private void Information(Gsr50Device device, DCommand command)
        {
            string[] asked = command.requestParams["A0"].Elements.Values.OrderBy(e => e.Number).Select(e => e.Value as string).Where(n => n != null).ToArray();
            List<DParameter> units = new List<DParameter>();
            foreach (string name in asked)
            {
                byte[] data = null;
                switch (name)
                {
                    case "J7": data = DenominationSet(0, 0, device.AcceptedNotes); break;
                    case "J0": data = new byte[32]; break;
                    case "J1": data = new byte[15 * 8]; break;
                    case "J2": data = new byte[23 * 4]; break;
                    case "JE": data = History(device); break;
                    case "J8":
                        units.Add(Parameter("J8", BigEndian(4, device.Settings.Length), new byte[0], device.Settings.ToArray()));
                        break;
                    case "L0":
                        units.Add(Parameter("L0", Block(device, null, "GSR50", device.Units.Sum(u => (long)u.Fed), 0)));
                        break;
                    default:
                        int index = name.StartsWith("L") ? "123456789".IndexOf(name[1]) : -1;
                        if (index >= 0 && index != 7)
                        {
                            NoteUnit unit = device.Units[index == 8 ? 7 : index];
                            units.Add(Parameter(name, Block(device, unit, name, unit.Fed, unit.Stored)));
                        }
                        break;
                }
                if (data != null)
                    Report(command.Name, Parameter(name, BigEndian(4, data.Length), data));
            }
            if (units.Count > 0)
                Report(command.Name, units.ToArray());
        }

        /// <summary>
        /// LX: a unit's information: its module ID (28), the serial numbers set on it (364, 28 bytes each: the number, then when
        /// it was set), the notes it holds (1064), fed (1068) and stored (1072), status and mode (1124, 1125), the denominations
        /// it takes (BX, 1252) and up to 100 of its notes (1952, 20 bytes each)
        /// </summary>
        private static byte[] Block(Gsr50Device device, NoteUnit unit, string module, long fed, long stored)
        {
            byte[] lx = new byte[LXSize];
            Encoding.ASCII.GetBytes(module).CopyTo(lx, 28);
            Buffer.BlockCopy(BigEndian(4, fed, stored), 0, lx, 1068, 8);
            if (unit == null) return lx;
            int stacker = Array.IndexOf(device.Stackers, unit);
            for (int i = 0; stacker >= 0 && i < device.SerialNumbers[stacker].Count && i < 25; i++)
                Encoding.ASCII.GetBytes(device.SerialNumbers[stacker][i].Key.PadRight(16, '\0') + device.SerialNumbers[stacker][i].Value).CopyTo(lx, 364 + i * 28);
            Buffer.BlockCopy(BigEndian(2, unit.Notes.Count), 0, lx, 1064, 2);
            lx[1125] = unit.Mode;
            Buffer.BlockCopy(DenominationSet(1, unit.Mode, unit.Denominations), 0, lx, 1252, 516);
            for (int i = 0; i < unit.Notes.Count && i < 100; i++)
                Buffer.BlockCopy(unit.Notes[i], 0, lx, 1952 + i * 20, 4);
            return lx;
        }

        /// <summary>JE: five firmware (BRU boot, BRU main, BV main, BV sub, BV ext1), five downloads each: the date (seconds since 1970) and 16 bytes, the version at 6</summary>
        private static byte[] History(Gsr50Device device)
        {
            byte[] je = new byte[5 * 5 * 20];
            for (int f = 0; f < 5; f++)
            {
                List<KeyValuePair<uint, string>> downloads = device.Downloads[f];
                for (int d = 0; d < downloads.Count && d < 5; d++)
                {
                    Buffer.BlockCopy(BigEndian(4, downloads[d].Key), 0, je, (f * 5 + d) * 20, 4);
                    Encoding.ASCII.GetBytes(device.FirmwareDate + downloads[d].Value.PadRight(10).Substring(0, 10)).CopyTo(je, (f * 5 + d) * 20 + 4);
                }
            }
            return je;
        }

        /// <summary>NS (and the resets): F1 the notes each unit holds (14 entries of 12 bytes: code, count, state), G0 the units' counters, G3-G9 their notes per denomination</summary>
        private static IEnumerable<DParameter> Totals(Gsr50Device device)
        {
            byte[] f1 = new byte[2 + 4 + 8 + 16 + 14 * 12];
            NoteUnit[] order = device.Stackers.Concat(new[] { device.Cassette, null, device.CashBox }).ToArray();
            for (int i = 0; i < order.Length; i++)
                if (order[i] != null)
                    Buffer.BlockCopy(BigEndian(2, order[i].Notes.Count), 0, f1, 30 + i * 12 + 4, 2);
            yield return Parameter("F1", f1);
            foreach (DParameter counter in Counters(device, device.Units.Select(u => (int)u.Fed).ToArray(), device.Units.Select(u => (int)u.Stored).ToArray(), 0, null))
                yield return counter;
        }

        /// <summary>FP: A1 the settings (kept, J8 gives them back), B0 the notes accepted, B1-B6 each stacker's denominations, B7 the cassette's, BB the cash box's</summary>
        private static void Configure(Gsr50Device device, DCommand command)
        {
            DParameter a1;
            if (command.requestParams.TryGetValue("A1", out a1))
                for (uint n = 1; n <= device.Settings.Length; n++)
                    device.Settings[n - 1] = (byte)RequestNumber(a1, n);
            DParameter b0;
            if (command.requestParams.TryGetValue("B0", out b0))
                device.AcceptedNotes = b0.Elements.Values.Where(e => e.Number > 4 && e.Value is byte[]).OrderBy(e => e.Number).Select(e => (byte[])e.Value)
                    .Where(code => device.SupportedNotes.Any(n => SameNote(n, code))).ToList();
            string[] names = { "B1", "B2", "B3", "B4", "B5", "B6", "B7", "BB" };
            for (int i = 0; i < names.Length; i++)
            {
                DParameter bx;
                if (command.requestParams.TryGetValue(names[i], out bx))
                    device.Units[i].Denominations = bx.Elements.Values.Where(e => e.Number > 4 && e.Value is byte[]).OrderBy(e => e.Number).Select(e => (byte[])e.Value).ToList();
            }
        }

        /// <summary>CR: the counts of the stackers flagged in A6 (elements 1-6, counts at 17-22)</summary>
        private static void SetCounts(Gsr50Device device, DParameter a6)
        {
            for (uint i = 0; i < 6; i++)
                if (RequestNumber(a6, i + 1) == 1)
                    Fill(device, device.Stackers[i], RequestNumber(a6, i + 17));
        }

        /// <summary>
        /// MW: AA a unit's status (15) and mode (16) (unit 1-6 the stackers, 7 the cassette, 9 the cash box); AA2829 the
        /// cassette's count (7); AA3031 the cash box's count (3)
        /// </summary>
        private static void Write(Gsr50Device device, DCommand command)
        {
            DParameter aa;
            if (command.requestParams.TryGetValue("AA", out aa))
            {
                int unit = RequestNumber(aa, 1);
                if (unit >= 1 && unit <= 9 && unit != 8)
                    device.Units[unit == 9 ? 7 : unit - 1].Mode = (byte)RequestNumber(aa, 16);
            }
            if (command.requestParams.TryGetValue("AA2829", out aa) && RequestNumber(aa, 1) == 28)
                Fill(device, device.Cassette, RequestNumber(aa, 7));
            if (command.requestParams.TryGetValue("AA3031", out aa) && RequestNumber(aa, 1) == 30)
                Fill(device, device.CashBox, RequestNumber(aa, 3));
        }

        /// <summary>
        /// IV: waits for notes in the entry slot (F0 reports: 1 insert notes, 2 notes inserted) until they come, an HT stops
        /// it (error 0x7D00) or the insertion timer (A5 7, tenths of a second) runs out; then takes them: known and accepted
        /// ones (A5 91: count, 92...: codes) go to the first stacker of the storing priority (A5 31-36) that takes their
        /// denomination, or to the cash box, the others to the exit slot; each is reported (FT)
        /// </summary>
        private IEnumerable<DParameter> CashIn(Gsr50Device device, DCommand command, ref ushort errorCode)
        {
            DParameter a5 = command.requestParams["A5"];
            lock (device)
                device.LogCommand(command.Name);
            Report(command.Name, CreateStateParameter(0, 1));
            for (int waited = 0; device.EntrySlot.Count == 0 && !device.Halted && waited < Math.Max(1, RequestNumber(a5, 7)); waited++)
                Thread.Sleep(100);
            lock (device)
            {
                int[] stored = new int[8];
                int[,] perNote = new int[8, device.AcceptedNotes.Count];
                int refused = 0;
                device.LastCashIn.Clear();
                if (device.Halted)
                {
                    device.Halted = false;
                    errorCode = 0x7D00;
                    return Counters(device, new int[8], stored, 0, perNote);
                }
                Report(command.Name, CreateStateParameter(0, 2));
                List<byte[]> accepted = a5.Elements.Values.Where(e => e.Number > 91 && e.Value is byte[]).Select(e => (byte[])e.Value).ToList();
                int[] priority = Enumerable.Range(31, 6).Select(n => RequestNumber(a5, (uint)n)).Where(p => p >= 1 && p <= 6).ToArray();
                foreach (byte[] note in device.EntrySlot)
                {
                    int known = device.AcceptedNotes.FindIndex(n => SameNote(n, note));
                    NoteUnit unit = known < 0 || !accepted.Any(a => SameNote(a, note)) ? null
                        : priority.Select(p => device.Stackers[p - 1]).FirstOrDefault(s => (s.Mode == 1 || s.Mode == 3) && s.Notes.Count < Gsr50Device.StackerCapacity && s.Denominations.Any(d => SameNote(d, note)))
                          ?? (device.CashBox.Notes.Count < Gsr50Device.CashBoxCapacity ? device.CashBox : null);
                    int u = Array.IndexOf(device.Units, unit);
                    // FT: from the entry slot (0) to a stacker (2-7), the cash box (10) or the exit slot (1); genuine (0) or not recognized (4)
                    byte destination = (byte)(unit == null ? 1 : u < 6 ? u + 2 : 10);
                    Report(command.Name, Parameter("FT", new byte[] { 0, destination, (byte)(known < 0 ? 4 : 0), 0 }.Concat(note).Concat(new byte[16]).ToArray()));
                    if (unit == null)
                    {
                        device.ExitSlot.Add(note);
                        refused++;
                        continue;
                    }
                    unit.Notes.Add(note);
                    unit.Stored++;
                    stored[u]++;
                    perNote[u, known]++;
                    device.LastCashIn.Add(new KeyValuePair<NoteUnit, byte[]>(unit, note));
                }
                device.LastNotesIn.Clear();
                device.LastNotesIn.AddRange(device.LastCashIn.Select(n => n.Value));
                device.EntrySlot.Clear();
                return Counters(device, new int[8], stored, refused, perNote);
            }
        }

        /// <summary>
        /// WC: feeds the notes asked (A2: denomination code at 32+3i, count at 33+3i) from the units of the feeding priority
        /// (A2 24-31: 1-6 the stackers, 7 the cassette) to the exit slot; if they run out, those fed go out and the device
        /// reports 0x4200 (no more notes to feed)
        /// </summary>
        private IEnumerable<DParameter> Dispense(Gsr50Device device, DParameter a2, ref ushort errorCode)
        {
            int[] fed = new int[8];
            int[] perNote = new int[device.AcceptedNotes.Count];
            NoteUnit[] sources = Enumerable.Range(24, 8).Select(n => RequestNumber(a2, (uint)n)).Where(p => p >= 1 && p <= 7).Select(p => device.Units[p - 1]).ToArray();
            for (uint i = 0; i < 8; i++)
            {
                Element code;
                if (!a2.Elements.TryGetValue(32 + i * 3, out code) || !(code.Value is byte[])) continue;
                byte[] wanted = (byte[])code.Value;
                int count = RequestNumber(a2, 33 + i * 3);
                foreach (NoteUnit unit in sources)
                {
                    int index;
                    while (count > 0 && (index = unit.Notes.FindIndex(n => SameNote(n, wanted))) >= 0)
                    {
                        device.ExitSlot.Add(unit.Notes[index]);
                        int known = device.AcceptedNotes.FindIndex(n => SameNote(n, unit.Notes[index]));
                        if (known >= 0) perNote[known]++;
                        unit.Notes.RemoveAt(index);
                        unit.Fed++;
                        fed[Array.IndexOf(device.Units, unit)]++;
                        count--;
                    }
                }
                if (count > 0)
                    errorCode = 0x4200;
            }
            device.ExitSlotPolls = 0;
            return Counters(device, fed, new int[8], fed.Sum(), null).Concat(new[] { Parameter("G1", NotesPerDenomination(0, perNote)) });
        }

        /// <summary>W1: moves the notes of the units in the masks (A5 21: bits 0-5 the stackers, 6 the cassette) to the cash box (A5 20: how many from each, 0: all)</summary>
        private IEnumerable<DParameter> Withdraw(Gsr50Device device, DParameter a5)
        {
            int mask = RequestNumber(a5, 21);
            int count = RequestNumber(a5, 20);
            int[] fed = new int[8];
            for (int u = 0; u < 7; u++)
            {
                if ((mask & (1 << u)) == 0) continue;
                NoteUnit unit = device.Units[u];
                for (int move = count == 0 ? unit.Notes.Count : Math.Min(count, unit.Notes.Count); move > 0; move--)
                {
                    device.CashBox.Notes.Add(unit.Notes[unit.Notes.Count - 1]);
                    unit.Notes.RemoveAt(unit.Notes.Count - 1);
                    unit.Fed++;
                    device.CashBox.Stored++;
                    fed[u]++;
                }
            }
            int[] stored = new int[8];
            stored[7] = fed.Sum();
            return Counters(device, fed, stored, 0, null);
        }

        /// <summary>S1: feeds notes of a cassette (A5 18: 1; A5 17: how many, 0 all) to the stackers of the storing priority (A5 31-36) that take them, or to the cash box</summary>
        private IEnumerable<DParameter> Replenish(Gsr50Device device, DParameter a5)
        {
            int[] fed = new int[8], stored = new int[8];
            int[] priority = Enumerable.Range(31, 6).Select(n => RequestNumber(a5, (uint)n)).Where(p => p >= 1 && p <= 6).ToArray();
            NoteUnit cassette = device.Cassette;
            int count = RequestNumber(a5, 17);
            for (int move = count == 0 ? cassette.Notes.Count : Math.Min(count, cassette.Notes.Count); move > 0; move--)
            {
                byte[] note = cassette.Notes[cassette.Notes.Count - 1];
                NoteUnit unit = priority.Select(p => device.Stackers[p - 1]).FirstOrDefault(s => s.Mode == 3 && s.Notes.Count < Gsr50Device.StackerCapacity && s.Denominations.Any(d => SameNote(d, note)))
                    ?? device.CashBox;
                cassette.Notes.RemoveAt(cassette.Notes.Count - 1);
                cassette.Fed++;
                fed[6]++;
                unit.Notes.Add(note);
                unit.Stored++;
                stored[Array.IndexOf(device.Units, unit)]++;
            }
            return Counters(device, fed, stored, 0, null);
        }

        /// <summary>
        /// G0 (the 80 counters of the operation: feeds of the stackers at 3-8 and of the cassette at 9, stores of the exit
        /// slot at 16, of the stackers at 19-24 and of the cash box at 27) and the GX notes per accepted denomination of each
        /// unit (G3-G8 the stackers, G9 the cash box); perNote null: the notes the units hold
        /// </summary>
        private static IEnumerable<DParameter> Counters(Gsr50Device device, int[] fed, int[] stored, int exited, int[,] perNote)
        {
            ushort[] g0 = new ushort[80];
            for (int u = 0; u < 7; u++)
                g0[3 + u] = Wire(fed[u]);
            for (int s = 0; s < 6; s++)
                g0[19 + s] = Wire(stored[s]);
            g0[16] = Wire(exited);
            g0[27] = Wire(stored[7]);
            g0[32] = Wire(stored.Sum());
            yield return Parameter("G0", g0);
            foreach (DParameter gx in NotesPerUnit(new[] { "G3", "G4", "G5", "G6", "G7", "G8", null, "G9" }, device.Units, device.AcceptedNotes, perNote))
                yield return gx;
        }
    }

    /// <summary>
    /// The GSR50 recycler's state: stackers 1F, 1R, 2F, 2R, 3F, 3R (EUR 5, 10, 20, 50, 10, 20; 20 notes each), the loading
    /// cassette (EUR 10, 50 notes), the cash box, the A1 settings, the firmware download history
    /// </summary>
    public class Gsr50Device : DLevelDevice
    {
        public const int StackerCapacity = 60;

        public const int CashBoxCapacity = 1500;

        public Gsr50Device()
            : base("GSR50", 4)
        {
            Stackers = new[] { 0, 1, 2, 3, 1, 2 }.Select(n => new NoteUnit(SupportedNotes[n]) { Mode = 3, Capacity = StackerCapacity }).ToArray();
            foreach (NoteUnit stacker in Stackers)
                for (int i = 0; i < 20; i++)
                    stacker.Notes.Add(stacker.Denominations[0]);
            Cassette = new NoteUnit(SupportedNotes[1]) { Mode = 2, Capacity = 500 };
            for (int i = 0; i < 50; i++)
                Cassette.Notes.Add(SupportedNotes[1]);
            CashBox = new NoteUnit() { Mode = 1, Capacity = CashBoxCapacity };
            SerialNumbers = Stackers.Select(s => new List<KeyValuePair<string, string>>()).ToArray();
            Settings = new byte[35];
            FirmwareVersion = "010000";
            uint factory = (uint)(new DateTime(2026, 1, 1) - new DateTime(1970, 1, 1)).TotalSeconds;
            Downloads = Enumerable.Range(0, 5).Select(f => new List<KeyValuePair<uint, string>> { new KeyValuePair<uint, string>(factory, FirmwareVersion) }).ToArray();
        }

        public NoteUnit[] Stackers { get; private set; }

        public NoteUnit Cassette { get; private set; }

        public NoteUnit CashBox { get; private set; }

        /// <summary>Stackers 1F-3R, the cassette, then the cash box</summary>
        public NoteUnit[] Units
        {
            get { return Stackers.Concat(new[] { Cassette, CashBox }).ToArray(); }
        }

        /// <summary>The serial numbers set on stackers 1F-3R: the number and when it was set ("yyMMddHHmmss")</summary>
        public List<KeyValuePair<string, string>>[] SerialNumbers { get; private set; }

        /// <summary>The session key the controller gave (EK)</summary>
        public byte[] SessionKey { get; internal set; }

        /// <summary>The A1 settings that FP set (one byte each)</summary>
        internal byte[] Settings { get; private set; }

        /// <summary>Downloads of BRU boot, BRU main, BV main, BV sub, BV ext1: date (seconds since 1970) and version</summary>
        internal List<KeyValuePair<uint, string>>[] Downloads { get; private set; }

        internal bool Halted { get; set; }

        internal int ExitSlotPolls { get; set; }

        /// <summary>A firmware file installed: its version is the device's, and a download of its firmware</summary>
        internal override void Install(string file, string version)
        {
            base.Install(file, version);
            int firmware = Array.IndexOf(new[] { "GSR_BOOT.PRG", "GSR_MAIN.PRG", "BV_MAN.PRG", "BV_SUB.PRG", "BV_EX1.DAT" }, file.ToUpper());
            if (firmware >= 0)
                Downloads[firmware].Insert(0, new KeyValuePair<uint, string>((uint)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds, version));
        }
    }
}
