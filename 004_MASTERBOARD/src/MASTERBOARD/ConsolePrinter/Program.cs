using System;
using System.Configuration;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;

namespace MasterBoard
{
    internal static class Program
    {
        // ConsolePrinter.exe [broker port]: the broker's host and port come from App.config.
        private static void Main(string[] args)
        {
            var host = ConfigurationManager.AppSettings["BrokerHost"];
            var port = int.Parse(args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["BrokerPort"]);

            var mqttClient = new MqttClient(host, port, false, null, null, MqttSslProtocols.None);
            mqttClient.Connect($"MasterBoard-{Guid.NewGuid()}");

            var controllerMasterMqtt = new ControllerMasterMqtt(ref mqttClient, new byte[] { 0 });
            Console.WriteLine($"MasterBoard listening on {host}:{port}, topic MasterBoard.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
