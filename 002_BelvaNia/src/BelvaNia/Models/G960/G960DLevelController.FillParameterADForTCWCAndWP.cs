/*
 * Copies five destination settings from unitSettings into fixed elements of a DParameter, one
 * method per settings group (TC, WC, WP). All three write the same element indices and differ only
 * in which group they read.
 */
using Microsoft.PointOfService;
using DLib;
using System.Runtime.Serialization.Formatters.Soap;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterADForTC(ref DParameter aD)
        {
            // Elements 2 and 3 both receive the unrecognized destination. Only indices 2, 3, 4, 25
            // and 29 are written; every other element of aD keeps its value.
            aD.Elements[2].Value = (byte)unitSettings.UnrecognizedDestinationTC;
            aD.Elements[3].Value = (byte)unitSettings.UnrecognizedDestinationTC;
            aD.Elements[4].Value = (byte)unitSettings.DamageDestinationTC; 
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationTC; 
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationTC; 
        }

        private void FillParameterADForWC(ref DParameter aD)
        {
            // Same index layout as FillParameterADForTC, reading the WC settings instead.
            aD.Elements[2].Value = (byte)unitSettings.UnrecognizedDestinationWC; 
            aD.Elements[3].Value = (byte)unitSettings.UnrecognizedDestinationWC; 
            aD.Elements[4].Value = (byte)unitSettings.DamageDestinationWC; 
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationWC; 
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationWC; 
        }

        private void FillParameterADForWP(ref DParameter aD)
        {
            // Same layout again, from the WP settings, so changing an index in one method needs
            // matching edits in the other two.
            aD.Elements[2].Value = (byte)unitSettings.UnrecognizedDestinationWP; 
            aD.Elements[3].Value = (byte)unitSettings.UnrecognizedDestinationWP; 
            aD.Elements[4].Value = (byte)unitSettings.DamageDestinationWP; 
            aD.Elements[25].Value = (byte)unitSettings.CounterfeitDestinationWP; 
            aD.Elements[29].Value = (byte)unitSettings.NotClearDestinationWP; 
        }
    }
}
