using System.IO;
using System.Windows;
using System.Xml.Serialization;
using SiO = System.IO.File;


namespace BelvaNia.Models.G960
{
    internal partial class G960DLevelController: DeviceControllerDLevelBase
    {
        /////////////////////////////////////////////////////////////////////////////////////////////
        // D Level 스토리지 우선순위 세팅
        /////////////////////////////////////////////////////////////////////////////////////////////
        void FillParameterADForDD(ref DLib.DParameter aD)
        {
            // Order #0
            aD.Elements[9].Value = GetStoringPosition(unitSettings.PriorityofStoring0);
            // Oreder #1
            aD.Elements[10].Value = GetStoringPosition(unitSettings.PriorityofStoring1);
            // Oreder #2
            aD.Elements[11].Value = GetStoringPosition(unitSettings.PriorityofStoring2);
            // Oreder #3
            aD.Elements[12].Value = GetStoringPosition(unitSettings.PriorityofStoring3);
            // Oreder #4
            aD.Elements[13].Value = GetStoringPosition(unitSettings.PriorityofStoring4);
            // Oreder #5
            aD.Elements[14].Value = GetStoringPosition(unitSettings.PriorityofStoring5);
            // Oreder #6
            aD.Elements[15].Value = GetStoringPosition(unitSettings.PriorityofStoring6);
            // Oreder #7
            aD.Elements[16].Value = GetStoringPosition(unitSettings.PriorityofStoring7);
            // Oreder #8
            aD.Elements[17].Value = GetStoringPosition(unitSettings.PriorityofStoring8);
            // Grafiti에 해당하는 목적지 값
            aD.Elements[21].Value = (byte)unitSettings.GrafitiDestinationDD;
            // Counterfeit에 해당하는 목적지 값
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationDD;
            // Not_Clear에 해당하는 목적지 값
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationDD;
        }
    }
}
