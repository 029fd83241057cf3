/*
 * Writes the PC-mode destination settings from unitSettings into fixed indexes of the AD
 * parameter's element list, casting each setting to a byte.
 */
using System.Messaging;
using DLib;

namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        private void FillParameterADForPC(ref DLib.DParameter aD)
        {
            // Elements 2 and 3 both get the same unrecognized-note destination, so basket and bag
            // follow one setting.
            Element eBasketUnrecognizedDst = aD.Elements[2];
            eBasketUnrecognizedDst.Value = (byte)unitSettings.UnrecognizedDestinationPC;
            Element eBagUnrecognizedDst = aD.Elements[3];
            eBagUnrecognizedDst.Value = (byte)unitSettings.UnrecognizedDestinationPC;
            // Counterfeit and not-clear notes each have their own setting, at indexes 25 and 29.
            Element dstCounterfeitNote = aD.Elements[25];
            dstCounterfeitNote.Value = (byte)unitSettings.CounterfeitDestinationPC;
            Element dstNotClearNote = aD.Elements[29];
            dstNotClearNote.Value = (byte)unitSettings.NotClearDestinationPC;
        }     
    }
}
