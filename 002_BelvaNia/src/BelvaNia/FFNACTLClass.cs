using System;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    #region COM objects
    #region Event argument classes
    /// <summary>
    /// Event arguments for the UnitEvent.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("3195CF5F-A9F3-4CD9-8771-2765B638853C"), ProgId("BelvaNia.UnitEventArgs")]
    public class UnitEventArgs : EventArgs, IUnitEvent
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        public UnitEventArgs()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType)
        {
            // Only Class and Type are set here. Every payload property keeps its default: null, or
            // IntPtr.Zero for AllNotes. Handlers must check Class and Type before reading any
            // payload.
            Class = eventClass;
            Type = eventType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="units">The units.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, CashUnit[] units)
        {
            // Each payload constructor fills exactly one payload property and leaves the others at
            // their defaults. The array reference is stored as given, not copied, so later changes
            // made by the caller to its elements are visible to handlers.
            Class = eventClass;
            Type = eventType;
            CashUnits = units;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="unitError">The unit error.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, CashUnitError unitError)
        {
            Class = eventClass;
            Type = eventType;
            CashUnitError = unitError;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="units">The units.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, uint[] units)
        {
            Class = eventClass;
            Type = eventType;
            // Bare unit numbers go to CashUnitNumbers, which is separate from CashUnits. No
            // constructor sets both.
            CashUnitNumbers = units;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="argument">The argument.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, string argument)
        {
            // Passing a literal null as the third argument does not compile, because the array and
            // string overloads all accept it. Cast the null to choose one.
            Class = eventClass;
            Type = eventType;
            EventArgument = argument;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="arguments">The arguments.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, string[] arguments)
        {
            Class = eventClass;
            Type = eventType;
            EventArguments = arguments;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="levels">The signature levels.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, P6SignatureData[] levels)
        {
            Class = eventClass;
            Type = eventType;
            P6SignatureData = levels;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="parts">The parts.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, PartInfo[] parts)
        {
            Class = eventClass;
            Type = eventType;
            Parts = parts;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UnitEventArgs"/> class.
        /// </summary>
        /// <param name="eventClass">The event class.</param>
        /// <param name="eventType">Type of the event.</param>
        /// <param name="ipAllNotes">Pointer to the details of the deposited notes.</param>
        internal UnitEventArgs(EventClass eventClass, EventType eventType, IntPtr ipAllNotes)
        {
            // Only the pointer value is stored. This class never reads, copies or frees the memory
            // behind it, so that memory must stay valid for as long as handlers use AllNotes.
            Class = eventClass;
            Type = eventType;
            AllNotes = ipAllNotes;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the event class.
        /// </summary>
        /// <value>The class.</value>
        public EventClass Class
        {
            // All setters are private and are assigned only in constructors, so values do not
            // change after construction. An instance made by the public parameterless constructor
            // keeps every property at its default for its whole lifetime.
            get;
            private set;
        }

        /// <summary>
        /// Gets the type of the event.
        /// </summary>
        /// <value>The type.</value>
        public EventType Type
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the cash units.
        /// </summary>
        /// <value>The cash units.</value>
        public CashUnit[] CashUnits
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the cash unit error.
        /// </summary>
        /// <value>The cash unit error.</value>
        public CashUnitError CashUnitError
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the cash unit numbers.
        /// </summary>
        /// <value>The cash unit numbers.</value>
        public uint[] CashUnitNumbers
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the event argument.
        /// </summary>
        /// <value>The event argument.</value>
        public string EventArgument
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the event arguments.
        /// </summary>
        /// <value>The event arguments.</value>
        public string[] EventArguments
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the signature level.
        /// </summary>
        /// <value>The signature level.</value>
        public P6SignatureData[] P6SignatureData
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the parts.
        /// </summary>
        /// <value>The parts.</value>
        public PartInfo[] Parts
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the AllNotes pointer.
        /// </summary>
        /// <value>The AllNotes pointer.</value>
        public IntPtr AllNotes
        {
            get;
            private set;
        }
        #endregion
    }

    /// <summary>
    /// Event arguments for the CommandExecutedEvent.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("4EA8ED6D-9417-4771-B7DD-73721A5DAA20"), ProgId("BelvaNia.CommandExecutedEventArgs")]
    public class CommandExecutedEventArgs : EventArgs, ICommandExecuted
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        public CommandExecutedEventArgs()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, uint error, bool blAsync = true)
        {
            // Only the command type and error code are carried, and every payload is cleared.
            // DeviceState, RefusedNotes, DeviceLog and Signatures are not assigned and keep their
            // defaults. blAsync defaults to true in every constructor, so a synchronous caller
            // must pass false explicitly.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = null;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="notes">The notes counted.</param>
        /// <param name="refusedNotes">The number of notes refused.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, NoteDenominationAmount[] notes, uint refusedNotes, uint error, bool blAsync = true)
        {
            // RefusedNotes gets a caller-supplied value only here and in the constructor that also
            // takes images. Everywhere else it is 0.
            CommandType = cmdType;
            Error = error;
            Notes = notes;
            RefusedNotes = refusedNotes;
            Images = null;
            CashUnits = null;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="units">The cash unit statistics.</param>
        /// <param name="notes">The notes contained in the units.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, CashUnit[] units, NoteDenominationAmount[] notes, uint error, bool blAsync = true)
        {
            // Notes here holds the notes contained in the given units, and RefusedNotes is set to
            // 0.
            CommandType = cmdType;
            Error = error;
            Notes = notes;
            RefusedNotes = 0;
            Images = null;
            CashUnits = units;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="images">The images.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, byte[][] images, uint error, bool blAsync = true)
        {
            CommandType = cmdType;
            Error = error;
            Notes = null;

            // ExtractDeviceLog returns its log through this same byte[][] overload. The log goes
            // to DeviceLog and Images stays null, so handlers for that command must read DeviceLog
            // instead of Images.
            if (cmdType == CommandType.ExtractDeviceLog)
                DeviceLog = images;
            else
                Images = images;
            
            CashUnits = null;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="notes">The notes counted.</param>
        /// <param name="refusedNotes">The number of notes refused.</param>
        /// <param name="images">The images.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, NoteDenominationAmount[] notes, uint refusedNotes, byte[][] images, uint error, bool blAsync = true)
        {
            // Signatures is cleared here rather than IOPort. IOPort is not assigned and stays null
            // in a new instance.
            CommandType = cmdType;
            Error = error;
            Notes = notes;
            RefusedNotes = refusedNotes;
            Images = images;
            CashUnits = null;
            Transactions = null;
            Signatures = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="state">The device state.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, DeviceState state, uint error, bool blAsync = true)
        {
            // DeviceState is assigned only in this constructor. Every other constructor leaves it
            // at its type's default, which handlers cannot tell apart from a reported state with
            // the same value, so check CommandType first.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            DeviceState = state;
            CashUnits = null;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="units">The cash unit statistics.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, CashUnit[] units, uint error, bool blAsync = true)
        {
            // A literal null as the second argument of any three-argument overload does not
            // compile, because the CashUnit[], byte[][], byte[], string and NoteSignature[]
            // overloads all accept it. Cast the null to choose one.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = units;
            Transactions = null;
            IOPort = null;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="strBVDataFilePath">Bunch Validator serial number (in case of GetSerialNumber) or the path to BV session data file (all other commands).</param>
        /// <param name="error">The error code.</param>
        /// <param name="blSetSerial">Specifies whether the data file or the serial number was sent.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, string strBVDataFilePath, uint error, bool blSetSerial = false, bool blAsync = true)
        {
            // blSetSerial and blAsync are both optional bools. A single positional bool after
            // error binds to blSetSerial, not blAsync, so pass blAsync by name when only that flag
            // should change.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = null;
            Transactions = null;
            IOPort = null;
            // The string goes to exactly one of BVSerialNumber or BVDataFilePath, and the other
            // becomes empty. Example: (cmd, s, 0, true) gives BVSerialNumber = s and
            // BVDataFilePath = "", while (cmd, s, 0) gives BVDataFilePath = s and BVSerialNumber =
            // "".
            if (blSetSerial)
            {
                BVDataFilePath = "";
                BVSerialNumber = strBVDataFilePath;
            }
            else
            {
                BVDataFilePath = strBVDataFilePath;
                BVSerialNumber = "";
            }
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="transactions">The transaction data.</param>
        /// <param name="strBVDataFilePath">The path to BV session data file.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, TransactionInfo[] transactions, string strBVDataFilePath, uint error, bool blAsync = true)
        {
            // Transactions and the session file path always arrive together here, and
            // BVSerialNumber stays empty.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = null;
            Transactions = transactions;
            IOPort = null;
            BVDataFilePath = strBVDataFilePath;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="ioPort">The I/O port data.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, byte[] ioPort, uint error, bool blAsync = true)
        {
            // IOPort is assigned a value only in this constructor.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = null;
            Transactions = null;
            IOPort = ioPort;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandExecutedEventArgs"/> class.
        /// </summary>
        /// <param name="cmdType">Command type</param>
        /// <param name="signatures">The signatures.</param>
        /// <param name="error">The error code.</param>
        /// <param name="blAsync">true if the the call was asynchronous.</param>
        internal CommandExecutedEventArgs(CommandType cmdType, NoteSignature[] signatures, uint error, bool blAsync = true)
        {
            // Signatures is assigned a value only in this constructor. IOPort is not assigned and
            // stays null.
            CommandType = cmdType;
            Error = error;
            Notes = null;
            Images = null;
            CashUnits = null;
            Transactions = null;
            Signatures = signatures;
            BVDataFilePath = string.Empty;
            BVSerialNumber = string.Empty;
            Async = blAsync;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the command type.
        /// </summary>
        /// <value>The command type.</value>
        public CommandType CommandType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the error code for the command.
        /// </summary>
        /// <value>The error code.</value>
        public uint Error
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the notes which have been counted.
        /// </summary>
        /// <value>The notes counted.</value>
        public NoteDenominationAmount[] Notes
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the number of notes which have been refused.
        /// </summary>
        /// <value>The notes refused.</value>
        public uint RefusedNotes
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the captured images.
        /// </summary>
        /// <value>The captured images.</value>
        public byte[][] Images
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device state.
        /// </summary>
        /// <value>The device state.</value>
        public DeviceState DeviceState
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the cash unit statistics.
        /// </summary>
        /// <value>The cash unit statistics.</value>
        public CashUnit[] CashUnits
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the transaction data.
        /// </summary>
        /// <value>The transaction data.</value>
        public TransactionInfo[] Transactions
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the I/O port data.
        /// </summary>
        /// <value>The I/O port data.</value>
        public byte[] IOPort
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device log, if the input command was ExtractDeviceLog.
        /// </summary>
        /// <value>The device log.</value>
        public byte[][] DeviceLog
        {
            // This is set only by the byte[][] constructor when the command is ExtractDeviceLog.
            // For every other command it is null.
            get;
            private set;
        }

        /// <summary>
        /// Gets the path to the "Bunch Validator" session data file.
        /// </summary>
        /// <value>The path to the "Bunch Validator" session data file.</value>
        public string BVDataFilePath
        {
            // Every constructor except the parameterless one sets both BV strings. An unused one
            // is empty, not null, unless the caller itself passed null.
            get;
            private set;
        }
        /// <summary>
        /// Gets the "Bunch Validator" serial number.
        /// </summary>
        /// <value>The "Bunch Validator" serial number.</value>
        public string BVSerialNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="CommandExecutedEventArgs"/> is async.
        /// </summary>
        /// <value><c>true</c> if async; otherwise, <c>false</c>.</value>
        public bool Async
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the signatures.
        /// </summary>
        /// <value>The signatures.</value>
        public NoteSignature[] Signatures
        {
            get;
            private set;
        }
        #endregion
    }

    /// <summary>
    /// Event arguments for the LogParseProgressEvent.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("A8EB9A71-DE5A-4491-8553-9BF152085C6B"), ProgId("BelvaNia.LogParseProgressEventArgs")]
    public class LogParseProgressEventArgs : EventArgs, ILogParseProgress
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="LogParseProgressEventArgs"/> class.
        /// </summary>
        /// <param name="progress">The progress.</param>
        internal LogParseProgressEventArgs(ushort progress)
        {
            // The value is stored as passed, and no range beyond the ushort limits of 0 to 65535
            // is enforced here.
            Progress = progress;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the progress.
        /// </summary>
        /// <value>The progress.</value>
        public ushort Progress
        {
            get;
            private set;
        }
        #endregion
    }

    /// <summary>
    /// Event arguments for the NoteProcessedEvent.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [Guid("2C8F8572-5434-4607-BBC8-66A7ABD52A34"), ProgId("BelvaNia.NoteProcessedEventArgs")]
    public class NoteProcessedEventArgs : EventArgs, INoteProcessed
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="NoteProcessedEventArgs"/> class.
        /// </summary>
        /// <param name="note">The note.</param>
        internal NoteProcessedEventArgs(Note note)
        {
            Note = note;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the note.
        /// </summary>
        /// <value>The note.</value>
        public Note Note
        {
            get;
            private set;
        }
        #endregion
    }
    #endregion
    #endregion
}
