using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System.Windows.Threading;
using BelvaNia.Properties;
using System.Runtime.InteropServices;


namespace BelvaNia
{
	/// <summary>
	/// This structure contains information describing a possible
	/// action that the operator can take in order to fix a reported
	/// error condition.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("EA321C1B-5486-447A-ACDA-A28E2477C2B7")]
	public struct RecoveryStep {
		/// <summary>
		/// A unique error code which identifies the cause of the error
		/// Must have the same value as the Code member of the PartInfo structure(s)
		/// of the PartsAffected member or both pertaining to the same error
		/// see <see cref="PartInfo"/>
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Code;

		/// <summary>
		/// Concise description of the cause of the error.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Reason;

		/// <summary>
		/// Suggestion to the operator about available corrective
		/// action to rectify the error.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Check;

		/// <summary>
		/// Step to be taken by the operator to correct the error
		/// (example, “remove paper in top box” …).
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Action;

		internal void Empty() {
			this.Code = string.Empty;
			this.Reason = string.Empty;
			this.Check = string.Empty;
			this.Action = string.Empty;
		}
	}

	/// <summary>
	/// This structure holds information describing an error
	/// condition which has occurred during an operation.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("9BE4106A-19F5-429D-9B45-870A754407B7")]
	public struct ErrorInfo {
		/// <summary>
		/// Code that uniquely identifies the error.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Code;

		/// <summary>
		/// Concise description of the error.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Message;

		/// <summary>
		/// Expanded description of the error which can be presented
		/// to the user for additional information.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Description;

		/// <summary>
		/// Recovery steps that might be followed to
		/// correct the error condition.
		/// </summary>
		public RecoveryStep[] RecoverySteps;

		/// <summary>
		/// Parts that are affected by the error condition.
		/// </summary>
		public PartInfo[] PartsAffected;


		internal void Empty() {
			this.Code = string.Empty;
			this.Message = string.Empty;
			this.Description = string.Empty;
			this.RecoverySteps = new RecoveryStep[0];
			this.PartsAffected = new PartInfo[0];
		}
	}

	/// <summary>
	/// Holds information about an error that was read in the log file
	/// </summary>
	[ComVisible(true), Guid("2171639F-AC01-4487-BE82-01A633EDFE09")]
	public struct LogFileErrorInfo {
		/// <summary>
		/// Timestamp
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string TimeStamp;

		/// <summary>
		/// Name of the service that detected the error
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Service;

		/// <summary>
		/// Last WFS command issued to the device when the error was detected
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string WFSCommand;

		/// <summary>
		/// WFS command error associated with the device
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Error;

		/// <summary>
		/// Specific error code returned by the service
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string ErrorCode;


		internal void Empty() {
			this.TimeStamp = string.Empty;
			this.Service = string.Empty;
			this.WFSCommand = string.Empty;
			this.Error = string.Empty;
			this.ErrorCode = string.Empty;
		}
	}

	/// <summary>
	/// This structure defines information about a device part such as its name
	/// in the diagram used to represent the device, the class the part is part of
	/// in the state reporting model, and identifying information about the FRU associated
	/// with the part.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("6449B2C4-B8F7-41B6-BF9E-D4B78DA78730")]
	public struct PartInfo {
		/// <summary>
		/// Specifies a unique error code which identifies the cause of the error.
		/// Error codes can be defined by the manufacturer or should use the error
		/// codes already specified in this document.  This must have the same value
		/// as the Code member of the RecoveryStepInfo structure(s) of the RecoverySteps
		/// member of the ErrorInfo structure for a particular error.  If the Code members
		/// of the PartInfo structures in the PartsAffected member are not specified, then
		/// they are presumed to be the same value as the ErrorInfo structure’s Code member.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Code;

		/// <summary>
		/// Specifies the device part’s class.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Class;

		/// <summary>
		/// Specifies a string describing the device part clearly identifying it in a
		/// Station Operation Diagram.  Refer to the description of the diagram
		/// for proper values.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Function;

		/// <summary>
		/// FRU data of the part.
		/// </summary>
		public FRUData FRUData;


		/// <summary>
		/// Default sensor state.
		/// </summary>
		public SensorState DefaultState;


		/// <summary>
		/// Schema held by the requested part
		/// </summary>
		public Schema[] Schemas;


		internal void Empty() {
			this.Code = string.Empty;
			this.Class = string.Empty;
			this.Function = string.Empty;
			this.DefaultState = SensorState.NA;
			this.FRUData.Empty();
			this.Schemas = new Schema[0];
		}
	}

