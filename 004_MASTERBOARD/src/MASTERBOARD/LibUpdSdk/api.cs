/*
 * Provides static printer helpers: raw byte output, spooler status through Win32 calls, a flag
 * written to shared memory, and loading and saving a settings file at global.INIFILE_NAME. Each
 * line of that file starts with one of the global.ini_cmd prefixes: fourteen single-integer
 * entries, then four macro lists. SetDriverFormat and SetMacroData reread the whole file into the
 * static upd_api_* fields through GetAllData, replace one part, and rewrite every entry with
 * SetAllData. Those fields therefore form a scratch copy shared by all callers.
 */
using System;
using System.Runtime.Remoting;
using System.Threading;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Printing;

namespace MasterBoard.UpdSdk
{
    class api
    {
        /// <summary>
        /// Holds the driver-format values from the last GetAllData read; SetAllData writes them
        /// back verbatim.
        /// </summary>
        static UpdDriverFormat upd_api_df;
        /// <summary>
        /// Each macro list holds up to 16 values, and its _num field counts how many are valid. ds
        /// and de are func 0 and 1; js and je are func 2 and 3.
        /// </summary>
        static int[] upd_api_js_data = new int[16];
        static int upd_api_js_num;
        static int[] upd_api_je_data = new int[16];
        static int upd_api_je_num;
        static int[] upd_api_ds_data = new int[16];
        static int upd_api_ds_num;
        static int[] upd_api_de_data = new int[16];
        static int upd_api_de_num;

        public static int GetApiVersion() {
            return 203;
        }

        public static bool WriteRawData(string printer, byte[] pBytes, int dwCount)
        {
           return PrintData.SendBytesToPrinter(printer, pBytes, dwCount);
        }

        /// <summary>
        /// Opens the printer and fetches its level-2 info with a two-call size-then-fill pattern.
        /// It reduces that info to one code: -1 when attribute bit 1024 is set, otherwise the first
        /// of six status bits found set, otherwise 0. Returns false, leaving status unchanged, when
        /// the open or the second GetPrinter call fails.
        /// </summary>
        public static bool GetPrinterStatus(string printer, ref int status)
        {
            IntPtr hPrinter;
            DllWrapper.PRINTER_DEFAULTS defaults;
            bool retval;

            defaults.pDatatype = IntPtr.Zero;
            defaults.pDevMode = IntPtr.Zero;
            defaults.DesiredAccess = 983052;

            if (!DllWrapper.OpenPrinter(printer, out hPrinter, ref defaults))
                return false;

            IntPtr buffer = IntPtr.Zero;
            try
            {
                int cbNeeded;
                // The first call passes no buffer and only reports the size needed. A non-positive
                // size throws; the finally block still closes the printer, and the exception
                // reaches the caller.
                DllWrapper.GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out cbNeeded);
                if (cbNeeded <= 0)
                    throw new Exception("失敗しました。");

                // Sized from the first call and freed in finally. If the throw above happens
                // first, FreeHGlobal receives IntPtr.Zero and does nothing.
                buffer = Marshal.AllocHGlobal(cbNeeded);

                int DummyptrMain;
                if (DllWrapper.GetPrinter(hPrinter, 2, buffer, cbNeeded, out DummyptrMain) == false)
                {
                    retval = false;
                }
                else
                {
                    DllWrapper.PRINTER_INFO_2 pInfo = (DllWrapper.PRINTER_INFO_2)Marshal.PtrToStructure(buffer, typeof(DllWrapper.PRINTER_INFO_2));
                    if ((pInfo.Attributes & 1024u) != 0)
                    {
                        status = -1;
                    }
                    else
                    {
                        int stat = (int)pInfo.Status;

                        // Bits are tested in a fixed order and the first match wins. For example,
                        // a Status of 16 | 8 = 24 yields 2, not 6.
                        if ((stat & 4194304) != 0)
                            status = 1;
                        else if ((stat & 16) != 0)
                            status = 2;
                        else if ((stat & 64) != 0)
                            status = 3;
                        else if ((stat & 2048) != 0)
                            status = 4;
                        else if ((stat & 1048576) != 0)
                            status = 5;
                        else if ((stat & 8) != 0)
                            status = 6;
                        else
                            status = 0;
                    }

                    retval = true;
                }
            }
            finally
            {
                DllWrapper.ClosePrinter(hPrinter);
                Marshal.FreeHGlobal(buffer);
            }

