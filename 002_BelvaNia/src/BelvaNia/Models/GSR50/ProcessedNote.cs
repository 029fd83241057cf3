using System.Linq;
using System.Runtime.InteropServices;

namespace BelvaNia.Models.GSR50
{
    [ComVisible(false)]
    internal struct ProcessedNote
    {
        public NoteLocation Source;
        public NoteLocation Destination;
        public ProcessedNoteCategory Category;
        public NoteDirection Direction;     // Note orientation
        public string Currency;
        public float Denomination;
        public string SerialNumber;
        public ushort[] Lengths;            // Note length measured by the transport and by the validator
        public ushort[] Thicknesses;        // Note thickness readings

        /// <summary>Median of the thickness readings</summary>
        public double Median()
        {
            if (Thicknesses == null || Thicknesses.Length == 0) return 0;
            ushort[] sorted = Thicknesses.OrderBy(t => t).ToArray();
            int middle = sorted.Length / 2;
            return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0;
        }
    }
}
