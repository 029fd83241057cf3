/*
 * Writes the transaction number and unit settings into fixed element slots of the A5 parameter
 * passed by reference, with a helper filling damage levels before the reset mode is set.
 */
using DLib;
using System;
using System.Timers;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region ---- 发送通知 ----

        /// <summary>
        /// 填充RJ用的A5参数
        /// </summary>
        private void FillParameterA5ForRJ(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // DamagedDetection fills the high four bits and NotClearlyDetection the low bits, so
            // values 2 and 3 give 0x23.
            a5.Elements[3].Value = (byte)(unitSettings.DamagedDetection << 4 |
                unitSettings.NotClearlyDetection);

            a5.Elements[12].Value = Convert.ToByte(unitSettings.DegradedOperationOnResetError);
            a5.Elements[17].Value = (byte)unitSettings.RollbackOperationDestination;

            FillDamageLevels(50, ref a5);

            a5.Elements[72].Value = (byte)unitSettings.ResetOperationMode;
        }
        #endregion
    }
}
