// Stand-in for M2Mqtt's MqttMsgPublishEventArgs (uPLibrary.Networking.M2Mqtt.Messages): a message received on a topic.
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public string Topic { get; }
        public byte[] Message { get; }

        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
    }
}
