/*
 * Fills selected elements of an A5 parameter in place from the unit settings and the current
 * transaction number, in two variants. Both variants write the transaction number, validation
 * mode, the fixed 129 in element 8, count speed, deposit validation level and damage levels, and
 * differ in the other elements. Elements neither variant writes keep whatever value a5 already
 * held.
 */
using DLib;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        
        /// <summary>
        /// Besides the shared fields, this writes insertion, shutter, unrecognized and note-limit
        /// settings, then fills acceptable denominations.
        /// </summary>
        private void FillParameterA5ForIV(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[8].Value = (byte)129;
            a5.Elements[14].Value = (byte)unitSettings.AcceptFunctionIV;
            a5.Elements[15].Value = (byte)unitSettings.MaxUnrecognized;
            a5.Elements[16].Value = Utilities.ReverseNumber((ushort)unitSettings.MaxNotesIn);
            a5.Elements[25].Value = (byte)0;
            a5.Elements[26].Value = (byte)unitSettings.ShutterInsertCloseMode;
            a5.Elements[27].Value = (byte)unitSettings.ShutterTimerAfterInsertion;
            a5.Elements[28].Value = (byte)unitSettings.InsertionTimer;
            a5.Elements[33].Value = (byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels(48, ref a5);
            FillAcceptableDenominations(79, ref a5);
        }

        private void FillParameterA5ForJR(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[8].Value = (byte)129;
            a5.Elements[11].Value = (byte)unitSettings.PathCheckOperation;
            a5.Elements[12].Value = (ushort)0;
            a5.Elements[13].Value = (ushort)0;
            a5.Elements[33].Value = (byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (byte)unitSettings.ValidationLevelDeposit;
            // Element 42 repeats the deposit validation level already written to element 34.
            a5.Elements[42].Value = (byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels(48, ref a5);
        }
    }
}
