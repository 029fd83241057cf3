/*
 * Copies unit settings into numbered elements of an A5 parameter for three variants, MJ, MR and
 * PC. Elements a method does not assign, directly or through FillDamageLevels, keep whatever the
 * caller's parameter already held. MJ and PC set the transaction number, modes and validation
 * levels, then call FillDamageLevels with 48. MR sets only four elements.
 */
using System;
using BelvaNia.Models;
using DLib;
using System.Runtime.Serialization.Formatters.Binary;
using BelvaNia.Models.G960;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA5ForMJ(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
                        
            a5.Elements[2].Value = (Byte)unitSettings.ValidationMode;
            a5.Elements[8].Value = (Byte)0x81;
            a5.Elements[11].Value = (Byte)unitSettings.PathCheckOperation;
            // Elements 12 and 13 are cleared with UInt16 zeros here and in MR, but PC leaves them
            // unchanged.
            a5.Elements[12].Value = (UInt16)0;
            a5.Elements[13].Value = (UInt16)0;
            a5.Elements[33].Value = (Byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (Byte)unitSettings.ValidationLevelDeposit;
            // The same deposit validation level is written to both element 34 and element 42.
            a5.Elements[42].Value = (Byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels((UInt32)48, ref a5);
        }

        private void FillParameterA5ForMR(ref DParameter a5)
        {           
            a5.Elements[11].Value = (Byte)unitSettings.PathCheckOperation;
            a5.Elements[12].Value = (UInt16)0;
            a5.Elements[13].Value = (UInt16)0;
            a5.Elements[42].Value = (Byte)unitSettings.ValidationLevelDeposit;
        }

        private void FillParameterA5ForPC(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
                        
            a5.Elements[2].Value = (Byte)unitSettings.ValidationMode;
            // Only the PC variant sets element 6.
            a5.Elements[6].Value = (Byte)unitSettings.PathCheckMode;
            a5.Elements[8].Value = (Byte)0x81;
            a5.Elements[11].Value = (Byte)unitSettings.PathCheckOperation;
            a5.Elements[33].Value = (Byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (Byte)unitSettings.ValidationLevelDeposit;
            a5.Elements[42].Value = (Byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels((UInt32)48, ref a5);
        }
    }
}
