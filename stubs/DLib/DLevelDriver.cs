// Stand-in for the D-Level USB drivers of DLib: plays the device. Connect and Disconnect succeed; each command sent is run
// on a worker thread against the model's device state (Execute), its progress reports come through ProgressReceived and
// its reply (the request's parameters, the model's reply parameters and the F0 state parameter) through CommandExecuted.
using System;
using System.Collections.Generic;
using System.Linq;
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

        public DCommand CreateCommand(string name, bool isIgnorable = false)
        {
            return new DCommand(name, isIgnorable);
        }

        public DParameter CreateParameter(string name, byte[] data = null)
        {
            return new DParameter(name, data);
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
        /// Fills the versions of an I3 (identity) parameter's values: each firmware (BRU boot, main, sub, res; BV main, sub,
        /// ext1, ext2) has its date (yyMMdd) and version, the BV ones also a level
        /// </summary>
        protected static void FillVersions(object[] values, string date, string version)
        {
            foreach (int number in new[] { 1, 7, 18, 24, 30, 34, 38, 42 })
            {
                values[number - 1] = date;
                values[number] = version;
            }
            foreach (int level in new[] { 32, 36, 40, 44 })
                values[level - 1] = "A";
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
}