            return retval;
        }

        /// <summary>
        /// Returns true only when the shared-memory block opens for writing and the value is
        /// written. All exceptions are swallowed into false.
        /// </summary>
        public static bool EnableLM() {
            SharedMemory sharedMemory = null;
            bool ret_val = false;
            try {
                sharedMemory = SharedMemory.Open("PrinterStatusManagerSharedMemory", SharedMemoryAccessMode.Write);
            } catch {
            }
            try {
                if (sharedMemory != null) {
                    sharedMemory.WriteInt32(0, 1);	// Enable
                    sharedMemory.Close();
                    ret_val = true;
                }
            } catch {
            }

            return ret_val;
        }

        /// <summary>
        /// Works like EnableLM but writes 2.
        /// </summary>
        public static bool DisableLM()
        {
            SharedMemory sharedMemory = null;
            bool ret_val = false;
            try
            {
                sharedMemory = SharedMemory.Open("PrinterStatusManagerSharedMemory", SharedMemoryAccessMode.Write);
            }
            catch
            {
            }
            try
            {
                if (sharedMemory != null)
                {
                    sharedMemory.WriteInt32(0, 2);	// Disable
                    sharedMemory.Close();
                    ret_val = true;
                }
            }
            catch
            {
            }

            return ret_val;
        }

