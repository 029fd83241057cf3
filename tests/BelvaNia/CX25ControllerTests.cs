using BelvaNia;
using BelvaNia.Models.CX25;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    [Collection("DLib G60 stand-in")]
    public class CX25ControllerTests
    {
        [Fact]
        public void ConnectsAndReadsTheDeviceState()
        {
            CX25Controller controller = new CX25Controller();

            controller.ExecuteCommand(CommandType.Connect, false);
            DeviceState state = (DeviceState)controller.ExecuteCommand(CommandType.GetState, false);

            Assert.True(controller.IsConnected);
            Assert.Equal("DEVONLINE", state.Status.Status);
            Assert.Equal("CX25 STAND-IN 1.00", state.Versions[0].Version);
            Assert.Equal(new[] { 0.05, 0.10, 0.25, 1.00 }, System.Linq.Enumerable.Select(state.SupportedCurrencies, c => c.Denomination));
        }

        [Fact]
        public void PaysNothingForAnAmountItsColumnsCannotCover()
        {
            CX25Controller controller = new CX25Controller();
            controller.ExecuteCommand(CommandType.Connect, false);
            CashUnit[] units = (CashUnit[])controller.ExecuteCommand(CommandType.GetDeviceCashUnits, false);
            for (int i = 0; i < units.Length; i++)
                units[i].Count = 50;
            controller.ExecuteCommand(CommandType.SetDeviceCashUnits, false, new object[] { units });

            CashUnit[] paid = (CashUnit[])controller.ExecuteCommand(CommandType.DispenseCash, false, new object[] { "USD", 80.0 });
            CashUnit[] after = (CashUnit[])controller.ExecuteCommand(CommandType.GetDeviceCashUnits, false);

            Assert.All(paid, u => Assert.Equal(0u, u.DispensedCount));
            Assert.All(after, u => Assert.Equal(50u, u.Count));
        }
    }
}
