// Stand-in for CX25Lib.CX25Class, the CX25 coin dispenser's COM object: a device with eight coin columns, answering from its own state.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CX25Lib
{
    public class CX25Class
    {
        public const int Columns = 8;

        /// <summary>Machine status bits: powered and ready, a column fault, an amount it could not pay, dispensing.</summary>
        public const byte StatusReady = 0x01;
        public const byte StatusColumnFault = 0x02;
        public const byte StatusAmountFault = 0x04;
        public const byte StatusDispensing = 0x08;

        private readonly object sync = new object();
        private readonly short[] eeprom = new short[256];
        private short[] setupBuffer;
        private readonly int[] columnHistory = new int[Columns];
        private byte machineStatus;
        private byte faultColumns;
        private int lastTransactionError;
        private bool portOpen;
        private short protocol;
        private string firmwareID = "CX25 STAND-IN 1.00 01/01/20";
        private readonly StringBuilder trace = new StringBuilder();
        private string commString = string.Empty;

        /// <summary>The coin denomination (in cents) loaded in each column; 0 for a column not in use.</summary>
        public int[] ColumnDenominations { get; } = { 5, 10, 25, 100, 0, 0, 0, 0 };

        /// <summary>The coins in each column.</summary>
        public int[] ColumnCoins { get; } = { 50, 50, 50, 50, 0, 0, 0, 0 };

        /// <summary>A column holding fewer coins than this reports low.</summary>
        public int LowCoinLevel { get; set; } = 5;

        public bool CommunicationChannel { get; set; }

        public string CommString { get { lock (sync) return commString; } }

        public string CanisterIDString { get { lock (sync) return portOpen ? "CX25-" + string.Join("", ColumnDenominations.Select(d => d.ToString("000"))) : string.Empty; } }

        public string FirmwareIDString { get { lock (sync) return portOpen ? firmwareID : string.Empty; } }

        public void SetProtocol(short protocolNumber)
        {
            lock (sync)
            {
                Begin("SetProtocol " + protocolNumber);
                protocol = protocolNumber;
                End("OK");
            }
        }

        public void InitPortSettings(ref string configuration)
        {
            lock (sync)
            {
                Begin("InitPortSettings");
                portOpen = true;
                machineStatus = StatusReady;
                configuration = string.Format("Protocol={0};Channel={1}", protocol, CommunicationChannel ? "USB" : "Serial");
                End(configuration);
            }
        }

        public void GetBinConfiguration(ref string configuration)
        {
            lock (sync)
            {
                Begin("GetBinConfiguration");
                configuration = portOpen ? "Bins=" + string.Join("-", ColumnDenominations) : string.Empty;
                End(configuration);
            }
        }

        public void GetLowCoinColumnStatus(ref object status)
        {
            lock (sync)
            {
                Begin("GetLowCoinColumnStatus");
                status = Enumerable.Range(0, Columns).Select(c => (object)(ColumnDenominations[c] > 0 && ColumnCoins[c] < LowCoinLevel)).ToArray();
                End(string.Join(",", (object[])status));
            }
        }

        public void GetMachineStatus(ref object status)
        {
            lock (sync)
            {
                Begin("GetMachineStatus");
                status = machineStatus;
                End(machineStatus.ToString("X2"));
            }
        }

        public void ResetMachineStatus(ref object status)
        {
            lock (sync)
            {
                Begin("ResetMachineStatus");
                status = machineStatus;
                machineStatus = portOpen ? StatusReady : (byte)0;
                faultColumns = 0;
                End(((byte)status).ToString("X2"));
            }
        }

        public void ClearMachineStatus()
        {
            lock (sync)
            {
                Begin("ClearMachineStatus");
                machineStatus = (byte)(machineStatus & ~(StatusColumnFault | StatusAmountFault));
                faultColumns = 0;
                End("OK");
            }
        }

        public void ClearColumnHistory()
        {
            lock (sync)
            {
                Begin("ClearColumnHistory");
                Array.Clear(columnHistory, 0, Columns);
                End("OK");
            }
        }

        public void GetColumnHistory(ref object history)
        {
            lock (sync)
            {
                Begin("GetColumnHistory");
                history = columnHistory.Select(h => (object)h).ToArray();
                End(string.Join(",", columnHistory));
            }
        }

        public void GetFaultByHopper(ref object faults)
        {
            lock (sync)
            {
                Begin("GetFaultByHopper");
                faults = new object[] { (byte)(faultColumns & 0x0F), (byte)(faultColumns >> 4) };
                End(faultColumns.ToString("X2"));
            }
        }

        /// <summary>Pays an amount in cents, from the highest denomination down.</summary>
        public void DispenseByAmount(int amount)
        {
            lock (sync)
            {
                Begin("DispenseByAmount " + amount);
                VerifyOpen();
                int remainder = amount;
                foreach (int column in Enumerable.Range(0, Columns).Where(c => ColumnDenominations[c] > 0).OrderByDescending(c => ColumnDenominations[c]))
                {
                    int coins = Math.Min(remainder / ColumnDenominations[column], ColumnCoins[column]);
                    PayOut(column, coins);
                    remainder -= coins * ColumnDenominations[column];
                }
                lastTransactionError = remainder == 0 ? 0 : StatusAmountFault;
                if (remainder != 0)
                {
                    machineStatus |= StatusAmountFault;
                }
                End(remainder == 0 ? "OK" : "SHORT " + remainder);
            }
        }

        /// <summary>Pays from each column the number of coins its digit says.</summary>
        public void DispenseByColumn(string columns)
        {
            lock (sync)
            {
                Begin("DispenseByColumn " + columns);
                VerifyOpen();
                lastTransactionError = 0;
                for (int column = 0; column < Columns && column < columns.Length; column++)
                {
                    int requested = columns[column] - '0';
                    if (requested <= 0)
                    {
                        continue;
                    }
                    int coins = Math.Min(requested, ColumnCoins[column]);
                    PayOut(column, coins);
                    if (coins < requested)
                    {
                        faultColumns |= (byte)(1 << column);
                        machineStatus |= StatusColumnFault;
                        lastTransactionError = StatusColumnFault;
                    }
                }
                End(faultColumns == 0 ? "OK" : "FAULT " + faultColumns.ToString("X2"));
            }
        }

        /// <summary>Empties every column.</summary>
        public void AuditDump(short instanceID, ref object lastError)
        {
            lock (sync)
            {
                Begin("AuditDump " + instanceID);
                VerifyOpen();
                for (int column = 0; column < Columns; column++)
                {
                    PayOut(column, ColumnCoins[column]);
                }
                lastTransactionError = 0;
                lastError = lastTransactionError;
                End("OK");
            }
        }

        public int GetTransactLastError()
        {
            lock (sync)
            {
                return lastTransactionError;
            }
        }

        public void RebootMachine()
        {
            lock (sync)
            {
                Begin("RebootMachine");
                Array.Clear(columnHistory, 0, Columns);
                faultColumns = 0;
                machineStatus = portOpen ? StatusReady : (byte)0;
                End("OK");
            }
        }

        public void EnterSetupMode()
        {
            lock (sync)
            {
                Begin("EnterSetupMode");
                setupBuffer = new short[eeprom.Length];
                End("OK");
            }
        }

        public void GetConfigSettings()
        {
            lock (sync)
            {
                Begin("GetConfigSettings");
                VerifySetupMode();
                Array.Copy(eeprom, setupBuffer, eeprom.Length);
                End("OK");
            }
        }

        public void LoadConfigSettings()
        {
            lock (sync)
            {
                Begin("LoadConfigSettings");
                VerifySetupMode();
                Array.Copy(setupBuffer, eeprom, eeprom.Length);
                End("OK");
            }
        }

        public void ExitSetupMode()
        {
            lock (sync)
            {
                Begin("ExitSetupMode");
                setupBuffer = null;
                End("OK");
            }
        }

        public short get_EEPromDataByte(short index)
        {
            lock (sync)
            {
                return eeprom[index];
            }
        }

        /// <summary>Writes a byte of the settings read by GetConfigSettings; LoadConfigSettings stores them.</summary>
        public void set_EEPromDataByte(short index, short value)
        {
            lock (sync)
            {
                VerifySetupMode();
                setupBuffer[index] = (short)(value & 0xFF);
            }
        }

        public void DownloadFirmware(string firmwareFile)
        {
            lock (sync)
            {
                Begin("DownloadFirmware " + firmwareFile);
                VerifyOpen();
                FileInfo file = new FileInfo(firmwareFile);
                if (!file.Exists)
                {
                    End("NO FILE");
                    throw new FileNotFoundException("Firmware file not found", firmwareFile);
                }
                firmwareID = string.Format(CultureInfo.InvariantCulture, "CX25 {0} {1:MM/dd/yy}", Path.GetFileNameWithoutExtension(file.Name), file.LastWriteTime);
                End(firmwareID);
            }
        }

        private void PayOut(int column, int coins)
        {
            ColumnCoins[column] -= coins;
            columnHistory[column] += coins;
        }

        private void VerifyOpen()
        {
            if (!portOpen)
            {
                End("PORT CLOSED");
                throw new InvalidOperationException("CX25 port is not initialized");
            }
        }

        private void VerifySetupMode()
        {
            if (setupBuffer == null)
            {
                throw new InvalidOperationException("CX25 is not in setup mode");
            }
        }

        private void Begin(string command)
        {
            trace.Clear();
            Trace("> " + command);
        }

        private void End(string reply)
        {
            Trace("< " + reply);
            commString = trace.ToString();
        }

        private void Trace(string line)
        {
            if (trace.Length > 0)
            {
                trace.Append('\n');
            }
            trace.Append('[').Append(DateTime.Now.ToString("MM/dd/yyyy:HH:mm:ss", CultureInfo.InvariantCulture)).Append("] ").Append(line);
        }
    }
}
