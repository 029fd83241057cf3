/*
 * Copies the unit settings into the elements of parameter A1, turning each setting into the
 * element's byte value.
 */
namespace BelvaNia.Models.G60
{
    using System;
    using DLib;
    using System.Management;

    internal partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Writes only elements 1 to 6 and 11 to 14, so the other elements keep whatever values the
        /// caller set.
        /// </summary>
        private void FillParameterA1(ref DParameter a1)
        {
            a1.Elements[1].Value = unitSettings.MaxUnrecognized;
            a1.Elements[2].Value = unitSettings.MaxDenominations;
            // The flag is inverted: PickRetry true writes 0, and false writes 1.
            a1.Elements[3].Value = Convert.ToByte(!unitSettings.PickRetry);
            a1.Elements[4].Value = Convert.ToByte(unitSettings.ECB6mode);
            a1.Elements[5].Value = GetEscrowModeG60();
            a1.Elements[6].Value = unitSettings.PolymerSkipLength;
            // In an unchecked context, the byte casts keep only the low 8 bits, so 300 becomes 44.
            a1.Elements[11].Value = (byte)unitSettings.CashCassetteRetries;
            a1.Elements[12].Value = (byte)unitSettings.InsertionSlotRetries;
            a1.Elements[13].Value = (byte)unitSettings.StackerRollerSetting;
            a1.Elements[14].Value = (byte)unitSettings.StackerSpeedSetting;
        }
    }
}
