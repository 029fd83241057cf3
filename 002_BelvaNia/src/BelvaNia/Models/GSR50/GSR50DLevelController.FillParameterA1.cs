/*
 * Copies the unit's configured options and each stacker's maximum count into fixed element slots
 * of a parameter block that the caller passes by ref, so the block must hold at least 36 elements.
 * Only the slots named here change, and all others keep whatever value the caller left in them.
 */
using System;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterA1(CashUnit[] cus, ref DLib.DParameter a1)
        {
            a1.Elements[1].Value = unitSettings.MaxUnrecognized;
            a1.Elements[2].Value = unitSettings.MaxDenominations;
            // This value is inverted: PickRetry true writes 0 and false writes 1.
            a1.Elements[3].Value = Convert.ToByte(!unitSettings.PickRetry);
            a1.Elements[4].Value = Convert.ToByte(unitSettings.ECB6mode);
            a1.Elements[5].Value = GetEscrowModeGSR50();
            // A capacity of exactly 50 is written as 0, and any other value is written as its
            // byte, so 40 stays 40.
            a1.Elements[6].Value = (unitSettings.EscrowCapacity != 50) ? ((byte)unitSettings.EscrowCapacity) : ((byte)0);
            a1.Elements[7].Value = unitSettings.PolymerSkipLength;
            // Each front or rear stacker position maps to its own slot from 8 to 13, and a count
            // of 60 is sent as 0, while 45 stays 45. A later unit with the same position
            // overwrites an earlier one, other positions are skipped, and a stacker with no unit
            // leaves its slot untouched.
            foreach (CashUnit cashUnit in cus)
            {
                switch (cashUnit.Position)
                {
                    case CashUnitPosition.Stacker1F:
                        a1.Elements[8].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                    case CashUnitPosition.Stacker1R:
                        a1.Elements[9].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                    case CashUnitPosition.Stacker2F:
                        a1.Elements[10].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                    case CashUnitPosition.Stacker2R:
                        a1.Elements[11].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                    case CashUnitPosition.Stacker3F:
                        a1.Elements[12].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                    case CashUnitPosition.Stacker3R:
                        a1.Elements[13].Value = ((cashUnit.MaximumCount != 60) ? ((byte)cashUnit.MaximumCount) : ((byte)0));
                        break;
                }
            }
            a1.Elements[14].Value = (byte)unitSettings.NumberOfRetries;
            a1.Elements[15].Value = (byte)unitSettings.SanityCheck;
            a1.Elements[16].Value = (byte)unitSettings.CheckRemainingMedia;
            a1.Elements[17].Value = (byte)unitSettings.DispenseControl;
            a1.Elements[25].Value = (byte)unitSettings.EntrySlotDispenseLighting;
            a1.Elements[26].Value = (byte)unitSettings.FlickerIntervalExitSlotDispense;
            a1.Elements[27].Value = (byte)unitSettings.USBTransmissionTimeout;
            // Slot 28 is always set to 7, whatever unitSettings holds.
            a1.Elements[28].Value = (byte)7;
            a1.Elements[30].Value = (byte)unitSettings.CashBoxStorageAction;
            // Slot 31 is written only when autorecovery is supported; otherwise it keeps its
            // earlier value.
            if (blSupportingAutorecovery)
            {
                a1.Elements[31].Value = (byte)unitSettings.FWAutorecoveryOption;
            }
            a1.Elements[32].Value = (byte)unitSettings.LEDOnCassetteDetached;
            a1.Elements[33].Value = (byte)unitSettings.DisableLEDBlinkingOnMaintenance;
            a1.Elements[35].Value = (byte)unitSettings.LCIgnorePhysicalCountSensor;
        }
    }
}
