/*
 * Fills the element list of one device parameter block from the transaction number and the current
 * unit settings, each value going to a fixed element index. Damage levels and acceptable
 * denominations are written by helper methods, each given the index to start at.
 */
using System.Security;

using DLib;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Passing by ref lets the caller see the filled elements even if DParameter is a value
        /// type.
        /// </summary>
        private void FillParameterA5ForCL(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            // These three elements and element 6 get fixed values, not values from the settings.
            a5.Elements[2].Value = (byte)3;
            a5.Elements[3].Value = (byte)0;
            a5.Elements[6].Value = (ushort)0;

            a5.Elements[14].Value = (byte)unitSettings.MaxNotesIn;
            a5.Elements[15].Value = (byte)unitSettings.CashInOperationMode;
            a5.Elements[16].Value = (byte)unitSettings.StorageOperationDestination;

            a5.Elements[18].Value = (byte)unitSettings.InsertionTimer;

            a5.Elements[19].Value = (byte)unitSettings.TransportDestinationOnExclusiveCassetteFull;
            a5.Elements[24].Value = (byte)unitSettings.UnRecognizeDestIV;
            a5.Elements[26].Value = (byte)unitSettings.DamagedDestIV;
            a5.Elements[27].Value = (byte)unitSettings.NotClearlyDestIV;
            a5.Elements[28].Value = (byte)unitSettings.CounterfeitDestIV;

            // The four storing priorities go into consecutive elements 31 to 34, each converted by
            // GetStoringPosition.
            a5.Elements[31].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            a5.Elements[32].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            a5.Elements[33].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            a5.Elements[34].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            a5.Elements[40].Value = (byte)unitSettings.FlickerIntervalEntrySlot;
            a5.Elements[41].Value = (byte)unitSettings.FlickerIntervalExitSlot;

            a5.Elements[44].Value = (byte)unitSettings.TurnOnTimingEntrySlot;
            a5.Elements[45].Value = (byte)unitSettings.TurnOffTimingEntrySlot;
            a5.Elements[46].Value = (byte)unitSettings.IndicatorOnTiming;

            // FillDamageLevels writes its elements starting at index 50.
            FillDamageLevels(50, ref a5);

            a5.Elements[64].Value = (byte)unitSettings.SerailNumberComparsionMode;
            // Acceptable denominations are written starting at index 75.
            FillAcceptableDenominations(75, ref a5);
        }
    }
}
