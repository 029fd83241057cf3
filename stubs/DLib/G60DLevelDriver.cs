// Stand-in for DLib.G60DLevelDriver: the D-Level USB driver of the G60 recycler, playing the device (G60Device: four
// stackers, two loading cassettes and a cash box holding notes, the entry and exit slots, the shutter) with the G60's reply layouts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DLib
{
    public class G60DLevelDriver : DLevelDriver
    {
        /// <summary>The G60 attached to this machine: its notes outlive the connections</summary>
        public static readonly G60Device Device = new G60Device();

        /// <summary>The error a cash in ends with when a note it takes finds no unit with room</summary>
        public const ushort NoRoomError = 0x3110;

        protected override void FillState(DParameter f0)
        {
            G60Device device = Device;
            lock (device)
            {
                byte[] capacities = new byte[16];
                capacities[1] = device.CashBox.CapacityStatus;
                for (int i = 0; i < 4; i++)
                    capacities[3 + i] = device.Stackers[i].CapacityStatus;
                capacities[9] = device.Cassettes[0].CapacityStatus;
                capacities[10] = device.Cassettes[1].CapacityStatus;
                f0.Elements[8].Value = capacities;

                byte[] slots = new byte[16];
                slots[0] = (byte)((device.EntrySlot.Count > 0 ? 0x40 : 0) | (device.ExitSlot.Count > 0 ? 0x10 : 0));
                f0.Elements[9].Value = slots;

                byte[] unitsSet = new byte[16];
                unitsSet[0] = 0x01 | 0x02 | 0x20;
                unitsSet[1] = 0x80 | 0x40;
                unitsSet[2] = 0x80 | 0x40;
                f0.Elements[10].Value = unitsSet;

                byte[] shutter = new byte[16];
                shutter[2] = (byte)(device.ShutterOpen ? 1 : 0);
                f0.Elements[13].Value = shutter;
            }
        }

        protected override IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            G60Device device = Device;
            lock (device)
            {
                device.Log.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, command.Name));
                List<DParameter> reply = new List<DParameter>();
                switch (command.Name)
                {
                    case "ID":
                        reply.Add(Identity(device));
                        reply.AddRange(Counters(device, device.Units.Select(u => (int)u.Fed).ToArray(), device.Units.Select(u => (int)u.Stored).ToArray(), 0, null));
                        break;
                    case "SI":
                        Information(device, command);
                        break;
                    case "FP":
                        Configure(device, command);
                        break;
                    case "CR":
                        SetCounts(device, command.requestParams["A6"]);
                        break;
                    case "MR":
                    case "JR":
                    case "RJ":
                        device.ExitSlot.AddRange(device.EntrySlot);
                        device.EntrySlot.Clear();
                        reply.AddRange(Counters(device, device.Units.Select(u => (int)u.Fed).ToArray(), device.Units.Select(u => (int)u.Stored).ToArray(), 0, null));
                        break;
                    case "RS":
                        reply.AddRange(Counters(device, device.Units.Select(u => (int)u.Fed).ToArray(), device.Units.Select(u => (int)u.Stored).ToArray(), 0, null));
                        break;
                    case "WC":
                        reply.AddRange(Dispense(device, command.requestParams["A2"], ref errorCode));
                        break;
                    case "TO":
                        device.ExitSlot.Clear();
                        break;
                    case "IV":
                        reply.AddRange(CashIn(device, command, ref errorCode));
                        break;
                    case "DP":
                        device.LastCashIn.Clear();
                        break;
                    case "BK":
                        foreach (KeyValuePair<G60Unit, byte[]> note in device.LastCashIn)
                        {
                            note.Key.Notes.Remove(note.Value);
                            note.Key.Stored--;
                            device.ExitSlot.Add(note.Value);
                        }
                        device.LastCashIn.Clear();
                        break;
                    case "W1":
                        reply.AddRange(Withdraw(device, command.requestParams["A5"]));
                        break;
                    case "SO":
                        device.ShutterOpen = true;
                        break;
                    case "SC":
                        device.ShutterOpen = false;
                        break;
                    case "SG":
                        Signature(device, command, ref errorCode);
                        break;
                    case "FK":
                        device.EncryptionKey = (byte[])command.requestParams["A8"].Elements[1].Value;
                        break;
                    case "LD":
                        DParameter chunk = command.requestParams["H0"];
                        string file = ((string)chunk.Elements[2].Value).Trim();
                        if (!device.Uploads.ContainsKey(file))
                            device.Uploads[file] = new List<byte>();
                        device.Uploads[file].AddRange((byte[])chunk.Elements[3].Value);
                        break;
                    case "LE":
                        string loaded = ((string)command.requestParams["H0"].Elements[2].Value).Trim();
                        List<byte> program;
                        if (device.Uploads.TryGetValue(loaded, out program) && program.Count >= 8)
                            device.FirmwareVersion = Encoding.ASCII.GetString(program.Take(8).ToArray());
                        device.Uploads.Remove(loaded);
                        break;
                    case "LG":
                        byte[] log = Encoding.ASCII.GetBytes(string.Join("\r\n", device.Log));
                        Report(command.Name, Parameter("O0", new byte[8].Concat(log).ToArray()));
                        break;
                }
                return reply;
            }
        }

        /// <summary>
        /// SG: the signature of a note of the last cash in (A5 43: its number, from 1, a one-byte element), as progress reports: T0 the note's
        /// code and direction, T1 its signature data (length, check, 948 bytes whose 696-699 give the image's width and
        /// height, the serial number, reserved bytes, then the image)
        /// </summary>
        private void Signature(G60Device device, DCommand command, ref ushort errorCode)
        {
            object number = command.requestParams["A5"].Elements[43].Value;
            int index = Math.Max(1, number == null ? 0 : Convert.ToInt32(number)) - 1;
            if (index >= device.LastNotesIn.Count)
            {
                errorCode = 0x2F01;
                return;
            }
            byte[] note = device.LastNotesIn[index];
            const int width = 64, height = 16;
            byte[] data = new byte[1692 + 31800];
            Buffer.BlockCopy(BigEndian(4, data.Length), 0, data, 0, 4);
            Buffer.BlockCopy(BigEndian(2, width, height), 0, data, 8 + 696, 4);
            byte[] serial = Encoding.ASCII.GetBytes(string.Format("G60-{0:X2}{1:X2}-{2:D4}", note[2], note[3], index + 1));
            Buffer.BlockCopy(serial, 0, data, 8 + 948, serial.Length);
            for (int i = 0; i < width * height; i++)
                data[1692 + i] = (byte)(note[3] * 16 + i % width);
            Report(command.Name, Parameter("T0", note, (byte)0));
            Report(command.Name, Parameter("T1", data));
        }

        /// <summary>I3: versions (date yyMMdd, version, level) and the notes the validator knows (62: count, 63...: codes)</summary>
        private static DParameter Identity(G60Device device)
        {
            object[] values = new object[62 + device.SupportedNotes.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = new byte[0];
            FillVersions(values, device.FirmwareDate, device.FirmwareVersion);
            values[61] = (byte)device.SupportedNotes.Count;
            for (int i = 0; i < device.SupportedNotes.Count; i++)
                values[62 + i] = device.SupportedNotes[i];
            return Parameter("I3", values);
        }

        /// <summary>SI: answers, as progress reports, what A0 asks for (JA: the J group of the cash units)</summary>
        private void Information(G60Device device, DCommand command)
        {
            string[] asked = command.requestParams["A0"].Elements.Values.Select(e => e.Value as string).Where(n => n != null).ToArray();
            List<DParameter> units = new List<DParameter>();
            foreach (string name in asked)
            {
                switch (name)
                {
                    case "J0":
                        Report(command.Name, Parameter("J0", new byte[32]));
                        break;
                    case "JA":
                        Report(command.Name, Parameter("JL", DenominationSet(0, 0, device.AcceptedNotes)));
                        units.Add(Parameter("JI", device.Stackers.Select((s, i) => (object)new byte[] { (byte)(i + 1), 0 }
                            .Concat(BigEndian(2, s.Notes.Count)).Concat(BigEndian(4, s.Fed, s.Stored)).ToArray()).ToArray()));
                        units.Add(Parameter("JM", DenominationSet(1, device.Stackers[0].Mode, device.Stackers[0].Denominations),
                                                  DenominationSet(1, device.Stackers[1].Mode, device.Stackers[1].Denominations)));
                        units.Add(Parameter("JN", DenominationSet(1, device.Stackers[2].Mode, device.Stackers[2].Denominations),
                                                  DenominationSet(1, device.Stackers[3].Mode, device.Stackers[3].Denominations)));
                        units.Add(Parameter("JO", DenominationSet(1, device.Cassettes[0].Mode, device.Cassettes[0].Denominations),
                                                  DenominationSet(1, device.Cassettes[1].Mode, device.Cassettes[1].Denominations)));
                        units.Add(Parameter("JK", Counts(device)));
                        break;
                    case "M9":
                        units.Add(Parameter("M9", BigEndian(4, device.CashBox.Stored)));
                        break;
                    case "MA":
                    case "MB":
                        units.Add(Parameter(name, new byte[8].Concat(BigEndian(4, device.Cassettes[name == "MA" ? 0 : 1].Fed)).Concat(new byte[28]).ToArray()));
                        break;
                    default:
                        if (name.StartsWith("L"))
                            units.Add(Parameter(name, new byte[24]));
                        break;
                }
            }
            if (units.Count > 0)
                Report(command.Name, units.ToArray());
        }

        /// <summary>BX: category, reserved, mode, number of denominations, 128 denomination codes</summary>
        private static byte[] DenominationSet(byte category, byte mode, List<byte[]> notes)
        {
            byte[] bx = new byte[4 + 128 * 4];
            bx[0] = category;
            bx[2] = mode;
            bx[3] = (byte)notes.Count;
            for (int i = 0; i < notes.Count && i < 128; i++)
                Buffer.BlockCopy(notes[i], 0, bx, 4 + i * 4, 4);
            return bx;
        }

        /// <summary>A6 (in JK): 16 unit flags, then the counts (17-20 stackers, 21-22 cassettes, 25 cash box)</summary>
        private static byte[] Counts(G60Device device)
        {
            long[] counts = new long[17];
            for (int i = 0; i < 6; i++)
                counts[i] = device.Units[i].Notes.Count;
            counts[8] = device.CashBox.Notes.Count;
            return new byte[16].Concat(BigEndian(2, counts)).ToArray();
        }

        /// <summary>FP: B0 the notes accepted, B1-B4 each stacker's mode and denominations</summary>
        private static void Configure(G60Device device, DCommand command)
        {
            DParameter b0;
            if (command.requestParams.TryGetValue("B0", out b0))
                device.AcceptedNotes = b0.Elements.Values.Where(e => e.Number > 4 && e.Value is byte[]).OrderBy(e => e.Number).Select(e => (byte[])e.Value).ToList();
            for (int i = 0; i < 6; i++)
            {
                DParameter bx;
                if (!command.requestParams.TryGetValue("B" + (i + 1), out bx)) continue;
                device.Units[i].Mode = (byte)RequestNumber(bx, 3);
                device.Units[i].Denominations = bx.Elements.Values.Where(e => e.Number > 4 && e.Value is byte[] && ((byte[])e.Value)[2] != 0)
                    .OrderBy(e => e.Number).Select(e => (byte[])e.Value).ToList();
            }
        }

        /// <summary>CR: the counts of the units flagged in A6 (elements 1-6 stackers and cassettes, 9 cash box; counts at 17-22, 25)</summary>
        private static void SetCounts(G60Device device, DParameter a6)
        {
            for (uint i = 0; i < 7; i++)
            {
                uint flag = i < 6 ? i + 1 : 9;
                if (RequestNumber(a6, flag) != 1) continue;
                G60Unit unit = device.Units[i];
                int count = RequestNumber(a6, flag + 16);
                while (unit.Notes.Count > count)
                    unit.Notes.RemoveAt(unit.Notes.Count - 1);
                while (unit.Notes.Count < count)
                    unit.Notes.Add(unit.Denominations.Count > 0 ? unit.Denominations[0] : device.SupportedNotes[0]);
            }
        }

        /// <summary>WC: feeds the notes asked (A2: denomination code at 32+3i, count at 33+3i) to the exit slot</summary>
        private IEnumerable<DParameter> Dispense(G60Device device, DParameter a2, ref ushort errorCode)
        {
            int[] fed = new int[7];
            List<byte[]>[] remaining = device.Units.Select(u => u.Notes.ToList()).ToArray();
            List<byte[]> picked = new List<byte[]>();
            for (uint i = 0; i < 8; i++)
            {
                Element code;
                if (!a2.Elements.TryGetValue(32 + i * 3, out code) || !(code.Value is byte[])) continue;
                byte[] wanted = (byte[])code.Value;
                int count = RequestNumber(a2, 33 + i * 3);
                for (int s = 0; s < 6 && count > 0; s++)
                {
                    int index;
                    while (count > 0 && (index = remaining[s].FindIndex(n => G60Device.SameNote(n, wanted))) >= 0)
                    {
                        picked.Add(remaining[s][index]);
                        remaining[s].RemoveAt(index);
                        fed[s]++;
                        count--;
                    }
                }
                if (count > 0)
                {
                    errorCode = 12837;
                    return Counters(device, new int[7], new int[7], 0, null);
                }
            }
            for (int s = 0; s < 6; s++)
            {
                device.Units[s].Notes.Clear();
                device.Units[s].Notes.AddRange(remaining[s]);
                device.Units[s].Fed += (uint)fed[s];
            }
            device.ExitSlot.AddRange(picked);
            return Counters(device, fed, new int[7], 0, null);
        }

        /// <summary>
        /// IV: takes the notes of the entry slot: known and accepted ones (A5 75: count, 76...: codes) go to the stacker of
        /// their denomination or to the cash box, the others to the exit slot; one that no unit has room for goes back too,
        /// and the cash in ends with an error (NoRoomError)
        /// </summary>
        private IEnumerable<DParameter> CashIn(G60Device device, DCommand command, ref ushort errorCode)
        {
            DParameter a5 = command.requestParams["A5"];
            List<byte[]> accepted = a5.Elements.Values.Where(e => e.Number > 75 && e.Value is byte[]).Select(e => (byte[])e.Value).ToList();
            Report(command.Name, CreateStateParameter(0, 3));
            if (device.EntrySlot.Count > 0)
                Report(command.Name, CreateStateParameter(0, 2));

            int[] stored = new int[7];
            int[,] perNote = new int[7, device.SupportedNotes.Count];
            int refused = 0;
            device.LastCashIn.Clear();
            foreach (byte[] note in device.EntrySlot)
            {
                int known = device.SupportedNotes.FindIndex(n => G60Device.SameNote(n, note));
                bool taken = known >= 0 && accepted.Any(a => G60Device.SameNote(a, note));
                G60Unit unit = !taken ? null
                    : device.Stackers.FirstOrDefault(s => s.Mode != 2 && s.Notes.Count < G60Device.StackerCapacity && s.Denominations.Any(d => G60Device.SameNote(d, note)))
                      ?? (device.CashBox.Notes.Count < G60Device.CashBoxCapacity ? device.CashBox : null);
                if (unit == null)
                {
                    if (taken)
                        errorCode = NoRoomError;
                    device.ExitSlot.Add(note);
                    refused++;
                    continue;
                }
                int u = Array.IndexOf(device.Units, unit);
                unit.Notes.Add(note);
                unit.Stored++;
                stored[u]++;
                perNote[u, known]++;
                device.LastCashIn.Add(new KeyValuePair<G60Unit, byte[]>(unit, note));
            }
            device.LastNotesIn.Clear();
            device.LastNotesIn.AddRange(device.LastCashIn.Select(n => n.Value));
            device.EntrySlot.Clear();
            return Counters(device, new int[7], stored, refused, perNote);
        }

        /// <summary>W1: moves the notes of the stackers in the mask (A5 13; none: all) to the cash box (A5 39: count, 0: all)</summary>
        private IEnumerable<DParameter> Withdraw(G60Device device, DParameter a5)
        {
            int mask = RequestNumber(a5, 13);
            int count = RequestNumber(a5, 39);
            int[] fed = new int[7];
            for (int s = 0; s < 4; s++)
            {
                if (mask != 0 && (mask & (1 << s)) == 0) continue;
                G60Unit stacker = device.Stackers[s];
                int move = count == 0 ? stacker.Notes.Count : Math.Min(count, stacker.Notes.Count);
                for (int i = 0; i < move; i++)
                {
                    byte[] note = stacker.Notes[stacker.Notes.Count - 1];
                    stacker.Notes.RemoveAt(stacker.Notes.Count - 1);
                    stacker.Fed++;
                    device.CashBox.Notes.Add(note);
                    device.CashBox.Stored++;
                    fed[s]++;
                }
            }
            int[] stored = new int[7];
            stored[6] = fed.Sum();
            return Counters(device, fed, stored, 0, null);
        }

        /// <summary>
        /// G0 (the 80 counters of the operation: feeds of the stackers at 3-6 and of the cassettes at 7-8, stores of the exit slot at 16, of the
        /// stackers at 19-22 and of the cash box at 24) and the GX notes per denomination of each unit (G4-G7, G9; G1 the
        /// notes refused); perNote null: the notes the units hold
        /// </summary>
        private static IEnumerable<DParameter> Counters(G60Device device, int[] fed, int[] stored, int refused, int[,] perNote)
        {
            ushort[] g0 = new ushort[80];
            for (int s = 0; s < 6; s++)
                g0[3 + s] = Wire(fed[s]);
            for (int s = 0; s < 4; s++)
                g0[19 + s] = Wire(stored[s]);
            g0[16] = Wire(refused);
            g0[24] = Wire(stored[6]);
            g0[32] = Wire(stored.Sum());
            yield return Parameter("G0", g0);
            yield return Parameter("G1", NotesPerDenomination(device, refused, new int[device.SupportedNotes.Count]));
            string[] names = { "G4", "G5", "G6", "G7", null, null, "G9" };
            for (int u = 0; u < 7; u++)
            {
                if (names[u] == null) continue;
                int[] counts = new int[device.SupportedNotes.Count];
                for (int n = 0; n < counts.Length; n++)
                    counts[n] = perNote != null ? perNote[u, n] : device.Units[u].Notes.Count(note => G60Device.SameNote(note, device.SupportedNotes[n]));
                yield return Parameter(names[u], NotesPerDenomination(device, 0, counts));
            }
        }

        /// <summary>GX: unrecognized notes, test notes, 7 reserved bytes, the number of denominations and a count for each</summary>
        private static byte[] NotesPerDenomination(G60Device device, int unrecognized, int[] counts)
        {
            return BigEndian(2, unrecognized, 0).Concat(new byte[7]).Concat(new[] { (byte)counts.Length })
                .Concat(BigEndian(2, counts.Select(c => (long)c).ToArray())).ToArray();
        }

        /// <summary>A ushort that, put on the wire as the driver puts numbers, goes big-endian</summary>
        private static ushort Wire(int value)
        {
            return (ushort)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));
        }
    }

    /// <summary>A stacker or the cash box of the G60: its notes (as denomination codes), mode and counters</summary>
    public class G60Unit
    {
        public G60Unit(params byte[][] denominations)
        {
            Notes = new List<byte[]>();
            Denominations = denominations.ToList();
        }

        public List<byte[]> Notes { get; private set; }

        /// <summary>Denomination codes the unit takes (empty: any)</summary>
        public List<byte[]> Denominations { get; set; }

        /// <summary>CashUnitMode as the controller sends it (0 none, 1 cash in, 2 dispense, 3 recycle)</summary>
        public byte Mode { get; set; }

        public uint Fed { get; set; }

        public uint Stored { get; set; }

        internal int Capacity { get; set; }

        /// <summary>0 empty, 1 low, 2 OK, 3 high, 4 full</summary>
        internal byte CapacityStatus
        {
            get
            {
                int count = Notes.Count;
                return (byte)(count == 0 ? 0 : count * 10 < Capacity ? 1 : count * 10 < Capacity * 9 ? 2 : count < Capacity ? 3 : 4);
            }
        }
    }

    /// <summary>
    /// The G60 recycler's state. A note is its 4-byte code: two series bytes, the currency code, the denomination code
    /// (the codes of the controller's maps: EUR 1; 5 = 3, 10 = 4, 20 = 5, 50 = 6, 100 = 7, 200 = 8, 500 = 9).
    /// </summary>
    public class G60Device
    {
        public const int StackerCapacity = 100;

        public const int CashBoxCapacity = 1500;

        public G60Device()
        {
            SupportedNotes = new byte[] { 3, 4, 5, 6, 7, 8, 9 }.Select(d => new byte[] { 0, 1, 1, d }).ToList();
            AcceptedNotes = SupportedNotes.ToList();
            Stackers = new[] { new G60Unit(SupportedNotes[1]), new G60Unit(SupportedNotes[2]), new G60Unit(SupportedNotes[3]), new G60Unit(SupportedNotes[0]) };
            Cassettes = new[] { new G60Unit(SupportedNotes[4]) { Mode = 2, Capacity = StackerCapacity }, new G60Unit(SupportedNotes[5]) { Mode = 2, Capacity = StackerCapacity } };
            CashBox = new G60Unit() { Mode = 1, Capacity = CashBoxCapacity };
            foreach (G60Unit cassette in Cassettes)
                for (int i = 0; i < 10; i++)
                    cassette.Notes.Add(cassette.Denominations[0]);
            foreach (G60Unit stacker in Stackers)
            {
                stacker.Mode = 3;
                stacker.Capacity = StackerCapacity;
                for (int i = 0; i < 20; i++)
                    stacker.Notes.Add(stacker.Denominations[0]);
            }
            EntrySlot = new List<byte[]>();
            ExitSlot = new List<byte[]>();
            LastCashIn = new List<KeyValuePair<G60Unit, byte[]>>();
            Log = new List<string>();
            Uploads = new Dictionary<string, List<byte>>();
            LastNotesIn = new List<byte[]>();
            FirmwareDate = "260101";
            FirmwareVersion = "0100";
        }

        public List<byte[]> SupportedNotes { get; private set; }

        public List<byte[]> AcceptedNotes { get; set; }

        public G60Unit[] Stackers { get; private set; }

        /// <summary>The loading cassettes 1 and 2 (dispense only)</summary>
        public G60Unit[] Cassettes { get; private set; }

        public G60Unit CashBox { get; private set; }

        /// <summary>Stackers 1-4, cassettes 1-2, then the cash box</summary>
        public G60Unit[] Units
        {
            get { return Stackers.Concat(Cassettes).Concat(new[] { CashBox }).ToArray(); }
        }

        public List<byte[]> EntrySlot { get; private set; }

        public List<byte[]> ExitSlot { get; private set; }

        public bool ShutterOpen { get; set; }

        public string FirmwareDate { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>The fixed encryption key that FK gave the device</summary>
        public byte[] EncryptionKey { get; set; }

        internal List<KeyValuePair<G60Unit, byte[]>> LastCashIn { get; private set; }

        internal List<string> Log { get; private set; }

        /// <summary>Firmware files being loaded (LD chunks by file name); LE installs one: its header's 8 bytes become the version</summary>
        internal Dictionary<string, List<byte>> Uploads { get; private set; }

        /// <summary>The notes the last cash in stored, in order (their signatures can be read)</summary>
        internal List<byte[]> LastNotesIn { get; private set; }

        /// <summary>Puts notes in the entry slot (currency and denomination codes)</summary>
        public void InsertNotes(byte currencyCode, byte denominationCode, int count)
        {
            lock (this)
            {
                for (int i = 0; i < count; i++)
                    EntrySlot.Add(new byte[] { 0, 1, currencyCode, denominationCode });
            }
        }

        /// <summary>Same currency and denomination (the series bytes 0xFF 0xFF stand for any)</summary>
        internal static bool SameNote(byte[] a, byte[] b)
        {
            return a[2] == b[2] && a[3] == b[3];
        }
    }
}
