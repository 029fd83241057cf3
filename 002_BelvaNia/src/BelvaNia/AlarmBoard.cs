/*
 * Exposes a COM-visible alarm board that maps each AlarmBoardDevice to a BoardFeature object and
 * forwards status, command and read calls to it, together with the serial drivers opened by Init.
 * Init must run first: it opens one driver per comma-separated port name, numbered from 0, then
 * registers either the pin-based features or the lock features depending on the device type. The
 * feature objects live in static arrays, so all AlarmBoard instances share them, and all features
 * share one static logger. Calls for a device that Init did not register do nothing and return
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DLib;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace BelvaNia
{
    /// <summary>
    /// Holds the two fixed feature sets that Init chooses between; the objects are created once
    /// with the class and reused by every board.
    /// </summary>
    internal class AlarmBoardHelper
    {
        public AlarmBoardHelper()
        {
        }
        /// <summary>
        /// Registered when the device type is AlarmBoard: two door sensors and four LEDs, each
        /// keyed in BoardConfig by its own Device value.
        /// </summary>
        public static BoardFeature[] AlarmBoardFeatures = 
		{ 
			new FeatureDoorSensor1(), new FeatureDoorSensor2(),
			new FeatureLED1(), new FeatureLED2(), new FeatureLED3(), new FeatureLED4(),
		};
        /// <summary>
        /// Registered for every other device type, where Init keeps only as many locks as there are
        /// port names, in array order.
        /// </summary>
        public static BoardFeature[] Locks = 
		{
			new FeatureDoorLock1(), new FeatureDoorLock2(),
		};
    }

    #region (') BoardFeature
    /// <summary>
    /// Base for one board point: Device is its key in BoardConfig, PortGroup is the key of the
    /// driver it uses in the ports dictionary, and the Can flags decide which calls reach it. The
    /// base methods only log, and they report failure.
    /// </summary>
    internal abstract class BoardFeature
    {
        public AlarmBoardDevice Device;
        public UInt32 PortGroup;
        /// <summary>
        /// AlarmBoard checks this before both SetDeviceStatus and SendDeviceCommand reach the
        /// feature.
        /// </summary>
        public bool CanSet;
		/// <summary>
		/// Checked inside SendDeviceCommand below; when false, nothing is written and false is
		/// returned.
		/// </summary>
		public bool CanSend;
		public bool CanReceive;

        /// <summary>
        /// One logger for all features; Init creates it lazily, and Dispose on any feature releases
        /// it for all of them.
        /// </summary>
        internal static Logger logger;

        /// <summary>
        /// Finalization goes through the same Dispose, so it also clears the shared static logger.
        /// </summary>
        ~BoardFeature()
        {
            Dispose();
        }

        /// <summary>
        /// The ports argument is not used here, which is why LED passes null.
        /// </summary>
        public virtual void Init(Dictionary<UInt32, ISerialPinDriver> ports)
        {
            if (logger == null)
            {
                logger = new Logger();
            }
            // Checked separately so that a logger that exists but is not yet initialized gets
            // initialized here instead of being replaced.
            if (!logger.Initialized)
            {
                logger.InitializeLogger("AlarmBoardLog.dat", (4L * 1024 * 1024), 20);
            }
        }

        /// <summary>
        /// Default for features that cannot be set: it logs the requested status and returns false.
        /// </summary>
        public virtual bool SetStatus(AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            LogIn(status);
            return false;
        }

        /// <summary>
        /// Default read: it reports Off, logs that, and returns false.
        /// </summary>
        public virtual bool GetStatus(out AlarmBoardDeviceStatus status, Dictionary<UInt32, ISerialPinDriver> ports)
        {
            status = AlarmBoardDeviceStatus.Off;
            LogOut(status);
            return false;
        }


		/// <summary>
		/// Joins the command parts into one ASCII string, logs those bytes as inbound and writes
		/// them through the driver. It succeeds only when Write returns 0, and reply holds whatever
		/// Write produced.
		/// </summary>
		public virtual bool SendDeviceCommand(ISerialPinDriver spd, object[] command, int replySize, out byte[] reply)
		{
			bool ok = false;
			reply = null;

			// A null or empty command, or CanSend false, returns false and leaves reply null.
			if (CanSend && command != null && command.Count() > 0)
			{
				// Aggregate with no seed concatenates from left to right: { "X", "Y", "Z" } gives
				// "XYZ", and a one-element array returns that element as it is. Every element must
				// be a string because of the casts.
				string cmdString = (string)command.Aggregate((workingSentence, next) => (string)workingSentence + (string)next);
				byte[] logCmd = Encoding.ASCII.GetBytes(cmdString);
				LogIn(logCmd);

				ok = spd.Write(logCmd, replySize, out reply) == 0;
			}

			return ok;
		}

		/// <summary>
		/// Returns the driver's Read(size) result, or null when CanReceive is false or size is 0 or
		/// negative.
		/// </summary>
		public virtual object ReadDeviceResult(ISerialPinDriver spd, int size)
		{
			object result = null;

			if (CanReceive && size > 0)
			{
				result = spd.Read(size);
			}

			return result;
		}
		

        #region Logging
        /// <summary>
        /// Each entry carries the direction, the Device value cast to ushort as its identifier, and
        /// either the status as one byte or the raw bytes.
        /// </summary>
        public virtual void LogIn(AlarmBoardDeviceStatus status)
        {
            BoardFeature.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd, (ushort)Device, new byte[] { (byte)status }));
        }

		public virtual void LogIn(byte[] logdata)
		{
			BoardFeature.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.In, BinaryLogDataType.Cmd, (ushort)Device, logdata));
		}

		public virtual void LogOut(AlarmBoardDeviceStatus status)
        {
            BoardFeature.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Cmd, (ushort)Device, new byte[] { (byte)status }));
        }

		public virtual void LogOut(byte[] logdata)
		{
			BoardFeature.logger.LogData(new DLevelLogEntry(BinaryLogPacketType.Out, BinaryLogDataType.Cmd, (ushort)Device, logdata));
		}
		#endregion
		/// <summary>
		/// Because the logger is static, the next Init after this creates a fresh one.
		/// </summary>
		public virtual void Dispose()
        {
            if (logger != null)
            {
                logger.Dispose();
            }
            logger = null;
        }
    }
    #endregion
    #region (') AlarmBoard
    /// <summary>
    /// Registered for COM under this class id and ProgId, so non-.NET clients can create the board
    /// through COM.
    /// </summary>
    [Guid("4C19A134-2CFC-4CE6-922B-C7A53A6BB858")]
    [ProgId("BelvaNia.AlarmBoard")]
    [ComVisible(true)]
    public class AlarmBoard : IAlarmBoard
    {
        /// <summary>
        /// Selects the driver class and the feature set in Init.
        /// </summary>
        private SerialDeviceType devType;

        /// <summary>
        /// Rebuilt by each Init; only devices present here are served.
        /// </summary>
        Dictionary<AlarmBoardDevice, BoardFeature> BoardConfig = new Dictionary<AlarmBoardDevice, BoardFeature>();
        /// <summary>
        /// Drivers keyed by their position in the port list, which is what PortGroup refers to;
        /// e.g. "COM3,COM4" gives keys 0 and 1.
        /// </summary>
        Dictionary<UInt32, ISerialPinDriver> BoardPorts = new Dictionary<UInt32, ISerialPinDriver>();

		/// <summary>
		/// Unregistered devices report Off, and the feature's own return value is ignored.
		/// </summary>
		public AlarmBoardDeviceStatus GetDeviceStatus(AlarmBoardDevice device)
		{
			AlarmBoardDeviceStatus status = AlarmBoardDeviceStatus.Off;
			BoardFeature feature;

			if (this.BoardConfig.TryGetValue(device, out feature))
			{
				feature.GetStatus(out status, BoardPorts);
			}
			return status;
		}

		public void SetDeviceStatus(AlarmBoardDevice device, AlarmBoardDeviceStatus status)
		{
			BoardFeature feature;
			if (this.BoardConfig.TryGetValue(device, out feature) && feature.CanSet)
			{
				feature.SetStatus(status, BoardPorts);
			}
		}

		/// <summary>
		/// Asks for a zero-size reply and discards it.
		/// </summary>
		public void SendDeviceCommand(AlarmBoardDevice device, object[] commandParams)
		{
			byte[] dummy;
			this.SendDeviceCommand(device, commandParams, 0, out dummy);
		}

        /// <summary>
        /// Requires CanSet here, and the feature then applies its own CanSend check. The indexer
        /// throws KeyNotFoundException if no driver exists at the feature's PortGroup.
        /// </summary>
        public void SendDeviceCommand(AlarmBoardDevice device, object[] commandParams, int replySize, out byte[] reply)
        {
			reply = null;
			BoardFeature feature;

			if (this.BoardConfig.TryGetValue(device, out feature) && feature.CanSet)
			{
				ISerialPinDriver spd = this.BoardPorts[feature.PortGroup];
				feature.SendDeviceCommand(spd, commandParams, replySize, out reply);
			}
        }

		/// <summary>
		/// Returns null for unregistered devices or features without CanReceive; like
		/// SendDeviceCommand, it needs a driver at PortGroup.
		/// </summary>
		public object ReadDeviceResponse(AlarmBoardDevice device, int size)
		{
			object result = null;
			BoardFeature feature;

			if (this.BoardConfig.TryGetValue(device, out feature) && feature.CanReceive)
			{
				ISerialPinDriver spd = this.BoardPorts[feature.PortGroup];
				result = feature.ReadDeviceResult(spd, size);
			}
			return result;
		}

		public AlarmBoard(SerialDeviceType stype = SerialDeviceType.AlarmBoard)
		{
			devType = stype;
		}

		/// <summary>
		/// A plain new AlarmBoard() resolves to this constructor rather than the optional-parameter
		/// one, and COM creation needs a parameterless constructor.
		/// </summary>
		public AlarmBoard()
		{
			devType = SerialDeviceType.AlarmBoard;
		}

		/// <summary>
		/// Closes the drivers but keeps them in BoardPorts and leaves BoardConfig as it is.
		/// </summary>
		public void Disconnect()
		{
			foreach (var spd in BoardPorts)
			{
				spd.Value.Close();
			}
		}

		/// <summary>
		/// Returns true only when every listed port opened.
		/// </summary>
		public bool Init(string comPortNames, SerialDeviceType stype = SerialDeviceType.AlarmBoard)
		{
			UInt32 err = (UInt32)VxtError.SUCCESS;

			devType = stype;

			//(') reset Alarm Board Configs
			BoardConfig.Clear();

			// Splits on commas only, so any spaces stay part of each name.
			string[] ports = comPortNames.Split(',');
			UInt32 portNum = 0;
			foreach (string port in ports)
			{
				ISerialPinDriver spd;
				if (devType == SerialDeviceType.AlarmBoard)
				{
					spd = new SerialPinDriverWin();
				}
				else
				{
					spd = new SerialCommandDriverWin();
				}
				err = spd.Open((object)port);
				// The driver is stored even when Open failed, and the loop stops there: later
				// names stay unopened and no features are registered, since BoardConfig was
				// already cleared.
				BoardPorts[portNum++] = spd;
				if (err != (UInt32)VxtError.SUCCESS) break;
			}

			if (err == (UInt32)VxtError.SUCCESS)
			{
				if (devType == SerialDeviceType.AlarmBoard)
				{
					// LED features drive their pins Off at once through ports[PortGroup], so this
					// path expects at least two port names for LED3 and LED4.
					foreach (BoardFeature feature in AlarmBoardHelper.AlarmBoardFeatures)
					{
						BoardConfig[feature.Device] = feature;
						feature.Init(BoardPorts);
					}
				}
				else
				{
					// Example: one port name registers only FeatureDoorLock1 (PortGroup 0); two or
					// more names register both locks.
					int locknum = 0;
					//lock에서도 모든포트를 넘기지만, 사용하는 portIndex에 따라 처리방법을 별도로한다.
					foreach (BoardFeature feature in AlarmBoardHelper.Locks)
					{
						//lock처리는 노트북에 있는 포트의 개수만큼만 처리한다.
						if (locknum < ports.Count<string>())
						{
							BoardConfig[feature.Device] = feature;
							feature.Init(BoardPorts);
						}
						locknum++;
					}
				}
			}

			return err == (UInt32)VxtError.SUCCESS;
		}

        /// <summary>
        /// Disposes the features in both static sets; they share one logger, so the first Dispose
        /// releases it and the others find it null.
        /// </summary>
        public void Dispose()
        {
            this.Disconnect();
            foreach (BoardFeature feature in AlarmBoardHelper.AlarmBoardFeatures)
            {
                feature.Dispose();
            }
			foreach (BoardFeature feature in AlarmBoardHelper.Locks)
			{
				feature.Dispose();
			}
		}
    }
    #endregion    
}
