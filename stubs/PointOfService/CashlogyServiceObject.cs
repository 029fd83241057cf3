// Stand-in for the Cashlogy 1000 coin recycler and its OPOS service object "AzkoyenRCH8EU" (euro coins): a CashChanger
// that keeps the coins by value, takes deposits (InsertCoin) and pays out from what it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.PointOfService
{
    [ServiceObject(DeviceType.CashChanger, "AzkoyenRCH8EU", "Cashlogy 1000 coin recycler (stand-in)", 1, 14)]
    public class CashlogyServiceObject : CashChanger
    {
        private readonly object sync = new object();
        private readonly SortedDictionary<int, int> coins = new SortedDictionary<int, int>();
        private readonly SortedDictionary<int, int> deposit = new SortedDictionary<int, int>();
        private ControlState state = ControlState.Closed;
        private bool claimed;
        private bool deviceEnabled;
        private CashDepositStatus depositStatus = CashDepositStatus.None;
        private int dataCount;

        public CashlogyServiceObject()
        {
            foreach (int value in new[] { 1, 2, 5, 10, 20, 50, 100, 200 })
            {
                coins[value] = 20;
            }
        }

        public override event DataEventHandler DataEvent;
        public override event StatusUpdateEventHandler StatusUpdateEvent;
        public override event DirectIOEventHandler DirectIOEvent;

        /// <summary>A coin of the value (in cents) goes in: counted while a deposit runs, refused otherwise</summary>
        public bool InsertCoin(int nominalValue)
        {
            DataEventHandler handler = null;
            lock (sync)
            {
                if (!deviceEnabled || !coins.ContainsKey(nominalValue) || (depositStatus != CashDepositStatus.Start && depositStatus != CashDepositStatus.Count))
                {
                    return false;
                }
                coins[nominalValue]++;
                deposit[nominalValue] = deposit.TryGetValue(nominalValue, out int count) ? count + 1 : 1;
                depositStatus = CashDepositStatus.Count;
                if (DataEventEnabled && !FreezeEvents)
                {
                    DataEventEnabled = false;
                    dataCount++;
                    handler = DataEvent;
                }
            }
            handler?.Invoke(this, new DataEventArgs(0));
            return true;
        }

        public override void Open()
        {
            lock (sync) { state = ControlState.Idle; }
        }

        public override void Close()
        {
            lock (sync)
            {
                state = ControlState.Closed;
                claimed = deviceEnabled = false;
            }
        }

        public override void Claim(int timeout)
        {
            lock (sync)
            {
                VerifyOpen();
                claimed = true;
            }
        }

        public override void Release()
        {
            lock (sync) { claimed = deviceEnabled = false; }
        }

        public override bool Claimed { get { return claimed; } }

        public override bool DeviceEnabled
        {
            get { return deviceEnabled; }
            set
            {
                lock (sync)
                {
                    if (value && !claimed)
                    {
                        throw new InvalidOperationException("The device is not claimed");
                    }
                    deviceEnabled = value;
                }
            }
        }

        public override ControlState State { get { return state; } }
        public override bool FreezeEvents { get; set; }
        public override bool DataEventEnabled { get; set; }
        public override int DataCount { get { return dataCount; } }
        public override bool CapDeposit { get { return true; } }
        public override bool CapDepositDataEvent { get { return true; } }
        public override bool CapRepayDeposit { get { return true; } }
        public override string CurrencyCode { get { return "EUR"; } set { } }
        public override string[] CurrencyCodeList { get { return new[] { "EUR" }; } }
        public override CashUnits CurrencyCashList { get { return new CashUnits(coins.Keys.ToArray(), new int[0]); } }
        public override CashDepositStatus DepositStatus { get { return depositStatus; } }

        public override CashCount[] DepositCounts
        {
            get { lock (sync) return deposit.Select(d => new CashCount(CashCountType.Coin, d.Key, d.Value)).ToArray(); }
        }

        public override int DepositAmount
        {
            get { lock (sync) return deposit.Sum(d => d.Key * d.Value); }
        }

        public override void BeginDeposit()
        {
            lock (sync)
            {
                VerifyEnabled();
                deposit.Clear();
                depositStatus = CashDepositStatus.Start;
            }
        }

        public override void FixDeposit()
        {
            lock (sync)
            {
                VerifyEnabled();
                if (depositStatus != CashDepositStatus.Start && depositStatus != CashDepositStatus.Count)
                {
                    throw new InvalidOperationException("No deposit is running");
                }
                depositStatus = CashDepositStatus.Count;
            }
        }

        /// <summary>Ends the deposit; Repay gives the deposited coins back</summary>
        public override void EndDeposit(CashDepositAction successAction)
        {
            lock (sync)
            {
                VerifyEnabled();
                if (successAction == CashDepositAction.Repay)
                {
                    foreach (KeyValuePair<int, int> d in deposit)
                    {
                        coins[d.Key] -= d.Value;
                    }
                }
                depositStatus = CashDepositStatus.End;
            }
        }

        public override CashCounts ReadCashCounts()
        {
            lock (sync)
            {
                VerifyEnabled();
                return new CashCounts(coins.Select(c => new CashCount(CashCountType.Coin, c.Key, c.Value)).ToArray(), false);
            }
        }

        public override void AdjustCashCounts(CashCount[] cashCounts)
        {
            lock (sync)
            {
                VerifyEnabled();
                foreach (CashCount count in cashCounts.Where(c => c.Type == CashCountType.Coin && coins.ContainsKey(c.NominalValue)))
                {
                    coins[count.NominalValue] = count.Count;
                }
            }
        }

        /// <summary>Pays the coins asked; nothing is paid when the recycler does not hold them all</summary>
        public override void DispenseCash(CashCount[] cashCounts)
        {
            lock (sync)
            {
                VerifyEnabled();
                if (cashCounts.Any(c => c.Count < 0 || !coins.ContainsKey(c.NominalValue) || coins[c.NominalValue] < c.Count))
                {
                    throw new InvalidOperationException("Not enough coins to dispense");
                }
                foreach (CashCount count in cashCounts)
                {
                    coins[count.NominalValue] -= count.Count;
                }
            }
        }

        public override void DispenseChange(int amount)
        {
            List<CashCount> change = new List<CashCount>();
            lock (sync)
            {
                foreach (KeyValuePair<int, int> c in coins.Reverse())
                {
                    int count = Math.Min(amount / c.Key, c.Value);
                    if (count > 0)
                    {
                        change.Add(new CashCount(CashCountType.Coin, c.Key, count));
                        amount -= count * c.Key;
                    }
                }
            }
            if (amount != 0)
            {
                throw new InvalidOperationException("Cannot pay the amount");
            }
            DispenseCash(change.ToArray());
        }

        public override string RetrieveStatistics()
        {
            return "<UPOSStat><Equipment><ModelName>Cashlogy 1000</ModelName></Equipment></UPOSStat>";
        }

        public override void UpdateFirmware(string firmwareFileName)
        {
            if (!File.Exists(firmwareFileName))
            {
                throw new FileNotFoundException("Firmware file not found", firmwareFileName);
            }
        }

        private void VerifyOpen()
        {
            if (state == ControlState.Closed)
            {
                throw new InvalidOperationException("The device is closed");
            }
        }

        private void VerifyEnabled()
        {
            VerifyOpen();
            if (!deviceEnabled)
            {
                throw new InvalidOperationException("The device is not enabled");
            }
        }

        public override string DeviceDescription { get { return "Cashlogy 1000"; } }
        public override string DeviceName { get { return "Cashlogy 1000"; } }
        public override string ServiceObjectDescription { get { return "Cashlogy 1000 coin recycler (stand-in)"; } }
        public override bool AsyncMode { get; set; }
        public override int DeviceExits { get { return 1; } }
        public override int CurrentExit { get { return 1; } set { } }
        public override PowerNotification PowerNotify { get; set; }
        public override PowerState PowerState { get { return state == ControlState.Closed ? PowerState.Unknown : PowerState.Online; } }
        public override PowerReporting CapPowerReporting { get { return PowerReporting.None; } }
        public override CashChangerStatus DeviceStatus { get { lock (sync) return coins.Values.All(c => c == 0) ? CashChangerStatus.Empty : CashChangerStatus.Ok; } }
        public override CashChangerFullStatus FullStatus { get { return CashChangerFullStatus.Ok; } }
        public override CashUnits DepositCashList { get { return CurrencyCashList; } }
        public override string[] DepositCodeList { get { return CurrencyCodeList; } }
        public override CashUnits ExitCashList { get { return CurrencyCashList; } }
        public override bool CapEmptySensor { get { return false; } }
        public override bool CapFullSensor { get { return false; } }
        public override bool CapJamSensor { get { return false; } }
        public override bool CapNearEmptySensor { get { return false; } }
        public override bool CapNearFullSensor { get { return false; } }
        public override bool CapPauseDeposit { get { return false; } }
        public override bool CapDiscrepancy { get { return false; } }
        public override bool CapStatisticsReporting { get { return true; } }
        public override bool CapUpdateFirmware { get { return true; } }
        public override bool CapUpdateStatistics { get { return false; } }
        public override int AsyncResultCode { get { return 0; } }
        public override int AsyncResultCodeExtended { get { return 0; } }

        // Not supported by this service object
        public override string CheckHealthText { get { throw new NotSupportedException(); } }
        public override string CheckHealth(HealthCheckLevel level) { throw new NotSupportedException(); }
        public override DirectIOData DirectIO(int command, int data, object obj) { throw new NotSupportedException(); }
        public override void ClearInput() { throw new NotSupportedException(); }
        public override void PauseDeposit(CashDepositPause pauseAction) { throw new NotSupportedException(); }
        public override void ResetStatistic(string statistic) { throw new NotSupportedException(); }
        public override void ResetStatistics() { throw new NotSupportedException(); }
        public override void ResetStatistics(StatisticCategories statistics) { throw new NotSupportedException(); }
        public override void ResetStatistics(string[] statistics) { throw new NotSupportedException(); }
        public override string RetrieveStatistic(string statistic) { throw new NotSupportedException(); }
        public override string RetrieveStatistics(StatisticCategories statistics) { throw new NotSupportedException(); }
        public override string RetrieveStatistics(string[] statistics) { throw new NotSupportedException(); }
        public override void UpdateStatistic(string name, object value) { throw new NotSupportedException(); }
        public override void UpdateStatistics(Statistic[] statistics) { throw new NotSupportedException(); }
        public override void UpdateStatistics(StatisticCategories statistics, object value) { throw new NotSupportedException(); }
    }
}
