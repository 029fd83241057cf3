using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using BelvaNia;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The alarm board on two socat pty pairs: its LEDs and door sensors on the ports' modem lines (the input lines
    /// set through $PTY_LINES of stubs/MasterBoard/ptyioctl.c), its locks by commands</summary>
    public class AlarmBoardTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "alarmboard-" + Guid.NewGuid().ToString("N"));
        private readonly Process[] cables;

        public AlarmBoardTests()
        {
            Directory.CreateDirectory(folder);
            cables = new[] { 0, 1 }.Select(i => Process.Start("socat", $"pty,raw,echo=0,link={folder}/com{i} pty,raw,echo=0,link={folder}/far{i}")).ToArray();
            SpinWait.SpinUntil(() => File.Exists(folder + "/far0") && File.Exists(folder + "/far1"), 5000);
            Environment.SetEnvironmentVariable("PTY_LINES", folder + "/lines");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PTY_LINES", null);
            foreach (Process cable in cables)
            {
                cable.Kill();
                cable.WaitForExit();
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void TurnsAnLedOnAndOffReadsADoorOpenedAndClosedAndSendsALockCommand()
        {
            string ports = folder + "/com0," + folder + "/com1";
            AlarmBoard board = new AlarmBoard();
            bool initialized = board.Init(ports);
            board.SetDeviceStatus(AlarmBoardDevice.LED1, AlarmBoardDeviceStatus.On);
            AlarmBoardDeviceStatus ledOn = board.GetDeviceStatus(AlarmBoardDevice.LED1);
            board.SetDeviceStatus(AlarmBoardDevice.LED1, AlarmBoardDeviceStatus.Off);
            AlarmBoardDeviceStatus ledOff = board.GetDeviceStatus(AlarmBoardDevice.LED1);
            board.SetDeviceStatus(AlarmBoardDevice.LED2, AlarmBoardDeviceStatus.On);
            File.WriteAllText(folder + "/lines", folder + "/com0 1 0\n");
            AlarmBoardDeviceStatus ledWithoutDsr = board.GetDeviceStatus(AlarmBoardDevice.LED2);
            File.WriteAllText(folder + "/lines", folder + "/com1 1 0\n");
            AlarmBoardDeviceStatus doorOpen = board.GetDeviceStatus(AlarmBoardDevice.DoorSensor1);
            File.WriteAllText(folder + "/lines", folder + "/com1 0 0\n");
            AlarmBoardDeviceStatus doorClosed = board.GetDeviceStatus(AlarmBoardDevice.DoorSensor1);
            board.Dispose();

            AlarmBoard locks = new AlarmBoard();
            bool locksInitialized = locks.Init(ports, SerialDeviceType.FKLock);
            SerialPort far = new SerialPort(folder + "/far0") { ReadTimeout = 5000 };
            far.Open();
            locks.SetDeviceStatus(AlarmBoardDevice.FKLock1, AlarmBoardDeviceStatus.On);
            byte[] command = new byte[2];
            int read = far.Read(command, 0, 2);
            far.Close();
            locks.Dispose();

            Assert.True(initialized);
            Assert.Equal(AlarmBoardDeviceStatus.On, ledOn);
            Assert.Equal(AlarmBoardDeviceStatus.Off, ledOff);
            Assert.Equal(AlarmBoardDeviceStatus.Off, ledWithoutDsr);
            Assert.Equal(AlarmBoardDeviceStatus.On, doorOpen);
            Assert.Equal(AlarmBoardDeviceStatus.Off, doorClosed);
            Assert.True(locksInitialized);
            Assert.Equal("D;", System.Text.Encoding.ASCII.GetString(command, 0, read));
        }
    }
}
