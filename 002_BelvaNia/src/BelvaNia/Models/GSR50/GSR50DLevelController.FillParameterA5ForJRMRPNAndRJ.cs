using System;
using System.Windows.Forms;
using DLib;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia.Models.GSR50 {
    /// <summary>
    /// This is the class that handles the D-LEVEL commands
    /// </summary>
    partial class GSR50DLevelController : DeviceControllerDLevelBase {
        #region format parameter for specific D
        /// <summary>
        /// format to paramter for request for JR command
        /// </summary>
        /// <param name="ParameterA5_t">here is the preset parameter, filled in place</param>
        private void FillParameterA5ForJR(ref DParameter ParameterA5_t) {
            ParameterA5_t.Elements[1].Value = usTransactionNumber;
            ParameterA5_t.Elements[14].Value = (Byte)unitSettings.TurnOnTimingExitSlot;
            ParameterA5_t.Elements[39].Value = Convert.ToByte(!unitSettings.ReturnNotesOnJamReset);
            ParameterA5_t.Elements[15].Value = (Byte)unitSettings.FlickerIntervalExitSlot;
            ParameterA5_t.Elements[44].Value = Convert.ToByte(unitSettings.PerformPartialReset);
            ParameterA5_t.Elements[47].Value = (Byte)0x00; // X-Fit-Leading-Edge-Skew-Adjust-Enable
            ParameterA5_t.Elements[48].Value = (Byte)0x00; // X-Fit-Multifeed-Error-Enable

        }

        /// <summary>
        /// format to paramter for request for MR command
        /// </summary>
        /// <param name="ParameterA5_t">here is the preset parameter, filled in place</param>
        private void FillParameterA5ForMR(ref DParameter ParameterA5_t) {
            ParameterA5_t.Elements[1].Value = usTransactionNumber;
            ParameterA5_t.Elements[44].Value = Convert.ToByte(unitSettings.PerformPartialReset);
            ParameterA5_t.Elements[45].Value = (Byte)0x00; //Bit[0] remove non-validated note, when power restart
            ParameterA5_t.Elements[46].Value = (Byte)0x00; //Reserved bits 1 to 7
            ParameterA5_t.Elements[47].Value = (Byte)0x00; // X-Fit-Multifeed Error enable.
        }

        /// <summary>
        /// format to paramter for request for PN command
        /// </summary>
        /// <param name="ParameterA5_t">here is the preset parameter, filled in place</param>
        private void FillParameterA5ForPN(ref DParameter ParameterA5_t) {
            ParameterA5_t.Elements[1].Value = usTransactionNumber;
            ParameterA5_t.Elements[41].Value = blSupportingEnhancedRAWImage ? (Byte)unitSettings.RetrieveNotePicture : ((unitSettings.RetrieveNotePicture == RetrieveNotePicture.EnhanceRaw) ? (Byte)2 : (Byte)unitSettings.RetrieveNotePicture);
        }

        /// <summary>
        /// format to paramter for request for RJ command
        /// </summary>
        /// <param name="ParameteterA5_t">here is the preset parameter, filled in place</param>
        private void FillParameterA5ForRJ(ref DParameter ParameteterA5_t) {
            ParameteterA5_t.Elements[1].Value = usTransactionNumber;
            ParameteterA5_t.Elements[22].Value = (Byte)unitSettings.CashBoxStoreIntervalRJ;  // OPTIONAL - Only if i send a configuration for this.
            ParameteterA5_t.Elements[44].Value = Convert.ToByte(unitSettings.PerformPartialReset);
            ParameteterA5_t.Elements[47].Value = (Byte)0x00; // X-Fit-Multifeed Error enable.
        }
        #endregion
    }
}
