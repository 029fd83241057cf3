using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelvaNia;
using DLib;
using Microsoft.PointOfService;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>The coin models (CR100, V2Eagle over ccTalk, Cashlogy1000 over OPOS, CX25 over its ActiveX) through Control, on their stand-ins; their forms are not made while other tests make theirs</summary>
    [Collection("DLib G60 stand-in")]
    public class CoinControlTests
    {
        static CoinControlTests()
        {
            // the maker's rows of the maintenance database are not shipped: a CR100 error that the POS control looks up
            SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(typeof(Control).Assembly.Location), "PELVEREXMaintenance.db"));
            db.Open();
            new SQLiteCommand("INSERT OR IGNORE INTO UnitErrorsSP VALUES (1201, 12, '0435', 'Cannot dispense', 'Refill the hoppers')", db).ExecuteReader().Close();
            db.Close();

            // the V2Eagle finds its port by WMI unless a COM port is set; one bunch of coins ends 3 s after the last
            Settings settings = new Settings();
            settings.Init(SupportedModel.V2Eagle);
            settings.ReadSettings();
            settings.SaveSettings(new[] { new SettingEntry { Name = "COMName", Value = "COM7" }, new SettingEntry { Name = "RepeatAcceptMode", Value = false } });

            // the Cashlogy's OPOS service object is the one of its currency: the stand-in's is AzkoyenRCH8EU
            settings = new Settings();
            settings.Init(SupportedModel.Cashlogy1000);
            settings.ReadSettings();
            settings.SaveSetting(new SettingEntry { Name = "Currency", Value = "EUR" });

        }

        private readonly List<CommandExecutedEventArgs> executed = new List<CommandExecutedEventArgs>();
        private readonly List<Note> processed = new List<Note>();

        private Control Connected(SupportedModel model)
        {
            Control control = new Control();
            control.CommandExecuted += (sender, e) => { lock (executed) executed.Add(e); };
            control.NoteProcessed += (sender, e) => { lock (processed) processed.Add(e.Note); };
            control.Init(model);
            control.Connect(false);
            return control;
        }

        /// <summary>The named field of the model's controller: the DLib driver, or the Cashlogy's OPOS service object</summary>
        private static object Field(Control control, string name)
        {
            object controller = ((IDictionary)typeof(Control).GetField("controllerList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control)).Values.Cast<object>().Single();
            return controller.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(controller);
        }

        /// <summary>The coin device behind the model's DLib driver</summary>
        private static CcTalkCoinDevice Device(Control control)
        {
            object driver = Field(control, "dLevel");
            return (CcTalkCoinDevice)driver.GetType().GetProperty("Device").GetValue(driver);
        }

        /// <summary>Puts coins in one by one, as a customer does while the acceptance runs</summary>
        private static void InsertLater(CcTalkCoinDevice device, params int[] slots)
        {
            new Thread(() =>
            {
                foreach (int slot in slots)
                {
                    Thread.Sleep(1000);
                    device.InsertCoin(slot);
                }
            }) { IsBackground = true }.Start();
        }

        private static string Coins(NoteDenominationAmount[] coins)
        {
            return coins == null ? string.Empty : string.Join(" ", coins.OrderBy(c => c.Denomination).Select(c => c.Denomination + "x" + c.Amount));
        }

        [Fact]
        public void Cr100ConnectsReportsItsStateUnitsAndPortsResetsReconnectsAndDisconnects()
        {
            Control control = Connected(SupportedModel.CR100);
            Assert.True(control.IsConnected);

            DeviceState state = control.GetDeviceState(false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            byte[] ports = control.GetIOPortReading(false);
            control.ResetDevice(ResetType.Mechanical, false);
            control.Reconnect(false);
            bool reconnected = control.IsConnected;
            control.Disconnect(false);

            Assert.Equal("STANDIN CR100", state.Name);
            Assert.Equal("DEVONLINE", state.Status.Status);
            Assert.Equal(new[] { 0.05, 0.1, 0.2, 0.5, 1, 2 }, state.SupportedCurrencies.Select(c => c.Denomination));
            Assert.Equal(4, state.Status.Motors.Length);
            Assert.Equal(new uint[] { 50, 50, 50, 50, 50, 50, 0 }, units.Select(u => u.Count));
            Assert.Equal(CashUnitPosition.CashBox, units.Last().Position);
            Assert.Equal(500u, units[0].MaximumCount);
            Assert.Equal(3, ports.Length);
            Assert.True(reconnected);
            Assert.False(control.IsConnected);
            Assert.Equal("Connect GetState GetDeviceCashUnits GetIOPort ResetUnit Reconnect Disconnect", string.Join(" ", executed.Select(e => e.CommandType)));
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void Cr100DispensesAnAmountAndCoinsByDenominationFromItsHoppers()
        {
            Control control = Connected(SupportedModel.CR100);
            CcTalkCoinDevice device = Device(control);

            CashUnit[] byAmount = control.DispenseCash("EUR", 3.85, false);
            CashUnit[] byCoins = control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 0.5, Amount = 2, CashType = ControllerDeviceType.Coin } }, false);
            CashUnit[] tooMuch = control.DispenseCash("EUR", 1000, false);
            control.Disconnect(false);

            Assert.Equal(new uint[] { 49, 49, 49, 47, 49, 49 }, device.HopperCounts);
            Assert.Equal(6, byAmount.Length);
            Assert.All(byAmount, u => Assert.Equal(1u, u.DispensedCount));
            Assert.Equal(47u, byCoins.Single().Count);
            Assert.Null(tooMuch);
            Assert.NotEqual(0u, executed.Last(e => e.CommandType == CommandType.DispenseCash).Error);
        }

        [Fact]
        public void Cr100SetsItsHopperCountsAndEmptiesThem()
        {
            Control control = Connected(SupportedModel.CR100);
            CcTalkCoinDevice device = Device(control);
            CashUnit[] units = control.GetDeviceCashUnits(false);

            units[0].Count = 70;
            control.SetDeviceCashUnits(units, false);
            units[1].Count = 10;
            units[2].Count = 60; // more than it holds: it keeps its coins
            control.EmptyUnit(new[] { units[1], units[2] }, false);
            uint[] afterEmptyingOne = device.HopperCounts.ToArray();
            control.EmptyUnit(false);
            CashUnit[] emptied = control.GetDeviceCashUnits(false);
            control.Disconnect(false);

            Assert.Equal(new uint[] { 70, 10, 50, 50, 50, 50 }, afterEmptyingOne);
            Assert.All(emptied.Where(u => u.Position != CashUnitPosition.CashBox), u => Assert.Equal(CashUnitCapacityStatus.Empty, u.Capacity));
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void Cr100AcceptsTheEnabledCoinsInsertedAndRollsThemBack()
        {
            Control control = Connected(SupportedModel.CR100);
            CcTalkCoinDevice device = Device(control);
            control.SetAcceptedNotes(new[] { new Currency("EUR", 1, 5), new Currency("EUR", 2, 6) }, false);

            InsertLater(device, 5, 1, 6);
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            uint[] afterAccepting = device.HopperCounts.ToArray();
            control.RollbackAcceptCash(false);
            control.Disconnect(false);

            Assert.Equal("1x1 2x1", Coins(accepted));
            Assert.Equal(new[] { 1f, 2f }, processed.Select(n => n.Denomination));
            Assert.Equal(new uint[] { 50, 50, 50, 50, 51, 51 }, afterAccepting);
            Assert.Equal(new uint[] { 50, 50, 50, 50, 50, 50 }, device.HopperCounts);
            Assert.Equal(0u, executed.Single(e => e.CommandType == CommandType.RollbackAcceptCash).Error);
        }

        [Fact]
        public void Cr100CancelLastCommandEndsTheAcceptance()
        {
            Control control = Connected(SupportedModel.CR100);
            InsertLater(Device(control), 6);
            new Thread(() => { Thread.Sleep(2000); control.CancelLastCommand(); }) { IsBackground = true }.Start();

            DateTime started = DateTime.Now;
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            TimeSpan took = DateTime.Now - started;
            control.Disconnect(false);

            Assert.Equal("2x1", Coins(accepted));
            Assert.True(took < TimeSpan.FromSeconds(3.5), took.ToString());
            Assert.Contains(executed, e => e.CommandType == CommandType.CancelLastCommand);
        }

        [Fact]
        public void Cr100ThroughThePosControlOpensIsClaimedReadsItsCoinsAndDispensesChange()
        {
            PosExplorer explorer = new PosExplorer();
            CashChanger pos = (CashChanger)explorer.CreateInstance(explorer.GetDevices(DeviceCompatibilities.Opos).Single(d => d.ServiceObjectName == "FFNAPOSControl"));
            pos.DirectIO((int)DirectIOCommandType.InitCashChanger, (int)SupportedModel.CR100, null);

            pos.Open();
            pos.Claim(1000);
            CashCount[] counts = pos.ReadCashCounts().Counts;
            pos.DispenseChange(385);
            pos.DispenseCash(new[] { new CashCount(CashCountType.Coin, 5, 2) });
            CashCount[] after = pos.ReadCashCounts().Counts;
            DirectIOData error = pos.DirectIO((int)DirectIOCommandType.GetErrorInfo, 0, 0x435u);
            CashUnits cashList = pos.CurrencyCashList;
            CashChangerStatus ok = pos.DeviceStatus;
            CcTalkCoinDevice device = Device((Control)pos.GetType().GetField("belvaNia", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pos));
            device.HopperCounts[1] = 0;
            device.HopperCounts[2] = 500;
            CashChangerStatus empty = pos.DeviceStatus;
            CashChangerFullStatus full = pos.FullStatus;
            PowerState power = pos.PowerState;
            pos.Close();

            Assert.Equal("EUR", pos.CurrencyCode);
            Assert.Equal(new[] { 5, 10, 20, 50, 100, 200, 0 }, counts.Select(c => c.NominalValue));
            Assert.All(counts.Take(6), c => Assert.Equal(50, c.Count));
            Assert.Equal(new[] { 47, 49, 49, 49, 49, 49 }, after.Take(6).Select(c => c.Count));
            Assert.Equal("Refill the hoppers", ((ErrorInfo)error.Object).RecoverySteps.Single().Action);
            Assert.Equal(new[] { 5, 10, 20, 50, 100, 200 }, cashList.Coins);
            Assert.Equal(CashChangerStatus.Ok, ok);
            Assert.Equal(CashChangerStatus.Empty, empty);
            Assert.Equal(CashChangerFullStatus.Full, full);
            Assert.Equal(PowerState.Online, power);
        }

        [Fact]
        public void V2EagleConnectsReportsItsStateAndUnitsResetsAndDisconnects()
        {
            Control control = Connected(SupportedModel.V2Eagle);
            Assert.True(control.IsConnected);

            DeviceState state = control.GetDeviceState(false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            control.ResetDevice(ResetType.Mechanical, false);
            control.Reconnect(false);
            bool reconnected = control.IsConnected;
            control.Disconnect(false);

            Assert.Equal("DEVONLINE", state.Status.Status);
            Assert.Equal(6, state.SupportedCurrencies.Length);
            Assert.Equal(CashUnitPosition.CashBox, units.Single().Position);
            Assert.True(reconnected);
            Assert.False(control.IsConnected);
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void V2EagleAcceptsTheEnabledCoinsInsertedIntoItsCashBox()
        {
            Control control = Connected(SupportedModel.V2Eagle);
            control.SetAcceptedNotes(new[] { new Currency("EUR", 1, 5), new Currency("EUR", 2, 6) }, false);

            InsertLater(Device(control), 5, 1, 6);
            NoteDenominationAmount[] accepted = control.AcceptCash(false, false);
            NoteDenominationAmount[] finished = control.AcceptCash(true, false);
            control.Disconnect(false);

            Assert.Equal("1x1 2x1", Coins(accepted));
            Assert.Null(finished);
            Assert.Equal(new[] { 0f, 1f, 2f }, processed.Select(n => n.Denomination).OrderBy(d => d));
        }

        [Fact]
        public void Cashlogy1000ConnectsReportsItsStateSetsItsUnitsReconnectsAndDisconnects()
        {
            Control control = Connected(SupportedModel.Cashlogy1000);
            Assert.True(control.IsConnected);

            DeviceState state = control.GetDeviceState(false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            units[7].Count = 35;
            control.SetDeviceCashUnits(units, false);
            CashUnit[] set = control.GetDeviceCashUnits(false);
            control.Reconnect(false);
            bool reconnected = control.IsConnected;
            CashUnit[] afterReconnect = control.GetDeviceCashUnits(false);
            control.Disconnect(false);

            Assert.Equal("Cashlogy 1000", state.Name);
            Assert.Equal(8, state.SupportedCurrencies.Length);
            Assert.Equal(new[] { 0.01, 0.02, 0.05, 0.1, 0.2, 0.5, 1, 2 }, units.Select(u => u.Currency.Denomination));
            Assert.Equal(35u, set[7].Count);
            Assert.True(reconnected);
            Assert.Equal(35u, afterReconnect[7].Count);
            Assert.False(control.IsConnected);
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void Cashlogy1000DispensesAnAmountAndCoinsByDenominationAndEmpties()
        {
            Control control = Connected(SupportedModel.Cashlogy1000);

            control.DispenseCash("EUR", 3.85, false);
            control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "EUR", Denomination = 0.5, Amount = 2, CashType = ControllerDeviceType.Coin } }, false);
            uint[] dispensed = control.GetDeviceCashUnits(false).Select(u => u.Count).ToArray();
            CashUnit[] units = control.GetDeviceCashUnits(false);
            units[0].Count = 5;
            control.EmptyUnit(new[] { units[0] }, false);
            uint emptiedOne = control.GetDeviceCashUnits(false)[0].Count;
            control.EmptyUnit(false);
            CashUnit[] emptied = control.GetDeviceCashUnits(false);
            control.Disconnect(false);

            Assert.Equal(new uint[] { 20, 20, 19, 19, 19, 17, 19, 19 }, dispensed);
            Assert.Equal(5u, emptiedOne);
            Assert.All(emptied, u => Assert.Equal(0u, u.Count));
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void Cashlogy1000AcceptsTheCoinsInsertedAndRollsThemBack()
        {
            Control control = Connected(SupportedModel.Cashlogy1000);
            CashlogyServiceObject recycler = (CashlogyServiceObject)Field(control, "coinChanger");

            control.AcceptCash(false, true);
            Assert.True(SpinWait.SpinUntil(() => recycler.DepositStatus == CashDepositStatus.Start, 5000));
            recycler.InsertCoin(100);
            recycler.InsertCoin(200);
            Thread.Sleep(200);
            int deposited = recycler.DepositAmount;
            control.RollbackAcceptCash(false);
            uint[] afterRollback = control.GetDeviceCashUnits(false).Select(u => u.Count).ToArray();

            control.AcceptCash(false, true);
            Assert.True(SpinWait.SpinUntil(() => recycler.DepositStatus == CashDepositStatus.Start, 5000));
            recycler.InsertCoin(50);
            Thread.Sleep(200);
            NoteDenominationAmount[] accepted = control.AcceptCash(true, false);
            control.Disconnect(false);

            Assert.Equal(300, deposited);
            Assert.All(afterRollback, c => Assert.Equal(20u, c));
            Assert.Equal("0.5x1", Coins(accepted));
            Assert.Equal(new[] { 0.5f, 1f, 2f }, processed.Select(n => n.Denomination).OrderBy(d => d));
            Assert.Equal(0u, executed.Single(e => e.CommandType == CommandType.RollbackAcceptCash).Error);
        }

        [Fact]
        public void Cx25SetsItsColumnsDispensesAnAmountAndCoinsByDenominationEmptiesAndResets()
        {
            Control control = Connected(SupportedModel.CX25);
            DeviceState state = control.GetDeviceState(false);
            CashUnit[] units = control.GetDeviceCashUnits(false);
            foreach (int i in Enumerable.Range(0, units.Length))
                units[i].Count = 50;
            control.SetDeviceCashUnits(units, false);

            control.DispenseCash("USD", 3.85, false);
            control.DispenseCash(new[] { new NoteDenominationAmount { Currency = "USD", Denomination = 0.25, Amount = 2, CashType = ControllerDeviceType.Coin } }, false);
            uint[] dispensed = control.GetDeviceCashUnits(false).Select(u => u.Count).ToArray();
            units = control.GetDeviceCashUnits(false);
            units[0].Count = 45;
            control.EmptyUnit(new[] { units[0] }, false);
            uint emptiedOne = control.GetDeviceCashUnits(false)[0].Count;
            control.ResetDevice(ResetType.Mechanical, false);
            control.Disconnect(false);

            Assert.Equal("DEVONLINE", state.Status.Status);
            Assert.Equal(new uint[] { 50, 49, 45, 47 }, dispensed);
            Assert.Equal(45u, emptiedOne);
            Assert.All(executed, e => Assert.Equal(0u, e.Error));
        }

        [Fact]
        public void Cashlogy1000CancelLastCommandEndsTheAcceptanceWithTheCoinsInserted()
        {
            Control control = Connected(SupportedModel.Cashlogy1000);
            CashlogyServiceObject recycler = (CashlogyServiceObject)Field(control, "coinChanger");

            control.AcceptCash(false, true);
            Assert.True(SpinWait.SpinUntil(() => recycler.DepositStatus == CashDepositStatus.Start, 5000));
            recycler.InsertCoin(200);
            Thread.Sleep(200);
            control.CancelLastCommand();
            Assert.True(SpinWait.SpinUntil(() => { lock (executed) return executed.Any(e => e.CommandType == CommandType.CancelLastCommand); }, 5000));
            control.Disconnect(false);

            Assert.Equal("2x1", Coins(executed.Last(e => e.CommandType == CommandType.AcceptCash).Notes));
        }
    }
}
