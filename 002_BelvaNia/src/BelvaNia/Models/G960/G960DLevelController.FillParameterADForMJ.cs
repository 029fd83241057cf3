/*
 * Copies the unit settings into one DParameter's numbered elements: destination settings are cast
 * to byte for slots 1–4, 25 and 29, and the nine storing priorities go through GetStoringPosition
 * into slots 9–17.
 */
using System.Runtime.Serialization.Formatters.Soap;

using DLib;


namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region 郵便係数列セット
        /// <summary>
        /// Only writes element values and assumes aD already has an element at each index used.
        /// </summary>
        private void FillParameterADForMJ(ref DParameter aD)
        {
            aD.Elements[1u].Value = (byte)unitSettings.GenuineDestinationMJ;
            aD.Elements[2u].Value = (byte)unitSettings.UnrecognizedDestinationMJ;
            // Slots 2 and 3 both take UnrecognizedDestinationMJ.
            aD.Elements[3u].Value = (byte)unitSettings.UnrecognizedDestinationMJ;
            aD.Elements[4u].Value = (byte)unitSettings.DamageDestinationMJ;

            // 取り出し位置
            aD.Elements[9u].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            // Priority n lands in slot 9+n, so PriorityofStoring3 fills slot 12.
            aD.Elements[10u].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            aD.Elements[11u].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            aD.Elements[12u].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            aD.Elements[13u].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            aD.Elements[14u].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            aD.Elements[15u].Value = GetStoringPosition(unitSettings.PriorityofStoring6);
            aD.Elements[16u].Value = GetStoringPosition(unitSettings.PriorityofStoring7);
            aD.Elements[17u].Value = GetStoringPosition(unitSettings.PriorityofStoring8);

            // Slots 5–8, 18–24 and 26–28 are not written here and keep whatever aD already holds.
            aD.Elements[25u].Value = (byte)unitSettings.CounterfeitDestinationMJ;
            aD.Elements[29u].Value = (byte)unitSettings.NotClearDestinationMJ;
        }
        #endregion
    }
}
