// Stand-in for the Windows spooler API (winspool.drv) that the SK-1 SDK calls through DllWrapper, with the SK1 printer
// behind it: a printer is a file named like the printer in the spooler folder (setting KIOSK_SPOOLER, by default
// $TMPDIR/kiosk-spooler); the file holds the printer's state (normal, door_open, paper_end, near_end, paper_full,
// other_err, paper_jam, offline), which a run may change at any time. Raw data sent to it is appended to "<printer>.prn".
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MasterBoard.UpdSdk
{
	class DllWrapper
	{
		public static readonly string Folder = Environment.GetEnvironmentVariable("KIOSK_SPOOLER")
			?? Path.Combine(Path.GetTempPath(), "kiosk-spooler");

		const string PortName = "USB001";

		static readonly Dictionary<string, uint> States = new Dictionary<string, uint>
		{
			{ "normal", 0 },
			{ "door_open", int_define.PRINTER_STATUS_DOOR_OPEN },
			{ "paper_end", int_define.PRINTER_STATUS_PAPER_OUT },
			{ "near_end", int_define.PRINTER_STATUS_PAPER_PROBLEM },
			{ "paper_full", int_define.PRINTER_STATUS_OUTPUT_BIN_FULL },
			{ "other_err", int_define.PRINTER_STATUS_USER_INTERVENTION },
			{ "paper_jam", int_define.PRINTER_STATUS_PAPER_JAM },
			{ "offline", 0 }
		};

		static readonly Dictionary<IntPtr, string> Handles = new Dictionary<IntPtr, string>();
		static readonly Dictionary<IntPtr, FileStream> Documents = new Dictionary<IntPtr, FileStream>();
		static readonly Dictionary<string, PORT_INFO_3> Ports = new Dictionary<string, PORT_INFO_3>();
		static int lastHandle;

		public enum PrinterEnumFlags : uint
		{
			PRINTER_ACCESS_ADMINISTER = 0x00000004,
			PRINTER_ACCESS_USE = 0x00000008,
			PRINTER_ACCESS_MANAGE_LIMITED = 0x00000040
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public uint DesiredAccess;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PRINTER_INFO_2
		{
			[MarshalAs(UnmanagedType.LPStr)] public string pPortName;
			public uint Attributes;
			public uint Status;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct PORT_INFO_3
		{
			public uint dwStatus;
			[MarshalAs(UnmanagedType.LPStr)] public string pszStatus;
			public uint dwSeverity;
		}

		[StructLayout(LayoutKind.Sequential)]
		public class DOCINFOA
		{
			public string pDocName;
			public string pDataType;
		}

		static string PrinterFile(string printer) => Path.Combine(Folder, printer);

		public static bool OpenPrinter(string printer, out IntPtr hPrinter, ref PRINTER_DEFAULTS defaults)
		{
			hPrinter = IntPtr.Zero;
			if (printer == null || !File.Exists(PrinterFile(printer)))
				return false;
			lock (Handles)
				Handles[hPrinter = new IntPtr(++lastHandle)] = printer;
			return true;
		}

		public static bool ClosePrinter(IntPtr hPrinter)
		{
			EndDocPrinter(hPrinter);
			lock (Handles)
				return Handles.Remove(hPrinter);
		}

		public static bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int cbBuf, out int pcbNeeded)
		{
			string printer;
			lock (Handles)
				Handles.TryGetValue(hPrinter, out printer);
			var port = Encoding.ASCII.GetBytes(PortName + "\0");
			var size = Marshal.SizeOf(typeof(PRINTER_INFO_2));
			pcbNeeded = printer == null || dwLevel != 2 ? 0 : size + port.Length;
			if (pcbNeeded == 0 || cbBuf < pcbNeeded)
				return false;

			string state;
			try { state = File.ReadAllText(PrinterFile(printer)).Trim(); }
			catch (IOException) { return false; }
			if (!States.ContainsKey(state))
				return false;

			Marshal.Copy(port, 0, pPrinter + size, port.Length);
			Marshal.WriteIntPtr(pPrinter + (int)Marshal.OffsetOf(typeof(PRINTER_INFO_2), "pPortName"), pPrinter + size);
			Marshal.WriteInt32(pPrinter + (int)Marshal.OffsetOf(typeof(PRINTER_INFO_2), "Attributes"),
				state == "offline" ? int_define.PRINTER_ATTRIBUTE_WORK_OFFLINE : 0);
			Marshal.WriteInt32(pPrinter + (int)Marshal.OffsetOf(typeof(PRINTER_INFO_2), "Status"), (int)States[state]);
			return true;
		}

		public static bool StartDocPrinter(IntPtr hPrinter, int level, DOCINFOA di)
		{
			lock (Handles)
			{
				if (!Handles.ContainsKey(hPrinter) || Documents.ContainsKey(hPrinter))
					return false;
				Documents[hPrinter] = new FileStream(PrinterFile(Handles[hPrinter]) + ".prn", FileMode.Append);
				return true;
			}
		}

		public static bool StartPagePrinter(IntPtr hPrinter)
		{
			lock (Handles)
				return Documents.ContainsKey(hPrinter);
		}

		public static bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten)
		{
			dwWritten = 0;
			lock (Handles)
			{
				if (!Documents.ContainsKey(hPrinter))
					return false;
				Documents[hPrinter].Write(pBytes, 0, dwCount);
				dwWritten = dwCount;
				return true;
			}
		}

		public static bool EndPagePrinter(IntPtr hPrinter) => StartPagePrinter(hPrinter);

		public static bool EndDocPrinter(IntPtr hPrinter)
		{
			lock (Handles)
			{
				if (!Documents.ContainsKey(hPrinter))
					return false;
				Documents[hPrinter].Close();
				return Documents.Remove(hPrinter);
			}
		}

		// Level 1 jobs of the printer: the documents still open on it.
		public static bool EnumJobs(IntPtr hPrinter, int FirstJob, int NoJobs, uint Level, IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned)
		{
			pcbNeeded = 0;
			pcReturned = 0;
			lock (Handles)
			{
				if (!Handles.ContainsKey(hPrinter))
					return false;
				foreach (var document in Documents.Keys)
					if (Handles[document] == Handles[hPrinter])
						pcReturned++;
			}
			pcReturned = Math.Max(0, Math.Min(pcReturned - FirstJob, NoJobs));
			return true;
		}

		public static bool SetPort(string pName, string pPortName, uint dwLevel, IntPtr pPortInfo)
		{
			if (dwLevel != 3 || pPortName != PortName)
				return false;
			lock (Ports)
				Ports[pPortName] = (PORT_INFO_3)Marshal.PtrToStructure(pPortInfo, typeof(PORT_INFO_3));
			return true;
		}

		// The SK1 sends no reply data of its own: nothing is read.
		public static bool ReadRawData(string printer, IntPtr buffer, ref int size)
		{
			size = 0;
			return File.Exists(PrinterFile(printer));
		}
	}
}
