/*
 * Holds one processed note's path, category, orientation, currency, denomination and serial number
 * as managed values, with no marshaling layout.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G60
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
    }
}
