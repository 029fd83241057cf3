// Stand-in for Microsoft.PointOfService (POS for .NET): PosCommon, the base of every device class, and its types.
namespace Microsoft.PointOfService
{
    public enum ControlState
    {
        Closed = 1,
        Idle = 2,
        Busy = 3,
        Error = 4
    }

    public enum PowerState
    {
        Unknown,
        Online,
        Off,
        Offline,
        OffOffline
    }

    public enum PowerReporting
    {
        None,
        Standard,
        Advanced
    }

    public enum PowerNotification
    {
        Disabled,
        Enabled
    }

    public enum HealthCheckLevel
    {
        Internal,
        External,
        Interactive
    }

    public enum StatisticCategories
    {
        All,
        Upos,
        Manufacturer
    }

    public struct Statistic
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }

    public struct DirectIOData
    {
        public DirectIOData(int data, object obj)
        {
            Data = data;
            Object = obj;
        }

        public int Data { get; private set; }
        public object Object { get; private set; }
    }

    public class StatusUpdateEventArgs : System.EventArgs
    {
        public StatusUpdateEventArgs(int status)
        {
            Status = status;
        }

        public int Status { get; private set; }
    }

    public class DirectIOEventArgs : System.EventArgs
    {
        public DirectIOEventArgs(int eventNumber, int data, object obj)
        {
            EventNumber = eventNumber;
            Data = data;
            Object = obj;
        }

        public int EventNumber { get; private set; }
        public int Data { get; private set; }
        public object Object { get; private set; }
    }

    public delegate void StatusUpdateEventHandler(object sender, StatusUpdateEventArgs e);
    public delegate void DirectIOEventHandler(object sender, DirectIOEventArgs e);

    public abstract class PosCommon
    {
        public abstract event StatusUpdateEventHandler StatusUpdateEvent;
        public abstract event DirectIOEventHandler DirectIOEvent;

        public abstract void Open();
        public abstract void Close();
        public abstract void Claim(int timeout);
        public abstract void Release();
        public abstract string CheckHealth(HealthCheckLevel level);
        public abstract DirectIOData DirectIO(int command, int data, object obj);
        public abstract void UpdateFirmware(string firmwareFileName);

        public abstract void ResetStatistic(string statistic);
        public abstract void ResetStatistics();
        public abstract void ResetStatistics(StatisticCategories statistics);
        public abstract void ResetStatistics(string[] statistics);
        public abstract string RetrieveStatistic(string statistic);
        public abstract string RetrieveStatistics();
        public abstract string RetrieveStatistics(StatisticCategories statistics);
        public abstract string RetrieveStatistics(string[] statistics);
        public abstract void UpdateStatistic(string name, object value);
        public abstract void UpdateStatistics(Statistic[] statistics);
        public abstract void UpdateStatistics(StatisticCategories statistics, object value);

        public abstract PowerReporting CapPowerReporting { get; }
        public abstract bool CapStatisticsReporting { get; }
        public abstract bool CapUpdateFirmware { get; }
        public abstract bool CapUpdateStatistics { get; }
        public abstract string CheckHealthText { get; }
        public abstract bool Claimed { get; }
        public abstract string DeviceDescription { get; }
        public abstract bool DeviceEnabled { get; set; }
        public abstract string DeviceName { get; }
        public abstract bool FreezeEvents { get; set; }
        public abstract PowerNotification PowerNotify { get; set; }
        public abstract PowerState PowerState { get; }
        public abstract string ServiceObjectDescription { get; }
        public abstract ControlState State { get; }
    }
}
