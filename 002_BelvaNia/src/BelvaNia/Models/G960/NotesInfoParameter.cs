/*
 * Lays out a 20-byte record with explicit offsets from 0 to 19, where some bytes have more than
 * one name.
 */
using System.Runtime.InteropServices;

namespace BelvaNia.Models.G960
{
    [StructLayout(LayoutKind.Explicit)]
    [ComVisible(false)]
    internal struct NotesInfoParameter
    {
        /// <summary>
        /// RecognitionGenerationCode and DenominationData alias byte 0, so setting either one
        /// changes the value read through the other.
        /// </summary>
        [FieldOffset(0)]
        public byte RecognitionGenerationCode;
        [FieldOffset(0)]
        public byte DenominationData;
        /// <summary>
        /// Category, SerialNumber and PubllicationCode all alias byte 1, so only one of these
        /// meanings can be stored at a time, and the last write wins.
        /// </summary>
        [FieldOffset(1)]
        public byte Category;
        [FieldOffset(1)]
        public byte SerialNumber;
        [FieldOffset(1)]
        public byte PubllicationCode;
        [FieldOffset(2)]
        public byte CurrencyCode;
        [FieldOffset(3)]
        public byte UnitCode;
        /// <summary>
        /// SN1 to SN15 fill bytes 4 to 18 in order, one byte each.
        /// </summary>
        [FieldOffset(4)]
        public byte SN1;
        [FieldOffset(5)]
        public byte SN2;
        [FieldOffset(6)]
        public byte SN3;
        [FieldOffset(7)]
        public byte SN4;
        [FieldOffset(8)]
        public byte SN5;
        [FieldOffset(9)]
        public byte SN6;
        [FieldOffset(10)]
        public byte SN7;
        [FieldOffset(11)]
        public byte SN8;
        [FieldOffset(12)]
        public byte SN9;
        [FieldOffset(13)]
        public byte SN10;
        [FieldOffset(14)]
        public byte SN11;
        [FieldOffset(15)]
        public byte SN12;
        [FieldOffset(16)]
        public byte SN13;
        [FieldOffset(17)]
        public byte SN14;
        [FieldOffset(18)]
        public byte SN15;
        [FieldOffset(19)]
        public byte Reserved;
    }
}
