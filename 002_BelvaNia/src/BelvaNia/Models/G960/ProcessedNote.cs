/*
 * Gathers one note's source and destination locations, category, direction, currency, denomination
 * and serial number as plain managed fields, with no marshaling attributes.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [ComVisible(false)]
    internal struct ProcessedNote
    {
        public BelvaNia.Models.G960.NoteLocation Source;
        public BelvaNia.Models.G960.NoteLocation Destination;
        public BelvaNia.Models.G960.ProcessedNoteCategory Category;
        public BelvaNia.NoteDirection Direction;
        public string Currency;
        public float Denomination;
        public string SerialNumber;
    }
}
