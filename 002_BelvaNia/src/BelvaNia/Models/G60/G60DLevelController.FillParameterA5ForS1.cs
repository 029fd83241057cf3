/*
 * Fills the A5 device parameter for an S1 operation by writing the transaction number, a cash
 * unit's count and position, and unit settings into fixed element slots.
 */
using System;
using System.Linq;
using DLib;

namespace BelvaNia.Models.G60
{
    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Only the listed indices and the helpers' ranges are written; every other element of a5
        /// keeps its earlier value.
        /// </summary>
        private void FillParameterA5ForS1(CashUnit cu, ref DLib.DParameter a5)
        {
            a5.Elements[1].Value = (object)this.usTransactionNumber;
            a5.Elements[2].Value = (byte)this.unitSettings.ValidationMode;
            // Packs two settings into one byte, with damaged detection in the upper four bits and
            // not-clearly detection in the lower four; for example, 2 and 3 give 0x23.
            a5.Elements[3].Value = (byte)(this.unitSettings.DamagedDetection << 4 | this.unitSettings.NotClearlyDetection);
            a5.Elements[6].Value = (byte)1;
            a5.Elements[7].Value = Utilities.ReverseNumber((ushort)cu.Count);
            // Cassette1 is sent as 1, and any other position is sent as 2.
            a5.Elements[8].Value = (byte)((cu.Position == CashUnitPosition.Cassette1) ? 1 : 2);
            a5.Elements[24].Value = (byte)this.unitSettings.UnRecognizeDestIV;
            a5.Elements[26].Value = (byte)this.unitSettings.DamagedDestIV;
            a5.Elements[27].Value = (byte)this.unitSettings.NotClearlyDestIV;
            a5.Elements[28].Value = (byte)this.unitSettings.CounterfeitDestIV;
            // The four storing priorities pass through GetStoringPosition in order into elements
            // 31 to 34.
            a5.Elements[31].Value = (byte)this.GetStoringPosition(this.unitSettings.PriorityofStoring0);
            a5.Elements[32].Value = (byte)this.GetStoringPosition(this.unitSettings.PriorityofStoring1);
            a5.Elements[33].Value = (byte)this.GetStoringPosition(this.unitSettings.PriorityofStoring2);
            a5.Elements[34].Value = (byte)this.GetStoringPosition(this.unitSettings.PriorityofStoring3);
            a5.Elements[40].Value = (byte)this.unitSettings.FlickerIntervalEntrySlot;
            a5.Elements[44].Value = (byte)this.unitSettings.TurnOnTimingEntrySlot;
            a5.Elements[45].Value = (byte)this.unitSettings.TurnOffTimingEntrySlot;
            this.FillDamageLevels(50U, ref a5);
            a5.Elements[64].Value = (byte)this.unitSettings.SerailNumberComparsionMode;
            this.FillAcceptableDenominations(75U, ref a5);
        }
    }
}
