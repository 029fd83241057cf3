/*
 * Writes the controller's transaction number and unit settings into fixed element keys of a
 * parameter's element table, and hands the damage levels to FillDamageLevels starting at key 50.
 */
using System.Collections.Generic;
using DLib;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Element 3 packs two settings into one byte: damaged detection 2 and not clearly
        /// detection 1 give (2 &lt;&lt; 4) | 1 = 0x21. Keys 1, 2, 3, 17, 41, 46 and 67 must already
        /// exist, or the indexer throws KeyNotFoundException.
        /// </summary>
        private void FillParameterA5ForBK(ref DLib.DParameter a5) {
                // The cast throws InvalidCastException unless Elements is a Dictionary<uint,
                // DLib.Element>.
                Dictionary<uint, DLib.Element> elements = (Dictionary<uint, DLib.Element>)a5.Elements;
                //Tra_No
                elements[1u].Value = usTransactionNumber;
                //Val_Mode
                elements[2u].Value = (byte)unitSettings.ValidationMode;
                //damaged detection in the upper bits, not clearly detection in the lower bits
                elements[3u].Value = (byte)((unitSettings.DamagedDetection << 4) | unitSettings.NotClearlyDetection);
                //Ref_Act
                elements[17u].Value = (byte)unitSettings.RollbackOperationDestination;
                //Exit_Blk
                elements[41u].Value = (byte)unitSettings.FlickerIntervalExitSlot;
                //Ind_Ost
                elements[46u].Value = (byte)unitSettings.IndicatorOnTiming;
                //Ban_Res
                FillDamageLevels(50u, ref a5);
                //Un_GpNo
                elements[67u].Value = (byte)0;
             }
    }
}
