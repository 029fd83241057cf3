/*
 * Recovers a detailed device error for a failed XFS call by scanning the service's binary trace
 * logs, then raises the error event. Both NotifyError overloads call GetServiceErrorCode to fill
 * the shared strLastError and usLastError from the log, add the call-result name, and raise the
 * event with those two fields. GetServiceErrorCode reads matching log files newest first, finds an
 * entry stamped near the error time, follows its output packet to the error packet after it, and
 * parses a hex code from that packet's text. Exceptions during the lookup are swallowed, so the
 * event is still raised with whatever was collected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Globalization;

namespace BelvaNia {
    /// <summary>
    /// XFS特有的デバイス基本クラス
    /// </summary>
    internal abstract partial class DeviceControllerXFSBase : DeviceControllerBase {
        #region ローカルメソッド定義
        /// <summary>
        /// ログファイルからサーバエラー情報を取り出す。
        /// </summary>
        /// <param name="strServiceType"></param>
        /// <param name="tsSystemTime"></param>
        protected void GetServiceErrorCode(string strServiceType, WFSImplementation.WFS.SYSTEMTIME tsSystemTime) {
            // Both fields are cleared first so a search that finds nothing leaves no code from an
            // earlier error; the empty catch at the end means a failing read or a malformed record
            // just ends the search.
            try {
                this.strLastError = string.Empty;
                this.usLastError = 0;
                // With no log path set, or a folder that doesn't exist, the method returns with
                // both fields empty.
                if(!string.IsNullOrEmpty(this.strLogPath)) {
                    DirectoryInfo diLogFolder = new DirectoryInfo(this.strLogPath);
                    if(diLogFolder.Exists) {
                        string strServiceErrorCode = string.Empty;
                        // EOR is the marker searched for after a failed output record; the error
                        // packet's header begins right after it.
                        byte[] EOR = new byte[] { 0x2F, 0x2F, 0x20 };
                        DateTime dtSearchDate = new DateTime();
                        var culture = new CultureInfo("en-US");
                        DateTime dtNow = DateTime.Now;

                        // A zero year means the timestamp was never filled in, as with a default
                        // SYSTEMTIME, so the current local time is used as the error time.
                        if(tsSystemTime.wYear != 0) {
                            dtNow = new DateTime(tsSystemTime.wYear, tsSystemTime.wMonth, tsSystemTime.wDay, tsSystemTime.wHour, tsSystemTime.wMinute, tsSystemTime.wSecond, tsSystemTime.wMilliseconds, DateTimeKind.Local);
                        }

                        // Only the date part (four-digit year, two-digit month and day, slash
                        // separated) is matched byte by byte; the time of day is compared after
                        // parsing.
                        var tsSearchString = Encoding.ASCII.GetBytes(string.Format("{0:D4}/{1:D2}/{2:D2}", dtNow.Year, dtNow.Month, dtNow.Day));

                        // ログ形式が異なるため、DLL毎に分ける
                        strServiceErrorCode = string.Format("{0}BinaryTrace*.log", strServiceType);

                        // ・ファイル名:[Service Type] BinaryTraceYYYYMMDD-B.log　…1ストリーム1ファイル。ファイル名はその実行ストリームに記録時の日時による命名
                        FileInfo[] fiLogFileList = diLogFolder.GetFiles(strServiceErrorCode).OrderByDescending(r => r.LastWriteTimeUtc).ToArray();

                        // 最新ログファイルから検索
                        foreach(FileInfo fiElement in fiLogFileList) {
                            // Set once an error code is parsed; it ends both the byte scan and the
                            // file loop.
                            bool blHitFlag = false;
                            int iFileSize = (int)fiElement.Length;
                            byte[] bLogFromFile = new byte[iFileSize];
                            // Each file is read whole into memory; FileShare.ReadWrite lets it be
                            // opened while another process still holds it open for writing.
                            BinaryReader srFile = new BinaryReader(new FileStream(fiElement.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

                            srFile.Read(bLogFromFile, 0, iFileSize);
                            srFile.Close();

                            // ファイルの先頭から順に読み込み
                            for(int iLogIndex = 0; iLogIndex < iFileSize - tsSearchString.Length; iLogIndex++) {
                                byte[] bCheckString = new byte[tsSearchString.Length];

                                Buffer.BlockCopy(bLogFromFile, iLogIndex, bCheckString, 0, tsSearchString.Length);

                                // Only where the date bytes match are the 23 bytes from that
                                // offset parsed as a full date-time with en-US rules.
                                if(bCheckString.SequenceEqual(tsSearchString)
                                    && DateTime.TryParse(Encoding.ASCII.GetString(bLogFromFile, iLogIndex, 23), culture, DateTimeStyles.None, out dtSearchDate)) {

                                    // エラー発生時刻とログヘッダを比較し、0.5秒の誤差範囲内なら処理
                                    double dblDiffMilSec = (dtSearchDate - dtNow).TotalMilliseconds;

                                    // Entries from 999 ms before to 500 ms after the error time
                                    // are examined: for an error at 10:00:00.200, an entry at
                                    // 09:59:59.500 gives -700 and is read, while one at
                                    // 10:00:00.800 gives +600 and stops this file.
                                    if(dblDiffMilSec <= 500 && dblDiffMilSec >= -999 && iLogIndex + 69 < iFileSize) {
                                        // If the packet header would run past the end of the
                                        // buffer, the scan moves on to the next byte instead.
                                        if (iLogIndex + Marshal.SizeOf(typeof(PACKET_HEADER)) >= iFileSize) {
                                                continue;
                                            }
                                        PACKET_HEADER sPacketHeader = Utilities.BytesToStructure<PACKET_HEADER>(bLogFromFile, iLogIndex);
                                        iLogIndex += Marshal.SizeOf(typeof(PACKET_HEADER));     // 0x2F2F2020まで移動
                                        PacketType ePacketType = (PacketType)sPacketHeader.sPacketType;

                                        // Only output packets with room for a full result record
                                        // are examined; for other packets the scan resumes after
                                        // the header, since the index has already moved past it.
                                        if(ePacketType == PacketType.Out && iLogIndex + Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING)) < iFileSize) {
                                            byte[] bWfsResultInfoByte = new byte[Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING))];

                                            Buffer.BlockCopy(bLogFromFile, iLogIndex, bWfsResultInfoByte, 0, Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING)));

                                            LOG_FILE_INFO_STOP_LEADING sOutFormat = Utilities.BytesToStructure<LOG_FILE_INFO_STOP_LEADING>(bWfsResultInfoByte, 0);

                                            // Entry type 7 with an info command, or 8 with an
                                            // execute command, qualifies; the info checks also
                                            // require the matching service name, while the execute
                                            // checks accept a CIM or CDM execute code for either
                                            // service.
                                            if(sOutFormat.sEntryType == 7 && strServiceType.Equals("CIM") && Enum.IsDefined(typeof(WFSImplementation.WFSCIM.CIMInfoCommands), (int)sOutFormat.wfsResult.dwCommandCode)
                                                || sOutFormat.sEntryType == 8 && Enum.IsDefined(typeof(WFSImplementation.WFSCIM.CIMExecuteCommands), (int)sOutFormat.wfsResult.dwCommandCode)
                                                || sOutFormat.sEntryType == 7 && strServiceType.Equals("CDM") && Enum.IsDefined(typeof(WFSImplementation.WFSCDM.CDMInfoCommands), (int)sOutFormat.wfsResult.dwCommandCode)
                                                || sOutFormat.sEntryType == 8 && Enum.IsDefined(typeof(WFSImplementation.WFSCDM.CDMExecuteCommands), (int)sOutFormat.wfsResult.dwCommandCode)) {

                                                // A successful result needs no lookup, so scanning
                                                // continues from after this header.
                                                if(sOutFormat.wfsResult.hResult != (int)WFSImplementation.WFS.WFS_CALL_ERROR.WFS_SUCCESS) {
                                                    bCheckString = new byte[EOR.Length];
                                                    // The rest of the record is skipped: uiDataSize less
                                                    // the WFSRESULT size and 8 more bytes is added past
                                                    // the fixed leading block, so uiDataSize 100 with a
                                                    // 40-byte WFSRESULT skips 52 bytes.
                                                    int iDataSize = (int)sOutFormat.uiDataSize;
                                                    iDataSize -= Marshal.SizeOf<WFSImplementation.WFS.WFSRESULT>(sOutFormat.wfsResult);
                                                    iDataSize -= 8;
                                                    iLogIndex += Marshal.SizeOf(typeof(LOG_FILE_INFO_STOP_LEADING)) + iDataSize;
                                                    // At most the next 20 offsets are searched, stopping
                                                    // early so the marker plus 18 more bytes still fit
                                                    // in the buffer.
                                                    for(int iWork = iLogIndex; iWork < iLogIndex + 20 && iWork < iFileSize - (EOR.Length + 18); iWork++) {
                                                        Buffer.BlockCopy(bLogFromFile, iWork, bCheckString, 0, EOR.Length);
                                                        if(bCheckString.SequenceEqual(EOR)) {
                                                            iLogIndex = iWork + EOR.Length;
                                                            byte[] bLogHeaderByte = new byte[Marshal.SizeOf(typeof(LOG_FILE_ERROR_LEADING))];
                                                            Buffer.BlockCopy(bLogFromFile, iLogIndex, bLogHeaderByte, 0, Marshal.SizeOf(typeof(LOG_FILE_ERROR_LEADING)));
                                                            LOG_FILE_ERROR_LEADING slogHeader18 = Utilities.BytesToStructure<LOG_FILE_ERROR_LEADING>(bLogHeaderByte, 0);
                                                            // Only packet type 4 is read as an error packet;
                                                            // anything else abandons the marker search and the
                                                            // date scan resumes from the current index.
                                                            if (slogHeader18.pHeader.sPacketType != 4) {
                                                                break;
                                                            }
                                                            // 一応固定長の間移動して内部のデータ取得
                                                            iLogIndex += Marshal.SizeOf(typeof(LOG_FILE_ERROR_LEADING));

                                                            // The payload length comes from the error header; if
                                                            // it runs past the end of the file the copy throws
                                                            // and the catch ends the search.
                                                            byte[] bErrorCode = new byte[slogHeader18.uiDataSize];
                                                            Buffer.BlockCopy(bLogFromFile, iLogIndex, bErrorCode, 0, (int)slogHeader18.uiDataSize);

                                                            string strCheckCommand = Encoding.ASCII.GetString(bErrorCode.Take(2).ToArray());
                                                            if (knownCommands.Contains(strCheckCommand)) {
                                                                strLastError = Encoding.ASCII.GetString(bErrorCode).ToUpper();
                                                                // For a recognized two-character prefix the code is
                                                                // the four hex characters after it, so a payload
                                                                // AB12F3 with AB known gives 0x12F3 (4851); non-hex
                                                                // text makes the conversion throw, leaving
                                                                // strLastError set and usLastError zero.
                                                                usLastError = Convert.ToUInt16(strLastError.Substring(2, 4), 16);
                                                                blHitFlag = true;
                                                                break;
                                                            } else {
                                                                if (model == SupportedModel.F56_F53_SP) {
                                                                    // コマンド + エラーコード@xxxxx型
                                                                    strLastError = Encoding.ASCII.GetString(bErrorCode).ToUpper();
                                                                    // For this model an unrecognized prefix means the
                                                                    // code opens the text, so the first four characters
                                                                    // are parsed as hex.
                                                                    usLastError = Convert.ToUInt16(strLastError.Substring(0, 4), 16);
                                                                    blHitFlag = true;
                                                                    break; 
                                                                }
                                                                // Other models get no code from this packet; the
                                                                // marker search stops and the date scan continues.
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // A hit ends the byte scan, and the check below then ends
                                        // the file loop, so only the first qualifying error is
                                        // used.
                                        if(blHitFlag) {
                                            break;
                                        }
                                    } else if(dblDiffMilSec > 500) {
                                        // A dated entry more than 500 ms after the error time
                                        // stops the scan of this file and moves on to the next
                                        // file in newest-first order.
                                        break;
                                    }
                                }
                            }
                            if(blHitFlag) {
                                break;
                            }
                        }
                    }
                }
            } catch { 
            }
        }

        /// <summary>
        /// XFSサーバからのエラー情報に変換し、OccurredErrorイベントの引数用にデータ整形
        /// </summary>
        /// <param name="strService"></param>
        /// <param name="wResult"></param>
        protected void NotifyError(string strService, WFSImplementation.WFS.WFSRESULT wResult = new WFSImplementation.WFS.WFSRESULT()) {

            strLastError = string.Empty;

            // The lookup uses the result's own timestamp to find the log entry; the default
            // argument has a zero year, so the current time is used.
            try {
                // サーバ情報エラー取得
                GetServiceErrorCode(strService, wResult.tsTimestamp);

                // コール戻り値取得
                if(Enum.IsDefined(typeof(WFSImplementation.WFS.WFS_CALL_ERROR), wResult.hResult)) {
                    // The call-result name is added only for values defined in WFS_CALL_ERROR,
                    // giving either the name alone or the log text, a space and the name.
                    strLastError = (strLastError.Equals(string.Empty)) ?
                        string.Format("{0}", (WFSImplementation.WFS.WFS_CALL_ERROR)wResult.hResult) : string.Format("{0} {1}", strLastError, (WFSImplementation.WFS.WFS_CALL_ERROR)wResult.hResult);
                }
            } catch {
            }

            // エラーイベント発生
            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
        }

        /// <summary>
        /// コール結果からエラー情報に変換し、OccurredErrorイベントの引数用にデータ整形
        /// </summary>
        protected void NotifyError(string strService, int iCallResult) {

            strLastError = string.Empty;

            // A default WFSRESULT supplies a zero-year timestamp, so the log is searched around
            // the current time.
            try {
                // サーバ情報エラー取得
                GetServiceErrorCode(strService, new WFSImplementation.WFS.WFSRESULT().tsTimestamp);
                
                // With no code from the log, the magnitude of the call result is used, so -14
                // gives 14; int.MinValue makes Math.Abs throw and the catch skips the text step.
                // Unlike the other overload, the enum cast below is not checked, so an undefined
                // value is formatted as its number.
                if (this.usLastError == 0) {
                    this.usLastError = (ushort)Math.Abs(iCallResult);
                }

                // コール戻り値取得
                strLastError = (strLastError.Equals(string.Empty)) ?
                    string.Format("{0}", (WFSImplementation.WFS.WFS_CALL_ERROR)iCallResult) : string.Format("{0} {1}", strLastError, (WFSImplementation.WFS.WFS_CALL_ERROR)iCallResult);
            } catch {
            }

            // エラーイベント発生
            InvokeErrorOccurredEvent(new ErrorOccurredEventArgs(usLastError, strLastError));
        }
        #endregion
    }
}
