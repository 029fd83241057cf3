using System.Linq;
using BelvaNia;
using G960DLevelDriver = DLib.G960DLevelDriver;
using G960Device = DLib.G960Device;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The jobs of Control on a G960 over D-Level, as a caller runs them (synchronous forms), on the DLib stand-in</summary>
    [Collection("DLib G60 stand-in")]
    public class G960ControlTests : DLevelControlTestBase
    {
        private static readonly G960Device Device = G960DLevelDriver.Device;

        public G960ControlTests()
            : base(SupportedModel.G960_DL)
        {
        }

        /// <summary>Sets cassettes 1-4 to count notes through the control; the cash pocket is emptied</summary>
        private static CashUnit[] Fill(Control control, uint count)
        {
            lock (Device)
            {
                Device.EntrySlot.Clear();
                Device.ExitSlot.Clear();
            }
            CashUnit[] cassettes = control.GetDeviceCashUnits(false).Where(u => u.Position >= CashUnitPosition.Cassette1 && u.Position <= CashUnitPosition.Cassette4).ToArray();
            for (int i = 0; i < cassettes.Length; i++)
                cassettes[i].Count = count;
            control.SetDeviceCashUnits(cassettes, false);
            return control.GetDeviceCashUnits(false);
        }

        [Fact]
        public void GetDeviceStateReportsTheG960AndGetIOPortReadingItsPorts()
        {
            Control control = Connected();
            DeviceState state = control.GetDeviceState(false);
            Device.InsertNotes(1, 4, 1);
            byte[] io = control.GetIOPortReading(false);
            lock (Device) Device.EntrySlot.Clear();
            Close(control);

            Assert.Equal("G960", state.Name);
            Assert.Equal("Normal", state.Status.Status);
            Assert.Equal(ShutterState.Closed, state.Status.InputShutterState);
            Assert.Contains(state.SupportedCurrencies, c => c.CurrencyCode == "EUR" && c.Denomination == 50);
            Assert.Contains(state.Versions, v => v.Name == "BV Main" && v.Version == Device.FirmwareVersion + "A");
            Assert.Equal(0x80, io[0] & 0x80);
            Assert.Empty(errors);
        }

        [Fact]
        public void SetDeviceCashUnitsSetsTheCountsThatGetDeviceCashUnitsReads()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 30);
            Close(control);

            CashUnit cassette2 = Unit(units, CashUnitPosition.Cassette2);
            Assert.Equal(30u, cassette2.Count);
            Assert.Equal("EUR", cassette2.Currency.CurrencyCode);
            Assert.Equal(20, cassette2.Currency.Denomination);
            Assert.Equal(CashUnitMode.Recycle, cassette2.Mode);
            Assert.Equal(30, Device.Cassettes[1].Notes.Count);
            Assert.Empty(errors);
        }

        [Fact]
        public void DispenseCashByNotesAndByAmountFeedsTheCassettesToTheCashPocket()
        {
            Control control = Connected();
            Fill(control, 30);
            CashUnit[] byNotes = control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 20, Amount = 2 } }, false);
            CashUnit[] byAmount = control.DispenseCash("EUR", 70, false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(2u, Unit(byNotes, CashUnitPosition.Cassette2).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Cassette3).Count);
            Assert.Equal(1u, Unit(byAmount, CashUnitPosition.Cassette2).Count);
            Assert.Equal(27u, Unit(units, CashUnitPosition.Cassette2).Count);
            Assert.Equal(29u, Unit(units, CashUnitPosition.Cassette3).Count);
            Assert.Equal(4, Device.ExitSlot.Count);
            Assert.Contains(unitEvents, e => e.Type == EventType.ItemsPresented);
            Assert.Empty(errors);
        }

        [Fact]
        public void AcceptCashStoresTheInsertedNotesRefusesUnknownOnesAndRollbackGivesThemBack()
        {
            Control control = Connected();
            Fill(control, 30);
            Device.InsertNotes(1, 4, 2);
            Device.InsertNotes(2, 4, 1);
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            uint afterCashIn = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Cassette1).Count;
            control.RollbackAcceptCash(false);
            uint afterRollback = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Cassette1).Count;
            Device.InsertNotes(1, 6, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            uint afterDeposit = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Cassette3).Count;
            Close(control);

            NoteDenominationAmount note = Assert.Single(accepted);
            Assert.Equal("EUR", note.Currency);
            Assert.Equal(10u, note.Denomination);
            Assert.Equal(2u, note.Amount);
            Assert.Equal(32u, afterCashIn);
            Assert.Equal(30u, afterRollback);
            Assert.Equal(31u, afterDeposit);
            Assert.Equal(3, Device.ExitSlot.Count);
            Assert.Contains(unitEvents, e => e.Type == EventType.InsertItems);
            Assert.Contains(unitEvents, e => e.Type == EventType.ItemsInserted);
            Assert.Empty(errors);
        }

        [Fact]
        public void CancelLastCommandEndsAnAcceptanceWaitingForNotes()
        {
            Control control = Connected();
            control.AcceptCash(false, true);
            Assert.NotNull(Wait(unitEvents, e => e.Type == EventType.InsertItems));
            control.CancelLastCommand();
            CommandExecutedEventArgs cancelled = Wait(executed, e => e.CommandType == CommandType.CancelLastCommand);
            CommandExecutedEventArgs acceptance = Wait(executed, e => e.CommandType == CommandType.AcceptCash);
            Close(control);

            Assert.Equal(0u, cancelled.Error);
            Assert.Equal(0u, acceptance.Error);
        }

        [Fact]
        public void ResetDeviceRunsEachResetTypeAndExtractDeviceLogReturnsTheLog()
        {
            Control control = Connected();
            foreach (ResetType type in new[] { ResetType.Mechanical, ResetType.Jam, ResetType.Reject, ResetType.RejectReset })
                control.ResetDevice(type, false);
            byte[][] log = control.ExtractDeviceLog(false, false);
            Close(control);

            string text = System.Text.Encoding.ASCII.GetString(log.SelectMany(l => l).ToArray());
            Assert.Contains(" MR", text);
            Assert.Contains(" JR", text);
            Assert.Contains(" RJ", text);
            Assert.Contains(" MJ", text);
            Assert.Equal(4, executed.Count(e => e.CommandType == CommandType.ResetUnit && e.Error == 0));
            Assert.Empty(errors);
        }

        [Fact]
        public void SetAcceptedNotesLimitsTheAvailableNotesAndGetNoteSignatureReadsANoteTaken()
        {
            Control control = Connected();
            Fill(control, 30);
            DeviceState state = control.GetDeviceState(false);
            control.SetAcceptedNotes(state.SupportedCurrencies.Where(c => c.Denomination > 0 && c.Denomination <= 50).ToArray(), false);
            Currency[] available = control.GetDeviceState(false).AvailableCurrencies;
            control.SetAcceptedNotes(state.SupportedCurrencies, false);
            Device.InsertNotes(1, 5, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            byte[][] signatures = control.GetNoteSignature(NoteCategory.Genuine, 1, false);
            Device.SignatureWidth = 62;
            byte[][] narrow = control.GetNoteSignature(NoteCategory.Genuine, 1, false);
            Device.SignatureWidth = 64;
            byte[][] missing = control.GetNoteSignature(NoteCategory.Genuine, 5, false);
            Close(control);

            Assert.Equal(new double[] { 5, 10, 20, 50 }, available.Select(c => c.Denomination).OrderBy(d => d));
            Assert.Equal((byte)'B', Assert.Single(signatures)[0]);
            using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(new System.IO.MemoryStream(Assert.Single(narrow))))
                Assert.All(Enumerable.Range(0, 16), y => Assert.Equal(80, image.GetPixel(0, y).R));
            Assert.Empty(missing);
            Assert.Equal(12033, Assert.Single(errors).Error);
        }

        [Fact]
        public void EmptyUnitMovesTheGivenCassettesOrAllToTheCollectionBox()
        {
            Control control = Connected();
            CashUnit[] units = Fill(control, 22);
            int inCollection = Device.Collection.Notes.Count;
            CashUnit cassette1 = Unit(units, CashUnitPosition.Cassette1), cassette2 = Unit(units, CashUnitPosition.Cassette2);
            cassette1.Count = 0;
            cassette2.Count = 5;
            control.EmptyUnit(new[] { cassette1, cassette2 }, false);
            CashUnit[] afterOne = control.GetDeviceCashUnits(false);
            control.EmptyUnit(false);
            CashUnit[] afterAll = control.GetDeviceCashUnits(false);
            Close(control);

            Assert.Equal(0u, Unit(afterOne, CashUnitPosition.Cassette1).Count);
            Assert.Equal(5u, Unit(afterOne, CashUnitPosition.Cassette2).Count);
            Assert.All(afterAll.Where(u => u.Position <= CashUnitPosition.Cassette4), u => Assert.Equal(0u, u.Count));
            Assert.Equal(inCollection + 88, Device.Collection.Notes.Count);
            Assert.Equal((uint)Device.Collection.Notes.Count, Unit(afterAll, CashUnitPosition.Collection).Count);
            Assert.Empty(errors);
        }

        [Fact]
        public void SetEncryptionKeyGivesTheDeviceTheNewKeyAndADisconnectFollows()
        {
            byte[] newKey = Enumerable.Range(33, 16).Select(b => (byte)b).ToArray();
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.Init(SupportedModel.G960_DL, false, Enumerable.Range(1, 16).Select(b => (byte)b).ToArray());
            control.Connect(false);
            control.SetEncryptionKey(newKey);
            control.Disconnect(false);
            bool connected = control.IsConnected;
            control.Dispose();

            Assert.Equal(newKey, Device.EncryptionKey);
            Assert.False(connected);
            Assert.Empty(errors);
        }

        [Fact]
        public void RefillUnitStoresTheInsertedNotes()
        {
            Control control = Connected();
            CashUnit cassette1 = Unit(Fill(control, 30), CashUnitPosition.Cassette1);
            Device.InsertNotes(1, 4, 3);
            control.RefillUnit(new[] { cassette1 }, false);
            uint refilled = Unit(control.GetDeviceCashUnits(false), CashUnitPosition.Cassette1).Count;
            Close(control);

            Assert.Equal(33u, refilled);
            Assert.Empty(errors);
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
            Assert.Empty(errors);
        }

        [Fact]
        public void UpdateFirmwareLoadsANewerProgramThatTheDeviceThenReports()
        {
            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "g960fw-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder, "VGBRMAIN.PRG"),
                System.Text.Encoding.ASCII.GetBytes("0200    A ").Concat(new byte[3000]).ToArray());
            Control control = Connected();
            control.UpdateFirmware(SupportedModel.G960_DL, folder);
            CommandExecutedEventArgs updated = Wait(executed, e => e.CommandType == CommandType.UpdateFirmware);
            Close(control);
            control = Connected();
            DeviceState state = control.GetDeviceState(false);
            Close(control);
            System.IO.Directory.Delete(folder, true);

            Assert.Equal(0u, updated.Error);
            Assert.Contains(state.Versions, v => v.Name == "BRU Main" && v.Version == "0200    ");
            Assert.Contains(unitEvents, e => e.Type == EventType.FWUploadEnd);
        }
    }
}
