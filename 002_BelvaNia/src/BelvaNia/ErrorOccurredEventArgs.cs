using System;
using System.Runtime.InteropServices;

namespace BelvaNia {
	/// <summary>
	/// This class defines information available when an error occurs
	/// in the back-end of the library.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("7ECB9D75-DAE0-4D6C-8524-2DD8FE345CAE"), ProgId("BelvaNia.ErrorOccurredEventArgs")]
    public class ErrorOccurredEventArgs : EventArgs, IErrorOccurred {
		/// <summary>
		/// Initializes an instance of the object
		/// </summary>
		public ErrorOccurredEventArgs() {
		}
		/// <summary>
		/// Initializes an instance of the object setting the error code and description
		/// </summary>
		/// <param name="error">Error code</param>
		/// <param name="description">String describing the error</param>
		internal ErrorOccurredEventArgs(ushort error, string description, long timestamp = 0) {
			this.Error = error;
			this.Description = description;
            // Zero (the default) or any negative tick count falls back to the current UTC time.
            // Supplied ticks become a DateTime of unspecified kind, so the value is only UTC if
            // the ticks were; ticks beyond DateTime.MaxValue throw.
            this.Timestamp = timestamp > DateTime.MinValue.Ticks ? new DateTime(timestamp) : DateTime.UtcNow;
		}
		/// <summary>
		/// Initializes an instance of the object and sets the error and description as well as
		/// which device it relates to
		/// </summary>
		/// <param name="error">Error code</param>
		/// <param name="description">String describing the error</param>
		/// <param name="device">Device this error applies to</param>
		internal ErrorOccurredEventArgs(ushort error, string description, SupportedModel device, long timestamp = 0) {
			this.Error = error;
			this.Description = description;
			this.Device = device;
            // Same timestamp rule as the two-argument constructor; Device is the only extra field
            // set.
            this.Timestamp = timestamp > DateTime.MinValue.Ticks ? new DateTime(timestamp) : DateTime.UtcNow;
		}

		/// <summary>
		/// Gets the error code
		/// </summary>
		public ushort Error { get; private set; }

		/// <summary>
		/// Gets a string describing the error
		/// </summary>
		public string Description { get; private set; }

		/// <summary>
		/// Gets which model the error applies to
		/// </summary>
		public SupportedModel Device { get; private set; }

		/// <summary>
		/// Gets the date and time the error occured.
		/// Timestamp is in UTC format
		/// </summary>
		public DateTime Timestamp { get; private set; }
	}
}
