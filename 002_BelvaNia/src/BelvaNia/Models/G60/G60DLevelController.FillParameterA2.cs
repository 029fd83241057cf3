/*
 * Fills an A2 device parameter from the controller's transaction number and unit settings, writing
 * each value into a fixed element index and casting most values to a byte.
 */
using DLib;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Writes into the caller's parameter through ref; any element index not assigned here
        /// keeps whatever value it already held.
        /// </summary>
        private void FillParameterA2(ref DParameter a2)
        {
            a2.Elements[1].Value = usTransactionNumber;
            a2.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Puts damaged detection in the high four bits and not-clearly detection in the low
            // four, so values 2 and 3 give 0x23 (35).
            a2.Elements[3].Value = (byte)((unitSettings.DamagedDetection << 4) | unitSettings.NotClearlyDetection);
            a2.Elements[4].Value = (byte)unitSettings.InvalidateNotesWC;
            a2.Elements[5].Value = (byte)unitSettings.SerailNumberComparsionMode;
            a2.Elements[14].Value = (byte)unitSettings.TurnOnTimingExitSlot;
            a2.Elements[15].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a2.Elements[17].Value = (byte)unitSettings.UnRecognizeDestWC;
            a2.Elements[19].Value = (byte)unitSettings.DamagedDestWC;
            a2.Elements[20].Value = (byte)unitSettings.NotClearlyDestWC;
            a2.Elements[21].Value = (byte)unitSettings.CounterfeitDestWC;
            // Feeding priorities 0 to 5 go to elements 24 to 29 in order, each converted by
            // GetFeedingPosition.
            a2.Elements[24].Value = GetFeedingPosition(unitSettings.PriorityofFeeding0);
            a2.Elements[25].Value = GetFeedingPosition(unitSettings.PriorityofFeeding1);
            a2.Elements[26].Value = GetFeedingPosition(unitSettings.PriorityofFeeding2);
            a2.Elements[27].Value = GetFeedingPosition(unitSettings.PriorityofFeeding3);
            a2.Elements[28].Value = GetFeedingPosition(unitSettings.PriorityofFeeding4);
            a2.Elements[29].Value = GetFeedingPosition(unitSettings.PriorityofFeeding5);
        }
    }
}
