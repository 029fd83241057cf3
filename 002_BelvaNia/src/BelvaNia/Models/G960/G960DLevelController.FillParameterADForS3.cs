/*
 * Copies S3 settings from unitSettings into the caller's DParameter, writing only a fixed set of
 * element indices: destination codes are cast to byte, and nine storing priorities are mapped
 * through GetStoringPosition. Elements at any other index keep whatever value they already held.
 */
using System.Linq;
using System.Windows.Forms;

namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region S3 Parameter key-matching routine
        /// <summary>
        /// call from InterpretS3() and GetRawS3()
        /// refer to unitSettings object
        /// to fill up DParameter instance - just the parameters that apply to this G960. 
        /// </summary>
        /// <param name="aD"></param>
        private void FillParameterADForS3(ref DLib.DParameter aD)
        {
            // Indices 1 through 4 take destination settings cast to byte; index 0 is not written
            // here.
            aD.Elements[1].Value = (byte)unitSettings.GenuineDestinationS3;
            aD.Elements[2].Value = (byte)unitSettings.UnrecognizedDestinationS3;
            aD.Elements[3].Value = (byte)unitSettings.UnrecognizedDestinationS3;
            aD.Elements[4].Value = (byte)unitSettings.DamageDestinationS3;
            // Indices 9 through 17 hold storing priorities 0 through 8 in order, each mapped by
            // GetStoringPosition rather than cast directly.
            aD.Elements[9].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            aD.Elements[10].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            aD.Elements[11].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            aD.Elements[12].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            aD.Elements[13].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            aD.Elements[14].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            aD.Elements[15].Value = GetStoringPosition(unitSettings.PriorityofStoring6);
            aD.Elements[16].Value = GetStoringPosition(unitSettings.PriorityofStoring7);
            aD.Elements[17].Value = GetStoringPosition(unitSettings.PriorityofStoring8);
            // Counterfeit and not-clear destinations sit apart at indices 25 and 29, so indices 18
            // to 24 and 26 to 28 stay unchanged.
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationS3;
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationS3;
        }
        #endregion
    }
}
