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
    public class Gsr50ControlTests : DLevelControlTestBase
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

        public Gsr50ControlTests()
            : base(SupportedModel.GSR50_DL)
        {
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
            Assert.Contains(state.Status.Sensors, s => s.PartInfo.Code == "TOUT2" && s.CurrentState != SensorState.NA);
            Assert.Equal(16, io.Length);
            Assert.Empty(errors);
        }

        [Fact]
        public void WithAnEncryptionKeyTheGsr50ConnectsAndGetsASessionKey()
        {
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.Init(SupportedModel.GSR50_DL, false, Enumerable.Repeat((byte)1, 16).ToArray());
            control.Connect(false);
            bool connected = control.IsConnected;
            Close(control);

            Assert.True(connected);
            Assert.Equal(16, Device.SessionKey.Length);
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

        [Fact]
        public void GetDeviceCashUnitsReportsTheSerialNumberSetLastAlsoWhereTheDayComesFirst()
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            Device.SerialNumbers[0].Add(new System.Collections.Generic.KeyValuePair<string, string>("SN-JANUARY", "260102080000"));
            Device.SerialNumbers[0].Add(new System.Collections.Generic.KeyValuePair<string, string>("SN-MARCH", "260301080000"));
            CashUnit[] units;
            try
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-GB");
                Control control = Connected();
                units = control.GetDeviceCashUnits(false);
                Close(control);
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
                Device.SerialNumbers[0].Clear();
            }

            Assert.Equal("SN-MARCH", Unit(units, CashUnitPosition.Stacker1F).SerialNumber);
        }

        [Fact]
        public void DispenseCashByNotesAndByAmountFeedsTheNotesFromTheStackers()
        {
            Control control = Connected();
            Fill(control, 30);
            CashUnit[] byNotes = control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 20, Amount = 2 } }, false);
            CashUnit[] byAmount = control.DispenseCash("EUR", 70, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(2u, Unit(byNotes, CashUnitPosition.Stacker2F).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Stacker2R).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Stacker2F).Count);
            Assert.Equal(27u, Unit(units, CashUnitPosition.Stacker2F).Count);
            Assert.Equal(29u, Unit(units, CashUnitPosition.Stacker2R).Count);
            Assert.Contains(unitEvents, e => e.Type == EventType.ItemsPresented);
            Assert.Empty(errors);
        }

        [Fact]
        public void AcceptCashStoresTheInsertedNotesRefusesUnknownOnesAndRollbackGivesThemBack()
        {
            Control control = Connected();
            Fill(control, 30);
            control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 20, Amount = 21 } }, false);
            Device.InsertNotes(1, 4, 2);
            Device.InsertNotes(2, 4, 1);
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            uint afterCashIn = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker1R).Count;
            control.RollbackAcceptCash(false);
            uint afterRollback = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker1R).Count;
            Device.InsertNotes(1, 6, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            uint afterDeposit = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker2R).Count;
            Close(control);

            NoteDenominationAmount note = Assert.Single(accepted);
            Assert.Equal("EUR", note.Currency);
            Assert.Equal(10u, note.Denomination);
            Assert.Equal(2u, note.Amount);
            Assert.Equal(32u, afterCashIn);
            Assert.Equal(30u, afterRollback);
            Assert.Equal(31u, afterDeposit);
            EventType[] events = unitEvents.Select(e => e.Type).ToArray();
            Assert.Contains(EventType.InsertItems, events);
            Assert.Contains(EventType.ItemsInserted, events);
            Assert.Contains(EventType.InputRefuse, events);
            Assert.Equal(20510, Assert.Single(errors).Error);
        }

        [Fact]
        public void CancelLastCommandStopsAnAcceptanceWaitingForNotes()
        {
            Control control = Connected();
            new Thread(() =>
            {
                SpinWait.SpinUntil(() => { lock (unitEvents) return unitEvents.Any(e => e.Type == EventType.InsertItems); }, 5000);
                control.CancelLastCommand();
            }) { IsBackground = true }.Start();
            System.DateTime started = System.DateTime.Now;
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            System.TimeSpan took = System.DateTime.Now - started;
            CommandExecutedEventArgs cancel = Executed(CommandType.CancelLastCommand);
            Close(control);

            Assert.Empty(accepted ?? new NoteDenominationAmount[0]);
            Assert.True(took < System.TimeSpan.FromSeconds(5), took.ToString());
            Assert.Equal(0u, cancel.Error);
        }

        [Fact]
        public void SetAcceptedNotesLimitsTheAvailableNotesAndGetNoteSignatureReadsAStoredNote()
        {
            Control control = Connected();
            DeviceState state = control.GetDeviceState(false);
            control.SetAcceptedNotes(state.SupportedCurrencies.Where(c => c.Denomination == 10 || c.Denomination == 20).ToArray(), false);
            Currency[] available = control.GetDeviceState(false).AvailableCurrencies;
            Device.InsertNotes(1, 5, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            control.SetAcceptedNotes(state.SupportedCurrencies, false);
            byte[][] signatures = control.GetNoteSignature(NoteCategory.Genuine, 1, false);
            byte[][] missing = control.GetNoteSignature(NoteCategory.Genuine, 5, false);
            Close(control);

            Assert.Equal(new double[] { 10, 20 }, available.Select(c => c.Denomination).OrderBy(d => d));
            Assert.Equal((byte)'B', Assert.Single(signatures)[0]);
            Assert.Empty(missing);
            Assert.Equal(12033, Assert.Single(errors).Error);
        }

        [Fact]
        public void EmptyUnitMovesTheGivenUnitsAndThenAllStackersToTheCashBox()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 10);
            uint inCashBox = Unit(units, CashUnitPosition.CashBox1).Count;
            CashUnit stacker = Unit(units, CashUnitPosition.Stacker1F);
            stacker.Count = 4;
            control.EmptyUnit(new[] { stacker }, false);
            uint left = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker1F).Count;
            control.EmptyUnit(false);
            units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(4u, left);
            Assert.Equal(0u, Unit(units, CashUnitPosition.Stacker1F).Count);
            Assert.Equal(inCashBox + 60, Unit(units, CashUnitPosition.CashBox1).Count);
        }

        [Fact]
        public void RefillUnitFeedsNotesOfTheCassetteToTheStackers()
        {
            Control control = Connected();
            CashUnit cassette = Unit(Fill(control, 30), CashUnitPosition.Cassette1);
            uint inCassette = cassette.Count;
            cassette.Count = 5;
            control.RefillUnit(new[] { cassette }, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(35u, Unit(units, CashUnitPosition.Stacker1R).Count);
            Assert.Equal(inCassette - 5, Unit(units, CashUnitPosition.Cassette1).Count);
        }

        [Fact]
        public void ExerciseMotorAndSolenoidAreReportedAsThemselves()
        {
            Control control = Connected();
            control.ExerciseMotor("DCM", RotationDirection.Forward, 0);
            CommandExecutedEventArgs motor = Executed(CommandType.ExerciseMotor);
            Thread.Sleep(500);
            control.ExerciseSolenoid("TBMG", 0);
            CommandExecutedEventArgs solenoid = Executed(CommandType.ExerciseSolenoid);
            Close(control);

            Assert.Equal(0u, motor.Error);
            Assert.Equal(0u, solenoid.Error);
            Assert.DoesNotContain(executed, e => e.CommandType == CommandType.ExtractDeviceLog);
        }

        [Fact]
        public void ExtractDeviceLogReturnsTheDevicesLogAndResetDeviceRuns()
        {
            Control control = Connected();
            control.ResetDevice(ResetType.Mechanical, false);
            byte[][] log = control.ExtractDeviceLog(false, false);
            Close(control);

            Assert.Contains(" MR", System.Text.Encoding.ASCII.GetString(log.SelectMany(l => l).ToArray()));
            Assert.Empty(errors);
        }

        [Fact]
        public void UpdateFirmwareLoadsANewerProgramThatTheDeviceThenReports()
        {
            string folder = Path.Combine(Path.GetTempPath(), "gsr50fw-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "GSR_MAIN.PRG"), System.Text.Encoding.ASCII.GetBytes("020000  A ").Concat(new byte[3000]).ToArray());
            Control control = Connected();
            control.UpdateFirmware(SupportedModel.GSR50_DL, folder);
            CommandExecutedEventArgs updated = Executed(CommandType.UpdateFirmware, 20);
            Thread.Sleep(1000);
            DeviceState state = control.GetDeviceState(false);
            Close(control);
            Directory.Delete(folder, true);

            Assert.Equal(0u, updated.Error);
            Assert.Equal("020000", state.Versions.First(v => v.Name == "BRU Main").Version);
            Assert.Contains(unitEvents, e => e.Type == EventType.FWUploadEnd);
        }

        [Fact]
        public void SelfAuditCountsAStackerByFeedingItsNotesUntilItIsEmpty()
        {
            Control control = Connected();
            Fill(control, 30);
            control.SelfAudit(CashUnitPosition.Stacker1F, CashUnitPosition.None);
            CommandExecutedEventArgs audit = Executed(CommandType.SelfAudit, 30);
            Close(control);

            Assert.Equal(0u, audit.Error);
            Assert.Equal(30u, (uint)audit.Notes.Sum(n => n.Amount));
            Assert.Contains(unitEvents, e => e.Type == EventType.ItemsTaken);
        }
    }
}
