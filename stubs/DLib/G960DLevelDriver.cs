// Stand-in for DLib.G960DLevelDriver: the D-Level USB driver of the G960 recycler, playing the device (G960Device: cassettes
// 1-8 and A, reject cassettes A-C and the collection box holding notes, the cash pocket as entry and exit slot, the shutter,
// a log) with the reply layouts the G960 controller reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DLib
{
    public class G960DLevelDriver : DLevelDriver
    {
        /// <summary>The G960 attached to this machine: its notes outlive the connections</summary>
        public static readonly G960Device Device = new G960Device();

        /// <summary>
        /// F0: 8 the capacity of each unit, 9 the slots (0x40: notes in the cash pocket), 10 the units set (byte 1 cassettes 1-8,
        /// byte 2 cassette A and rejects A-C, byte 3 the collection box), 13 the shutter (byte 4), 14 the units set, one byte each,
        /// 18 the I/O ports (byte 0: 0x80 notes put in, 0x40 notes to take, 0x20 shutter open)
        /// </summary>
        protected override void FillState(DParameter f0)
        {
            G960Device device = Device;
            lock (device)
            {
                G960Unit[] units = device.Units;
                byte[] capacities = new byte[32];
                byte[] unitsSet = new byte[16];
                byte[] modules = new byte[16];
                int[] capacityIndex = { 4, 5, 6, 7, 8, 9, 10, 11, 12, 16, 17, 18, 22 };
                int[] moduleByte = { 1, 1, 1, 1, 1, 1, 1, 1, 2, 2, 2, 2, 3 };
                int[] moduleBit = { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01, 0x80, 0x08, 0x04, 0x02, 0x20 };
                for (int u = 0; u < units.Length; u++)
                {
                    if (!units[u].Set) continue;
                    capacities[capacityIndex[u]] = units[u].CapacityStatus;
                    unitsSet[u] = 1;
                    modules[moduleByte[u]] |= (byte)moduleBit[u];
                }
                f0.Elements[8].Value = capacities;
                f0.Elements[9].Value = new byte[16];
                ((byte[])f0.Elements[9].Value)[0] = (byte)(device.EntrySlot.Count + device.ExitSlot.Count > 0 ? 0x40 : 0);
                f0.Elements[10].Value = modules;
                f0.Elements[13].Value = new byte[16];
                ((byte[])f0.Elements[13].Value)[4] = (byte)(device.ShutterOpen ? 1 : 0);
                f0.Elements[14].Value = unitsSet;
                f0.Elements[18].Value = new byte[16];
                ((byte[])f0.Elements[18].Value)[0] = (byte)((device.EntrySlot.Count > 0 ? 0x80 : 0) | (device.ExitSlot.Count > 0 ? 0x40 : 0) | (device.ShutterOpen ? 0x20 : 0));
            }
        }

        /// <summary>SG asks for a note by its number in A5 47</summary>
        protected override uint SignatureNoteElement
        {
            get { return 47; }
        }

        /// <summary>HT halts at once the command the device is running (a cash in waiting for notes); its own answer comes 100 ms after that command's</summary>
        protected override void Sent(DCommand command)
        {
            if (command.Name != "HT") return;
            lock (Device)
            {
                Device.Halted = true;
                Monitor.PulseAll(Device);
            }
        }

        protected override IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            G960Device device = Device;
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
                        reply.AddRange(Information(device, command));
                        break;
                    case "FP":
                        device.AcceptedNotes = command.requestParams["B0"].Elements.Values.Where(e => e.Number > 2 && e.Value is byte[])
                            .OrderBy(e => e.Number).Select(e => (byte[])e.Value).ToList();
                        break;
                    case "CP":
                        DParameter b1 = command.requestParams["B1"];
                        G960Unit cassette = device.Units[RequestNumber(b1, 1) - 1];
                        cassette.Status = (byte)RequestNumber(b1, 5);
                        cassette.Denominations = b1.Elements.Values.Where(e => e.Number > 6 && e.Value is byte[]).OrderBy(e => e.Number).Select(e => (byte[])e.Value).ToList();
                        break;
                    case "CR":
                        SetCounts(device, command.requestParams["A6"]);
                        break;
                    case "WC":
                        reply.AddRange(Dispense(device, command, ref errorCode));
                        break;
                    case "IV":
                    case "DD":
                        reply.Add(CashIn(device, command, Enumerable.Range(0, 9).Concat(new[] { 12 }).ToArray(), true));
                        break;
                    case "S1":
                        reply.Add(CashIn(device, command, StoringOrder(command.requestParams["AD"]), false));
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
                        reply.Add(Parameter("G1", NotesPerDenomination(0, device.AcceptedNotes.Select(a => device.LastCashIn.Count(n => SameNote(n.Value, a))).ToArray())));
                        device.LastCashIn.Clear();
                        break;
                    case "TC":
                        reply.Add(Transfer(device, command.requestParams["A4"]));
                        break;
                    case "MR":
                    case "JR":
                    case "RJ":
                    case "MJ":
                        device.ExitSlot.AddRange(device.EntrySlot);
                        device.EntrySlot.Clear();
                        reply.Add(Counters(new int[13], new int[13], 0));
                        reply.AddRange(NotesPerUnit(new[] { "G1", "G2", "G3", "G4", "G5", "G6", "G7", "G8", "G9", "GA", "GB", "GC", "GL" }, device.Units, device.AcceptedNotes, null));
                        break;
                    case "HT":
                        device.Halted = false;
                        Thread.Sleep(100);
                        break;
                    case "SO":
                    case "SC":
                        device.ShutterOpen = command.Name == "SO";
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

        /// <summary>I3: versions at 1-44 (date yyMMdd, version, level), the number of notes known at 0x40 (two bytes), their codes from 0x41</summary>
        private static DParameter Identity(G960Device device)
        {
            object[] values = IdentityValues(device, 0x40);
            values[0x40 - 1] = Wire(device.SupportedNotes.Count);
            return Parameter("I3", values);
        }

        /// <summary>
        /// SI: what A0 asks for. JA (the notes accepted: 3 reserved bytes, their number, 32 codes) comes as a progress report;
        /// the reply holds JK (fed and stored notes of cassettes 1-8, A and rejects A-C, four bytes each), JB/JC/JD (the B1 of
        /// three cassettes each, at elements 1, 3 and 5), L6-LE, LI-LK and LO (each unit's counters and the notes it holds), MI-MK
        /// and MO (MX of rejects A-C and the collection box: 8 bytes of clearing time, fed, stored (the notes it holds) and passed notes, 20 reserved bytes)
        /// </summary>
        private IEnumerable<DParameter> Information(G960Device device, DCommand command)
        {
            string[] asked = command.requestParams["A0"].Elements.Values.Select(e => e.Value as string).Where(n => n != null).ToArray();
            G960Unit[] units = device.Units;
            if (asked.Contains("JA"))
            {
                byte[] ja = new byte[4 + 32 * 4];
                ja[3] = (byte)Math.Min(32, device.AcceptedNotes.Count);
                for (int i = 0; i < ja[3]; i++)
                    Buffer.BlockCopy(device.AcceptedNotes[i], 0, ja, 4 + i * 4, 4);
                Report(command.Name, Parameter("JA", ja));
            }
            List<DParameter> reply = new List<DParameter>();
            if (asked.Contains("JK"))
                reply.Add(Parameter("JK", units.Take(12).SelectMany(u => BigEndian(4, u.Fed, u.Stored)).ToArray()));
            string[] groups = { "JB", "JC", "JD" };
            for (int g = 0; g < groups.Length; g++)
            {
                if (!asked.Contains(groups[g])) continue;
                object[] values = new object[6];
                for (int c = 0; c < 3; c++)
                {
                    values[2 * c] = CassetteSetting(units[3 * g + c], 3 * g + c + 1);
                    values[2 * c + 1] = new byte[0];
                }
                reply.Add(Parameter(groups[g], values));
            }
            string[] counters = { "L6", "L7", "L8", "L9", "LA", "LB", "LC", "LD", "LE", "LI", "LJ", "LK", "LO" };
            for (int u = 0; u < counters.Length; u++)
            {
                if (!asked.Contains(counters[u])) continue;
                byte[] lx = new byte[56 + 100 * 20];
                for (int n = 0; n < units[u].Notes.Count && n < 100; n++)
                    Buffer.BlockCopy(units[u].Notes[n], 0, lx, 56 + n * 20, 4);
                reply.Add(Parameter(counters[u], lx));
            }
            string[] counts = { "MI", "MJ", "MK", "MO" };
            for (int u = 0; u < counts.Length; u++)
                if (asked.Contains(counts[u]))
                    reply.Add(Parameter(counts[u], new byte[8].Concat(BigEndian(4, units[9 + u].Fed, units[9 + u].Notes.Count, 0)).Concat(new byte[20]).ToArray()));
            return reply;
        }

        /// <summary>B1: target cassette, note category, counting setting, count, status, number of denominations, 128 codes</summary>
        private static byte[] CassetteSetting(G960Unit unit, int target)
        {
            byte[] b1 = new byte[8 + 128 * 4];
            b1[0] = (byte)target;
            b1[1] = 3;
            Buffer.BlockCopy(BigEndian(2, unit.Notes.Count), 0, b1, 3, 2);
            b1[5] = unit.Set ? unit.Status : (byte)6;
            Buffer.BlockCopy(BigEndian(2, unit.Denominations.Count), 0, b1, 6, 2);
            for (int i = 0; i < unit.Denominations.Count && i < 128; i++)
                Buffer.BlockCopy(unit.Denominations[i], 0, b1, 8 + i * 4, 4);
            return b1;
        }

        /// <summary>CR: the counts of the units flagged in A6 (flags 1-9 cassettes, 13-15 rejects, 19 the collection box; each count 20 elements further)</summary>
        private static void SetCounts(G960Device device, DParameter a6)
        {
            int[] flags = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 13, 14, 15, 19 };
            for (int u = 0; u < flags.Length; u++)
            {
                if (RequestNumber(a6, (uint)flags[u]) != 1) continue;
                Fill(device, device.Units[u], RequestNumber(a6, (uint)flags[u] + 20));
            }
        }

        /// <summary>
        /// WC: for each of up to 8 requests of A2 (count at 25 + 10i, the cassettes to feed from in order at 26 + 10i...,
        /// as note locations 0-8) feeds the notes to the cash pocket, each reported by an FT; not enough notes: nothing is fed
        /// </summary>
        private IEnumerable<DParameter> Dispense(G960Device device, DCommand command, ref ushort errorCode)
        {
            DParameter a2 = command.requestParams["A2"];
            int[] fed = new int[13];
            List<KeyValuePair<int, byte[]>> picked = new List<KeyValuePair<int, byte[]>>();
            for (uint i = 0; i < 8; i++)
            {
                int count = RequestNumber(a2, 25 + 10 * i);
                for (uint j = 0; j < 9 && count > 0; j++)
                {
                    Element candidate;
                    if (!a2.Elements.TryGetValue(26 + 10 * i + j, out candidate) || candidate.Value == null) continue;
                    int u = Convert.ToInt32(candidate.Value);
                    int take = Math.Min(count, device.Units[u].Notes.Count - fed[u]);
                    for (int n = 0; n < take; n++)
                        picked.Add(new KeyValuePair<int, byte[]>(u, device.Units[u].Notes[device.Units[u].Notes.Count - 1 - fed[u] - n]));
                    fed[u] += take;
                    count -= take;
                }
                if (count > 0)
                {
                    errorCode = 12837;
                    return new[] { Counters(new int[13], new int[13], 0), Parameter("G1", NotesPerDenomination(0, new int[device.AcceptedNotes.Count])) };
                }
            }
            foreach (KeyValuePair<int, byte[]> note in picked)
            {
                G960Unit unit = device.Units[note.Key];
                unit.Notes.RemoveAt(unit.Notes.Count - 1);
                unit.Fed++;
                device.ExitSlot.Add(note.Value);
                Report(command.Name, Transport(note.Key, 11, 0, note.Value));
            }
            return new[] { Counters(fed, new int[13], 0), Parameter("G1", NotesPerDenomination(0, device.AcceptedNotes.Select(a => picked.Count(p => SameNote(p.Value, a))).ToArray())) };
        }

        /// <summary>
        /// IV/DD/S1: takes the notes of the entry slot (reported by F0 send factor 1, insert notes, then 2 once notes are there;
        /// with none, waits for them the insertion timer of A5 28 in tenths of a second, or until HT): the known and accepted ones
        /// (A5 79: count, 80...: codes; S1: all known) go to the first unit of the order set that takes their denomination (the
        /// collection box: any) and has room, the others to the cash pocket; each note is reported by an FT. Returns the G0 of the notes stored and refused
        /// </summary>
        private DParameter CashIn(G960Device device, DCommand command, int[] order, bool acceptedOnly)
        {
            DParameter a5 = command.requestParams["A5"];
            List<byte[]> accepted = device.SupportedNotes;
            if (acceptedOnly)
            {
                int count = RequestNumber(a5, 79);
                accepted = Enumerable.Range(80, count).Select(n => a5.Elements[(uint)n].Value as byte[]).Where(c => c != null).ToList();
            }
            Report(command.Name, CreateStateParameter(0, 1));
            DateTime until = DateTime.Now.AddMilliseconds(100 * Math.Max(1, RequestNumber(a5, 28)));
            while (device.EntrySlot.Count == 0 && !device.Halted && DateTime.Now < until)
                Monitor.Wait(device, 100);
            if (device.EntrySlot.Count > 0)
                Report(command.Name, CreateStateParameter(0, 2));

            int[] stored = new int[13];
            int refused = 0;
            device.LastCashIn.Clear();
            foreach (byte[] note in device.EntrySlot)
            {
                int u = !accepted.Any(a => SameNote(a, note)) || !device.SupportedNotes.Any(s => SameNote(s, note)) ? -1
                    : order.Where(o => device.Units[o].Set && device.Units[o].Notes.Count < device.Units[o].Capacity
                        && (o == 12 || device.Units[o].Denominations.Any(d => SameNote(d, note)))).DefaultIfEmpty(-1).First();
                if (u < 0)
                {
                    device.ExitSlot.Add(note);
                    refused++;
                    Report(command.Name, Transport(11, 11, 4, note));
                    continue;
                }
                G960Unit unit = device.Units[u];
                unit.Notes.Add(note);
                unit.Stored++;
                stored[u]++;
                device.LastCashIn.Add(new KeyValuePair<NoteUnit, byte[]>(unit, note));
                Report(command.Name, Transport(11, Location(u), 0, note));
            }
            device.LastNotesIn.Clear();
            device.LastNotesIn.AddRange(device.LastCashIn.Select(n => n.Value));
            device.EntrySlot.Clear();
            device.Halted = false;
            return Counters(new int[13], stored, refused);
        }

        /// <summary>The units in the storing priority of AD 9-17 (cassettes 1-9, 27 the collection box)</summary>
        private static int[] StoringOrder(DParameter ad)
        {
            return Enumerable.Range(9, 9).Select(n => RequestNumber(ad, (uint)n)).Where(p => p != 0).Select(p => p == 27 ? 12 : p - 1).ToArray();
        }

        /// <summary>TC: moves the notes of A4 12 (a note location) to A4 13 (22: the collection box), at most A4 14 of them</summary>
        private DParameter Transfer(G960Device device, DParameter a4)
        {
            int from = Unit(RequestNumber(a4, 12)), to = Unit(RequestNumber(a4, 13));
            int[] fed = new int[13], stored = new int[13];
            if (from >= 0 && to >= 0 && from != to)
            {
                G960Unit source = device.Units[from], target = device.Units[to];
                int move = Math.Min(RequestNumber(a4, 14), source.Notes.Count);
                for (int i = 0; i < move; i++)
                {
                    byte[] note = source.Notes[source.Notes.Count - 1];
                    source.Notes.RemoveAt(source.Notes.Count - 1);
                    source.Fed++;
                    target.Notes.Add(note);
                    target.Stored++;
                }
                fed[from] = stored[to] = move;
            }
            return Counters(fed, stored, 0);
        }

        /// <summary>The unit (index in Units) of a note location: 0-8 cassettes, 16-18 rejects, 22 the collection box</summary>
        private static int Unit(int location)
        {
            return location <= 8 ? location : location >= 16 && location <= 18 ? location - 7 : location == 22 ? 12 : -1;
        }

        /// <summary>The note location of a unit (index in Units)</summary>
        private static byte Location(int unit)
        {
            return (byte)(unit <= 8 ? unit : unit <= 11 ? unit + 7 : 22);
        }

        /// <summary>FT: feeding location, destination, category, orientation, the note's code, 16 bytes of serial number</summary>
        private static DParameter Transport(int from, int to, byte category, byte[] note)
        {
            return Parameter("FT", new byte[] { (byte)from, (byte)to, category, 0 }.Concat(note).Concat(new byte[16]).ToArray());
        }

        /// <summary>
        /// G0: the 104 counters of the operation: feeds of cassettes 1-8 and A at 4-12, stores of the cash pocket at 16, of the
        /// cassettes at 20-28, of rejects A-C at 32-34, of the collection box at 38; genuine notes at 40
        /// </summary>
        private static DParameter Counters(int[] fed, int[] stored, int refused)
        {
            ushort[] g0 = new ushort[104];
            for (int u = 0; u < 9; u++)
            {
                g0[4 + u] = Wire(fed[u]);
                g0[20 + u] = Wire(stored[u]);
            }
            for (int u = 9; u < 12; u++)
                g0[23 + u] = Wire(stored[u]);
            g0[16] = Wire(refused + fed.Sum());
            g0[38] = Wire(stored[12]);
            g0[40] = Wire(stored.Sum());
            return Parameter("G0", g0);
        }
    }

    /// <summary>A cassette, reject cassette or the collection box of the G960 (NoteUnit: notes, denominations, counters): whether it is set, its status</summary>
    public class G960Unit : NoteUnit
    {
        public G960Unit(bool set, int capacity, params byte[][] denominations)
            : base(denominations)
        {
            Set = set;
            Capacity = capacity;
        }

        public bool Set { get; private set; }

        /// <summary>The status the controller set (CashUnitStatus)</summary>
        public byte Status { get; set; }
    }

    /// <summary>
    /// The G960 recycler's state: cassettes 1-4 (EUR 10, 20, 50, 5; 20 notes each) and A (any EUR note) set, 5-8 not; reject
    /// cassette A set, B and C not; the collection box (DLevelDevice: notes, the cash pocket as entry and exit slot, shutter, firmware, log)
    /// </summary>
    public class G960Device : DLevelDevice
    {
        public G960Device()
            : base("G960", 4)
        {
            Cassettes = new G960Unit[9];
            int[] denominations = { 1, 2, 3, 0 };
            for (int c = 0; c < 9; c++)
                Cassettes[c] = c < 4 ? new G960Unit(true, 500, SupportedNotes[denominations[c]]) : c == 8 ? new G960Unit(true, 500, SupportedNotes.ToArray()) : new G960Unit(false, 500);
            foreach (G960Unit cassette in Cassettes.Take(4))
                for (int i = 0; i < 20; i++)
                    cassette.Notes.Add(cassette.Denominations[0]);
            Rejects = new[] { new G960Unit(true, 200), new G960Unit(false, 200), new G960Unit(false, 200) };
            Collection = new G960Unit(true, 2000);
            FirmwareVersion = "0100";
        }

        /// <summary>Cassettes 1-8 and A</summary>
        public G960Unit[] Cassettes { get; private set; }

        /// <summary>Reject cassettes A-C</summary>
        public G960Unit[] Rejects { get; private set; }

        public G960Unit Collection { get; private set; }

        /// <summary>Cassettes 1-8, A, rejects A-C, then the collection box (the order of the controller's unit positions)</summary>
        public G960Unit[] Units
        {
            get { return Cassettes.Concat(Rejects).Concat(new[] { Collection }).ToArray(); }
        }

        public bool ShutterOpen { get; set; }

        /// <summary>An HT came while a command ran: a cash in waiting for notes ends</summary>
        internal bool Halted { get; set; }
    }
}
