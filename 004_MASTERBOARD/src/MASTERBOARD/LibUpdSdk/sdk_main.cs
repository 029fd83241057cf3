/*
 * Holds process-wide shared state and internal constants for the SDK. @global keeps the install
 * directory and ini file path that PrintData.GetDriverFolder sets, plus a list of setting keys.
 * int_define gathers registry locations, Windows printer attribute and status bit masks,
 * interprocess command codes with a shared memory name and size, and an SDK version number.
 * CheckPrinterOnline reads PRINTER_ATTRIBUTE_WORK_OFFLINE from here.
 */
namespace MasterBoard.UpdSdk
{
	using System.Timers;
	using uPLibrary.Networking.M2Mqtt;
	using uPLibrary.Networking.M2Mqtt.Exceptions;
	using uPLibrary.Networking.M2Mqtt.Messages;
	using OBMENEX;

	// リソース
	internal class @global
	{
		/// <summary>
		/// Static, so it is null until GetDriverFolder runs with a non-null printer; INIFILE_NAME
		/// is set in the same call.
		/// </summary>
		public static string InstallDir;
		public static string INIFILE_NAME;
		/// <summary>
		/// Holds 18 keys, each ending in '=', followed by a null element, so the array Length is
		/// 19.
		/// </summary>
		public static string[] ini_cmd = new string[]
				{	"initialize=", 
					"paper=", 
					"width=", 
					"reverse=", 
					"density=", 
					"compress=", 
					"watermark=", 
					"journal=", 
					"autores=", 
					"first=", 
					"remote=", 
					"mail=", 
					"timeout=",
					"mode=",					/* 2005/11追加 */
					"docstartmacro=",
					"docendmacro=",
					"jobstartmacro=",
					"jobendmacro=",
					null
				};
	}

	// 内部シンボル					

	internal class int_define
	{
		/// <summary>
		/// GetDriverFolder opens this key under HKEY_LOCAL_MACHINE and reads INSTALL_DIR as the
		/// value name.
		/// </summary>
		public const string API_REG_LOCATE		= @"Software\VelnerixElec\VelnerixUtilityPrinterDriver";
		public const string INSTALL_DIR			= "INSTALL_DIR";
		public const string INIFILE_BASE		= "current_setting.ini";

		/// <summary>
		/// Attribute and status masks share values; 0x400 is both WORK_OFFLINE and STATUS_PRINTING,
		/// so each must be tested against its own field.
		/// </summary>
		public const int PRINTER_ATTRIBUTE_WORK_OFFLINE	       = 0x00000400;
		public const int PRINTER_ATTRIBUTE_ENABLE_BIDI         = 0x00000800;
		public const int PRINTER_ATTRIBUTE_RAW_ONLY            = 0x00001000;
		public const int PRINTER_STATUS_BUSY                   = 0x00000200;
		public const int PRINTER_STATUS_DOOR_OPEN              = 0x00400000;
		public const int PRINTER_STATUS_ERROR                  = 0x00000002;
		public const int PRINTER_STATUS_INITIALIZING           = 0x00008000;
		public const int PRINTER_STATUS_IO_ACTIVE              = 0x00000100;
		public const int PRINTER_STATUS_MANUAL_FEED            = 0x00000020;
		public const int PRINTER_STATUS_NO_TONER               = 0x00040000;
		public const int PRINTER_STATUS_NOT_AVAILABLE          = 0x00001000;
		public const int PRINTER_STATUS_OFFLINE                = 0x00000080;
		public const int PRINTER_STATUS_OUT_OF_MEMORY          = 0x00200000;
		public const int PRINTER_STATUS_OUTPUT_BIN_FULL        = 0x00000800;
		public const int PRINTER_STATUS_PAGE_PUNT              = 0x00080000;
		public const int PRINTER_STATUS_PAPER_JAM              = 0x00000008;
		public const int PRINTER_STATUS_PAPER_OUT              = 0x00000010;
		public const int PRINTER_STATUS_PAPER_PROBLEM          = 0x00000040;
		public const int PRINTER_STATUS_PAUSED                 = 0x00000001;
		public const int PRINTER_STATUS_PENDING_DELETION       = 0x00000004;
		public const int PRINTER_STATUS_PRINTING               = 0x00000400;
		public const int PRINTER_STATUS_PROCESSING             = 0x00004000;
		public const int PRINTER_STATUS_TONER_LOW              = 0x00020000;
		public const int PRINTER_STATUS_USER_INTERVENTION      = 0x00100000;
		public const int PRINTER_STATUS_WAITING                = 0x00002000;
		public const int PRINTER_STATUS_WARMING_UP             = 0x00010000;

		/// <summary>
		/// Differs from API_REG_LOCATE only in letter case, and registry key names are not
		/// case-sensitive.
		/// </summary>
		public const string REG_LOCATE		= @"software\VelnerixElec\VelnerixUtilityPrinterDriver";
		public const string INSTALL_DIR_KEY	= "INSTALL_DIR";

		// プロセス間通信
		public const int PROC_READ_START		= 1;
		public const int PROC_READ_STOP			= 2;
		public const int PROC_READ_CLOSE		= 3;
		/// <summary>
		/// Named shared memory block whose size is SHARED_MEMORY_SIZE, 128 bytes.
		/// </summary>
		public const string SHARED_MEMORY_NAME	= "PrinterStatusManagerSharedMemory";
		public const int SHARED_MEMORY_SIZE		= 128;
		public const int SHM_COMMAND			= 0;

		// SDK のバージョン情報
		public const int SDK_VERSION			= 203;
		/// <summary>
		/// Private, so only int_define itself can use it. Its values 0 to 6 match the UPD_STATUS
		/// codes in define, except that 4 is BEZEL here and PAPER_FULL there.
		/// </summary>
		private enum SK1_STATUS {
			NORMAL		= 0,
			DOOR_OPEN	= 1,
			PAPER_END	= 2,
			NEAR_END	= 3,
			BEZEL		= 4,
			OTHER_ERR	= 5,
			PAPER_JAM	= 6,
		}
	}
}
