using System;
using System.Text;
using BelvaNia.Properties;

namespace BelvaNia
{
    public partial struct Note
    {
        /// <summary>
        /// Initializes a note from a 10-byte BV voting record of a transaction: the currency code (3 ASCII bytes),
        /// the denomination (4 bytes, most significant first), the category, the source and destination (high and low
        /// nibble) and the rejection flag
        /// </summary>
        /// <param name="buffer">The record as the device logged it</param>
        /// <param name="transactionID">Device counter of the transaction the note belongs to</param>
        internal Note(byte[] buffer, uint transactionID)
            : this()
        {
            if (buffer == null || buffer.Length != 10)
            {
                throw new Exception(Resources.CREATE_NOTE_ERROR);
            }

            this.Currency = Encoding.ASCII.GetString(buffer, 0, 3).Trim('\0', ' ');
            this.Denomination = (uint)((buffer[3] << 24) | (buffer[4] << 16) | (buffer[5] << 8) | buffer[6]);
            this.Category = Enum.IsDefined(typeof(NoteCategory), (int)buffer[7]) ? (NoteCategory)buffer[7] : NoteCategory.None;
            this.Destination = (CashUnitPosition)(buffer[8] & 0x0F);
            this.Source = (CashUnitPosition)(buffer[8] >> 4);
            this.CurrencyType = ControllerDeviceType.Bill;
            this.Error.ErrorType = buffer[9] == 0 ? NoteErrorType.None : NoteErrorType.Rejection;
        }
    }
}
