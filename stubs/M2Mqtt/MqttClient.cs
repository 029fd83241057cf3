// Stand-in for M2Mqtt's MqttClient (uPLibrary.Networking.M2Mqtt, not served): an MQTT 3.1.1 client over plain TCP
// with the members that 004 calls. It publishes at QoS 0 and acknowledges the QoS 1 messages that it receives.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Exceptions;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols
    {
        None
    }

    public class MqttClient
    {
        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);

        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;

        private readonly string brokerHostName;
        private readonly int brokerPort;
        private readonly object writeLock = new object();
        private TcpClient tcpClient;
        private Stream stream;
        private int messageId;


        public MqttClient(string brokerHostName, int brokerPort, bool secure, System.Security.Cryptography.X509Certificates.X509Certificate caCert,
            System.Security.Cryptography.X509Certificates.X509Certificate clientCert, MqttSslProtocols sslProtocol)
        {
            if (secure)
                throw new NotSupportedException("TLS is not supported.");
            this.brokerHostName = brokerHostName;
            this.brokerPort = brokerPort;
        }

        public byte Connect(string clientId)
        {
            try
            {
                tcpClient = new TcpClient(brokerHostName, brokerPort);
                stream = tcpClient.GetStream();
                var body = new MemoryStream();
                WriteString(body, "MQTT");
                body.WriteByte(4);       // protocol level 3.1.1
                body.WriteByte(0x02);    // clean session
                body.WriteByte(0);       // keep alive 0: no pings
                body.WriteByte(0);
                WriteString(body, clientId);
                Send(0x10, body);

                int type = ReadPacket(out var connack);
                if (type != 0x20 || connack.Length < 2)
                    throw new IOException("No CONNACK from the broker.");
                if (connack[1] != 0)
                    return connack[1];
            }
            catch (Exception e) when (!(e is MqttConnectionException))
            {
                throw new MqttConnectionException("Exception connecting to the broker", e);
            }

            new Thread(ReceiveThread) { IsBackground = true, Name = "MqttClient receive" }.Start();
            return 0;
        }

        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            var id = NextId();
            var body = new MemoryStream();
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
            for (int i = 0; i < topics.Length; i++)
            {
                WriteString(body, topics[i]);
                body.WriteByte(qosLevels[i]);
            }
            Send(0x82, body);
            return id;
        }

        public ushort Publish(string topic, byte[] message)
        {
            var body = new MemoryStream();
            WriteString(body, topic);
            body.Write(message, 0, message.Length);
            Send(0x30, body);
            return NextId();
        }

        private void ReceiveThread()
        {
            try
            {
                while (true)
                {
                    int type = ReadPacket(out var body);
                    if ((type & 0xF0) != 0x30)
                        continue;
                    int topicLength = body[0] << 8 | body[1];
                    var topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    int offset = 2 + topicLength;
                    int qos = (type >> 1) & 3;
                    if (qos > 0)
                    {
                        if (qos == 1)
                            Send(0x40, new MemoryStream(body, offset, 2));
                        offset += 2;
                    }
                    var message = new byte[body.Length - offset];
                    Buffer.BlockCopy(body, offset, message, 0, message.Length);
                    MqttMsgPublishReceived?.Invoke(this, new MqttMsgPublishEventArgs(topic, message));
                }
            }
            catch (IOException)
            {
                // the broker closed the connection
            }
        }

        private ushort NextId() => (ushort)(Interlocked.Increment(ref messageId) % 65535 + 1);

        private static void WriteString(Stream body, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            body.WriteByte((byte)(bytes.Length >> 8));
            body.WriteByte((byte)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
        }

        private void Send(byte header, MemoryStream body)
        {
            var packet = new MemoryStream();
            packet.WriteByte(header);
            long length = body.Length;
            do
            {
                var digit = (byte)(length % 128);
                length /= 128;
                packet.WriteByte(length > 0 ? (byte)(digit | 0x80) : digit);
            } while (length > 0);
            body.Position = 0;
            body.CopyTo(packet);
            lock (writeLock)
            {
                packet.Position = 0;
                packet.CopyTo(stream);
                stream.Flush();
            }
        }

        private int ReadPacket(out byte[] body)
        {
            int header = ReadByte();
            int length = 0, multiplier = 1, digit;
            do
            {
                digit = ReadByte();
                length += (digit & 0x7F) * multiplier;
                multiplier *= 128;
            } while ((digit & 0x80) != 0);
            body = new byte[length];
            for (int read = 0; read < length;)
            {
                int n = stream.Read(body, read, length - read);
                if (n <= 0)
                    throw new IOException("Connection closed by the broker.");
                read += n;
            }
            return header;
        }

        private int ReadByte()
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new IOException("Connection closed by the broker.");
            return b;
        }
    }
}
