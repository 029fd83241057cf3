using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using BelvaNia;
using Gsr50DLevelDriver = DLib.Gsr50DLevelDriver;
using Gsr50Device = DLib.Gsr50Device;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The jobs of Control on a GSR50 over D-Level, as a caller runs them (synchronous forms), on the DLib stand-in</summary>
    [Collection("DLib G60 stand-in")]
    public class Gsr50ControlTests
    {
        private static readonly Gsr50Device Device = Gsr50DLevelDriver.Device;

        static Gsr50ControlTests()
        {
            // the GSR50's (unit 6) exit slot sensor TOUT2 is bit 10 of its I/O port
            SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(typeof(Control).Assembly.Location), "PELVEREXMaintenance.db"));
            db.Open();
            new SQLiteCommand("INSERT INTO PartsMap SELECT 6, 'TOUT2', 'State', 10 WHERE NOT EXISTS (SELECT 1 FROM PartsMap WHERE UnitID = 6 AND Code = 'TOUT2')", db).ExecuteReader().Close();
            db.Close();
        }

        private readonly List<UnitEventArgs> unitEvents = new List<UnitEventArgs>();

        private readonly List<ErrorOccurredEventArgs> errors = new List<ErrorOccurredEventArgs>();

        private readonly List<CommandExecutedEventArgs> executed = new List<CommandExecutedEventArgs>();

        private Control Connected()
        {
            Control control = new Control();
            control.UnitEvent += (sender, e) => { lock (unitEvents) unitEvents.Add(e); };
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.CommandExecuted += (sender, e) => { lock (executed) executed.Add(e); };
            control.Init(SupportedModel.GSR50_DL);
            control.Connect(false);
            return control;
        }

        private static void Close(Control control)
        {
            control.Disconnect(false);
            control.Dispose();
        }

        /// <summary>Sets each stacker to count notes through the control</summary>
        private static CashUnit[] Fill(Control control, uint count)
        {
            CashUnit[] units = control.GetDeviceCashUnits(false);
            foreach (int i in Enumerable.Range(0, units.Length).Where(i => units[i].Position.ToString().StartsWith("Stacker")))
                units[i].Count = count;
            control.SetDeviceCashUnits(units, false);
            return control.GetDeviceCashUnits(false);
        }

        /// <summary>Waits for the event of a command that the control runs asynchronously</summary>
        private CommandExecutedEventArgs Executed(CommandType type, int seconds = 5)
        {
            for (int i = 0; i < seconds * 20; i++)
            {
                lock (executed)
                {
                    CommandExecutedEventArgs e = executed.FirstOrDefault(x => x.CommandType == type);
                    if (e != null) return e;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        private static CashUnit Unit(CashUnit[] units, CashUnitPosition position)
        {
            return units.First(u => u.Position == position);
        }

        [Fact]
        public void GetDeviceStateReportsTheGsr50ItsNotesVersionsAndSensorsAndGetIOPortReadingReadsThem()
        {
            Control control = Connected();
            DeviceState state = control.GetDeviceState(false);
            byte[] io = control.GetIOPortReading(false);
            Close(control);

            Assert.Equal("GSR50", state.Name);
            Assert.Equal("Normal", state.Status.Status);
            Assert.Contains(state.SupportedCurrencies, c => c.CurrencyCode == "EUR" && c.Denomination == 20);
            Assert.Equal(Device.FirmwareVersion.Substring(0, 6), state.Versions.First(v => v.Name == "BRU Main").Version);
            Assert.Contains(state.Status.Sensors, s => s.PartInfo.Code == "TOUT2" && s.CurrentState == SensorState.Off);
            Assert.Equal(16, io.Length);
            Assert.Empty(errors);
        }

        [Fact]
        public void SetDeviceCashUnitsSetsTheCountsThatGetDeviceCashUnitsReads()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 30);
            Close(control);

            Assert.Equal(30u, Unit(units, CashUnitPosition.Stacker2F).Count);
            Assert.Equal("EUR", Unit(units, CashUnitPosition.Stacker2F).Currency.CurrencyCode);
            Assert.Equal(20, Unit(units, CashUnitPosition.Stacker2F).Currency.Denomination);
            Assert.Equal(CashUnitMode.Recycle, Unit(units, CashUnitPosition.Stacker2F).Mode);
            Assert.Equal(30, Device.Stackers[2].Notes.Count);
            Assert.Empty(errors);
        }
    }
}