	/// <summary>
	/// This structure contains information associated with a sensor device
	/// including its state reporting and diagnostic data.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("276E6FA3-3693-4B06-95B2-24F618B918ED")]
	public struct SensorInfo {
		/// <summary>
		/// Part information for the device
		/// </summary>
		public PartInfo PartInfo;


		/// <summary>
		/// Current sensor state.
		/// </summary>
		public SensorState CurrentState;

		/// <summary>
		/// This value specifies the device’s preventive maintenance mode.
		/// </summary>
		public SensorMaintenanceLevel MaintenanceLevel;

		/// <summary>
		/// This value specifies the device’s maintenance level operation counter.
		/// The range of this counter is device-specific, defined by the manufacturer.
		/// </summary>
		public short MaintenanceLevelValue;

		/// <summary>
		/// Specifies the status of an item that was jammed.  TRUE –
		/// The item was jammed, which the devices try to clear
		/// autonomously.  Upon successful removal of the jam, this value
		/// returns to FALSE.
		/// FALSE –  Normal sensing operation.
		/// </summary>
		public bool Jammed;


		internal void Empty() {
			this.PartInfo.Empty();
			this.CurrentState = SensorState.NA;
			this.MaintenanceLevel = SensorMaintenanceLevel.NA;
			this.MaintenanceLevelValue = 0;
		}
	}

	/// <summary>
	/// This structure contains information associated with a motor device
	/// including its state reporting and diagnostic data.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("ED56C946-0076-4026-92F5-A6EB2A555F01")]
	public struct MotorInfo {
		/// <summary>
		/// Part information for the device
		/// </summary>
		public PartInfo PartInfo;

		/// <summary>
		/// This value specifies if the motor activation has reached a level defined
		/// by the manufacturer that would indicate the component should be replaced
		/// soon.  A TRUE value means that the component should be replaced.
		/// </summary>
		public bool NearLife;

		/// <summary>
		/// This value tracks the number of activations of this component
		/// in the lifetime of the device.
		/// </summary>
		public ulong ActivationTimes;


		internal void Empty() {
			this.PartInfo.Empty();
			this.NearLife = false;
			this.ActivationTimes = 0;
		}
	}

	/// <summary>
	/// This structure contains information associated with a solenoid device
	/// including its state reporting and diagnostic data.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("D5FC7B72-7196-405D-A133-43B8CEEC5F94")]
	public struct SolenoidInfo {
		/// <summary>
		/// Part information for the device
		/// </summary>
		public PartInfo PartInfo;

		/// <summary>
		/// This value specifies if the solenoid activation has reached a level defined
		/// by the manufacturer that would	indicate the component should be replaced
		/// soon.  A TRUE value means that the component should be replaced.
		/// </summary>
		public bool NearLife;

		/// <summary>
		/// This value specifies the number of single operations (open/close cycles)
		/// performed with this component during the life of the device.
		/// </summary>
		public uint OperationTimes;


		internal void Empty() {
			this.PartInfo.Empty();
			this.NearLife = false;
			this.OperationTimes = 0;
		}
	}


	/// <summary>
	/// This structure describes a schema provided by a FRU.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("879C592E-0A44-42FA-8B54-50BFB043C7C4")]
	public struct Schema {
		/// <summary>
		/// A string containing a description of the schema information.
		/// Symbols used in the schema <ASCII character sequence of the symbol>
		/// and <abbreviated name for the symbol, (50 characters maximum)>
		/// separated by a colon.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Description;

		/// <summary>
		/// A pointer to a buffer containing a bit mapped representation of the schema
		/// </summary>
		public byte[] Image;


		internal void Empty() {
			this.Description = string.Empty;
		}
	}

