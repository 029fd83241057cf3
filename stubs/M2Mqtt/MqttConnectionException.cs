// Stand-in for M2Mqtt's MqttConnectionException (uPLibrary.Networking.M2Mqtt.Exceptions): the broker cannot be reached.
using System;

namespace uPLibrary.Networking.M2Mqtt.Exceptions
{
    public class MqttConnectionException : Exception
    {
        public MqttConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
