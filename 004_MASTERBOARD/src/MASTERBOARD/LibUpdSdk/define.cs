/*
 * Defines the integer codes shared across the SDK: printer status values, where -1 is offline and
 * 0 normal, an enable and disable pair, paper and density choices numbered from 0, and driver
 * macro indexes from 0 to 10. They are plain constants with no behaviour of their own.
 */
namespace MasterBoard.UpdSdk
{
	internal class define {
		// ステータスコード
		public const int UPD_STATUS_OFFLINE			= -1;
		/// <summary>
		/// ResetLM passes this zero as both the severity and the status argument of SetStatus,
		/// which clears the port back to normal.
		/// </summary>
		public const int UPD_STATUS_NORMAL			= 0;
		public const int UPD_STATUS_DOOR_OPEN		= 1;
		public const int UPD_STATUS_PAPER_END		= 2;
		public const int UPD_STATUS_NEAR_END		= 3;
		public const int UPD_STATUS_PAPER_FULL		= 4;
		public const int UPD_STATUS_OTHER_ERR		= 5;
		// ドライバにて内部で使用するステータス
		public const int UPD_STATUS_PAPER_JAM		= 6;

		// 2005/11（新規）
		public const int UPD_DISABLE = 0;
		public const int UPD_ENABLE  = 1;

		// バークリップ印刷：用紙厚
		public const int UPD_PAPER_58   = 0;
		public const int UPD_PAPER_60   = 1;
		public const int UPD_PAPER_80   = 2;
		public const int UPD_PAPER_83   = 3;
		public const int UPD_PAPER_112  = 4;
		//詳細用紙設定
		public const int UPD_DENSITY_60   = 0;
		public const int UPD_DENSITY_80   = 1;
		public const int UPD_DENSITY_100  = 2;
		public const int UPD_DENSITY_120  = 3;
		public const int UPD_DENSITY_140  = 4;
		public const int UPD_DENSITY_160  = 5;

		// イベント定義（ドライバで実行する処理）
		public const int MACRO_MAX					= 12;
		/// <summary>
		/// Macro indexes run 0 to 10. MACRO_MAX is a separate constant set to 12 and is not
		/// computed from them.
		/// </summary>
		public const int UPD_MACRO_FEED				= 0;
		public const int UPD_MACRO_BACKFEED			= 1;
		public const int UPD_MACRO_FULLCUT			= 2;
		public const int UPD_MACRO_PARTIALCUT		= 3;
		public const int UPD_MACRO_DETECTION		= 4;
		public const int UPD_MACRO_REDETECTION		= 5;
		public const int UPD_MACRO_LEDBEZEL			= 6;
		public const int UPD_MACRO_LOGOPRINT		= 7;
		public const int UPD_MACRO_AMASSING_START	= 8;
		public const int UPD_MACRO_AMASSING_END		= 9;
		public const int UPD_MACRO_ANOTHER_CMD		= 10;		// 遠隔印刷　gw like


	}
}
