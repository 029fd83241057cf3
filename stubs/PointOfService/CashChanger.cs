// Stand-in for Microsoft.PointOfService (POS for .NET): CashChanger, the cash changer device class, and its types.
using System;

namespace Microsoft.PointOfService
{
    public enum CashCountType
    {
        Bill,
        Coin
    }

    public enum CashDepositStatus
    {
        None,
        Start,
        Count,
        End,
        Jam
    }

    public enum CashDepositAction
    {
        Change,
        NoChange,
        Repay
    }

    public enum CashDepositPause
    {
        Pause,
        Restart
    }

    public enum CashChangerStatus
    {
        Ok,
        Empty,
        NearEmpty,
        Jam
    }

    public enum CashChangerFullStatus
    {
        Ok,
        Full,
        NearFull
    }

    public struct CashCount
    {
        public CashCount(CashCountType type, int nominalValue, int count)
        {
            Type = type;
            NominalValue = nominalValue;
            Count = count;
        }

        public CashCountType Type { get; private set; }
        public int NominalValue { get; private set; }
        public int Count { get; private set; }
    }

    public struct CashCounts
    {
        public CashCounts(CashCount[] counts, bool discrepancy)
        {
            Counts = counts;
            Discrepancy = discrepancy;
        }

        public CashCount[] Counts { get; private set; }
        public bool Discrepancy { get; private set; }
    }

    public struct CashUnits
    {
        public CashUnits(int[] coins, int[] bills)
        {
            Coins = coins;
            Bills = bills;
        }

        public int[] Coins { get; private set; }
        public int[] Bills { get; private set; }
    }

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }

    public delegate void DataEventHandler(object sender, DataEventArgs e);

    public abstract class CashChanger : PosCommon
    {
        public abstract event DataEventHandler DataEvent;

        public abstract void BeginDeposit();
        public abstract void FixDeposit();
        public abstract void EndDeposit(CashDepositAction successAction);
        public abstract void PauseDeposit(CashDepositPause pauseAction);
        public abstract void DispenseCash(CashCount[] cashCounts);
        public abstract void DispenseChange(int amount);
        public abstract CashCounts ReadCashCounts();
        public abstract void ClearInput();

        /// <summary>Sets the counts held; a service object that keeps counts overrides it.</summary>
        public virtual void AdjustCashCounts(CashCount[] cashCounts)
        {
            throw new NotSupportedException();
        }

        public abstract bool AsyncMode { get; set; }
        public abstract int AsyncResultCode { get; }
        public abstract int AsyncResultCodeExtended { get; }
        public abstract bool CapDeposit { get; }
        public abstract bool CapDepositDataEvent { get; }
        public abstract bool CapDiscrepancy { get; }
        public abstract bool CapEmptySensor { get; }
        public abstract bool CapFullSensor { get; }
        public abstract bool CapJamSensor { get; }
        public abstract bool CapNearEmptySensor { get; }
        public abstract bool CapNearFullSensor { get; }
        public abstract bool CapPauseDeposit { get; }
        public virtual bool CapRealTimeData { get { return false; } }
        public abstract bool CapRepayDeposit { get; }
        public abstract CashUnits CurrencyCashList { get; }
        public abstract string CurrencyCode { get; set; }
        public abstract string[] CurrencyCodeList { get; }
        public abstract int CurrentExit { get; set; }
        public abstract int DataCount { get; }
        public abstract bool DataEventEnabled { get; set; }
        public abstract int DepositAmount { get; }
        public abstract CashUnits DepositCashList { get; }
        public abstract string[] DepositCodeList { get; }
        public abstract CashCount[] DepositCounts { get; }
        public abstract CashDepositStatus DepositStatus { get; }
        public abstract int DeviceExits { get; }
        public abstract CashChangerStatus DeviceStatus { get; }
        public abstract CashUnits ExitCashList { get; }
        public abstract CashChangerFullStatus FullStatus { get; }
    }
}
