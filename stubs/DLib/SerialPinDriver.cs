// Stand-in for DLib's serial pin drivers (ISerialPinDriver, SerialPinDriverWin, SerialCommandDriverWin, SerialPinStates),
// which drive the alarm board through the modem lines of serial ports: here on System.IO.Ports.SerialPort.
using System;
using System.IO.Ports;

namespace DLib
{
    public enum VxtError : uint
    {
        SUCCESS = 0,
        OPEN_FAILED = 1,
        NOT_OPEN = 2,
        WRITE_FAILED = 3
    }

    public enum SerialRtsControl
    {
        Disable,
        Enable
    }

    public enum SerialDtrControl
    {
        Disable,
        Enable
    }

    /// <summary>
    /// The lines of a serial port: the input lines CTS and DSR, the output lines RTS and DTR. Each Change flag says
    /// that its line was given a value.
    /// </summary>
    public struct SerialPinStates
    {
        private bool ctsFlow;
        private bool dsrFlow;
        private SerialRtsControl rtsControl;
        private SerialDtrControl dtrControl;

        public bool ChangeCtsFlow { get; private set; }
        public bool ChangeDsrFlow { get; private set; }
        public bool ChangeRtsControl { get; private set; }
        public bool ChangeDtrControl { get; private set; }

        public bool CtsFlow
        {
            get { return ctsFlow; }
            set { ctsFlow = value; ChangeCtsFlow = true; }
        }

        public bool DsrFlow
        {
            get { return dsrFlow; }
            set { dsrFlow = value; ChangeDsrFlow = true; }
        }

        public SerialRtsControl RtsControl
        {
            get { return rtsControl; }
            set { rtsControl = value; ChangeRtsControl = true; }
        }

        public SerialDtrControl DtrControl
        {
            get { return dtrControl; }
            set { dtrControl = value; ChangeDtrControl = true; }
        }
    }

    public interface ISerialPinDriver
    {
        uint Open(object port);

        void Close();

        /// <summary>Reads the lines of the port</summary>
        bool Read(ref SerialPinStates states);

        /// <summary>Reads up to size bytes; null when none came</summary>
        object Read(int size);

        /// <summary>Drives the output lines whose Change flag is set</summary>
        bool Set(SerialPinStates states);

        /// <summary>Writes data and reads a reply of replySize bytes</summary>
        uint Write(byte[] data, int replySize, out byte[] reply);
    }

    /// <summary>Drives the modem lines of one serial port</summary>
    public class SerialPinDriverWin : ISerialPinDriver
    {
        protected SerialPort port;

        public virtual uint Open(object portName)
        {
            try
            {
                port = new SerialPort((string)portName, 9600, Parity.None, 8, StopBits.One);
                port.ReadTimeout = 1000;
                port.WriteTimeout = 1000;
                port.Open();
                return (uint)VxtError.SUCCESS;
            }
            catch (Exception)
            {
                port = null;
                return (uint)VxtError.OPEN_FAILED;
            }
        }

        public void Close()
        {
            if (port != null)
            {
                port.Close();
                port = null;
            }
        }

        public bool Read(ref SerialPinStates states)
        {
            if (port == null || !port.IsOpen)
            {
                return false;
            }
            states.CtsFlow = port.CtsHolding;
            states.DsrFlow = port.DsrHolding;
            states.RtsControl = port.RtsEnable ? SerialRtsControl.Enable : SerialRtsControl.Disable;
            states.DtrControl = port.DtrEnable ? SerialDtrControl.Enable : SerialDtrControl.Disable;
            return true;
        }

        public bool Set(SerialPinStates states)
        {
            if (port == null || !port.IsOpen)
            {
                return false;
            }
            if (states.ChangeRtsControl)
            {
                port.RtsEnable = states.RtsControl == SerialRtsControl.Enable;
            }
            if (states.ChangeDtrControl)
            {
                port.DtrEnable = states.DtrControl == SerialDtrControl.Enable;
            }
            return true;
        }

        public object Read(int size)
        {
            if (port == null || !port.IsOpen || size <= 0)
            {
                return null;
            }
            byte[] data = new byte[size];
            int count = 0;
            try
            {
                while (count < size)
                {
                    count += port.Read(data, count, size - count);
                }
            }
            catch (TimeoutException)
            {
            }
            if (count == 0)
            {
                return null;
            }
            Array.Resize(ref data, count);
            return data;
        }

        public uint Write(byte[] data, int replySize, out byte[] reply)
        {
            reply = null;
            if (port == null || !port.IsOpen)
            {
                return (uint)VxtError.NOT_OPEN;
            }
            try
            {
                port.Write(data, 0, data.Length);
            }
            catch (Exception)
            {
                return (uint)VxtError.WRITE_FAILED;
            }
            if (replySize > 0)
            {
                reply = (byte[])Read(replySize);
            }
            return (uint)VxtError.SUCCESS;
        }
    }

    /// <summary>Talks to a device by commands on one serial port (the FK locks): data in and out, lines left alone</summary>
    public class SerialCommandDriverWin : SerialPinDriverWin
    {
        public override uint Open(object portName)
        {
            uint error = base.Open(portName);
            if (error == (uint)VxtError.SUCCESS)
            {
                port.DiscardInBuffer();
            }
            return error;
        }
    }
}