	/// <summary>
	/// Identifying information about the device including part manufacturer
	/// and part number information as well as the serial number of the device 
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("1E201D69-FDE9-4FA3-B080-55CECA2DB440")]
	public struct FRUData {
		/// <summary>
		/// Unique part number identifying the device.
		/// <PartManufacturer>:<PartNumber>:<SerialNumber>
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Code;

		/// <summary>
		/// Description of the part.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Description;

		internal void Empty() {
			this.Code = string.Empty;
			this.Description = string.Empty;
		}
	}

	/// <summary>
	/// Currency code and denominations supported by the device.
	/// </summary>
	[Serializable]
	[ComVisible(true), Guid("C7B94181-A491-433A-8716-995DE8F79736")]
	public struct Currency {
		/// <summary>
		/// Standard ISO currency code for the currency.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string CurrencyCode;

		/// <summary>
		/// Denomination value of the currency.
		/// </summary>
		public double Denomination;

		/// <summary>
		/// Bank-note type.
		/// </summary>
		public uint NoteID;

		internal CurrencyType Type;

		/// <summary>
		/// Initializes an instance of the object.
		/// </summary>
		/// <param name="cur">Currency code of the currency</param>
		/// <param name="denom">Denomination of the note in the currency</param>
		/// <param name="noteid">Note ID from RFD</param>
		public Currency(string cur, double denom, uint noteid) {
			this.CurrencyCode = cur;
			this.Denomination = denom;
			this.NoteID = noteid;
			this.Type = default(CurrencyType);
		}
	}

	/// <summary>
	/// This structure describes the state of the cash dispenser.
	/// </summary>
	[Serializable, ComVisible(true), Guid("CDC79352-C323-47BE-9815-88A446E56597")]
	public struct DeviceState : ICloneable {
		internal const uint T_LEVEL_STATE_1 = 8, T_MODULE_STATE_BIT_1 = 10, T_SENSOR_24_DATA_LONG = 18;

		/// <summary>
		/// Device's name, as reported by the device adapter's service provider.  If service
		/// has not been implemented for the device, then this field provides the device's
		/// manufacturer-supplied description 
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Name;


		/// <summary>
		/// Identifier for the driver implementation of the device.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string Identifier;


		/// <summary>
		/// Current device status.
		/// </summary>
		public DeviceStatus Status;


		/// <summary>
		/// Capabilities of the device.
		/// </summary>
		public DeviceCapabilities Capabilities;


		/// <summary>
		/// All supported currency codes and denominations.
		/// </summary>
		public Currency[] SupportedCurrencies;

		/// <summary>
		/// Currently available currency for note acceptance and dispensing.
		/// </summary>
		public Currency[] AvailableCurrencies;

		/// <summary>
		/// Version Information of various components of the device.
		/// </summary>
		public VersionInfo[] Versions;


		/// <summary>
		/// Copies a structure to assign the value to another structure
		/// </summary>
		/// <returns>A copied structure</returns>
		public object Clone() {
			return this.MemberwiseClone();
		}
	}

	/// <summary>
	/// This structure contains information about the cash units in the cash dispenser.
	/// A cash unit is defined as the storage container, not the logical note denomination.
	/// This means that a cash unit usually contains only specific denominations, unless
	/// it is a recycling cash unit.
	/// </summary>
	[Serializable, ComVisible(true), Guid("AF7276C9-13B3-4BE1-ADE7-926CADD8553F")]
	public struct CashUnit : ICloneable {
		/// <summary>
		/// Element address of the cash unit within the dispenser.
		/// </summary>
		public uint Number;


		/// <summary>
		/// Cash unit type.
		/// </summary>
		public ControllerDeviceType CashUnitDeviceType;


		/// <summary>
		/// Currency ID for a home cash unit, or for a rejectcash unit in a recycler device, or for a fixed value cash unit.
		/// </summary>
		public Currency Currency;


		/// <summary>
		/// Currency codes and denominations supported by the cash unit.
		/// </summary>
		public Currency[] Currencies;


		/// <summary>
		/// Cash unit physical position in the device.
		/// </summary>
		public CashUnitPosition Position;


		/// <summary>
		/// Cash unit identifier.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string UnitID;


		/// <summary>
		/// Cash unit status.
		/// </summary>
		public CashUnitStatus Status;


		/// <summary>
		/// Cash unit capacity.
		/// </summary>
		public CashUnitCapacityStatus Capacity;


		/// <summary>
		/// Cash unit operational mode.
		/// </summary>
		public CashUnitMode Mode;


		/// <summary>
		/// Note Type indices and counts for each note ID in the cash unit.
		/// The sum of all the counts in this array including unknown notes must
		/// equal the Count field.
		/// </summary>
		public NoteIDCount[] Notes;


		/// <summary>
		/// Number of notes currently in the cash unit.  The sum of the notes listed in the
		/// Notes collection must equal this value.
		/// </summary>
		public uint Count;


		/// <summary>
		/// Maximum number of notes that can be dispensed from the cash unit at one time.
		/// </summary>
		public uint MaximumCount;


		/// <summary>
		/// The cash unit's low limit count, below which a cash-low condition will be signalled
		/// </summary>
		public uint LowLimitCount;


		/// <summary>
		/// Count of notes that were initially in the cash unit when the device was opened.
		/// </summary>
		public uint InitialCount;


		/// <summary>
		/// The number of dispensed notes since the cash unit count was set.
		/// </summary>
		public uint DispensedCount;


		/// <summary>
		/// The number of presented notes since the cash unit count was set.
		/// </summary>
		public uint PresentedCount;


		/// <summary>
		/// The number of retracted notes since the cash unit count was set.
		/// </summary>
		public uint RetractedCount;


		/// <summary>
		/// The number of rejected notes since the cash unit count was set.
		/// </summary>
		public uint RejectCount;


		/// <summary>
		/// The number of notes that were inserted into the cash unit during the most recent cash-in transaction.
		/// </summary>
		public uint CashInCount;


		/// <summary>
		/// Cash unit hardware sensors.
		/// </summary>
		public int HardwareSensors;


		/// <summary>
		/// Cash unit serial number.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string SerialNumber;

		/// <summary>
		/// Cash unit module serial number.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)]
		public string ModuleID;

		/// <summary>
		/// Array of strings containing the hardware revision history for the
		/// cash unit, where the revision level grows with each value in the array.
		/// </summary>
		public string[] HWRevisionHistory;

		
		internal uint MechErrors;
		
		internal uint StoreJamErrors;
		
		internal uint FeedJamErrors;
		
		internal uint InvalidFeeds;
		
		internal uint PickRetries;
		
		internal uint FeedRetries;

		internal uint FeedMotorStepUps;
		
		internal uint EmptyRetries;
		
		internal uint PressRetries;

		/// <summary>
		/// Total number of communication errors.
		/// </summary>
		internal uint CommErrors;
		
		internal uint DegradedOperations;
		/// <summary>
		/// Last date a Damage Factor was set for the module.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.I1)]
		internal byte[] SettingDate;

		/// <summary>
		/// Number of times a Damage Factor was changed on the module.
		/// </summary>
		internal uint NumberOfSettings;

		/// <summary>
		/// Total number of times the Damage Factor was raised to allow Degraded Operation on the device.
		/// </summary>
		internal uint DegradedOperationsTotal;

		/// <summary>
		/// Count of the number of times each motor started during the device life.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 40, ArraySubType = UnmanagedType.I1)]
		internal byte[] MotorActivations;

		/// <summary>
		/// Count of the number of times each solenoid operated during the device life.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20, ArraySubType = UnmanagedType.I1)]
		internal byte[] SolenoidOperations;

		/// <summary>
		/// Cash unit denomination defined by the hardware or clarified by the firmware.
		/// </summary>
		public double HWDenomination;


		/// <summary>
		/// Copies a structure to assign the value to another structure
		/// </summary>
		/// <returns>A copied structure</returns>
		public object Clone() {
			return this.MemberwiseClone();
		}


		/// <summary>
		/// Copies the first objec to the second
		/// </summary>
		/// <param name="src">Source object to copy</param>
		/// <returns>Copied object</returns>
		public CashUnit Copy(CashUnit src) {
			
			this.Position = src.Position;
			this.Capacity = src.Capacity;
			this.CashInCount = src.CashInCount;
			this.CashUnitDeviceType = src.CashUnitDeviceType;
			this.CommErrors = src.CommErrors;
			this.Count = src.Count;
			this.Currencies = new List<Currency>(src.Currencies).ToArray();
			this.Currency = src.Currency;
			this.DegradedOperations = src.DegradedOperations;
			this.DegradedOperationsTotal = src.DegradedOperationsTotal;
			this.DispensedCount = src.DispensedCount;
			this.EmptyRetries = src.EmptyRetries;
			this.FeedJamErrors = src.FeedJamErrors;
			this.FeedMotorStepUps = src.FeedMotorStepUps;
			this.FeedRetries = src.FeedRetries;
			this.HardwareSensors = src.HardwareSensors;
			this.HWDenomination = src.HWDenomination;
			this.HWRevisionHistory = new List<string>(src.HWRevisionHistory).ToArray();
			this.InitialCount = src.InitialCount;
			this.InvalidFeeds = src.InvalidFeeds;
			this.LowLimitCount = src.LowLimitCount;
			this.MaximumCount = src.MaximumCount;
			this.MechErrors = src.MechErrors;
			this.Mode = src.Mode;
			this.ModuleID = src.ModuleID;
			this.MotorActivations = src.MotorActivations;
			this.Notes = new List<NoteIDCount>(src.Notes).ToArray();
			this.Number = src.Number;
			this.NumberOfSettings = src.NumberOfSettings;
			this.PickRetries = src.PickRetries;
			this.PresentedCount = src.PresentedCount;
			this.PressRetries = src.PressRetries;
			this.RejectCount = src.RejectCount;
			this.RetractedCount = src.RetractedCount;
			this.SerialNumber = src.SerialNumber;
			this.SettingDate = src.SettingDate;
			this.SolenoidOperations = src.SolenoidOperations;
			this.Status = src.Status;
			this.StoreJamErrors = src.StoreJamErrors;
			this.UnitID = src.UnitID;

			return this;
		}
	}
}
