/*
 * Formats sixteen consecutive parameter elements as tab-separated text lines, one per damaged
 * level, appended to the caller's list.
 */
namespace BelvaNia {
    using DLib;
    using System;
    using System.Collections.Generic;
    using System.Management;
    using System.Messaging;
    using System.Net.NetworkInformation;
    using System.Runtime.Serialization.Formatters.Soap;

    public partial class Maintenance : IMaintenance {
        private void DecodeDamageLevelsG960(DParameter par, uint uiStartingIndex, ref List<string> decoded)
        {
            // Reads elements uiStartingIndex through uiStartingIndex+15; labels are 1-based hex,
            // so i=9 yields DamagedLevel0A.
            for (uint i = 0; i < 16; i++)
            {
                // Convert.ToByte throws on values above 255.
                decoded.Add(string.Format("\tDamagedLevel{0:X2}Detection:\t0x{1:X2}", i + 1, Convert.ToByte(par.Elements[uiStartingIndex + i].Value)));
            }
        }
    }
}
