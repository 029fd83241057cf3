/*
 * Writes values by element index into DLib parameter objects passed by ref. The RJ and S3 helpers
 * copy the transaction number and unit settings from controller state into an A5 parameter. The SG
 * helper sets only two A5 elements, and I2 receives the local date and time.
 */
using System;

using Microsoft.PointOfService;
using DLib;

namespace BelvaNia.Models.G960
{
    /// <summary>
    /// G960 device controller with DLevel protocol
    /// </summary>
    internal partial class G960DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA5ForRJ(ref DLib.DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[8].Value = (byte)0x81;
            a5.Elements[33].Value = (byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels(48, ref a5);
        }

        /// <summary>
        /// Unlike the RJ variant, this also clears element 7 and writes the accept, shutter and
        /// insertion settings into elements 14 and 25 to 28.
        /// </summary>
        private void FillParameterA5ForS3(CashUnit cu, ref DLib.DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[7].Value = (byte)0x00;
            a5.Elements[8].Value = (byte)0x81;
            a5.Elements[14].Value = (byte)unitSettings.AcceptFunctionS3;
            a5.Elements[25].Value = (byte)unitSettings.ValidationMode;
            a5.Elements[26].Value = (byte)unitSettings.ShutterInsertCloseMode;
            a5.Elements[27].Value = (byte)unitSettings.ShutterTimerAfterInsertion;
            a5.Elements[28].Value = (byte)unitSettings.InsertionTimer;
            a5.Elements[33].Value = (byte)unitSettings.CountSpeedMode;
            a5.Elements[34].Value = (byte)unitSettings.ValidationLevelDeposit;
            FillDamageLevels(48, ref a5);
        }

        private void FillParameterA5ForSG(byte cat, ushort idx, ref DLib.DParameter a5)
        {
            // Only elements 46 and 47 change, so every other A5 element keeps its earlier value.
            a5.Elements[46].Value = cat;
            a5.Elements[47].Value = idx;
        }

        private void FillParameterI2(ref DLib.DParameter i2)
        {
            // Reading the clock once keeps the date and time from different moments, such as
            // either side of midnight.
            DateTime now = DateTime.Now;
            i2.Elements[1].Value = now.ToString("yyyyMMdd");
            i2.Elements[2].Value = now.ToString("HHmmss");
        }
    }
}
