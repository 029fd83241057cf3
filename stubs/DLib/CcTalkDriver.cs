// Stand-in for the ccTalk side of DLib's drivers (CR100, V2Eagle): plays the device on the serial line. Connect
// succeeds, and each frame sent is answered through CommandCompleted with the reply frame.
using System.Threading;

namespace DLib
{
    public abstract class CcTalkDriver
    {
        private string portName;

        public event CommandCompletedDelegate CommandCompleted;

        public event ErrorOccurredDelegate ErrorOccurred;

        public bool IsConnected { get; private set; }

        public void Connect(string portName)
        {
            this.portName = portName;
            IsConnected = true;
            Complete(new byte[0], null);
        }

        public void Reconnect()
        {
            IsConnected = true;
            Complete(new byte[0], null);
        }

        public void Disconnect()
        {
            IsConnected = false;
            Complete(new byte[0], null);
        }

        public void Send(byte[] request)
        {
            if (!IsConnected)
            {
                ErrorOccurredDelegate errorHandler = ErrorOccurred;
                if (errorHandler != null)
                    errorHandler(this, new ErrorOccurredEventArgs(new DLibError(4, "Device not connected")));
                return;
            }

            Complete(request, Answer(request));
        }

        /// <summary>Reports a request done; an empty request is the answer to Connect/Reconnect/Disconnect</summary>
        private void Complete(byte[] request, byte[] response)
        {
            new Thread(() =>
            {
                CommandCompletedDelegate handler = CommandCompleted;
                if (handler != null)
                    handler(this, new CcCommandCompletedEventArgs(request, response, new DLibError(0, string.Empty)));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The device's reply frame: destination and source swapped, no data, header 0 (ACK), and the checksum that
        /// makes the frame add up to 0
        /// </summary>
        protected virtual byte[] Answer(byte[] request)
        {
            byte destination = request.Length > 2 ? request[2] : (byte)1;
            byte source = request.Length > 0 ? request[0] : (byte)2;
            byte[] reply = { destination, 0, source, 0, 0 };
            reply[4] = (byte)(256 - ((destination + source) & 0xFF));
            return reply;
        }
    }
}
