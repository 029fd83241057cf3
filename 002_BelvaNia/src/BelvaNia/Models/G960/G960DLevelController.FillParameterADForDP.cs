/*
 * Copies destination and storing-priority settings from unitSettings into fixed slots of a
 * DParameter, leaving all other slots as they were.
 */
using DLib;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Expects aD to have at least 30 elements, since index 29 is written.
        /// </summary>
        private void FillParameterADForDP(ref DParameter aD)
        {
            // Slots 2 and 3 both take the unrecognized destination.
            aD.Elements[2].Value = (byte)unitSettings.UnrecognizedDestinationDP;
            aD.Elements[3].Value = (byte)unitSettings.UnrecognizedDestinationDP;
            aD.Elements[4].Value = (byte)unitSettings.DamageDestinationDP;
            // Slots 9 through 17 hold storing priorities 0 through 8 in order, each passed through
            // GetStoringPosition.
            aD.Elements[9].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            aD.Elements[10].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            aD.Elements[11].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            aD.Elements[12].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            aD.Elements[13].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            aD.Elements[14].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            aD.Elements[15].Value = GetStoringPosition(unitSettings.PriorityofStoring6);
            aD.Elements[16].Value = GetStoringPosition(unitSettings.PriorityofStoring7);
            aD.Elements[17].Value = GetStoringPosition(unitSettings.PriorityofStoring8);
            // Slots 18 to 24 and 26 to 28 are not written here.
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationDP;
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationDP;
        }
    }
}
