/*
 * Copies three IV destination settings from unitSettings into fixed elements 21, 25 and 29 of the
 * AD parameter, casting each to byte.
 */
using System.IO.Ports;
using System.Xml.XPath;
using System.Windows.Threading;
using DLib;


namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        /// <summary>
        /// Only these three existing Elements entries are overwritten; the rest of aD stays as the
        /// caller passed it.
        /// </summary>
        private void FillParameterADForIV(ref DParameter aD)
        {
            aD.Elements[21u].Value = (byte)(unitSettings.GrafitiDestinationIV);

            aD.Elements[25u].Value = (byte)(unitSettings.NotClearDestinationIV);

            aD.Elements[29u].Value = (byte)(unitSettings.CounterfeitDestinationIV);
        }
    }
}
