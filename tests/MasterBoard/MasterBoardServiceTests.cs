using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using Xunit;

namespace Kiosk.Tests.MasterBoard
{
    /// <summary>mosquitto, the stand-in board and the MasterBoard service (ConsolePrinter.exe), started as the README does,
    /// with an app that talks to the service over MQTT. The service is opened on the board once.</summary>
    public sealed class MasterBoardServiceFixture : IDisposable
    {
        internal BoardStandIn Board { get; } = new BoardStandIn();
        public string Sender { get; } = "app-" + Guid.NewGuid().ToString("N");
        public JObject Opened { get; }
        public BlockingCollection<JObject> Events { get; } = new BlockingCollection<JObject>();

        private readonly BlockingCollection<JObject> _answers = new BlockingCollection<JObject>();
        private readonly Process _mosquitto;
        private readonly Process _service;
        private readonly MqttClient _app;

        public MasterBoardServiceFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            _mosquitto = Start(new ProcessStartInfo("mosquitto", $"-p {port}"), null);
            BoardStandIn.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } });

            var listening = new ManualResetEvent(false);
            var service = new ProcessStartInfo("mono", $"\"{BoardStandIn.Root}/004_MASTERBOARD/src/MASTERBOARD/ConsolePrinter/bin/Debug/net48/ConsolePrinter.exe\" {port}")
            {
                WorkingDirectory = Board.Folder
            };
            service.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(BoardStandIn.Root, "stubs/MasterBoard/bin/libptyioctl.so");
            service.EnvironmentVariables["KIOSK_SPOOLER"] = Board.Spooler;
            _service = Start(service, line => { if (line.Contains("listening")) listening.Set(); });
            Assert.True(listening.WaitOne(30000), "the MasterBoard service did not start");

            _app = new MqttClient("127.0.0.1", port, false, null, null, MqttSslProtocols.None);
            _app.MqttMsgPublishReceived += (sender, e) =>
            {
                var message = JObject.Parse(Encoding.UTF8.GetString(e.Message));
                if (e.Topic == Sender)
                    _answers.Add(message);
                else if ((string)message["Type"] == "event")
                    Events.Add(message);
            };
            _app.Connect(Sender);
            _app.Subscribe(new[] { Sender, "MasterBoard" }, new byte[] { 0, 0 });
            Thread.Sleep(500);
            Opened = Request("open", new { Port = Board.Port });
        }

        private static Process Start(ProcessStartInfo start, Action<string> output)
        {
            start.UseShellExecute = false;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            var process = new Process { StartInfo = start };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) output?.Invoke(e.Data); };
            process.ErrorDataReceived += (sender, e) => { };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Publishes a request on topic MasterBoard and returns its answer on the sender's topic.</summary>
        public JObject Request(string action, object args = null)
        {
            var id = Guid.NewGuid().ToString("N");
            var request = new JObject { ["Id"] = id, ["Type"] = "request", ["Sender"] = Sender, ["Action"] = action };
            if (args != null)
                request["Args"] = JObject.FromObject(args);
            _app.Publish("MasterBoard", Encoding.UTF8.GetBytes(request.ToString()));

            while (_answers.TryTake(out var answer, 30000))
                if ((string)answer["Request"] == id)
                    return answer;
            throw new TimeoutException($"No answer to {action}.");
        }

        /// <summary>The next event about a sensor, after the ones already received were dropped.</summary>
        public JObject NextEvent(string sensor, int milliseconds)
        {
            var until = DateTime.Now.AddMilliseconds(milliseconds);
            while (Events.TryTake(out var message, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if ((string)message["Args"]["Sensor"] == sensor)
                    return message;
            return null;
        }

        public void DropEvents()
        {
            while (Events.TryTake(out _)) { }
        }

        public void Dispose()
        {
            foreach (var process in new[] { _service, _mosquitto })
                if (!process.HasExited)
                    process.Kill();
            _service.WaitForExit();
            Board.Dispose();
        }
    }

    public class MasterBoardServiceTests : IClassFixture<MasterBoardServiceFixture>
    {
        private readonly MasterBoardServiceFixture _service;

        public MasterBoardServiceTests(MasterBoardServiceFixture service) => _service = service;

        private static object Setting(string options, string out_ = "Ch01", string color = "None", int onTime = 0, int offTime = 0) =>
            new { DeviceAddress = "Address04", DeviceOptions = options, Out = out_, Color = color, OnTime = onTime, OffTime = offTime };

        [Fact]
        public void OpenAnswersSuccess()
        {
            Assert.True((bool)_service.Opened["Success"]);
            Assert.True((bool)_service.Opened["Args"]["Ok"]);
            Assert.Equal(JTokenType.Null, _service.Opened["Error"].Type);
        }

        [Fact]
        public void StatusAnswersTheSensorsAndThePrinter()
        {
            _service.Board.SetSensors("00100000");

            var status = _service.Request("status", new { DeviceAddress = "Address04" });

            Assert.True((bool)status["Success"]);
            Assert.True((bool)status["Args"]["InPut03"]);
            Assert.False((bool)status["Args"]["InPut01"]);
            Assert.Equal(0, (int)status["Args"]["Printer"]["Key"]);
        }

        [Fact]
        public void CloseAnswersSuccess()
        {
            var close = _service.Request("close");

            Assert.True((bool)close["Success"]);
            Assert.True(BoardStandIn.WaitFor(() => (bool)_service.Request("open", new { Port = _service.Board.Port })["Success"]));
        }

        [Fact]
        public void EnableAndDisableInputs()
        {
            Assert.True((bool)_service.Request("disable", Setting("Inputs"))["Success"]);
            _service.DropEvents();
            _service.Board.SetSensors("00000010");
            Assert.Null(_service.NextEvent("in_put07", 3000));

            Assert.True((bool)_service.Request("enable", Setting("Inputs"))["Success"]);
            _service.Board.SetSensors("00000000");
            Assert.False((bool)_service.NextEvent("in_put07", 10000)["Args"]["State"]);
        }

        [Fact]
        public void EnableAndDisableOut()
        {
            Assert.True((bool)_service.Request("enable", Setting("Out", "OUT03"))["Success"]);
            Assert.Contains("out 3 1", _service.Board.State);

            Assert.True((bool)_service.Request("disable", Setting("Out", "OUT03"))["Success"]);
            Assert.Contains("out 3 0", _service.Board.State);
        }

        [Fact]
        public void EnableAndDisableLight()
        {
            Assert.True((bool)_service.Request("enable", Setting("Light", "Ch02", "Azul", 100, 400))["Success"]);
            Assert.Contains("light 2 0 0 255 100 400", _service.Board.State);

            Assert.True((bool)_service.Request("disable", Setting("Light", "Ch02"))["Success"]);
            Assert.Contains("light 2 0 0 0 0 0", _service.Board.State);
        }

        [Fact]
        public void EnableAndDisableBuzzer()
        {
            Assert.True((bool)_service.Request("enable", Setting("Buzzer", onTime: 200, offTime: 300))["Success"]);
            Assert.Contains("buzzer 200 300", _service.Board.State);

            Assert.True((bool)_service.Request("disable", Setting("Buzzer"))["Success"]);
            Assert.Contains("buzzer 0 0", _service.Board.State);
        }

        [Fact]
        public void UnknownActionIsAnInvalidParam()
        {
            var answer = _service.Request("reboot", new { DeviceAddress = "Address04" });

            Assert.False((bool)answer["Success"]);
            Assert.Equal("invalid_param", (string)answer["Error"]["Type"]);
        }

        [Fact]
        public void RequestWithoutArgsIsARequiredParam()
        {
            var answer = _service.Request("status");

            Assert.False((bool)answer["Success"]);
            Assert.Equal("required_param", (string)answer["Error"]["Type"]);
        }

        [Fact]
        public void SensorChangeOnTheBoardIsPublished()
        {
            _service.DropEvents();
            _service.Board.SetSensors("01000000");

            var change = _service.NextEvent("in_put02", 10000);

            Assert.Equal("sensor_change", (string)change["Action"]);
            Assert.True((bool)change["Args"]["State"]);
        }
    }
}