        /// <summary>
        /// Reads the file line by line and finds the first ini_cmd prefix that starts each line.
        /// Prefixes 0 to 13 set the matching df field from the integer after the prefix; any other
        /// line is skipped. A field with no matching line keeps the value it had on entry. Returns
        /// true whenever it finishes; IO and parse failures throw instead.
        /// </summary>
        public static bool GetDriverFormat(string printer, ref UpdDriverFormat df)
        {
            string folder_name = PrintData.GetDriverFolder(printer);
            string ini_path = @global.INIFILE_NAME;

            // StreamReaderオブジェクトを作成
            System.IO.StreamReader sr = new System.IO.StreamReader(ini_path, Encoding.Default);

            // 内容を一行ずつ読み込む
            int num = 0;
            while (sr.EndOfStream == false)
            {
                string line = sr.ReadLine();

                int idx = 0;
                // Stops at the first prefix found at column 0, so a prefix that is the leading
                // part of a later one shadows it. When nothing matches, idx ends at the null
                // terminator's index, which no branch below handles.
                while (@global.ini_cmd[idx] != null)
                {
                    int n = line.IndexOf(@global.ini_cmd[idx]);
                    if (n == 0)
                        break;
                    idx++;
                }

                if (idx == 0)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    // The rest of the line is parsed whole, so any trailing non-numeric text makes
                    // Int32.Parse throw.
                    string st = line.Substring(cmd_len);
                    df.Initialize = Int32.Parse(st);
                }
                else if (idx == 1)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.PaperSetting = Int32.Parse(st);
                }
                else if (idx == 2)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.PaperWidth = Int32.Parse(st);
                }
                else if (idx == 3)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.ReversePrint = Int32.Parse(st);
                }
                else if (idx == 4)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Density = Int32.Parse(st);
                }
                else if (idx == 5)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Compress = Int32.Parse(st);
                }
                else if (idx == 6)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.WaterMark = Int32.Parse(st);
                }
                else if (idx == 7)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.E_journal = Int32.Parse(st);
                }
                else if (idx == 8)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Autores = Int32.Parse(st);
                }
                else if (idx == 9)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.First = Int32.Parse(st);
                }
                else if (idx == 10)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Remote = Int32.Parse(st);
                }
                else if (idx == 11)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Mail = Int32.Parse(st);
                }
                else if (idx == 12)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Timeout = Int32.Parse(st);
                }
                else if (idx == 13)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;
                    string st = line.Substring(cmd_len);
                    df.Mode = Int32.Parse(st);
                }

                num++;
            }
            sr.Close();
            return true;
        }

        /// <summary>
        /// Maps func 0 to 3 onto ini_cmd entries 14 to 17 and returns false for any other func. A
        /// matching line holds a count followed by that many comma-separated values: with prefix P,
        /// "P3,10,20,30" sets num to 3 and data[0..2] to 10, 20 and 30. data must hold at least num
        /// entries. The last matching line wins; with no match, num and data are unchanged.
        /// </summary>
        public static bool GetMacroData(string printer, int func, ref int num, ref int[] data)
        {
            string folder_name = PrintData.GetDriverFolder(printer);
            string ini_path = @global.INIFILE_NAME;

            int ini_cmd;

            if (func == 0)
            {
                ini_cmd = 14;
            }
            else if (func == 1)
            {
                ini_cmd = 15;
            }
            else if (func == 2)
            {
                ini_cmd = 16;
            }
            else if (func == 3)
            {
                ini_cmd = 17;
            }
            else
            {
                return false;
            }

            // StreamReaderオブジェクトを作成
            System.IO.StreamReader sr = new System.IO.StreamReader(ini_path, Encoding.Default);

            // 内容を一行ずつ読み込む
            int num1 = 0;
            while (sr.EndOfStream == false)
            {
                string line = sr.ReadLine();

                int idx = 0;
                while (@global.ini_cmd[idx] != null)
                {
                    int n = line.IndexOf(@global.ini_cmd[idx]);
                    if (n == 0)
                        break;
                    idx++;
                }

                if (idx == ini_cmd)
                {
                    int cmd_len = @global.ini_cmd[idx].Length;

                    int i;
                    // A non-digit, normally the comma, ends the count. An empty digit run, such as
                    // one starting with a sign, makes Int32.Parse throw.
                    for (i = cmd_len; i < line.Length; i++)
                    {
                        char ch = line[i];
                        if (Char.IsDigit(ch) == false)
                            break;
                    }
                    string st;
                    

                    st = line.Substring(cmd_len, i - cmd_len);
                    num = Int32.Parse(st);

                    // Skips the one separator character after the count. The same step after each
                    // value skips its comma.
                    cmd_len = i + 1;
                    for (i = 0; i < num; i++)
                    {
                        // idx now marks a character position, no longer a prefix index.
                        for (idx = cmd_len; idx < line.Length; idx++)
                        {
                            char ch = line[idx];
                            if (Char.IsDigit(ch) == false)
                                break;
                        }

                        st = line.Substring(cmd_len, idx - cmd_len);
                        data[i] = Int32.Parse(st);

                        cmd_len = idx + 1;
                    }
                }

                num1++;
            }
            sr.Close();

            return true;
        }

        /// <summary>
        /// Refreshes every static field: the format first, then funcs 0 to 3 into the ds, de, js
        /// and je fields. It always returns true.
        /// </summary>
        static bool GetAllData(string printer)
        {
            GetDriverFormat(printer, ref upd_api_df);
            GetMacroData(printer, 0, ref upd_api_ds_num, ref upd_api_ds_data);
            GetMacroData(printer, 1, ref upd_api_de_num, ref upd_api_de_data);
            GetMacroData(printer, 2, ref upd_api_js_num, ref upd_api_js_data);
            GetMacroData(printer, 3, ref upd_api_je_num, ref upd_api_je_data);
            return true;            
        }

        /// <summary>
        /// Overwrites the file with all eighteen entries. Entries 0 to 13 get one
        /// prefix-plus-integer line each. Entries 14 to 17 each get the prefix, the count and
        /// ",value" per item, which is the layout GetMacroData parses. It uses Encoding.Default,
        /// the same encoding the readers use.
        /// </summary>
        static bool SetAllData(string printer)
        {
            string folder_name = PrintData.GetDriverFolder(printer);
            string ini_path = @global.INIFILE_NAME;

            System.IO.StreamWriter sw = new System.IO.StreamWriter(ini_path, false, Encoding.Default);

            sw.WriteLine(@global.ini_cmd[0] + upd_api_df.Initialize.ToString());
            sw.WriteLine(@global.ini_cmd[1] + upd_api_df.PaperSetting.ToString());
            sw.WriteLine(@global.ini_cmd[2] + upd_api_df.PaperWidth.ToString());
            sw.WriteLine(@global.ini_cmd[3] + upd_api_df.ReversePrint.ToString());
            sw.WriteLine(@global.ini_cmd[4] + upd_api_df.Density.ToString());
            sw.WriteLine(@global.ini_cmd[5] + upd_api_df.Compress.ToString());
            sw.WriteLine(@global.ini_cmd[6] + upd_api_df.WaterMark.ToString());
            sw.WriteLine(@global.ini_cmd[7] + upd_api_df.E_journal.ToString());
            sw.WriteLine(@global.ini_cmd[8] + upd_api_df.Autores.ToString());
            sw.WriteLine(@global.ini_cmd[9] + upd_api_df.First.ToString());
            sw.WriteLine(@global.ini_cmd[10] + upd_api_df.Remote.ToString());
            sw.WriteLine(@global.ini_cmd[11] + upd_api_df.Mail.ToString());
            sw.WriteLine(@global.ini_cmd[12] + upd_api_df.Timeout.ToString());
            sw.WriteLine(@global.ini_cmd[13] + upd_api_df.Mode.ToString());
            sw.Write(@global.ini_cmd[14] + upd_api_ds_num.ToString());
            for (int i = 0; i < upd_api_ds_num; i++)
            {
                sw.Write("," + upd_api_ds_data[i].ToString());
            }
            sw.WriteLine("");
            sw.Write(@global.ini_cmd[15] + upd_api_de_num.ToString());
            for (int i = 0; i < upd_api_de_num; i++)
            {
                sw.Write("," + upd_api_de_data[i].ToString());
            }
            sw.WriteLine("");
            sw.Write(@global.ini_cmd[16] + upd_api_js_num.ToString());
            for (int i = 0; i < upd_api_js_num; i++)
            {
                sw.Write("," + upd_api_js_data[i].ToString());
            }
            sw.WriteLine("");
            sw.Write(@global.ini_cmd[17] + upd_api_je_num.ToString());
            for (int i = 0; i < upd_api_je_num; i++)
            {
                sw.Write("," + upd_api_je_data[i].ToString());
            }
            sw.WriteLine("");

            sw.Close();

            return true;
        }

        /// <summary>
        /// Read-modify-write: GetAllData loads the file so the macro lists survive, the fourteen
        /// format fields come from df, and SetAllData rewrites everything. df is not modified.
        /// </summary>
        public static bool SetDriverFormat(string printer, ref UpdDriverFormat df)
        {
            GetAllData(printer);

            upd_api_df.Initialize = df.Initialize;
            upd_api_df.PaperSetting = df.PaperSetting;
            upd_api_df.PaperWidth = df.PaperWidth;
            upd_api_df.ReversePrint = df.ReversePrint;
            upd_api_df.Density = df.Density;
            upd_api_df.Compress = df.Compress;
            upd_api_df.WaterMark = df.WaterMark;
            upd_api_df.E_journal = df.E_journal;
            upd_api_df.Autores = df.Autores;
            upd_api_df.First = df.First;
            upd_api_df.Remote = df.Remote;
            upd_api_df.Mail = df.Mail;
            upd_api_df.Timeout = df.Timeout;
            upd_api_df.Mode = df.Mode;

            SetAllData(printer);

            return true;
        }
        /// <summary>
        /// The same read-modify-write for the one list chosen by func. num must not exceed 16, the
        /// static array size, or the copy throws IndexOutOfRangeException. An unknown func returns
        /// false without writing the file, though the static fields have already been reloaded.
        /// </summary>
        public static bool SetMacroData(string printer, int func, int num, int[] data)
        {
            GetAllData(printer);
            if (func == 0)
            {
                upd_api_ds_num = num;
                for (int i = 0; i < num; i++)
                {
                    upd_api_ds_data[i] = data[i];
                }
            }
            else if (func == 1)
            {
                upd_api_de_num = num;
                for (int i = 0; i < num; i++)
                {
                    upd_api_de_data[i] = data[i];
                }
            }
            else if (func == 2)
            {
                upd_api_js_num = num;
                for (int i = 0; i < num; i++)
                {
                    upd_api_js_data[i] = data[i];
                }
            }
            else if (func == 3)
            {
                upd_api_je_num = num;
                for (int i = 0; i < num; i++)
                {
                    upd_api_je_data[i] = data[i];
                }
            }
            else
            {
                return false;
            }
            SetAllData(printer);
            return true;
        }
    }
}
