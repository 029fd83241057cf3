/*
 * Fills fixed-index elements of a caller's DParameter for SG, TO and W1 requests. Every variant
 * writes usTransactionNumber into element 1; the other elements come from unitSettings or the
 * arguments.
 */
using System;
using DLib;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA5ForSG(byte cat, ushort idx, ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[42].Value = cat;
            a5.Elements[43].Value = idx;
        }

        private void FillParameterA5ForTO(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            // The byte casts keep only the low eight bits of each setting.
            a5.Elements[20].Value = (byte)unitSettings.WaitBeforePresenting;
            a5.Elements[21].Value = (byte)0;
            a5.Elements[22].Value = (byte)unitSettings.PresentingLimitTimer;
            a5.Elements[41].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a5.Elements[69].Value = (byte)1;
            a5.Elements[70].Value = (byte)0;
        }

        private void FillParameterA5ForW1(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Damaged detection goes in the high nibble and not-clearly detection in the low one,
            // so values 2 and 3 give 0x23.
            a5.Elements[3].Value = (byte)((unitSettings.DamagedDetection << 4) | (unitSettings.NotClearlyDetection));
            FillDamageLevels(50, ref a5);
            // The flag is inverted: element 68 is 1 when ValidateDuringW1 is false and 0 when it
            // is true.
            a5.Elements[68].Value = Convert.ToByte(!unitSettings.ValidateDuringW1);
        }

        /// <summary>
        /// Does the same as the parameterless W1 fill, and also writes a position mask into element
        /// 13 and the retrieve value into element 39.
        /// </summary>
        private void FillParameterA5ForW1(CashUnitPosition position, ushort usRetrieve, ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[3].Value = (byte)((unitSettings.DamagedDetection << 4) | (unitSettings.NotClearlyDetection));
            a5.Elements[13].Value = GetMaskForWithdraw13(position);
            a5.Elements[39].Value = Utilities.ReverseNumber(usRetrieve);
            FillDamageLevels(50, ref a5);
            a5.Elements[68].Value = Convert.ToByte(!unitSettings.ValidateDuringW1);
        }
    }
}
