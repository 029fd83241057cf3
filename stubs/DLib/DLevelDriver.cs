// Stand-in for the D-Level USB drivers of DLib: plays the device. Connect and Disconnect succeed; each command sent is run
// on a worker thread against the model's device state (Execute), its progress reports come through ProgressReceived and
// its reply (the request's parameters, the model's reply parameters and the F0 state parameter) through CommandExecuted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace DLib
{
    public abstract class DLevelDriver : IDLevel
    {
        private readonly object lockDevice = new object();

        private byte[] encryptionKeyFixed;

        private byte[] encryptionKeySession;

        public event CommandCompletedDelegate CommandExecuted;

        public event ProgressReceivedDelegate ProgressReceived;

        public event ErrorOccurredDelegate ErrorOccurred;

        public bool IsConnected { get; private set; }

        /// <summary>Number of elements of the F0 (state) parameter of this model</summary>
        protected virtual uint StateElementCount
        {
            get { return 32; }
        }

        /// <summary>The A5 element where SG asks for a note by its number (the G60's 43)</summary>
        protected virtual uint SignatureNoteElement
        {
            get { return 43; }
        }

        /// <summary>How many elements each request parameter of this model has, where it differs from the G60's (null: as the G60)</summary>
        protected virtual Dictionary<string, int> RequestElementCounts
        {
            get { return null; }
        }

        public DCommand CreateCommand(string name, bool isIgnorable = false)
        {
            DCommand command = new DCommand(name, isIgnorable);
            if (RequestElementCounts != null)
                command.requestParams.ElementCounts = RequestElementCounts;
            return command;
        }

        public DParameter CreateParameter(string name, byte[] data = null)
        {
            DParameter parameter = new DParameter(name, null) { Template = Template(name) };
            if (data != null)
                parameter.FromBytes(data);
            return parameter;
        }

        /// <summary>The model's own parameter of that name (F0 its state, I2 its clock; null: none), whose elements DLib splits bytes by</summary>
        protected virtual DParameter Template(string name)
        {
            if (name == "F0")
                return CreateStateParameter();
            return name == "I2" ? Parameter("I2", DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmmss")) : null;
        }

        public void SetEncryptionKeys(byte[] fixedKey, byte[] sessionKey)
        {
            encryptionKeyFixed = fixedKey;
            encryptionKeySession = sessionKey;
        }

        /// <summary>Opens the device; the answer comes through CommandExecuted without a command</summary>
        public void Connect()
        {
            IsConnected = true;
            Answer(null, new Dictionary<string, DParameter>());
        }

        public void Reconnect()
        {
            Connect();
        }

        /// <summary>Closes the device; the answer comes through CommandExecuted without a command</summary>
        public void Disconnect()
        {
            IsConnected = false;
            Answer(null, new Dictionary<string, DParameter>());
        }

        public void Send(DCommand command, int timeout = 0, object userData = null)
        {
            if (!IsConnected)
            {
                RaiseError(new DLibError(4, "Device not connected"));
                return;
            }

            Sent(command);
            new Thread(() =>
            {
                Dictionary<string, DParameter> reply;
                lock (lockDevice)
                {
                    reply = Execute(command);
                }
                Answer(command, reply);
            }) { IsBackground = true }.Start();
        }

        /// <summary>A command has come, before it is run in its turn (the model may let it stop the one running)</summary>
        protected virtual void Sent(DCommand command)
        {
        }

        /// <summary>
        /// Runs the command on the device: the reply echoes the request parameters (the settings taken), adds what the
        /// model answers (Reply) and the device state
        /// </summary>
        protected virtual Dictionary<string, DParameter> Execute(DCommand command)
        {
            Dictionary<string, DParameter> reply = new Dictionary<string, DParameter>();
            foreach (KeyValuePair<string, DParameter> requestParam in command.requestParams)
            {
                DParameter echo = new DParameter(requestParam.Key, null);
                foreach (Element element in requestParam.Value.Elements.Values)
                    echo.Elements[element.Number] = new Element(element.Number, element.Name, element.Type, element.Length, element.Format, element.Value);
                reply[requestParam.Key] = echo;
            }

            ushort errorCode = 0;
            foreach (DParameter parameter in Reply(command, ref errorCode))
                reply[parameter.Name] = parameter;

            reply["F0"] = CreateStateParameter(errorCode);
            return reply;
        }

        /// <summary>What the model does with a command, and the parameters it answers (errorCode: device error, 0 none)</summary>
        protected virtual IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            return new DParameter[0];
        }

        /// <summary>Sends a progress report of the command being run (on the device's worker thread; the device works on for 100 ms)</summary>
        protected void Report(string commandName, params DParameter[] progress)
        {
            ProgressReceivedDelegate handler = ProgressReceived;
            if (handler != null)
                handler(this, new ProgressReceivedEventArgs(commandName, progress.ToDictionary(p => p.Name)));
            Thread.Sleep(100);
        }

        /// <summary>
        /// F0: element 1 is the operation state ("N" normal, "E" error), 2 the reason of a progress report, 4 the error
        /// code, 6 the error category; the model fills its own elements (FillState)
        /// </summary>
        protected DParameter CreateStateParameter(ushort errorCode = 0, byte sendFactor = 0)
        {
            DParameter f0 = new DParameter("F0", null);
            f0.Elements[1] = new Element(1, "Operation state", DataType.ASCII, 1, null, errorCode == 0 ? "N" : "E");
            for (uint number = 2; number <= StateElementCount; number++)
            {
                if (number == 2)
                    f0.Elements[number] = new Element(number, "Send factor", DataType.Byte, 1, null, sendFactor);
                else if (number == 4)
                    f0.Elements[number] = new Element(number, "Error code", DataType.Opaque, 4, null, new byte[] { 0x30, 0x30, (byte)(errorCode >> 8), (byte)errorCode });
                else if (number == 6)
                    f0.Elements[number] = new Element(number, "Error category", DataType.Byte, 1, null, (byte)0);
                else
                    f0.Elements[number] = new Element(number, string.Empty, DataType.Opaque, 16, null, new byte[16]);
            }
            FillState(f0);
            return f0;
        }

        /// <summary>Fills the model's elements of the F0 state parameter (units set, capacities, slots, shutter)</summary>
        protected virtual void FillState(DParameter f0)
        {
        }

        /// <summary>A reply parameter whose elements 1, 2, ... hold the values given</summary>
        protected static DParameter Parameter(string name, params object[] values)
        {
            DParameter parameter = new DParameter(name, null);
            for (int i = 0; i < values.Length; i++)
                parameter.Elements[(uint)(i + 1)] = new Element((uint)(i + 1), string.Empty, DataType.Opaque, 0, null, values[i]);
            return parameter;
        }

        /// <summary>
        /// The values of an I3 (identity) parameter, empty but for the versions and, from index notesAt, the codes of the notes
        /// known: each firmware (BRU boot, main, sub, res; BV main, sub, ext1, ext2) has its date (yyMMdd) and version, the BV
        /// ones also a level
        /// </summary>
        protected static object[] IdentityValues(DLevelDevice device, int notesAt)
        {
            object[] values = new object[notesAt + device.SupportedNotes.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = i < notesAt ? new byte[0] : device.SupportedNotes[i - notesAt];
            foreach (int number in new[] { 1, 7, 18, 24, 30, 34, 38, 42 })
            {
                values[number - 1] = device.FirmwareDate;
                values[number] = device.FirmwareVersion;
            }
            foreach (int level in new[] { 32, 36, 40, 44 })
                values[level - 1] = "A";
            return values;
        }

        /// <summary>Numbers as they go on the wire: big-endian, each in the given number of bytes</summary>
        protected static byte[] BigEndian(int size, params long[] values)
        {
            byte[] bytes = new byte[size * values.Length];
            for (int i = 0; i < values.Length; i++)
                for (int b = 0; b < size; b++)
                    bytes[i * size + b] = (byte)(values[i] >> (8 * (size - 1 - b)));
            return bytes;
        }

        /// <summary>A ushort request element (as the controllers set them: already in wire order) as a number</summary>
        protected static int RequestNumber(DParameter parameter, uint number)
        {
            Element element;
            if (!parameter.Elements.TryGetValue(number, out element) || element.Value == null) return 0;
            byte[] bytes = element.ToBytes();
            return bytes.Length == 1 ? bytes[0] : bytes.Length >= 2 ? bytes[0] << 8 | bytes[1] : 0;
        }

        /// <summary>
        /// What every model does alike with its device: FK gives it a new fixed encryption key (A8 1), SG gives the signature
        /// of a note of the last cash in, LD/LE load and install a firmware program (its header's 8 bytes become the version),
        /// LG reports the log
        /// </summary>
        protected void RunCommon(DLevelDevice device, DCommand command, ref ushort errorCode)
        {
            switch (command.Name)
            {
                case "FK":
                    device.EncryptionKey = (byte[])command.requestParams["A8"].Elements[1].Value;
                    break;
                case "SG":
                    Signature(device, command, ref errorCode);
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
                        device.Install(loaded, Encoding.ASCII.GetString(program.Take(8).ToArray()));
                    device.Uploads.Remove(loaded);
                    break;
                case "LG":
                    byte[] log = Encoding.ASCII.GetBytes(string.Join("\r\n", device.Log));
                    Report(command.Name, Parameter("O0", new byte[device.LogHeaderSize].Concat(log).ToArray()));
                    break;
            }
        }

        /// <summary>
        /// SG: the signature of a note of the last cash in (A5 SignatureNoteElement: its number, from 1), as progress reports: T0 the note's
        /// code and direction, T1 its signature data (length, check, 948 bytes whose 696-699 give the image's width and
        /// height, the serial number, reserved bytes, then the image)
        /// </summary>
        private void Signature(DLevelDevice device, DCommand command, ref ushort errorCode)
        {
            object number = command.requestParams["A5"].Elements[SignatureNoteElement].Value;
            int index = Math.Max(1, number == null ? 0 : Convert.ToInt32(number)) - 1;
            if (index >= device.LastNotesIn.Count)
            {
                errorCode = 0x2F01;
                return;
            }
            byte[] note = device.LastNotesIn[index];
            int width = device.SignatureWidth, height = 16;
            byte[] data = new byte[1692 + 31800];
            Buffer.BlockCopy(BigEndian(4, data.Length), 0, data, 0, 4);
            Buffer.BlockCopy(BigEndian(2, width, height), 0, data, 8 + 696, 4);
            byte[] serial = Encoding.ASCII.GetBytes(string.Format("{0}-{1:X2}{2:X2}-{3:D4}", device.Model, note[2], note[3], index + 1));
            Buffer.BlockCopy(serial, 0, data, 8 + 948, serial.Length);
            for (int i = 0; i < width * height; i++)
                data[1692 + i] = (byte)(note[3] * 16 + i % width);
            Report(command.Name, Parameter("T0", note, (byte)0));
            Report(command.Name, Parameter("T1", data));
        }

        /// <summary>BX: category, reserved, mode, number of denominations, 128 denomination codes</summary>
        protected static byte[] DenominationSet(byte category, byte mode, List<byte[]> notes)
        {
            byte[] bx = new byte[4 + 128 * 4];
            bx[0] = category;
            bx[2] = mode;
            bx[3] = (byte)notes.Count;
            for (int i = 0; i < notes.Count && i < 128; i++)
                Buffer.BlockCopy(notes[i], 0, bx, 4 + i * 4, 4);
            return bx;
        }

        /// <summary>GX: unrecognized notes, test notes, 7 reserved bytes, the number of denominations and a count for each</summary>
        protected static byte[] NotesPerDenomination(int unrecognized, int[] counts)
        {
            return BigEndian(2, unrecognized, 0).Concat(new byte[7]).Concat(new[] { (byte)counts.Length })
                .Concat(BigEndian(2, counts.Select(c => (long)c).ToArray())).ToArray();
        }

        /// <summary>The GX of each named unit (null: none): its count of each note of the list, from perNote or (null) from the notes it holds</summary>
        protected static IEnumerable<DParameter> NotesPerUnit(string[] names, NoteUnit[] units, List<byte[]> notes, int[,] perNote)
        {
            for (int u = 0; u < names.Length; u++)
                if (names[u] != null)
                    yield return Parameter(names[u], NotesPerDenomination(0, notes.Select((note, n) => perNote != null ? perNote[u, n] : units[u].Notes.Count(held => SameNote(held, note))).ToArray()));
        }

        /// <summary>Makes a unit hold count notes (of its first denomination, or the first note known)</summary>
        protected static void Fill(DLevelDevice device, NoteUnit unit, int count)
        {
            while (unit.Notes.Count > count)
                unit.Notes.RemoveAt(unit.Notes.Count - 1);
            while (unit.Notes.Count < count)
                unit.Notes.Add(unit.Denominations.Count > 0 ? unit.Denominations[0] : device.SupportedNotes[0]);
        }

        /// <summary>A ushort that, put on the wire as the driver puts numbers, goes big-endian</summary>
        protected static ushort Wire(int value)
        {
            return (ushort)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));
        }

        /// <summary>Same currency and denomination (the series bytes 0xFF 0xFF stand for any)</summary>
        protected static bool SameNote(byte[] a, byte[] b)
        {
            return a[2] == b[2] && a[3] == b[3];
        }

        private void Answer(DCommand command, Dictionary<string, DParameter> reply)
        {
            new Thread(() =>
            {
                CommandCompletedDelegate handler = CommandExecuted;
                if (handler != null)
                    handler(this, new CommandCompletedEventArgs(command, reply, new DLibError(0, string.Empty)));
            }) { IsBackground = true }.Start();
        }

        private void RaiseError(DLibError error)
        {
            ErrorOccurredDelegate handler = ErrorOccurred;
            if (handler != null)
                handler(this, new ErrorOccurredEventArgs(error));
        }
    }

    /// <summary>A unit of a D-Level device holding notes (as denomination codes): its mode and counters</summary>
    public class NoteUnit
    {
        public NoteUnit(params byte[][] denominations)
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
    /// What every D-Level device played here has: the notes its validator knows (EUR 5-500: codes 0, 1, 1, 3-9) and
    /// accepts, the entry and exit slots, the notes of the last cash in, a command log, its firmware and the files being
    /// loaded (LD chunks by file name; LE installs one)
    /// </summary>
    public abstract class DLevelDevice
    {
        protected DLevelDevice(string model, int logHeaderSize)
        {
            Model = model;
            LogHeaderSize = logHeaderSize;
            SupportedNotes = new byte[] { 3, 4, 5, 6, 7, 8, 9 }.Select(d => new byte[] { 0, 1, 1, d }).ToList();
            AcceptedNotes = SupportedNotes.ToList();
            EntrySlot = new List<byte[]>();
            ExitSlot = new List<byte[]>();
            LastCashIn = new List<KeyValuePair<NoteUnit, byte[]>>();
            Log = new List<string>();
            Uploads = new Dictionary<string, List<byte>>();
            LastNotesIn = new List<byte[]>();
            FirmwareDate = "260101";
            SignatureWidth = 64;
        }

        public string Model { get; private set; }

        public List<byte[]> SupportedNotes { get; private set; }

        public List<byte[]> AcceptedNotes { get; set; }

        public List<byte[]> EntrySlot { get; private set; }

        public List<byte[]> ExitSlot { get; private set; }

        public string FirmwareDate { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>The width of the signature images that SG gives</summary>
        public int SignatureWidth { get; set; }

        /// <summary>The fixed encryption key that FK gave the device</summary>
        public byte[] EncryptionKey { get; set; }

        /// <summary>Bytes before the log in the O0 parameter that LG reports</summary>
        internal int LogHeaderSize { get; private set; }

        internal List<KeyValuePair<NoteUnit, byte[]>> LastCashIn { get; private set; }

        internal List<string> Log { get; private set; }

        internal Dictionary<string, List<byte>> Uploads { get; private set; }

        /// <summary>The notes the last cash in stored, in order (their signatures can be read)</summary>
        internal List<byte[]> LastNotesIn { get; private set; }

        /// <summary>Adds a command, with its time, to the log</summary>
        internal void LogCommand(string name)
        {
            Log.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, name));
        }

        /// <summary>Installs a loaded firmware file: its version becomes the device's</summary>
        internal virtual void Install(string file, string version)
        {
            FirmwareVersion = version;
        }

        /// <summary>Puts notes in the entry slot (currency and denomination codes)</summary>
        public void InsertNotes(byte currencyCode, byte denominationCode, int count)
        {
            lock (this)
            {
                for (int i = 0; i < count; i++)
                    EntrySlot.Add(new byte[] { 0, 1, currencyCode, denominationCode });
            }
        }
    }
}
