/*
 * Copies the unit settings, plus one cash unit's count and position, into fixed element slots of
 * an A5 parameter, changing it in place; two helper fills then add damage levels and accepted
 * denominations from given start indexes.
 */
using DLib;
using System;
using System.Windows.Forms;
using System.Linq;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA5ForS1(CashUnit cu, ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;

            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Damaged detection goes in the high nibble and not-clearly detection in the low one;
            // for example, 2 and 1 give 0x21.
            a5.Elements[3].Value = (byte)(unitSettings.DamagedDetection << 4 | unitSettings.NotClearlyDetection);
            a5.Elements[5].Value = unitSettings.CounterfeitDetection;
            a5.Elements[8].Value = REPORT_LEVEL;
            if ((ReplenishmentMethods)unitSettings.ReplenishmentMethod == ReplenishmentMethods.ByNoteCount)
                a5.Elements[17].Value = Enumerable.Reverse(BitConverter.GetBytes((UInt16)cu.Count)).ToArray();
            // Any position other than the first two cassettes maps to 3.
            a5.Elements[18].Value = (cu.Position == CashUnitPosition.Cassette1 ? (byte)1 : cu.Position == CashUnitPosition.Cassette2 ? (byte)2 : (byte)3);
            a5.Elements[19].Value = (byte)unitSettings.NotesToCashBoxBeforeStop;
            a5.Elements[24].Value = (byte)unitSettings.UnRecognizeDestS1;
            a5.Elements[26].Value = (byte)unitSettings.DamagedDestS1;
            a5.Elements[27].Value = (byte)unitSettings.NotClearlyDestS1;
            a5.Elements[28].Value = (byte)unitSettings.CounterfeitDestS1;

            a5.Elements[31].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            a5.Elements[32].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            a5.Elements[33].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            a5.Elements[34].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            a5.Elements[35].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            a5.Elements[36].Value = GetStoringPosition(unitSettings.PriorityofStoring5);

            a5.Elements[40].Value = (byte)(int)unitSettings.ReplenishmentMethod;
            // Sums every enum value into a mask, which needs a byte-backed enum, then clears the
            // chosen setting's bits; values 1, 2 and 4 with setting 2 would give 5.
            a5.Elements[89].Value = (byte)(~(byte)unitSettings.CompareNoteSerialNumbers & Enum.GetValues(typeof(CompareSerialNumbers)).Cast<byte>().Sum(b => b));

            FillDamageLevels(66, ref a5);
            FillAcceptableDenominations(91, ref a5);
        }

    }
}
