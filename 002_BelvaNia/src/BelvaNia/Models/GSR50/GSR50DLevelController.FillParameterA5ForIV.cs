/*
 * Copies the controller's unit settings into the elements of an A5 parameter for IV mode, one
 * setting per element index, converting each to the byte or ushort form the element holds. Indices
 * not written here keep their existing values. Helper methods fill the damage levels from element
 * 66 and the acceptable denominations from element 91.
 */
using DLib;
using System;
using System.Linq;
using BelvaNia.ModelEnums.GSR50;

namespace BelvaNia.Models.GSR50
{
    partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Private Methods

        void FillParameterA5ForIV(ref DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode;
            // Packs two settings into one byte, with damaged detection in the high four bits and
            // not-clearly detection in the low four; for example, 2 and 1 give 0x21.
            a5.Elements[3].Value = (byte)(unitSettings.DamagedDetection << 4 | unitSettings.NotClearlyDetection);
            a5.Elements[4].Value = Convert.ToByte(unitSettings.DirectDeposit);
            a5.Elements[5].Value = (byte)unitSettings.CounterfeitDetection;
            // A maximum of 50 is sent as 0; any other value is cast to ushort and passed through
            // Utilities.ReverseNumber.
            a5.Elements[6].Value = !(unitSettings.MaxNotesIn == 50) ? Utilities.ReverseNumber((ushort)unitSettings.MaxNotesIn) : (ushort)0;
            a5.Elements[7].Value = (byte)unitSettings.InsertionTimer;
            a5.Elements[8].Value = REPORT_LEVEL;
            a5.Elements[9].Value = (byte)unitSettings.StorageOperationDestination;
            a5.Elements[10].Value = (byte)unitSettings.TransportDestinationOnRegularCassetteFull;
            a5.Elements[11].Value = (byte)unitSettings.TurnOnEntrySlotLanding;
            a5.Elements[12].Value = (byte)unitSettings.TurnOnEntrySlotBlinking;
            a5.Elements[13].Value = (byte)unitSettings.LandingPatternUpdateInterval;
            a5.Elements[14].Value = (byte)unitSettings.TurnOnTimingExitSlot;
            a5.Elements[15].Value = (byte)unitSettings.FlickerIntervalExitSlot;
            a5.Elements[22].Value = (byte)unitSettings.CashBoxStoreIntervalIV;
            a5.Elements[24].Value = (byte)unitSettings.UnRecognizeDestIV;
            a5.Elements[26].Value = (byte)unitSettings.DamagedDestIV;
            a5.Elements[27].Value = (byte)unitSettings.NotClearlyDestIV;
            a5.Elements[28].Value = (byte)unitSettings.CounterfeitDestIV;
            a5.Elements[31].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            a5.Elements[32].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            a5.Elements[33].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            a5.Elements[34].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            a5.Elements[35].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            a5.Elements[36].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            a5.Elements[49].Value = Convert.ToByte(unitSettings.ContinuousCashIn);
            // The setting is stored inverted: true gives 0 and false gives 1.
            a5.Elements[55].Value = Convert.ToByte(!(bool)unitSettings.AttemptSuppressDoubleFeed);
            // Sums every CompareSerialNumbers value into a mask and keeps the bits the chosen
            // setting lacks; for example, with values 1 and 2 (mask 3) and setting 1, the element
            // gets 2.
            a5.Elements[89].Value = (byte)(~(byte)unitSettings.CompareNoteSerialNumbers & Enum.GetValues(typeof(CompareSerialNumbers)).Cast<byte>().Sum(b => b));
            FillDamageLevels(66, ref a5);
            FillAcceptableDenominations(91, ref a5);
        }

        #endregion
    }
}
