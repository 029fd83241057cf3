using System;
using System.Linq;
using BelvaNia;
using G60DLevelDriver = DLib.G60DLevelDriver;
using G60Device = DLib.G60Device;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The jobs of Control on a G60 over D-Level, as a caller runs them (synchronous forms), on the DLib stand-in</summary>
    [Collection("DLib G60 stand-in")]
    public class DLevelControlTests : DLevelControlTestBase
    {
        private static readonly G60Device Device = G60DLevelDriver.Device;

        public DLevelControlTests()
            : base(SupportedModel.G60_DL)
        {
        }

        /// <summary>Sets each stacker and cassette to count notes through the control</summary>
        private static CashUnit[] Fill(Control control, uint count)
        {
            CashUnit[] units = control.GetDeviceCashUnits(false).Where(u => u.Position != CashUnitPosition.CashBox).ToArray();
            for (int i = 0; i < units.Length; i++)
                units[i].Count = count;
            control.SetDeviceCashUnits(units, false);
            return control.GetDeviceCashUnits(false);
        }

        [Fact]
        public void GetDeviceStateReportsTheG60ItsNotesAndVersions()
        {
            Control control = Connected();
            DeviceState state = control.GetDeviceState(false);
            Close(control);

            Assert.Equal("G60", state.Name);
            Assert.Equal("Normal", state.Status.Status);
            Assert.Contains(state.SupportedCurrencies, c => c.CurrencyCode == "EUR" && c.Denomination == 20);
            Assert.Contains(state.Versions, v => v.Name == "BRU Main" && v.Version == Device.FirmwareVersion);
            Assert.Empty(errors);
        }

        [Fact]
        public void AGsr50ConnectsThroughTheControl()
        {
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.Init(SupportedModel.GSR50_DL);
            control.Connect(false);
            bool connected = control.IsConnected;
            Close(control);

            Assert.True(connected);
            Assert.DoesNotContain(errors, e => e.Error == 1025);
        }

        [Fact]
        public void SetDeviceCashUnitsSetsTheCountsThatGetDeviceCashUnitsReads()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 30);
            Close(control);

            Assert.Equal(30u, Unit(units, CashUnitPosition.Stacker2).Count);
            Assert.Equal("EUR", Unit(units, CashUnitPosition.Stacker2).Currency.CurrencyCode);
            Assert.Equal(20, Unit(units, CashUnitPosition.Stacker2).Currency.Denomination);
            Assert.Equal(CashUnitMode.Recycle, Unit(units, CashUnitPosition.Stacker2).Mode);
            Assert.Equal(30, Device.Stackers[1].Notes.Count);
        }

        [Fact]
        public void DispenseCashByDenominationsAndByAmountPresentsTheNotes()
        {
            Control control = Connected();
            Fill(control, 30);
            CashUnit[] byNotes = control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 20, Amount = 2 } }, false);
            CashUnit[] byAmount = control.DispenseCash("EUR", 70, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(2u, Unit(byNotes, CashUnitPosition.Stacker2).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Stacker3).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Stacker2).Count);
            Assert.Equal(27u, Unit(units, CashUnitPosition.Stacker2).Count);
            Assert.Equal(29u, Unit(units, CashUnitPosition.Stacker3).Count);
            Assert.Empty(Device.ExitSlot);
            Assert.Contains(unitEvents, e => e.Type == EventType.ItemsPresented);
        }

        [Fact]
        public void DispensingAnAmountOfACurrencyTheUnitsDoNotHoldFeedsNothing()
        {
            Control control = Connected();
            Fill(control, 30);
            CashUnit[] dispensed = control.DispenseCash("USD", 20, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Null(dispensed);
            Assert.Equal(30u, Unit(units, CashUnitPosition.Stacker2).Count);
            Assert.Empty(Device.ExitSlot);
        }

        [Fact]
        public void DispensingAnAmountFromTwoStackersOfOneDenominationTakesTheNotesOfBoth()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 0).Where(u => u.Position != CashUnitPosition.CashBox).ToArray();
            int stacker4 = Array.FindIndex(units, u => u.Position == CashUnitPosition.Stacker4);
            Currency own = units[stacker4].Currency;
            units[stacker4].Currency = Unit(units, CashUnitPosition.Stacker2).Currency;
            for (int i = 0; i < units.Length; i++)
                units[i].Count = 1;
            control.SetDeviceCashUnits(units, false);
            CashUnit[] dispensed = control.DispenseCash("EUR", 40, false);
            CashUnit[] after = control.GetDeviceCashUnits(false);
            units[stacker4].Currency = own;
            units[stacker4].Count = 0;
            control.SetDeviceCashUnits(units, false);
            Close(control);

            Assert.NotNull(dispensed);
            Assert.Equal(0u, Unit(after, CashUnitPosition.Stacker2).Count);
            Assert.Equal(0u, Unit(after, CashUnitPosition.Stacker4).Count);
        }

        [Fact]
        public void AcceptCashStoresTheInsertedNotesRefusesUnknownOnesAndRollbackGivesThemBack()
        {
            Control control = Connected();
            Fill(control, 30);
            Device.InsertNotes(1, 4, 2);
            Device.InsertNotes(2, 4, 1);
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            uint afterCashIn = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker1).Count;
            control.RollbackAcceptCash(false);
            uint afterRollback = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker1).Count;
            Device.InsertNotes(1, 6, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            uint afterDeposit = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Stacker3).Count;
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
        }

        [Fact]
        public void EmptyUnitMovesTheStackersToTheCashBox()
        {
            Control control = Connected();
            Fill(control, 10);
            uint inCashBox = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.CashBox).Count;
            control.EmptyUnit(false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(0u, Unit(units, CashUnitPosition.Stacker1).Count);
            Assert.Equal(inCashBox + 40, Unit(units, CashUnitPosition.CashBox).Count);
        }

        [Fact]
        public void OpenAndCloseShutterAreReportedByGetDeviceState()
        {
            Control control = Connected();
            control.OpenShutter(ShutterMode.CashIn, false);
            ShutterState opened = control.GetDeviceState(false).Status.InputShutterState;
            control.CloseShutter(ShutterMode.CashIn, false);
            ShutterState closed = control.GetDeviceState(false).Status.InputShutterState;
            Close(control);

            Assert.Equal(ShutterState.Open, opened);
            Assert.Equal(ShutterState.Closed, closed);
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
        public void SetAcceptedNotesLimitsTheAvailableNotesAndGetIOPortReadingReadsTheSensors()
        {
            Control control = Connected();
            DeviceState state = control.GetDeviceState(false);
            control.SetAcceptedNotes(state.SupportedCurrencies.Where(c => c.Denomination == 10 || c.Denomination == 20).ToArray(), false);
            Currency[] available = control.GetDeviceState(false).AvailableCurrencies;
            control.SetAcceptedNotes(state.SupportedCurrencies, false);
            byte[] io = control.GetIOPortReading(false);
            Close(control);

            Assert.Equal(new double[] { 10, 20 }, available.Select(c => c.Denomination).OrderBy(d => d));
            Assert.Equal(16, io.Length);
        }

        [Fact]
        public void RefillUnitFeedsNotesOfTheCassetteAndGetNoteSignatureReadsANoteOfTheLastCashIn()
        {
            Control control = Connected();
            CashUnit[] filled = Fill(control, 30);
            CashUnit cassette1 = Unit(filled, CashUnitPosition.Cassette1);
            cassette1.Count = 5;
            control.RefillUnit(new[] { cassette1 }, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Device.InsertNotes(1, 4, 3);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            byte[][] signatures = control.GetNoteSignature(NoteCategory.Genuine, 2, false);
            Close(control);

            Assert.Equal(25u, Unit(units, CashUnitPosition.Cassette1).Count);
            Assert.Equal(Unit(filled, CashUnitPosition.CashBox).Count + 5, Unit(units, CashUnitPosition.CashBox).Count);
            Assert.Equal((byte)'B', Assert.Single(signatures)[0]);
        }

        [Fact]
        public void ExerciseMotorAndSolenoidRunOnTheDevice()
        {
            Control control = Connected();
            control.ExerciseMotor("M_A1", RotationDirection.Forward, 0);
            CommandExecutedEventArgs motor = Executed(CommandType.ExerciseMotor);
            System.Threading.Thread.Sleep(500);
            control.ExerciseSolenoid("MG_A1", 0);
            CommandExecutedEventArgs solenoid = Executed(CommandType.ExerciseSolenoid);
            Close(control);

            Assert.Equal(0u, motor.Error);
            Assert.Equal(0u, solenoid.Error);
        }

        [Fact]
        public void UpdateFirmwareLoadsANewerProgramThatTheDeviceThenReports()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "g60fw-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "G60BMAIN.PRG"),
                System.Text.Encoding.ASCII.GetBytes("0200    A ").Concat(new byte[3000]).ToArray());
            Control control = Connected();
            control.UpdateFirmware(SupportedModel.G60_DL, folder);
            CommandExecutedEventArgs updated = Executed(CommandType.UpdateFirmware);
            Close(control);
            control = Connected();
            DeviceState state = control.GetDeviceState(false);
            Close(control);
            System.IO.Directory.Delete(folder, true);

            Assert.Equal(0u, updated.Error);
            Assert.Contains(state.Versions, v => v.Name == "BRU Main" && v.Version == "0200    ");
            Assert.Contains(unitEvents, e => e.Type == EventType.FWUploadEnd);
        }

        [Fact]
        public void DispensingMoreThanTheStackersHoldReportsTheDeviceErrorAndFeedsNothing()
        {
            Control control = Connected();
            Fill(control, 3);
            control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 20, Amount = 5 } }, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Contains(errors, e => e.Error == 12837);
            Assert.Equal(3u, Unit(units, CashUnitPosition.Stacker2).Count);
            Assert.Contains(unitEvents, e => e.Type == EventType.IncompleteDispense);
        }
    }
}
