using MasterBoard;
using MasterBoard.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Xunit;

namespace Kiosk.Tests.MasterBoard
{
    /// <summary>The one ControllerMaster of the test process, opened on the stand-in board.</summary>
    public sealed class ControllerMasterFixture : IDisposable
    {
        internal BoardStandIn Board { get; } = new BoardStandIn();
        public ControllerMaster Controller { get; }
        public Response Opened { get; }

        public ControllerMasterFixture()
        {
            Environment.SetEnvironmentVariable("KIOSK_SPOOLER", Board.Spooler);
            Controller = new ControllerMaster();
            Opened = Controller.Open(Board.Port);
        }

        public void Dispose()
        {
            Controller.Close();
            Board.Dispose();
        }
    }

    [Trait("Run", "MasterBoard")]
    public class ControllerMasterTests : IClassFixture<ControllerMasterFixture>
    {
        private const DeviceAddress Board04 = DeviceAddress.Address04;
        private readonly ControllerMasterFixture _fixture;
        private ControllerMaster Controller => _fixture.Controller;
        private BoardStandIn Board => _fixture.Board;

        public ControllerMasterTests(ControllerMasterFixture fixture) => _fixture = fixture;

        [Fact]
        public void OpenIsRefusedWhenAlreadyOpen()
        {
            Assert.True(_fixture.Opened.Ok);
            Assert.True(Controller.IsPoling);

            var again = Controller.Open(Board.Port);
            Assert.False(again.Ok);
            Assert.NotNull(again.Error);
        }

        [Fact]
        public void CloseSwitchesTheOutputsOffAndClosesThePort()
        {
            Controller.Out(Board04, OUTS.Ch03, true);

            Assert.True(Controller.Close().Ok);
            Assert.Contains("out 3 0", Board.State);
            Assert.NotNull(Controller.Input(Board04).Error);

            Assert.True(BoardStandIn.WaitFor(() => !Controller.IsPoling));
            Assert.True(Controller.Open(Board.Port).Ok);
        }

        [Fact]
        public void LightsSetsColorAndTimings()
        {
            Assert.True(Controller.Lights(Board04, OUTS.Ch01, Color.Verde, 500, 250).Ok);
            Assert.Contains("light 1 255 0 0 500 250", Board.State);
        }

        [Fact]
        public void OutSwitchesAnOutput()
        {
            Assert.True(Controller.Out(Board04, OUTS.OUT02, true).Ok);
            Assert.Contains("out 2 1", Board.State);
            Assert.True(Controller.Input(Board04).SensorStatus.Ch02);

            Assert.True(Controller.Out(Board04, OUTS.OUT02, false).Ok);
            Assert.Contains("out 2 0", Board.State);
            Assert.False(Controller.Out(DeviceAddress.Address01, OUTS.OUT02, true).Ok); // no board answers there
        }

        [Fact]
        public void BuzzerSetsItsTimings()
        {
            Assert.True(Controller.Buzzer(Board04, 300, 700).Ok);
            Assert.Contains("buzzer 300 700", Board.State);
        }

        [Fact]
        public void InputReadsTheSensorsAndThePrinter()
        {
            Board.SetSensors("10100001");

            var input = Controller.Input(Board04);

            Assert.True(input.Ok);
            Assert.Equal(new[] { true, false, true, false, false, false, false, true }, new[] {
                input.SensorStatus.InPut01, input.SensorStatus.InPut02, input.SensorStatus.InPut03, input.SensorStatus.InPut04,
                input.SensorStatus.InPut05, input.SensorStatus.InPut06, input.SensorStatus.InPut07, input.SensorStatus.InPut08 });
            Assert.Equal(new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusNormal, true), input.SensorStatus.Printer);
        }

        [Fact]
        public void InputsPollingRaisesSensorChangeUntilTurnedOff()
        {
            var changes = new BlockingCollection<KeyValuePair<Sensor, bool>>();
            ControllerMaster.MessageReceive received = e =>
            {
                if (e.DeviceAction == DeviceActions.SensorChange && e.SensorChange.Key == Sensor.InPut05)
                    changes.Add(e.SensorChange);
            };
            Controller.EMessageReceive += received;
            try
            {
                Board.SetSensors("00001000");
                Assert.True(changes.TryTake(out var change, 10000));
                Assert.True(change.Value);

                Assert.True(Controller.Inputs(Board04, false));
                Board.SetSensors("00000000");
                Assert.False(changes.TryTake(out _, 3000));
            }
            finally
            {
                Controller.EMessageReceive -= received;
                Controller.Inputs(Board04, true);
            }
        }

        [Fact]
        public void GetPrinterStatusFollowsThePrinter()
        {
            try
            {
                Board.SetPrinter("normal");
                Assert.Equal(new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusNormal, true), ControllerMaster.GetPrinterStatus(BoardStandIn.Printer));
                Board.SetPrinter("paper_end");
                Assert.Equal(new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusPaperEnd, true), ControllerMaster.GetPrinterStatus(BoardStandIn.Printer));
                Board.SetPrinter("offline");
                Assert.Equal(new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusOffline, true), ControllerMaster.GetPrinterStatus(BoardStandIn.Printer));
            }
            finally
            {
                Board.SetPrinter("normal");
            }
        }
    }
}
