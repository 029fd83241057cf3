// Stand-in for AxCX25Lib.AxCX25, the Windows Forms wrapper of the CX25 ActiveX control: a Control that hands each call to its CX25Class.
using System.ComponentModel;
using System.Windows.Forms;
using CX25Lib;

namespace AxCX25Lib
{
    public class AxCX25 : Control, ISupportInitialize
    {
        private readonly CX25Class ocx = new CX25Class();

        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public bool CommunicationChannel
        {
            get { return ocx.CommunicationChannel; }
            set { ocx.CommunicationChannel = value; }
        }

        public string CommString { get { return ocx.CommString; } }
        public string CanisterIDString { get { return ocx.CanisterIDString; } }
        public string FirmwareIDString { get { return ocx.FirmwareIDString; } }

        public void SetProtocol(short protocol) { ocx.SetProtocol(protocol); }
        public void InitPortSettings(ref string configuration) { ocx.InitPortSettings(ref configuration); }
        public void GetBinConfiguration(ref string configuration) { ocx.GetBinConfiguration(ref configuration); }
        public void GetLowCoinColumnStatus(ref object status) { ocx.GetLowCoinColumnStatus(ref status); }
        public void GetMachineStatus(ref object status) { ocx.GetMachineStatus(ref status); }
        public void ResetMachineStatus(ref object status) { ocx.ResetMachineStatus(ref status); }
        public void ClearMachineStatus() { ocx.ClearMachineStatus(); }
        public void ClearColumnHistory() { ocx.ClearColumnHistory(); }
        public void GetColumnHistory(ref object history) { ocx.GetColumnHistory(ref history); }
        public void GetFaultByHopper(ref object faults) { ocx.GetFaultByHopper(ref faults); }
        public void DispenseByAmount(int amount) { ocx.DispenseByAmount(amount); }
        public void DispenseByColumn(string columns) { ocx.DispenseByColumn(columns); }
        public void AuditDump(short instanceID, ref object lastError) { ocx.AuditDump(instanceID, ref lastError); }
        public int GetTransactLastError() { return ocx.GetTransactLastError(); }
        public void RebootMachine() { ocx.RebootMachine(); }
        public void EnterSetupMode() { ocx.EnterSetupMode(); }
        public void GetConfigSettings() { ocx.GetConfigSettings(); }
        public void LoadConfigSettings() { ocx.LoadConfigSettings(); }
        public void ExitSetupMode() { ocx.ExitSetupMode(); }
        public short get_EEPromDataByte(short index) { return ocx.get_EEPromDataByte(index); }
        public void set_EEPromDataByte(short index, short value) { ocx.set_EEPromDataByte(index, value); }
        public void DownloadFirmware(string firmwareFile) { ocx.DownloadFirmware(firmwareFile); }
    }
}
