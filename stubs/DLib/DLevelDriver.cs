// Stand-in for the D-Level USB drivers of DLib: plays the device. Connect and Disconnect succeed, and every command
// sent is answered on a worker thread through CommandExecuted, with the request's parameters (the settings taken) and
// an F0 state parameter (device normal).
using System;
using System.Collections.Generic;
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

            Dictionary<string, DParameter> reply;
            lock (lockDevice)
            {
                reply = Execute(command);
            }
            Answer(command, reply);
        }

        /// <summary>
        /// Runs the command on the device: the reply echoes the request parameters (the settings taken) and
        /// adds the device state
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

            reply["F0"] = CreateStateParameter();
            return reply;
        }

        /// <summary>
        /// F0: element 1 is the operation state ("N" normal, "E" error), 2 the reason of a progress report, 4 the error
        /// code, 6 the error category
        /// </summary>
        protected virtual DParameter CreateStateParameter()
        {
            DParameter f0 = new DParameter("F0", null);
            f0.Elements[1] = new Element(1, "Operation state", DataType.ASCII, 1, null, "N");
            for (uint number = 2; number <= StateElementCount; number++)
            {
                if (number == 2)
                    f0.Elements[number] = new Element(number, "Send factor", DataType.Byte, 1, null, (byte)0);
                else if (number == 4)
                    f0.Elements[number] = new Element(number, "Error code", DataType.Opaque, 4, null, new byte[] { 0x30, 0x30, 0, 0 });
                else if (number == 6)
                    f0.Elements[number] = new Element(number, "Error category", DataType.Byte, 1, null, (byte)0);
                else
                    f0.Elements[number] = new Element(number, string.Empty, DataType.Opaque, 16, null, new byte[16]);
            }
            return f0;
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
