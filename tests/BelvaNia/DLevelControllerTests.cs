using System.Threading;
using BelvaNia;
using BelvaNia.Models.G60;
using BelvaNia.Models.G960;
using BelvaNia.Models.GSR50;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The D-Level controllers, created as Control.Init creates them, connect to the DLib stand-in</summary>
    [Collection("DLib G60 stand-in")]
    public class DLevelControllerTests
    {
        [Fact]
        public void G60Connects()
        {
            Connects(new G60DLevelController(null));
        }

        [Fact]
        public void G960Connects()
        {
            Connects(new G960DLevelController(null));
        }

        [Fact]
        public void Gsr50Connects()
        {
            Connects(new GSR50DLevelController(null));
        }

        private static void Connects(DeviceControllerBase controller)
        {
            CommandExecutedEventArgs connected = null;
            ManualResetEvent done = new ManualResetEvent(false);
            ManualResetEvent disconnected = new ManualResetEvent(false);
            controller.CommandExecuted += (sender, e) =>
            {
                if (e.CommandType == CommandType.Connect)
                {
                    connected = e;
                    done.Set();
                }
                else if (e.CommandType == CommandType.Disconnect)
                    disconnected.Set();
            };

            controller.ExecuteCommand(CommandType.Connect, true);

            Assert.True(done.WaitOne(10000), "no answer to Connect");
            Assert.Equal(0u, connected.Error);
            Assert.True(controller.IsConnected);
            controller.ExecuteCommand(CommandType.Disconnect, true);
            Assert.True(disconnected.WaitOne(10000), "no answer to Disconnect");
        }
    }
}
