/*
 * Writes the JR-specific slots of a parameter block from the unit settings: nine storing
 * priorities are turned into positions by GetStoringPosition, and two destination settings are
 * written as bytes, leaving all other elements unchanged.
 */
using DLib;
using System.IO.Ports;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {




        /// <summary>
        /// 在JR操作中，設定撥桿的擺放位置。
        /// 必須記錄第幾格、還有是設在那個撥桿上。
        /// </summary>
        /// <param name="aD"></param>
        private void FillParameterADForJR(ref DParameter aD)
        {

            // Element 9 + n holds priority n, so PriorityofStoring0 fills element 9 and
            // PriorityofStoring8 fills element 17; for example, PriorityofStoring3 lands in
            // element 12.
            aD.Elements[9].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            aD.Elements[10].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            aD.Elements[11].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            aD.Elements[12].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            aD.Elements[13].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            aD.Elements[14].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            aD.Elements[15].Value = GetStoringPosition(unitSettings.PriorityofStoring6);
            aD.Elements[16].Value = GetStoringPosition(unitSettings.PriorityofStoring7);
            aD.Elements[17].Value = GetStoringPosition(unitSettings.PriorityofStoring8);

            // Each destination setting is cast to a byte before it is stored. Elements 25 and 29
            // are set here, and the elements between them are left as they were.
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationJR;
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationJR;
        }

    }
}
