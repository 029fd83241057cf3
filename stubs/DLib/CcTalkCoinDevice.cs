// Stand-in for the coin device behind DLib's ccTalk drivers (CR100, V2Eagle): a small coin state (coin table, hoppers,
// cash box, counters, inhibits, credit buffer) from which it answers the request frames [header, data...] with their data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DLib
{
    public class CcTalkCoinDevice
    {
        // ccTalk headers the device answers
        private const byte Reset = 0x01;
        private const byte GetCOMVersion = 0x04;
        private const byte GetControllerManifest = 0x54;
        private const byte GetAuditCounter = 0x56;
        private const byte ClearAuditCounter = 0x57;
        private const byte GetCashBoxValue = 0x75;
        private const byte GetHopperBalance = 0x77;
        private const byte SetHopperBalance = 0x78;
        private const byte PurgeHopper = 0x79;
        private const byte GetActivityStatus = 0x7B;
        private const byte DispenseCash = 0x7D;
        private const byte ClearCounts = 0x7E;
        private const byte GetCashIn = 0x80;
        private const byte GetCoinID = 0xB8;
        private const byte GetROMChecksum = 0xC5;
        private const byte GetMasterInhibitStatus = 0xE3;
        private const byte SetMasterInhibitStatus = 0xE4;
        private const byte GetBufferedCredit = 0xE5;
        private const byte GetInhibitStatus = 0xE6;
        private const byte SetInhibitStatus = 0xE7;
        private const byte RunSelfCheck = 0xE8;
        private const byte GetOptoStates = 0xEC;
        private const byte GetInputLines = 0xED;
        private const byte GetSWVersion = 0xF1;
        private const byte GetSerialNumber = 0xF2;
        private const byte GetDBVersion = 0xF3;
        private const byte GetProductCode = 0xF4;
        private const byte GetDeviceID = 0xF5;
        private const byte GetManufacturerID = 0xF6;
        private const byte GetStatus = 0xF8;

        // audit counters asked by GetAuditCounter [kind, number]
        private const byte AuditHopperDispensed = 80;
        private const byte AuditCoinsAccepted = 70;
        private const byte AuditCashBoxCashIns = 92;

        // manifest entries asked by GetControllerManifest [hopper + 2, kind]
        private const byte ManifestSerialNumber = 5;
        private const byte ManifestHighLowStatus = 6;
        private const byte ManifestHopperCapacity = 8;

        private readonly object sync = new object();
        private readonly string deviceID;
        private readonly Dictionary<int, uint> coinsAccepted = new Dictionary<int, uint>();
        private readonly Dictionary<int, uint> hopperDispensed = new Dictionary<int, uint>();
        private readonly List<byte[]> credits = new List<byte[]>();
        private byte eventCounter;
        private byte inhibitLow;
        private byte inhibitHigh;
        private bool masterEnabled = true;
        private uint cashIn;

        public CcTalkCoinDevice(string deviceID)
        {
            this.deviceID = deviceID;
            CoinIDs = new[] { "EU005A", "EU010A", "EU020A", "EU050A", "EU100A", "EU200A" };
            HopperCoins = new[] { 1, 2, 3, 4, 5, 6 };
            HopperCounts = new uint[] { 50, 50, 50, 50, 50, 50 };
            CashBox = new Dictionary<int, uint>();
        }

        /// <summary>The coins the device knows, by slot 1..16: country (2), value in cents (3), issue (1)</summary>
        public string[] CoinIDs { get; private set; }

        /// <summary>The coin slot each hopper 1..n holds</summary>
        public int[] HopperCoins { get; private set; }

        /// <summary>The coins in each hopper</summary>
        public uint[] HopperCounts { get; private set; }

        public ushort HopperCapacity { get; set; } = 500;

        /// <summary>The coins in the cash box, by coin slot</summary>
        public Dictionary<int, uint> CashBox { get; private set; }

        /// <summary>
        /// A coin goes in: refused while its slot or the master inhibit holds it back, else stored in its hopper (or the
        /// cash box when the hopper is full), counted, and put in the credit buffer
        /// </summary>
        public bool InsertCoin(int slot)
        {
            lock (sync)
            {
                bool enabled = masterEnabled && slot >= 1 && slot <= CoinIDs.Length && ((inhibitLow | (inhibitHigh << 8)) & (1 << (slot - 1))) != 0;
                AddCredit(enabled ? (byte)slot : (byte)0, enabled ? (byte)1 : (byte)0);
                if (!enabled)
                {
                    return false;
                }
                int hopper = Array.IndexOf(HopperCoins, slot);
                if (hopper >= 0 && HopperCounts[hopper] < HopperCapacity)
                {
                    HopperCounts[hopper]++;
                }
                else
                {
                    uint inBox;
                    CashBox.TryGetValue(slot, out inBox);
                    CashBox[slot] = inBox + 1;
                }
                uint accepted;
                coinsAccepted.TryGetValue(slot, out accepted);
                coinsAccepted[slot] = accepted + 1;
                cashIn += CoinValue(slot);
                return true;
            }
        }

        /// <summary>The data of the reply to a request frame [header, data...]; no data is a plain ACK</summary>
        public byte[] Answer(byte[] request)
        {
            lock (sync)
            {
                byte header = request.Length > 0 ? request[0] : (byte)0;
                byte[] data = request.Skip(1).ToArray();
                switch (header)
                {
                    case GetCOMVersion:
                        return new byte[] { 4, 2, 0 };
                    case GetSWVersion:
                        return Encoding.ASCII.GetBytes("1.00");
                    case GetDBVersion:
                        return new byte[] { 1 };
                    case GetManufacturerID:
                        return Encoding.ASCII.GetBytes("STANDIN");
                    case GetDeviceID:
                    case GetProductCode:
                        return Encoding.ASCII.GetBytes(deviceID);
                    case GetSerialNumber:
                        return new byte[] { 1, 0, 0 };
                    case GetROMChecksum:
                        return BitConverter.GetBytes((uint)string.Concat(CoinIDs).Sum(c => c));
                    case GetStatus:
                        return new byte[] { 0 };
                    case RunSelfCheck:
                    case GetActivityStatus:
                        return new byte[] { 0, 0 };
                    case GetOptoStates:
                        return new byte[] { 0 };
                    case GetInputLines:
                        return new byte[] { 0, 0 };
                    case GetCoinID:
                        return Encoding.ASCII.GetBytes(Slot(data) <= CoinIDs.Length ? CoinIDs[Slot(data) - 1] : "......");
                    case GetHopperBalance:
                        return HopperBalance(Slot(data));
                    case SetHopperBalance:
                        if (data.Length > 2 && data[0] >= 1 && data[0] <= HopperCounts.Length)
                        {
                            HopperCounts[data[0] - 1] = (uint)(data[1] | (data[2] << 8));
                        }
                        return new byte[0];
                    case GetCashBoxValue:
                        return BitConverter.GetBytes((uint)CashBox.Sum(c => c.Value * CoinValue(c.Key)));
                    case GetCashIn:
                        return BitConverter.GetBytes(cashIn);
                    case ClearCounts:
                        cashIn = 0;
                        return new byte[0];
                    case DispenseCash:
                        Dispense(data.Length > 3 ? BitConverter.ToUInt32(data, 0) : 0);
                        return new byte[0];
                    case PurgeHopper:
                        if (data.Length > 1 && data[0] >= 1 && data[0] <= HopperCounts.Length)
                        {
                            int hopper = data[0] - 1;
                            PayOut(hopper, data[1] == 0 ? HopperCounts[hopper] : Math.Min(data[1], HopperCounts[hopper]));
                        }
                        return new byte[0];
                    case GetAuditCounter:
                        return BitConverter.GetBytes(Audit(data));
                    case ClearAuditCounter:
                        coinsAccepted.Clear();
                        hopperDispensed.Clear();
                        return new byte[0];
                    case GetControllerManifest:
                        return Manifest(data);
                    case SetInhibitStatus:
                        inhibitLow = data.Length > 0 ? data[0] : (byte)0;
                        inhibitHigh = data.Length > 1 ? data[1] : (byte)0;
                        return new byte[0];
                    case GetInhibitStatus:
                        return new byte[] { inhibitLow, inhibitHigh };
                    case SetMasterInhibitStatus:
                        masterEnabled = data.Length > 0 && (data[0] & 1) != 0;
                        return new byte[0];
                    case GetMasterInhibitStatus:
                        return new byte[] { (byte)(masterEnabled ? 1 : 0) };
                    case GetBufferedCredit:
                        return new[] { eventCounter }.Concat(credits.SelectMany(c => c)).Concat(new byte[10]).Take(11).ToArray();
                    case Reset:
                        inhibitLow = inhibitHigh = 0;
                        masterEnabled = true;
                        return new byte[0];
                    default:
                        return new byte[0];
                }
            }
        }

        private static int Slot(byte[] data)
        {
            return data.Length > 0 && data[0] >= 1 ? data[0] : int.MaxValue;
        }

        private uint CoinValue(int slot)
        {
            return slot >= 1 && slot <= CoinIDs.Length ? uint.Parse(CoinIDs[slot - 1].Substring(2, 3)) : 0;
        }

        private byte[] HopperBalance(int hopper)
        {
            byte[] balance = new byte[8];
            if (hopper <= HopperCoins.Length)
            {
                Encoding.ASCII.GetBytes(CoinIDs[HopperCoins[hopper - 1] - 1]).CopyTo(balance, 0);
                BitConverter.GetBytes((ushort)HopperCounts[hopper - 1]).CopyTo(balance, 6);
            }
            return balance;
        }

        /// <summary>Pays an amount in cents from the hoppers, highest coin first, as far as the coins go</summary>
        private void Dispense(uint amount)
        {
            foreach (int hopper in Enumerable.Range(0, HopperCoins.Length).OrderByDescending(h => CoinValue(HopperCoins[h])))
            {
                uint value = CoinValue(HopperCoins[hopper]);
                uint coins = value == 0 ? 0 : Math.Min(amount / value, HopperCounts[hopper]);
                PayOut(hopper, coins);
                amount -= coins * value;
            }
        }

        private void PayOut(int hopper, uint coins)
        {
            HopperCounts[hopper] -= coins;
            uint dispensed;
            hopperDispensed.TryGetValue(hopper + 1, out dispensed);
            hopperDispensed[hopper + 1] = dispensed + coins;
        }

        private uint Audit(byte[] data)
        {
            uint count = 0;
            if (data.Length > 1)
            {
                switch (data[0])
                {
                    case AuditHopperDispensed:
                        hopperDispensed.TryGetValue(data[1], out count);
                        break;
                    case AuditCoinsAccepted:
                        coinsAccepted.TryGetValue(data[1], out count);
                        break;
                    case AuditCashBoxCashIns:
                        CashBox.TryGetValue(data[1], out count);
                        break;
                }
            }
            return count;
        }

        private byte[] Manifest(byte[] data)
        {
            int hopper = data.Length > 1 ? data[0] - 2 : 0;
            if (hopper < 1 || hopper > HopperCounts.Length)
            {
                return new byte[0];
            }
            switch (data[1])
            {
                case ManifestHopperCapacity:
                    return BitConverter.GetBytes(HopperCapacity);
                case ManifestHighLowStatus:
                    uint count = HopperCounts[hopper - 1];
                    return new byte[] { (byte)(count < 10 ? 1 : count * 10 >= HopperCapacity * 9 ? 2 : 0), 0 };
                case ManifestSerialNumber:
                    return new byte[] { (byte)hopper, 0, 0, 0 };
                default:
                    return new byte[0];
            }
        }

        private void AddCredit(byte slot, byte sorterPath)
        {
            eventCounter = (byte)(eventCounter == 255 ? 1 : eventCounter + 1);
            credits.Insert(0, new[] { slot, sorterPath });
            if (credits.Count > 5)
            {
                credits.RemoveAt(5);
            }
        }
    }
}
