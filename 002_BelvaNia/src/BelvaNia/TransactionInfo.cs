using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using System.Runtime.InteropServices;
using BelvaNia.Properties;

namespace BelvaNia {
	/// <summary>
	/// Holds state information about a transaction
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("2B25616E-D5EE-43F7-8D71-AF2477AE3CF7")]
	public struct TransactionInfo {
		/// <summary>
		/// Time when the transaction was started
		/// </summary>
		public DateTime StartTime;

		/// <summary>
		/// Time when the transaction was stopped (ended).
		/// </summary>
		public DateTime StopTime;

		/// <summary>
		/// Transaction number completed
		/// </summary>
		public uint Number;

		/// <summary>
		/// Deposit or withdraw operation
		/// </summary>
		public OperationType Operation;

		/// <summary>
		/// Validation mode for the transaction
		/// </summary>
		public ValidationMode Mode;

		/// <summary>
		/// Validation level for the transaction
		/// </summary>
		public uint ValidationLevel;

		/// <summary>
		/// Service repair code
		/// </summary>
		public string DINF;

		/// <summary>
		/// List of notes detected in the transaction and the counts for each type of note.
		/// </summary>
		public Note[] Notes;

		/// <summary>
		/// Device counter of transactions including both deposit and withdraw.
		/// </summary>
		public uint TransactionID;

		/// <summary>
		/// Initializes an instance of the object.  Populates the data based on the byte
		/// array sent by the device.
		/// </summary>
		/// <param name="buffer">Buffer at the offsets provided in the specification</param>
		internal TransactionInfo(Byte[] buffer, uint transactionID)
			: this() {
			// Start with an empty array, because AddNote enumerates Notes and would fail on the
			// null left by this().
			this.Notes = Array.CreateInstance(typeof(Note), 0) as Note[];

			this.TransactionID = transactionID;

			// Bytes 1 and 2 form a big-endian 16-bit number: 0x01, 0x2C gives 300.
			this.Number = (uint)((buffer[1] << 8) + (buffer[2]));
			// Shifting left 28 then right 28 keeps only the low nibble of byte 3; 0x42 gives 2.
			this.Operation = (OperationType)((uint)(buffer[3] << 28) >> 28);
			uint mode = (uint)(buffer[3] >> 4);
			// The high nibble of byte 3 picks the mode: 0x42 gives 4, so Auto; 0 to 3 give
			// MachineLearning.
			this.Mode = (mode > 3u) ? ValidationMode.Auto : ValidationMode.MachineLearning;

			DateTime dt;

			if(buffer.Length == 10) {
				// Each byte prints as its two hex digits, so 0x15 becomes "15", read as en-US
				// month/day/year. A failed parse is ignored and leaves DateTime.MinValue.
				DateTime.TryParse(string.Format("{0:X2}/{1:X2}/{2:X2} {3:X2}:{4:X2}:{5:X2}", buffer[5], buffer[6], buffer[4], buffer[7], buffer[8], buffer[9]), new CultureInfo("en-US"), DateTimeStyles.None, out dt);
				this.StartTime = this.StopTime = dt;
			} else if(buffer.Length == 20) {
				DateTime.TryParse(string.Format("{0:X2}/{1:X2}/{2:X2} {3:X2}:{4:X2}:{5:X2}", buffer[7], buffer[8], buffer[6], buffer[11], buffer[12], buffer[13]), new CultureInfo("en-US"), DateTimeStyles.None, out dt);
				this.StartTime = this.StopTime = dt;
			} else {
				throw new Exception(Resources.CREATE_TRANS_ERROR);
			}

			this.ValidationLevel = 0u;
			this.DINF = string.Empty;
		}

		/// <summary>
		/// Appends the note instance to the note instances already recorded for the transaction
		/// </summary>
		/// <param name="note">Detected note in the transaction</param>
		internal void AddNote(Note note) {
			// As this is a struct, the added note only sticks when called on a stored variable,
			// not on a copy.
			List<Note> temp = this.Notes.OfType<Note>().ToList();
			temp.Add(note);
			this.Notes = temp.ToArray();
		}

		/// <summary>
		/// Sets the ending properties like Validation Level and Start and Stop Date/Time based on
		/// the provided byte buffer
		/// </summary>
		/// <param name="buffer">Byte buffer sent from the device to describe the closing state of the transaction</param>
		internal void MarkTransactionEnd(Byte[] buffer) {
			UInt32 tnum = (UInt32)((buffer[1] << 8) + (buffer[2]));
			if(this.Number != tnum) {
				throw new Exception(Resources.CLOSE_TRANS_NUM_ERROR);
			}

			this.ValidationLevel = buffer[4];
			if(buffer.Length == 10) {
				this.DINF = string.Format("{0:X2}{1:X2}", buffer[5], buffer[6]);
				if(buffer[9] == 0xff) {
					this.StopTime = this.StartTime;
				} else {
					// The 10-byte form carries only a time of day, so the date is taken from
					// StartTime; a failed parse falls back to StartTime.
					if(DateTime.TryParse(string.Format("{0:D2}/{1:D2}/{2:D4} {3:X2}:{4:X2}:{5:X2}", this.StartTime.Month, this.StartTime.Day, this.StartTime.Year, buffer[7], buffer[8], buffer[9]), new CultureInfo("en-US"), DateTimeStyles.None, out this.StopTime) == false) {
						this.StopTime = this.StartTime;
					}
				}
			} else if(buffer.Length == 20) {
				if(DateTime.TryParse(string.Format("{0:X2}/{1:X2}/{2:X2} {3:X2}:{4:X2}:{5:X2}", buffer[7], buffer[8], buffer[6], buffer[11], buffer[12], buffer[13]), new CultureInfo("en-US"), DateTimeStyles.None, out this.StopTime) == false) {
					this.StopTime = this.StartTime;
				}
			} else {
				throw new Exception(Resources.CLOSE_TRANS_BUFFER_ERROR);
			}
		}
	}
}
