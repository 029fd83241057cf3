/*
 * Wraps Windows spooler calls, made through DllWrapper, that query printers and send raw output to
 * them. GetPrinterInfo opens a printer and reads its level-2 info with a sizing call followed by a
 * fetch call. CheckPrinterOnline and GetPortName both build on it and turn any exception into
 * false or null. SendBytesToPrinter runs the open, start-doc, start-page, write and end sequence,
 * and the file and string senders only build a byte array for it. ResetLM calls SetStatus,
 * CancelPrintJob and SendAutoResponse in that order, and GetDriverFolder stores the install
 * directory and ini path in the shared @global fields.
 */
namespace MasterBoard.UpdSdk
{
	using System;
	using System.Text;
	using System.Runtime.InteropServices;

	class PrintData
	{
		public static DllWrapper.PRINTER_INFO_2 GetPrinterInfo(string printerName)
		{
			// プリンターハンドル保存用
			IntPtr phPrinter = new IntPtr(0);

			// プリンター属性設定用
			DllWrapper.PRINTER_DEFAULTS pd = new DllWrapper.PRINTER_DEFAULTS();
			pd.pDatatype = IntPtr.Zero;
			pd.pDevMode = IntPtr.Zero;
			// Requests administer, use and limited-manage access; GetPrinterJobs and
			// SendBytesToPrinter open the printer with the same mask.
			pd.DesiredAccess = (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_ADMINISTER
				| (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_USE
				| (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_MANAGE_LIMITED;

			// プリンターを開く
			if (!DllWrapper.OpenPrinter(printerName, out phPrinter, ref pd))
			{
				// Thrown before the try block, so there is no handle or buffer to release yet.
				throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
			}

			// PRINTER_INFO_2を取得するために、必要なバッファ数を調べる。
			int buffSize;
			IntPtr buff = IntPtr.Zero;
			// Called with a null buffer and size 0, this call only reports the needed byte count
			// in buffSize; its boolean result is ignored.
			DllWrapper.GetPrinter(phPrinter, 2, IntPtr.Zero, 0, out buffSize);
			try 
			{
				// Thrown inside try so the finally still closes the handle; buff is still
				// IntPtr.Zero then, and freeing IntPtr.Zero does nothing.
				if (buffSize <= 0) { throw new Exception("失敗しました。"); }				// おきえない

				// 必要なbuffSizeがわかったので、バッファを確保する。
				buff = Marshal.AllocHGlobal(buffSize);

				// プリンタ情報を取得
				if (!DllWrapper.GetPrinter(phPrinter, 2, buff, buffSize, out buffSize))
				{
					throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
				}

				// プリンタ情報は構造体に変換し、関数の結果として返す。
				DllWrapper.PRINTER_INFO_2 pi2 = 
                        (DllWrapper.PRINTER_INFO_2)Marshal.PtrToStructure(buff, typeof(DllWrapper.PRINTER_INFO_2)); 
				// The conversion has to happen here, before the finally block frees buff.
				return pi2;
			}
			finally 
			{
				// Runs after the return value is built and after any throw inside try, so the
				// handle is closed and the buffer freed on every path past OpenPrinter.
				DllWrapper.ClosePrinter(phPrinter);
				Marshal.FreeHGlobal(buff);
			}
		}
		public static bool CheckPrinterOnline(string printer)
		{
			bool status = false;
			try 
			{
				// True only when the info was read and the WORK_OFFLINE bit 0x400 is clear. For
				// example, Attributes 0x0440 masks to 0x400, which is non-zero, so the result is
				// false.
				status = 
					((GetPrinterInfo(printer).Attributes & (uint)int_define.PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0)
					? false : true;
			}
			catch (Exception)
			{
			}
			// Stays false when GetPrinterInfo threw, so a printer that cannot be opened or queried
			// reads as offline.
			return status;
		}
		public static string GetPortName(string printer)
		{
			string name;
			try 
			{
				name = GetPrinterInfo(printer).pPortName;
			}
			catch (Exception)
			{
				// Null tells callers that the open or the query failed, whatever the exception
				// was.
				return null;	// 取得失敗
			}
			return name;
		}

		//
		// CollectStatus処理
		//
		public static bool GetStatus_Driver(string printer, ref uint status, ref uint type)
		{
			return true;
		}

		public static bool GetStatus_SK1(string name, ref uint status, ref uint type)
		{
			return true;
		}

		public static bool GetStatus_AL58(string name, ref uint status, ref uint type)
		{
			return true;
		}
		public static bool GetStatus_uTP(string name, ref uint status, ref uint type)
		{
			return true;
		}
		

		//
		// ポートに情報を設定
		//
		public static int SetStatus(string port, uint status, uint type)
		{
			// Zero means SetPort succeeded; otherwise the method returns the last Win32 error
			// code.
			int Win32Error = 0;
			IntPtr pPort = IntPtr.Zero;
			DllWrapper.PORT_INFO_3 pinfo = new DllWrapper.PORT_INFO_3();
			// The status argument goes into dwSeverity and the type argument into dwStatus.
			pinfo.dwSeverity = status;
			pinfo.dwStatus = type;
			pinfo.pszStatus = null;
			// The struct is copied into unmanaged memory because SetPort receives it as a pointer
			// to level-3 port info.
			pPort = Marshal.AllocHGlobal(Marshal.SizeOf(pinfo));
			Marshal.StructureToPtr(pinfo, pPort, false);
			if (!DllWrapper.SetPort(null, port, 3, pPort)) 
			{
				Win32Error = Marshal.GetLastWin32Error();
			}
			// Freed whether or not SetPort failed.
			Marshal.FreeHGlobal(pPort);

			return Win32Error;
		}

		/// <summary>
		/// Counts jobs in two EnumJobs calls, starting at job 0 and asking for up to 127 jobs at
		/// level 1. The first call only sizes the buffer, and the count comes from the second
		/// call's returned value.
		/// </summary>
		public static int GetPrinterJobs(string printer)
		{
			const int index = 0;
			const int jobcount = 127;
			const uint level = 1;

			DllWrapper.PRINTER_DEFAULTS pd = new DllWrapper.PRINTER_DEFAULTS();
			pd.pDatatype = IntPtr.Zero;
			pd.pDevMode = IntPtr.Zero;
			pd.DesiredAccess = (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_ADMINISTER
				| (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_USE
				| (uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_MANAGE_LIMITED;
			IntPtr phPrinter;

			DllWrapper.OpenPrinter(printer, out phPrinter, ref pd);
			
			int bytesneeded;
			int returned;
			DllWrapper.EnumJobs(phPrinter, index, jobcount, level, IntPtr.Zero, 0, out bytesneeded, out returned);

			IntPtr buff = Marshal.AllocHGlobal(bytesneeded);
			DllWrapper.EnumJobs(phPrinter, index, jobcount, level, buff, bytesneeded, out bytesneeded, out returned);
			// The job records are never read; only the count in returned is kept.
			Marshal.FreeHGlobal(buff);

			DllWrapper.ClosePrinter(phPrinter);

			return returned;
		}

		// RAWデータ送信サンプル
		// プリンタービュワーからプリンターにバイナリ データ送信。
		public static bool SendBytesToPrinter(string szPrinterName, byte[] pBytes, int dwCount)
		{
			int 		dwWritten       = 0;
			IntPtr      hPrinter        = new IntPtr(0);
			DllWrapper.DOCINFOA DocInfo         = new DllWrapper.DOCINFOA();
			bool        fSuccess        = false;
			DllWrapper.PRINTER_DEFAULTS pd = new DllWrapper.PRINTER_DEFAULTS();
			pd.pDatatype = IntPtr.Zero;
			pd.pDevMode = IntPtr.Zero;
			pd.DesiredAccess = 
				(uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_ADMINISTER |
				(uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_USE |
				(uint)DllWrapper.PrinterEnumFlags.PRINTER_ACCESS_MANAGE_LIMITED;				// 983040+12
				
			// Document name shown for this job in the print queue. With the RAW data type, the
			// bytes go to the printer as they are.
			DocInfo.pDocName = "VELNERIX RAW Document";	// ジョブ名
			DocInfo.pDataType = "RAW";					// "RAW": アプリケーションでフォーマット済みの形式

			// プリントジョブ開始通知
			if (DllWrapper.OpenPrinter(szPrinterName.Normalize(), out hPrinter, ref pd))
			{
				// プリントドキュメント開始通知
				if (DllWrapper.StartDocPrinter(hPrinter, 1, DocInfo))
				{
					// ページ開始通知
					if (DllWrapper.StartPagePrinter(hPrinter))
					{
						// プリンタへの書き込み
						fSuccess = DllWrapper.WritePrinter(hPrinter, pBytes, dwCount, out dwWritten);
						// Each end call sits inside the if of its matching start call, so a
						// failure at any stage closes only what was opened.
						DllWrapper.EndPagePrinter(hPrinter);
					}
					DllWrapper.EndDocPrinter(hPrinter);
				}
				DllWrapper.ClosePrinter(hPrinter);
			}
			// 結果チェック
			if (fSuccess == false) 
			{
				int err = Marshal.GetLastWin32Error();		// error to debug
			}
			// fSuccess holds the WritePrinter result and stays false if the open, start-doc or
			// start-page step failed.
			return (fSuccess);
		}

		//
		// RAWデータ送信サンプル
		// プリンタービュワーからプリンターにファイル送信する場合。
		public static bool SendFileToPrinter(string szPrinterName, string szFileName)
		{
			// The whole file is read into memory. Convert.ToInt32 throws OverflowException for
			// files longer than int.MaxValue bytes.
			System.IO.FileStream	fs = new System.IO.FileStream(szFileName, System.IO.FileMode.Open);
			System.IO.BinaryReader	br = new System.IO.BinaryReader(fs);
			Byte[] bytes	= new Byte[fs.Length];
			bool 		success = false;
			int 		nLength = Convert.ToInt32(fs.Length);
			
			// ファイルを読み込む
			bytes = br.ReadBytes( nLength );
			// Closing the BinaryReader also closes the underlying FileStream.
			br.Close();
			
			// プリンタへ送信
			success = SendBytesToPrinter(szPrinterName, bytes, bytes.Length);
			return success;
		}

		//
		// テキストデータ送信サンプル
		// プリンタービュワーからプリンターにバイナリ データ送信。
		public static bool SendStringToPrinter(string szPrinterName, string szString)
		{
			// 文字列をコンバーターでバイトに変換して 送れば出る。
			byte[] bytes = Encoding.Unicode.GetBytes(szString);
			// Encoding.Unicode writes UTF-16 little-endian with no byte order mark, two bytes per
			// BMP character, so "AB" becomes 4 bytes.
			return SendBytesToPrinter(szPrinterName, bytes, bytes.Length);
		}
		/// <summary>
		/// On entry i_size is the buffer capacity, and after a non-empty read it is the byte count
		/// received; i_dat must hold at least i_size bytes.
		/// </summary>
		public static bool ReadRawData(string prn_name, ref byte[] i_dat, ref int i_size)
		{// プリンターから送られたデータ(基本は書き込んだコマンドのリプライ)を取得する。
			bool bResult = false;

			int buffSize = i_size;
			IntPtr buff = Marshal.AllocHGlobal(buffSize);

			int lp_cnt = 0;
			for (lp_cnt = 0; lp_cnt < 1; lp_cnt++)
			{
				bResult = DllWrapper.ReadRawData(prn_name, buff, ref buffSize);
				// A successful read of zero bytes returns true but leaves i_dat and i_size
				// unchanged.
				if (bResult && (buffSize != 0))
				{
					Marshal.Copy(buff, i_dat, 0, buffSize);
					i_size = buffSize;
					break;}
			}

			Marshal.FreeHGlobal(buff);
			return bResult;
		}

		public static void ResetLM(string printer, string port, string type)
		{
			// Clears the port first, before jobs are cancelled. The Win32 error code that
			// SetStatus returns is discarded.
			SetStatus(port, define.UPD_STATUS_NORMAL, define.UPD_STATUS_NORMAL);		// clear status
			CancelPrintJob(printer );													// cancel print job
			SendAutoResponse( printer, type);											// Software initialization
		}

		public static void SendAutoResponse(string printer, string type)
		{
		}

		// 印刷ジョブ削除
		// スプール中(データ取り出し前)のデータだけ。
		public static void CancelPrintJob(string printer)
		{
			// Uses System.Printing instead of DllWrapper and cancels every job the queue lists at
			// the moment of the call.
			System.Printing.LocalPrintServer	server = new System.Printing.LocalPrintServer();
			System.Printing.PrintQueue			queue  = server.GetPrintQueue(printer);
			System.Printing.PrintJobInfoCollection	jobs  = queue.GetPrintJobInfoCollection();
			foreach (System.Printing.PrintSystemJobInfo job in jobs)
			{
				job.Cancel();
			}
		}

		// Registry から　ドライバフォルダの場所を取得する。
		public static string GetDriverFolder(string printer)
		{
			bool status = false;

			if(printer != null)
			{
				// -------------------
				//   SDKのインストール先を検索
				// -------------------
				Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
				// Opens the key under HKEY_LOCAL_MACHINE. A missing key falls through to the fixed
				// default directory below.
				regkey = regkey.OpenSubKey(int_define.API_REG_LOCATE);
				if(regkey != null)
				{
					@global.InstallDir = (string)regkey.GetValue(int_define.INSTALL_DIR);
					regkey.Close();
				} 
				else 
				{	//なければインストーラーのデフォルト値
					@global.InstallDir = "C:\\VelnerixDriver\\";
				}
				// -------------------------
				// iniファイルの場所を取得
				// -------------------------
				@global.INIFILE_NAME  = @global.InstallDir + printer + @"\" + int_define.INIFILE_BASE;
				status = true;
			}
			// A null printer returns null and leaves both @global fields as they were.
			return status ? @global.InstallDir + printer : null;
		}
	} // end of class PrintData
}
