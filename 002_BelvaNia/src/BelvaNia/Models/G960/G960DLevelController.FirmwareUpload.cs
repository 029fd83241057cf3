/*
 * Picks firmware files from a folder whose header version differs from the version the device
 * reports, and uploads them one at a time in priority order. Each file is sent as LD commands
 * carrying numbered pieces of at most 1464 bytes, followed by one LE command. ContinueFWUpload and
 * FinishFWUpload each build one command, add it to configurationQueue under a lock and signal
 * eventQueueAdded. The shared fwUpload dictionary drives both: its first entry is the file in
 * progress, and ChunkNumber 0 with a null buffer means all of that file's bytes are queued.
 * ExtractDeviceState separately parses an F0 status parameter into DeviceState and related fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DLib;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.IO;



namespace BelvaNia.Models.G960
{
    partial class G960DLevelController : DeviceControllerDLevelBase
    {
        #region FW Upgradation

        /// <summary>
        /// A non-empty strFirmwareFolder is used as given. Otherwise unitSettings.FirmwarePath is
        /// used only if that folder exists and ds.Versions is not null; in any other case no folder
        /// is scanned and the method returns false. It returns true when at least one file was
        /// queued.
        /// </summary>
        private bool GetFirmwareFilesToUpdate(DeviceState ds, string strFirmwareFolder = null)
        {
            // fwUpload is rebuilt on every call, so entries left from an earlier scan are dropped.
            fwUpload = new Dictionary<string, UploadChunk>();

            string firmwareFolder = string.IsNullOrEmpty(strFirmwareFolder) ? (!string.IsNullOrEmpty(unitSettings.FirmwarePath) && Directory.Exists(unitSettings.FirmwarePath) && ds.Versions != null ? unitSettings.FirmwarePath : string.Empty) : strFirmwareFolder;

            if (!string.IsNullOrEmpty(firmwareFolder))
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(firmwareFolder);
                    // The extension test ignores case. Files with any other name fall through the
                    // switch and are not queued.
                    foreach (FileInfo file in di.GetFiles().Where(d => d.Extension.ToUpper().Equals(".PRG") || d.Extension.ToUpper().Equals(".DAT")).ToArray())
                    {
                        FWFileHeader fwFileHeader = new FWFileHeader();
                        VersionInfo vers = new VersionInfo();

                        switch (file.Name.ToUpper())
                        {
                            case "VGBRBOOT.PRG":
                                vers = FindVersion(ds, "BRU Boot");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                // For the three VGBR files only the header's Version bytes are
                                // compared. If they equal the device's version, the file is
                                // skipped.
                                if (Encoding.ASCII.GetString(fwFileHeader.Version).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 1 });
                                break;
                            case "VGBRMAIN.PRG":
                                vers = FindVersion(ds, "BRU Main");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                if (Encoding.ASCII.GetString(fwFileHeader.Version).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 2 });
                                break;
                            case "VGBRSUB.PRG":
                                vers = FindVersion(ds, "BRU Sub");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                if (Encoding.ASCII.GetString(fwFileHeader.Version).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 3 });
                                break;
                            case "BV_MAN.PRG":
                                vers = FindVersion(ds, "BV Main");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                // For BV files the compared text is the header's Version bytes
                                // followed directly by its Level bytes, upper-cased.
                                if (string.Format("{0}{1}", Encoding.ASCII.GetString(fwFileHeader.Version), Encoding.ASCII.GetString(fwFileHeader.Level)).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 4 });
                                break;
                            case "BV_SUB.PRG":
                                vers = FindVersion(ds, "BV Sub");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                if (string.Format("{0}{1}", Encoding.ASCII.GetString(fwFileHeader.Version), Encoding.ASCII.GetString(fwFileHeader.Level)).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 5 });
                                break;
                            case "BV_EX1.DAT":
                                vers = FindVersion(ds, "BV Ext1");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                if (string.Format("{0}{1}", Encoding.ASCII.GetString(fwFileHeader.Version), Encoding.ASCII.GetString(fwFileHeader.Level)).ToUpper().Equals(vers.Version))
                                    continue;
                                fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 6 });
                                break;
                            case "BV_EX2.DAT":
                                vers = FindVersion(ds, "BV Ext2");
                                fwFileHeader = GetFWFileHeader(file.FullName);
                                // The test is inverted here so that the file is added only when
                                // the versions differ, which has the same effect as the continue
                                // form above.
                                if (!string.Format("{0}{1}", Encoding.ASCII.GetString(fwFileHeader.Version), Encoding.ASCII.GetString(fwFileHeader.Level)).ToUpper().Equals(vers.Version))
                                    fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 7 });
                                break;
                        }
                    }

                    // Sorting by Priority puts the lowest number first, which is the entry that
                    // ContinueFWUpload and FinishFWUpload take with ElementAt(0).
                    fwUpload = fwUpload.OrderBy(u => u.Value.Priority).ToDictionary(p => p.Key, p => p.Value);

                    // This is true only when both groups are present: priorities 1 to 3 (VGBR
                    // files) and 4 to 7 (BV files). For example, VGBRMAIN plus BV_SUB gives true,
                    // while BV files alone give false.
                    blIDCallRequired = fwUpload.Where(u => u.Value.Priority > 3).Count() > 0 && fwUpload.Where(u => u.Value.Priority < 4).Count() > 0 ? true : false;
                }
                catch { }
            }

            // If an exception stops the scan partway, the files added before it stay queued and
            // count toward the result.
            return fwUpload.Count > 0;
        }

        private VersionInfo FindVersion(DeviceState ds, string name)
        {
            // This returns the first entry whose Name matches exactly, or null when there is no
            // match. When Versions is null, it returns a new, empty VersionInfo instead.
            return ds.Versions != null ? ds.Versions.FirstOrDefault(v => v.Name.Equals(name)) : new VersionInfo();
        }

        private FWFileHeader GetFWFileHeader(string strFileName)
        {
            // Only the first Marshal.SizeOf(FWFileHeader) bytes are read, and they are mapped onto
            // the structure.
            int size = Marshal.SizeOf(typeof(FWFileHeader));
            // FileShare.ReadWrite lets the file open even while another process has it open for
            // writing.
            FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            byte[] bytes = br.ReadBytes(size);
            br.Close();
            fs.Close();

            return Utilities.BytesToStructure<FWFileHeader>(bytes, 0);
        }

        private byte[] GetFWFileBytes(string strFileName)
        {
            byte[] bytes = null;
            FileStream fs = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fs);
            // The whole file, header included, becomes the upload buffer. The int cast limits this
            // to files under 2 GB.
            bytes = br.ReadBytes((int)fs.Length);
            br.Close();
            fs.Close();
            return bytes;
        }

        void StartFWUpload()
        {
            // The flag is set before SendRTCommand runs, so it is already true while that command
            // is sent.
            blUploadingFW = true;

            SendRTCommand();
        }

        void ContinueFWUpload()
        {
            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.LD.ToString());
            DLib.DParameter param = command.requestParams["H0"];
            // This always works on the first entry, so fwUpload must not be empty here.
            var chunk = fwUpload.ElementAt(0);
            // The bytes are reversed before being read back, which stores the number in the
            // opposite byte order. On a little-endian host with a four-byte chunk number, chunk 1
            // becomes 01 00 00 00, reversed to 00 00 00 01, which reads back as 0x01000000.
            byte[] arrChunk = BitConverter.GetBytes(chunk.Value.ChunkNumber);
            Array.Reverse(arrChunk);
            param.Elements[(uint)1].Value = BitConverter.ToUInt32(arrChunk, 0);
            // The file name is padded with spaces to 12 characters; for example, "BV_MAN.PRG" gets
            // two trailing spaces.
            param.Elements[(uint)2].Value = chunk.Key.PadRight(12);

            // Each LD command carries at most 1464 bytes. A 3000-byte file goes out as 1464, 1464
            // and 72 bytes.
            int l = chunk.Value.Buffer.Length >= 1464 ? 1464 : chunk.Value.Buffer.Length;
            byte[] data = new byte[l];
            Buffer.BlockCopy(chunk.Value.Buffer, 0, data, 0, l);
            param.Elements[(uint)3].Value = data;
            command.requestParams["H0"] = param;
            queue.Add(new CommandQueueEntry(KnownCommands.LD, command));

            int i = chunk.Value.Buffer.Length;
            // When the rest of the file fit in this piece, the entry is marked finished with
            // ChunkNumber 0 and a null buffer. Calling ContinueFWUpload again for this entry would
            // then use the null buffer.
            if (i.Equals(l))
                fwUpload[chunk.Key] = new UploadChunk { ChunkNumber = 0, Buffer = null, Priority = chunk.Value.Priority };
            else
            {
                // Otherwise the unsent tail becomes the new buffer and the chunk number rises by
                // one. For a 3000-byte file, 1536 bytes remain after chunk 1, stored as chunk 2.
                byte[] remBytes = new byte[chunk.Value.Buffer.Length - l];
                Buffer.BlockCopy(chunk.Value.Buffer, l, remBytes, 0, remBytes.Length);
                fwUpload[chunk.Key] = new UploadChunk
                {
                    ChunkNumber = chunk.Value.ChunkNumber + 1,
                    Buffer = remBytes,
                    Priority = chunk.Value.Priority
                };
            }

            // The queue is locked on itself here, just as in FinishFWUpload. eventQueueAdded is
            // set only after the entry has been added.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, queue));

            eventQueueAdded.Set();
        }

        void FinishFWUpload()
        {
            var chunk = fwUpload.ElementAt(0);
            List<CommandQueueEntry> queue = new List<CommandQueueEntry>();
            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.LE.ToString());
            DLib.DParameter param = command.requestParams["H0"];
            // LE carries only the file name, which is not padded here as it is in LD. The data
            // element 3 is removed.
            param.Elements[(uint)2].Value = chunk.Key;
            param.Elements.Remove((uint)3);
            command.requestParams["H0"] = param;
            queue.Add(new CommandQueueEntry(KnownCommands.LE, command));

            // Removing the entry moves the next file to the front for the next ElementAt(0).
            fwUpload.Remove(chunk.Key);

            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, queue));

            eventQueueAdded.Set();
        }

        #endregion


        /// <summary>
        /// The F0 parameter is read only if present. Any exception during parsing leaves the fields
        /// already set and skips the rest.
        /// </summary>
        private void ExtractDeviceState(Dictionary<string, DLib.DParameter> parameters, DLib.DLibError err, ref DeviceState ds)
        {
            if (parameters != null && parameters.ContainsKey("F0"))
            {
                try
                {
                    DLib.DParameter p0 = parameters["F0"];

                    // "N" in element 1 means Normal; any other value means Abnormal.
                    if (p0.Elements[(uint)1].Value.ToString().Equals("N"))
                        ds.Status.Status = DeviceComponentStatus.Normal.ToString();
                    else
                        ds.Status.Status = DeviceComponentStatus.Abnormal.ToString();

                    ds.Status.HWError = GetErrorCode(p0);
                    // Element 18 is kept raw in ioPortReading and is also decoded together with
                    // elements 17 and 9 and the sensor level values.
                    ioPortReading = (byte[])p0.Elements[(uint)18].Value;
                    SensorMaintenanceEntry sme = unitMaintenance.DecodeSensorData((byte[])p0.Elements[(uint)18].Value, (byte[])p0.Elements[(uint)17].Value, sensorlLevelValue.ToArray(), (byte[])p0.Elements[(uint)9].Value, null);
                    ds.Status.Sensors = sme.SensorInfos;
                    f0UnitState = p0;
                    maintRequired = (byte[])p0.Elements[(uint)17].Value;

                    // The event is signalled after f0UnitState and maintRequired are updated, so a
                    // waiter sees the new values.
                    if (eventUnitStateAvailable != null)
                        eventUnitStateAvailable.Set();

                    byte[] arrSysSetStat = (byte[])p0.Elements[(uint)9].Value;

                    // Bit 0x40 of element 9's first byte sets both slot states: for example, 0x41
                    // gives Ready and 0x01 gives NotReady.
                    ds.Status.InputSlotState = ds.Status.OutputSlotState = ((arrSysSetStat[0] & 0x40) > 0 ? SlotState.Ready : SlotState.NotReady);

                    // Byte 4 of element 13 is cast to ShutterState, and Jammed is reported as
                    // Unknown for both shutters.
                    ShutterState ss = (ShutterState)(byte)((byte[])p0.Elements[(uint)13].Value)[4];
                    ds.Status.InputShutterState = ds.Status.OutputShutterState = ss == ShutterState.Jammed ? ShutterState.Unknown : ss;
                    // This must run before blExtractLog is overwritten, because it compares the
                    // previous flag with the new one taken from byte 3 of element 11.
                    blLogExtracted = (blExtractLog == Convert.ToBoolean(((byte[])p0.Elements[(uint)11].Value)[3]));
                    blExtractLog = ((byte[])p0.Elements[(uint)11].Value)[3] == 1;
                }
                catch { }
            }

            // This runs even without F0. Only the first nonzero error is kept, because usErrorCode
            // is set only while it is still 0.
            if (err.Error != 0 && usErrorCode == 0)
                usErrorCode = (ushort)err.Error;
        }
    }
}
