/*
 * Copies the unit settings and transaction number into chosen elements of two device parameter
 * blocks and leaves the other elements as they were. A2 also gets the cash unit's feeding
 * position, denomination code and note limit, and FillDamageLevels fills it from index 72 on. A5
 * gets only the transaction number and exit slot timing.
 */
using System;
using System.Linq;
using System.Text;
using DLib;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA2(CashUnit cu, ref DParameter a2)
        {
            a2.Elements[1].Value = usTransactionNumber;
            a2.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Damaged detection goes in the high nibble and not-clearly detection in the low one,
            // so 2 and 1 give 0x21.
            a2.Elements[3].Value = (byte)(unitSettings.DamagedDetection << 4 | unitSettings.NotClearlyDetection);
            a2.Elements[4].Value = (byte)0;
            a2.Elements[5].Value = (byte)unitSettings.CounterfeitDetection;
            a2.Elements[13].Value = REPORT_LEVEL;
            a2.Elements[14].Value = (byte)unitSettings.TurnOnTimingExitSlot;
            a2.Elements[15].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a2.Elements[17].Value = (byte)0;
            a2.Elements[19].Value = (byte)0;
            a2.Elements[20].Value = (byte)0;
            a2.Elements[21].Value = (byte)0;
            a2.Elements[24].Value = GetFeedingPosition(cu.Position);
            a2.Elements[32].Value = GetDenominationCode(new NoteDenominationAmount() { Currency = cu.Currency.CurrencyCode, Denomination = cu.Currency.Denomination });
            byte[] maxNotesOutBytes = BitConverter.GetBytes((ushort)unitSettings.MaxNotesOut);
            // This swaps the two bytes, so on a little-endian host 100 (0x0064) is stored as
            // 0x6400.
            Array.Reverse(maxNotesOutBytes);
            a2.Elements[33].Value = BitConverter.ToUInt16(maxNotesOutBytes, 0);
            // The chosen flags are cleared from the sum of all enum values, so flags 1, 2 and 4
            // with setting 1 give ~1 & 7 = 6.
            a2.Elements[70].Value = (byte)(~(byte)unitSettings.CompareNoteSerialNumbers & Enum.GetValues(typeof(ModelEnums.GSR50.CompareSerialNumbers)).Cast<byte>().Sum(b => b));

            FillDamageLevels(72, ref a2);
        }

        private void FillParameterA5ForBK(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[14].Value = (byte)unitSettings.TurnOnTimingExitSlot;
            a5.Elements[15].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a5.Elements[48].Value = (byte)0;
        }
    }
}
