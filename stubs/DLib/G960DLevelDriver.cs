// Stand-in for DLib.G960DLevelDriver: the D-Level USB driver of the G960 recycler, playing the device as far as its identity
// and state go: ID answers I3 (versions, the notes known), F0 tells the cassettes set; other commands get F0 only.
using System.Collections.Generic;
using System.Linq;

namespace DLib
{
    public class G960DLevelDriver : DLevelDriver
    {
        /// <summary>Notes the G960's validator knows: EUR (1) 5, 10, 20, 50, 100, 200, 500 (denomination codes 3-9)</summary>
        private static readonly byte[][] SupportedNotes = new byte[] { 3, 4, 5, 6, 7, 8, 9 }.Select(d => new byte[] { 0, 1, 1, d }).ToArray();

        /// <summary>Cassettes 1-8, A, reject A-C as the F0 unit bytes (element 14) give them: cassettes 1-4 and reject A set</summary>
        private static readonly byte[] UnitsSet = { 1, 1, 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };

        protected override void FillState(DParameter f0)
        {
            f0.Elements[14].Value = UnitsSet.ToArray();
        }

        protected override IEnumerable<DParameter> Reply(DCommand command, ref ushort errorCode)
        {
            if (command.Name != "ID")
                return new DParameter[0];

            // I3: versions at 1-44, the number of notes known at 0x40 (two bytes), their codes from 0x41
            object[] values = new object[0x40 + SupportedNotes.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = new byte[0];
            FillVersions(values, "260101", "0100");
            values[0x40 - 1] = (ushort)(SupportedNotes.Length << 8);
            for (int i = 0; i < SupportedNotes.Length; i++)
                values[0x40 + i] = SupportedNotes[i];
            return new[] { Parameter("I3", values) };
        }
    }
}
