using BelvaNia;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    [Collection("DLib G60 stand-in")]
    public class ControlTests
    {
        [Fact]
        public void InitConnectsAG60OverDLevelAndReadsItsCashUnits()
        {
            Control control = new Control();
            control.Init(SupportedModel.G60_DL);

            control.Connect(false);
            bool connected = control.IsConnected;
            control.GetDeviceState(false);
            CashUnit[] cashUnits = control.GetDeviceCashUnits(false);
            control.Disconnect(false);

            Assert.Equal(SupportedModel.G60_DL, control.SelectedModel);
            Assert.True(connected);
            Assert.Contains(cashUnits, c => c.Position == CashUnitPosition.CashBox);
            Assert.False(control.IsConnected);
            control.Dispose();
        }
    }
}
