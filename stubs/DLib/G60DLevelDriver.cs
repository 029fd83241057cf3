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

        /// <summary>
        /// The G60's I3 (its identity), A1 (operation settings 1: a byte at 1-6 and 11-14) and A6 as CR takes it (flags at
        /// 1-6 and 9, counts at 17-22 and 25)
        /// </summary>
        protected override DParameter Template(string name)
        {
            switch (name)
            {
                case "I3": return Identity(Device);
                case "A1": return Elements(new DParameter("A1", null), (byte)0, 1, 2, 3, 4, 5, 6, 11, 12, 13, 14);
                case "A6": return Elements(Elements(new DParameter("A6", null), (byte)0, 1, 2, 3, 4, 5, 6, 9), (ushort)0, 17, 18, 19, 20, 21, 22, 25);
            }
            return base.Template(name);
        }

        /// <summary>The parameter with an element holding the value at each number given</summary>
        private static DParameter Elements(DParameter parameter, object value, params uint[] numbers)
        {
            foreach (uint number in numbers)
                parameter.Elements[number] = new Element(number, string.Empty, DataType.Opaque, 0, null, value);
            return parameter;
        }

        protected override IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            G60Device device = Device;
            lock (device)
            {
                device.LogCommand(command.Name);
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
                        foreach (KeyValuePair<NoteUnit, byte[]> note in device.LastCashIn)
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
                    case "S1":
                        reply.AddRange(Replenish(device, command.requestParams["A5"]));
                        break;
                    case "SO":
                        device.ShutterOpen = true;
                        break;
                    case "SC":
                        device.ShutterOpen = false;
                        break;
                    case "CL":
                        Report(command.Name, CreateStateParameter(0, 1));
                        if (device.EntrySlot.Count > 0)
                            Report(command.Name, CreateStateParameter(0, 2));
                        device.Scanned.Clear();
                        device.Scanned.AddRange(device.EntrySlot);
                        device.ExitSlot.AddRange(device.EntrySlot);
                        device.EntrySlot.Clear();
                        break;
                    case "PI":
                        foreach (byte[] note in device.Scanned)
                            Report(command.Name, Parameter("S3", ScannedImages()));
                        break;
                    case "SB":
                        Report(command.Name, Parameter("S0", ValidatorData(device)));
                        break;
                    case "FK":
                    case "SG":
                    case "LD":
                    case "LE":
                    case "LG":
                        RunCommon(device, command, ref errorCode);
                        break;
                }
                return reply;
            }
        }

        /// <summary>
        /// I3: versions (date yyMMdd, version, level), the numbers of stackers, cassettes, cash boxes and except boxes (54-57),
        /// the IDs and serial numbers of 22 modules (61) and the notes the validator knows (62: count, 63...: codes)
        /// </summary>
        private static DParameter Identity(G60Device device)
        {
            object[] values = IdentityValues(device, 62);
            values[53] = (byte)4; values[54] = (byte)2; values[55] = (byte)1; values[56] = (byte)0;
            values[60] = new byte[22 * 32];
            values[61] = (byte)device.SupportedNotes.Count;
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
                Fill(device, device.Units[i], RequestNumber(a6, flag + 16));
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
                    while (count > 0 && (index = remaining[s].FindIndex(n => SameNote(n, wanted))) >= 0)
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
        /// S3 (PI): the images of a scanned note as the controller's ScannedImagesFormat lays them out, little-endian: the total
        /// size, then the front and the back (size, reserved, position, dots across and down, reserved, 738358 bytes: blank)
        /// </summary>
        private static byte[] ScannedImages()
        {
            const int imageSize = 738358;
            byte[] data = new byte[4 + 2 * (24 + imageSize)];
            BitConverter.GetBytes(data.Length).CopyTo(data, 0);
            for (int side = 0; side < 2; side++)
                BitConverter.GetBytes(imageSize).CopyTo(data, 4 + side * (24 + imageSize));
            return data;
        }

        /// <summary>
        /// S0 (SB): the validator's data, 2054056 bytes: its header "GBVXMAIN SUB" and 74 bytes (ValidatorHeader), a ring of 420000 bytes with
        /// the records of the cash ins (the latest that fit), its serial number at 2051032 (16 bytes)
        /// </summary>
        private static byte[] ValidatorData(G60Device device)
        {
            byte[] data = new byte[2054056];
            Encoding.ASCII.GetBytes("GBVXMAIN SUB").CopyTo(data, 0);
            device.ValidatorHeader.CopyTo(data, 12);
            int size = 0, first = device.Transactions.Count;
            while (first > 0 && size + device.Transactions[first - 1].Length <= 420000)
                size += device.Transactions[--first].Length;
            device.Transactions.Skip(first).SelectMany(t => t).ToArray().CopyTo(data, 86);
            Encoding.ASCII.GetBytes(device.ValidatorSerial).CopyTo(data, 2051032);
            return data;
        }

        /// <summary>
        /// A cash in as the validator records it, 10 bytes an entry: the start (0x0F, number, operation 0: deposit, date and
        /// time yy MM dd hh mm ss in BCD), the notes (NoteEntry) and the end (0x5F, number, 0, validation level, 2 bytes of
        /// repair code, time hh mm ss)
        /// </summary>
        private static byte[] TransactionRecord(int number, List<byte[]> notes)
        {
            DateTime now = DateTime.Now;
            Func<int, byte> bcd = v => (byte)(v / 10 << 4 | v % 10);
            byte[] start = new[] { 0x0F, number >> 8, number & 0xFF, 0 }.Select(b => (byte)b)
                .Concat(new[] { now.Year % 100, now.Month, now.Day, now.Hour, now.Minute, now.Second }.Select(bcd)).ToArray();
            byte[] end = new byte[] { 0x5F, start[1], start[2], 0, 0, 0, 0, start[7], start[8], start[9] };
            return start.Concat(notes.SelectMany(n => n)).Concat(end).ToArray();
        }

        /// <summary>A note of a cash in record: currency (3 bytes), denomination (4 bytes), category 1, destination (stacker 1-4, cash box 5), rejected flag</summary>
        private static byte[] NoteEntry(int known, int destination)
        {
            byte[] entry = new byte[10];
            if (known >= 0)
            {
                Encoding.ASCII.GetBytes("EUR").CopyTo(entry, 0);
                BigEndian(4, new[] { 5, 10, 20, 50, 100, 200, 500 }[known]).CopyTo(entry, 3);
                entry[7] = 1;
            }
            entry[8] = (byte)destination;
            entry[9] = (byte)(destination == 0 ? 1 : 0);
            return entry;
        }

        /// <summary>
        /// IV: takes the notes of the entry slot: known and accepted ones (A5 75: count, 76...: codes) go to the stacker of
        /// their denomination or to the cash box, the others to the exit slot; one that no unit has room for goes back too,
        /// and the cash in ends with an error (NoRoomError); the validator records the cash in (TransactionRecord)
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
            List<byte[]> entries = new List<byte[]>();
            device.LastCashIn.Clear();
            foreach (byte[] note in device.EntrySlot)
            {
                int known = device.SupportedNotes.FindIndex(n => SameNote(n, note));
                bool taken = known >= 0 && accepted.Any(a => SameNote(a, note));
                NoteUnit unit = !taken ? null
                    : StackerFor(device, note)
                      ?? (device.CashBox.Notes.Count < G60Device.CashBoxCapacity ? device.CashBox : null);
                if (unit == null)
                {
                    if (taken)
                        errorCode = NoRoomError;
                    device.ExitSlot.Add(note);
                    refused++;
                    entries.Add(NoteEntry(known, 0));
                    continue;
                }
                int u = Array.IndexOf(device.Units, unit);
                entries.Add(NoteEntry(known, u < 4 ? u + 1 : 5));
                unit.Notes.Add(note);
                unit.Stored++;
                stored[u]++;
                perNote[u, known]++;
                device.LastCashIn.Add(new KeyValuePair<NoteUnit, byte[]>(unit, note));
            }
            device.LastNotesIn.Clear();
            device.LastNotesIn.AddRange(device.LastCashIn.Select(n => n.Value));
            device.EntrySlot.Clear();
            if (entries.Count > 0)
                device.Transactions.Add(TransactionRecord((device.Transactions.Count + 1) & 0xFFFF, entries));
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
                NoteUnit stacker = device.Stackers[s];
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

        /// <summary>The first stacker that takes the note and has room for it (null: none)</summary>
        private static NoteUnit StackerFor(G60Device device, byte[] note)
        {
            return device.Stackers.FirstOrDefault(s => s.Mode != 2 && s.Notes.Count < G60Device.StackerCapacity && s.Denominations.Any(d => SameNote(d, note)));
        }

        /// <summary>S1: feeds notes of a loading cassette (A5 8: 1 or 2; A5 7: how many, 0 all) to the first stacker that takes them, or to the cash box</summary>
        private IEnumerable<DParameter> Replenish(G60Device device, DParameter a5)
        {
            int c = RequestNumber(a5, 8) == 1 ? 0 : 1;
            NoteUnit cassette = device.Cassettes[c];
            int count = RequestNumber(a5, 7);
            int[] fed = new int[7], stored = new int[7];
            for (int move = count == 0 ? cassette.Notes.Count : Math.Min(count, cassette.Notes.Count); move > 0; move--)
            {
                byte[] note = cassette.Notes[cassette.Notes.Count - 1];
                NoteUnit unit = StackerFor(device, note) ?? device.CashBox;
                cassette.Notes.RemoveAt(cassette.Notes.Count - 1);
                cassette.Fed++;
                fed[4 + c]++;
                unit.Notes.Add(note);
                unit.Stored++;
                stored[Array.IndexOf(device.Units, unit)]++;
            }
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
            yield return Parameter("G1", NotesPerDenomination(refused, new int[device.SupportedNotes.Count]));
            foreach (DParameter gx in NotesPerUnit(new[] { "G4", "G5", "G6", "G7", null, null, "G9" }, device.Units, device.SupportedNotes, perNote))
                yield return gx;
        }
    }

    /// <summary>
    /// The G60 recycler's state. A note is its 4-byte code: two series bytes, the currency code, the denomination code
    /// (the codes of the controller's maps: EUR 1; 5 = 3, 10 = 4, 20 = 5, 50 = 6, 100 = 7, 200 = 8, 500 = 9).
    /// </summary>
    public class G60Device : DLevelDevice
    {
        public const int StackerCapacity = 100;

        public const int CashBoxCapacity = 1500;

        public G60Device()
            : base("G60", 8)
        {
            Stackers = new[] { new NoteUnit(SupportedNotes[1]), new NoteUnit(SupportedNotes[2]), new NoteUnit(SupportedNotes[3]), new NoteUnit(SupportedNotes[0]) };
            Cassettes = new[] { new NoteUnit(SupportedNotes[4]) { Mode = 2, Capacity = StackerCapacity }, new NoteUnit(SupportedNotes[5]) { Mode = 2, Capacity = StackerCapacity } };
            CashBox = new NoteUnit() { Mode = 1, Capacity = CashBoxCapacity };
            foreach (NoteUnit cassette in Cassettes)
                for (int i = 0; i < 10; i++)
                    cassette.Notes.Add(cassette.Denominations[0]);
            foreach (NoteUnit stacker in Stackers)
            {
                stacker.Mode = 3;
                stacker.Capacity = StackerCapacity;
                for (int i = 0; i < 20; i++)
                    stacker.Notes.Add(stacker.Denominations[0]);
            }
            FirmwareVersion = "0100";
            Scanned = new List<byte[]>();
            Transactions = new List<byte[]>();
            ValidatorSerial = "G60BV-0000001";
            ValidatorHeader = new byte[74];
        }

        public NoteUnit[] Stackers { get; private set; }

        /// <summary>The loading cassettes 1 and 2 (dispense only)</summary>
        public NoteUnit[] Cassettes { get; private set; }

        public NoteUnit CashBox { get; private set; }

        /// <summary>Stackers 1-4, cassettes 1-2, then the cash box</summary>
        public NoteUnit[] Units
        {
            get { return Stackers.Concat(Cassettes).Concat(new[] { CashBox }).ToArray(); }
        }

        public bool ShutterOpen { get; set; }

        /// <summary>The serial number of the validator (in the data SB gives)</summary>
        public string ValidatorSerial { get; set; }

        /// <summary>The 74 bytes after the header "GBVXMAIN SUB" of the validator's data</summary>
        public byte[] ValidatorHeader { get; set; }

        /// <summary>The notes the last CL scanned (PI gives their images)</summary>
        internal List<byte[]> Scanned { get; private set; }

        /// <summary>The validator's record of each cash in (TransactionRecord)</summary>
        internal List<byte[]> Transactions { get; private set; }
    }
}
