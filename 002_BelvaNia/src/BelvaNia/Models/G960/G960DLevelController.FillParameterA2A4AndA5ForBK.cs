using DLib;
using Microsoft.PointOfService;
using System.Xml;// XmlDocument
using BelvaNia.Models;
using System.IO.Compression;
using System.Xml.Serialization;

using System.Net.Sockets;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {

        private void FillParameterA2(ref DLib.DParameter a2)
        {
            a2.Elements[1].Value = usTransactionNumber;
            a2.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a2.Elements[4].Value = (byte)unitSettings.CountSpeedMode;
            a2.Elements[5].Value = (byte)unitSettings.ValidationLevelDispense;
            a2.Elements[7].Value =(byte)129; // use analog sensors for raw data
            a2.Elements[8].Value = (byte)0; // do exclude counterfit or shingles
            a2.Elements[9].Value = (byte)1; // do not use limit by note count
            FillDamageLevels(2 * 52, ref a2);
        }

        private void FillParameterA4(ref DLib.DParameter a4)
        {
            a4.Elements[1].Value = usTransactionNumber;
            a4.Elements[2].Value = (byte)unitSettings.ValidationMode;
            a4.Elements[4].Value = (byte)unitSettings.CountSpeedMode;
            a4.Elements[5].Value = (byte)unitSettings.ValidationLevelDispense;
            a4.Elements[7].Value = (byte)128; // do not use analog sensors for raw data
            a4.Elements[8].Value = (byte)unitSettings.WithdrawNoteCountMode;
            a4.Elements[11].Value = (byte)0;
            FillDamageLevels(2 * 15 + 1, ref a4);
        }

        private void FillParameterA5ForBK(ref DLib.DParameter a5)
        {
            a5.Elements[1].Value = usTransactionNumber;//TransactionNumber
            a5.Elements[2].Value = (byte)unitSettings.ValidationMode; //Id of the validation mode
            a5.Elements[4].Value = (byte)0; // Id of the note count mode
            a5.Elements[8].Value = (byte)128; // do not use analog sensors for raw data
            a5.Elements[34].Value = (byte)unitSettings.ValidationLevelRollback;// Id of the validation level of the rollback
            FillDamageLevels(2 * 23 + 2, ref a5);
        }


    }
}
