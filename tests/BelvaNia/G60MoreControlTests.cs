using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelvaNia;
using G60DLevelDriver = DLib.G60DLevelDriver;
using G60Device = DLib.G60Device;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>Control's other jobs on a G60 over D-Level (encryption key, note events, scans, transactions), on the DLib stand-in</summary>
    [Collection("DLib G60 stand-in")]
    public class G60MoreControlTests
    {
        private static readonly G60Device Device = G60DLevelDriver.Device;

        private readonly List<ErrorOccurredEventArgs> errors = new List<ErrorOccurredEventArgs>();

        private static bool Until(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public void SetEncryptionKeyGivesTheDeviceTheNewKey()
        {
            byte[] newKey = Enumerable.Range(17, 16).Select(b => (byte)b).ToArray();
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.Init(SupportedModel.G60_DL, false, Enumerable.Range(1, 16).Select(b => (byte)b).ToArray());
            control.Connect(false);
            control.SetEncryptionKey(newKey);
            bool taken = Until(() => newKey.SequenceEqual(Device.EncryptionKey ?? new byte[0]));
            Thread.Sleep(300);
            DeviceState state = control.GetDeviceState(false);
            DLevelControlTestBase.Close(control);

            Assert.True(taken);
            Assert.Equal("G60", state.Name);
            Assert.Empty(errors);
        }

        [Fact]
        public void ACashInThatEndsOnFullUnitsReportsEachNote()
        {
            List<Note> notes = new List<Note>();
            Control control = new Control();
            control.ErrorOccurred += (sender, e) => { lock (errors) errors.Add(e); };
            control.NoteProcessed += (sender, e) => { lock (notes) notes.Add(e.Note); };
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            CashUnit[] units = control.GetDeviceCashUnits(false).Where(u => u.Position != CashUnitPosition.CashBox).ToArray();
            for (int i = 0; i < units.Length; i++)
                units[i].Count = G60Device.StackerCapacity - 1;
            control.SetDeviceCashUnits(units, false);
            int inCashBox = Device.CashBox.Notes.Count;
            lock (Device)
                Device.CashBox.Notes.AddRange(Enumerable.Repeat(Device.SupportedNotes[0], G60Device.CashBoxCapacity - inCashBox));
            Device.InsertNotes(1, 4, 2);
            control.AcceptCash(false, false);
            Until(() => notes.Count >= 2);
            DLevelControlTestBase.Close(control);
            lock (Device)
            {
                Device.CashBox.Notes.RemoveRange(inCashBox, Device.CashBox.Notes.Count - inCashBox);
                Device.ExitSlot.Clear();
            }

            Assert.Equal(2, notes.Count);
            Assert.Contains(notes, n => n.Currency == "EUR" && n.Denomination == 10 && n.Destination == CashUnitPosition.Stacker1);
            Assert.Contains(errors, e => e.Error == G60DLevelDriver.NoRoomError);
        }

        [Fact]
        public void ScanMediaGivesTheImagesOfTheScannedNote()
        {
            List<CommandExecutedEventArgs> executed = new List<CommandExecutedEventArgs>();
            Control control = new Control();
            control.CommandExecuted += (sender, e) => { lock (executed) executed.Add(e); };
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            Device.InsertNotes(1, 5, 1);
            control.ScanMedia(System.IO.Path.GetTempPath());
            Until(() => executed.Any(e => e.CommandType == CommandType.ScanMedia));
            DLevelControlTestBase.Close(control);
            lock (Device)
                Device.ExitSlot.Clear();

            CommandExecutedEventArgs scanned = executed.First(e => e.CommandType == CommandType.ScanMedia);
            Assert.Equal(0u, scanned.Error);
            Assert.Equal(2, scanned.Images.Length);
            Assert.All(scanned.Images, image => Assert.Equal(738358, image.Length));
        }

        /// <summary>Runs without xunit's app domain: there the entry assembly is null and the controller's logger, next to whose file the BV data is saved, does not start</summary>
        [Fact]
        [Trait("Run", "NoAppDomain")]
        public void TransactionsAndTheValidatorSerialComeFromTheUnit()
        {
            List<CommandExecutedEventArgs> results = new List<CommandExecutedEventArgs>();
            Transaction transaction = new Transaction(SupportedModel.G60_DL);
            transaction.CommandExecuted += (sender, e) => { lock (results) results.Add(e); };
            Control control = new Control();
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            Device.InsertNotes(1, 6, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            Thread.Sleep(1100);
            long since = DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond;
            Device.InsertNotes(1, 4, 2);
            Device.InsertNotes(1, 5, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            transaction.ExtractTransactionsFromUnit(control);
            Until(() => results.Count == 1);
            transaction.FindTransactionsInUnit(control, since);
            Until(() => results.Count == 2);
            transaction.ExtractBVSerialFromUnit(control);
            Until(() => results.Count == 3);
            DLevelControlTestBase.Close(control);

            Assert.Equal(3, results.Count);
            Assert.True(results[0].Transactions.Length >= 2);
            TransactionInfo found = Assert.Single(results[1].Transactions);
            Assert.Equal(results[0].Transactions.Last().Number, found.Number);
            Assert.Equal(new[] { 10f, 10f, 20f }, found.Notes.Select(n => n.Denomination).OrderBy(d => d));
            Assert.All(found.Notes, n => Assert.Equal("EUR", n.Currency));
            Assert.Equal(Device.ValidatorSerial, results[2].BVSerialNumber);
        }

        /// <summary>The validator's data has a byte 0x0F, as a record starts with, in the 74 bytes after its header</summary>
        [Fact]
        [Trait("Run", "NoAppDomain")]
        public void TransactionsComeFromTheUnitWhenTheValidatorHeaderHoldsTheRecordStartByte()
        {
            List<CommandExecutedEventArgs> results = new List<CommandExecutedEventArgs>();
            Transaction transaction = new Transaction(SupportedModel.G60_DL);
            transaction.CommandExecuted += (sender, e) => { lock (results) results.Add(e); };
            Control control = new Control();
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            Device.ValidatorHeader[8] = 0x0F;
            Device.InsertNotes(1, 5, 1);
            control.AcceptCash(false, false);
            control.AcceptCash(true, false);
            transaction.ExtractTransactionsFromUnit(control);
            Until(() => results.Count == 1);
            Device.ValidatorHeader[8] = 0;
            DLevelControlTestBase.Close(control);

            Assert.Equal(1, results.Count);
            Assert.Equal(20f, Assert.Single(results[0].Transactions.Last().Notes).Denomination);
        }
    }
}
