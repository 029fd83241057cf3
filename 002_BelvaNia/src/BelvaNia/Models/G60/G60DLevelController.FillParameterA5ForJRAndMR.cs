/*
 * Writes unit settings into fixed element slots of an A5 parameter, with one layout for JR and a
 * shorter one for MR. Both write the transaction number to element 1 and the
 * degraded-operation-on-reset-error setting to element 12.
 */
using DLib;
using System;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA5ForJR(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Damaged detection goes in the high four bits and not-clearly detection in the low
            // four, so values 2 and 3 give 0x23.
            a5.Elements[3].Value = (byte)(unitSettings.DamagedDetection << 4 | unitSettings.NotClearlyDetection);
            a5.Elements[12].Value = Convert.ToByte(unitSettings.DegradedOperationOnResetError);
            a5.Elements[17].Value = (byte)unitSettings.RollbackOperationDestination;
            a5.Elements[41].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a5.Elements[46].Value = (byte)unitSettings.IndicatorOnTiming;
            // Element 50 is passed as the starting index for the damage-level entries.
            FillDamageLevels(50, ref a5);
            a5.Elements[72].Value = (byte)unitSettings.ResetOperationMode;
        }

        private void FillParameterA5ForMR(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[10].Value = Convert.ToByte(unitSettings.ErrorMaskMR);
            a5.Elements[11].Value = Convert.ToByte(unitSettings.CassetteCheckMR);
            a5.Elements[12].Value = Convert.ToByte(unitSettings.DegradedOperationOnResetError);
        }
    }
}
