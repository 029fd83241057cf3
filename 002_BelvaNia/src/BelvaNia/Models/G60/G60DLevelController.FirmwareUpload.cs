/*
 * Finds firmware files in a folder whose header versions differ from what the device reports,
 * queues them in fwUpload by priority, and sends them to the device in chunks of up to 1024 bytes.
 * GetFirmwareFilesToUpdate fills fwUpload; ContinueFWUpload sends one LD chunk for the first entry
 * and stores the rest of that entry's buffer; FinishFWUpload sends LE and drops that entry. Both
 * sending methods add to configurationQueue under its lock and then signal eventQueueAdded.
 * ExtractDeviceState decodes the F0 status parameter into DeviceState fields and sensor data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Messaging;
using DLib;

namespace BelvaNia.Models.G60
{
    partial class G60DLevelController : DeviceControllerDLevelBase
    {
        #region FW Upload Methods
        /// <summary>
        /// Returns true when at least one file is queued. Any exception thrown while a single file
        /// is handled is swallowed, so that file is skipped and the scan moves on.
        /// </summary>
        private Boolean GetFirmwareFilesToUpdate(DeviceState ds, String strFirmwareFolder = null)
        {
            // The dictionary is replaced on every call, so entries from an earlier scan never
            // carry over.
            fwUpload = new Dictionary<string, UploadChunk>();

            // An explicit folder always wins. Otherwise the configured FirmwarePath is used only
            // if it exists and the device has reported Versions. In any other case the folder is
            // empty, nothing is scanned, and the method returns false.
            String fwFolder = string.IsNullOrEmpty(strFirmwareFolder) ? (!string.IsNullOrEmpty(unitSettings.FirmwarePath) && Directory.Exists(unitSettings.FirmwarePath) && ds.Versions != null ? unitSettings.FirmwarePath : string.Empty) : strFirmwareFolder;

            if (!String.IsNullOrEmpty(fwFolder))
            {
                try
                {
                    DirectoryInfo di = new DirectoryInfo(fwFolder);

                    VersionInfo vi = new VersionInfo();
                    FWFileHeader fwi = new FWFileHeader();

                    // Extensions are compared in upper case, so .prg and .Dat match as well.
                    foreach (FileInfo f in di.GetFiles().Where(d => d.Extension.ToUpper().Equals(".PRG") || d.Extension.ToUpper().Equals(".DAT")).ToArray())
                    {
                        try
                        {
                        switch (f.Name.ToUpper())
                        {
                            // Each known file name is tied to one version entry and one priority.
                            // A file is queued with its whole contents as chunk 1 only when its
                            // header version differs from the reported version.
                            case "G60BBOOT.PRG":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BRU Boot"));
                                fwi = GetFWFileHeader(f.FullName);
                                // Boot, main and sub files compare only the header Version bytes.
                                // The BV cases below compare Version followed by Level.
                                if (!Encoding.ASCII.GetString(fwi.Version).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 1 });
                                break;
                            case "G60BMAIN.PRG":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BRU Main"));
                                fwi = GetFWFileHeader(f.FullName);
                                if (!Encoding.ASCII.GetString(fwi.Version).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 2 });
                                break;
                            case "G60BSUB.PRG":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BRU Sub"));
                                fwi = GetFWFileHeader(f.FullName);
                                if (!Encoding.ASCII.GetString(fwi.Version).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 3 });
                                break;
                            case "07_BVMAN.PRG":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BV Main"));
                                fwi = GetFWFileHeader(f.FullName);
                                // The version and level strings are joined before comparing. For
                                // example, Version "0123" and Level "A" give "0123A", which must
                                // match the reported string exactly.
                                if (!String.Format("{0}{1}", Encoding.ASCII.GetString(fwi.Version), Encoding.ASCII.GetString(fwi.Level)).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 4 });
                                break;
                            case "07_BVSUB.PRG":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BV Sub"));
                                fwi = GetFWFileHeader(f.FullName);
                                if (!String.Format("{0}{1}", Encoding.ASCII.GetString(fwi.Version), Encoding.ASCII.GetString(fwi.Level)).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 5 });
                                break;
                            case "07_BVEX1.DAT":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BV Ext1"));
                                fwi = GetFWFileHeader(f.FullName);
                                if (!String.Format("{0}{1}", Encoding.ASCII.GetString(fwi.Version), Encoding.ASCII.GetString(fwi.Level)).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 6 });
                                break;
                            case "07_BVEX2.DAT":
                                vi = ds.Versions.FirstOrDefault(v => v.Name.Equals("BV Ext2"));
                                fwi = GetFWFileHeader(f.FullName);
                                if (!String.Format("{0}{1}", Encoding.ASCII.GetString(fwi.Version), Encoding.ASCII.GetString(fwi.Level)).ToUpper().Equals(vi.Version))
                                    fwUpload.Add(f.Name.ToUpper(), new UploadChunk() { ChunkNumber = 1, Buffer = GetFWFileBytes(f.FullName), Priority = 7 });
                                break;
                        }
                        }
                        catch { }
                    }

                    // Rebuilt from entries sorted by priority, because the upload methods always
                    // take ElementAt(0) as the file currently being sent.
                    fwUpload = fwUpload.OrderBy(u => u.Value.Priority).ToDictionary(u => u.Key, u => u.Value);

                    // True only when both groups are queued: priorities 1 to 3 (boot, main, sub)
                    // and 4 to 7 (BV files). Queuing only G60BMAIN and 07_BVSUB sets it; queuing
                    // only BV files does not.
                    blIDCallRequired = fwUpload.Where(u => u.Value.Priority > 3).Count() > 0 &&
                                       fwUpload.Where(u => u.Value.Priority < 4).Count() > 0;
                }
                catch { }
            }

            return fwUpload.Count > 0;
        }

        /// <summary>
        /// Reads exactly Marshal.SizeOf(FWFileHeader) bytes from the start of the file and maps
        /// them onto the structure.
        /// </summary>
        private FWFileHeader GetFWFileHeader(String strFileName)
        {
            Int32 fwHeaderSize = Marshal.SizeOf(typeof(FWFileHeader));

            FileStream fileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fileStream);

            Byte[] header = br.ReadBytes(fwHeaderSize);

            br.Close();
            fileStream.Close();

            return Utilities.BytesToStructure<FWFileHeader>(header, 0);
        }

        /// <summary>
        /// Returns the whole file, header included, and that is what gets uploaded.
        /// </summary>
        private Byte[] GetFWFileBytes(String strFileName)
        {
            Byte[] strBuffer = null;

            FileStream fileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader br = new BinaryReader(fileStream);

            strBuffer = br.ReadBytes((Int32)fileStream.Length);

            br.Close();
            fileStream.Close();

            return strBuffer;
        }

        #region Private Methods

        private void StartFWUpload()
        {
            SendRTCommand();
        }

        /// <summary>
        /// Sends the next chunk of the first queued file. With a 2500-byte buffer, chunks 1 and 2
        /// carry 1024 bytes each and chunk 3 carries 452 bytes. After chunk 3 the entry becomes
        /// ChunkNumber 0 with a null buffer.
        /// </summary>
        private void ContinueFWUpload()
        {
            List<CommandQueueEntry> configurationList = new List<CommandQueueEntry>();

            KeyValuePair<String, UploadChunk> fw = fwUpload.ElementAt(0);

            DParameter param = null;

            Byte[] bs = null;
            Int32 KBUpload = 0;
            Byte[] chunkBytes = null;

            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.LD.ToString());
            param = command.requestParams["H0"];

            // Reversing the bytes puts the chunk number in big-endian order. On a little-endian
            // host, chunk 1 is stored as 0x01000000.
            bs = BitConverter.GetBytes((UInt32)fw.Value.ChunkNumber);
            Array.Reverse(bs);
            param.Elements[(UInt32)1].Value = BitConverter.ToUInt32(bs, 0);

            // The file name is padded with trailing spaces to at least 12 characters.
            param.Elements[(UInt32)2].Value = fw.Key.PadRight(12);

            // The chunk size is 1024 bytes, or the whole remaining buffer when fewer bytes are
            // left.
            KBUpload = fw.Value.Buffer.Length >= 1024 ? 1024 : fw.Value.Buffer.Length;

            chunkBytes = new Byte[KBUpload];
            Buffer.BlockCopy(fw.Value.Buffer, 0, chunkBytes, 0, KBUpload);
            param.Elements[(UInt32)3].Value = chunkBytes;

            command.requestParams["H0"] = param;
            configurationList.Add(new CommandQueueEntry(KnownCommands.LD, command));

            // When this chunk used up the whole remaining buffer, the entry is marked finished
            // with ChunkNumber 0. Its Priority is kept so the entry stays in place at the head.
            if (fw.Value.Buffer.Length.Equals(KBUpload))
            {
                // Finish upload
                fwUpload[fw.Key] = new UploadChunk() { ChunkNumber = 0, Buffer = null, Priority = fw.Value.Priority };
            }
            else
            {
                // Otherwise the unsent tail is copied into a new, shorter buffer, so the next call
                // again starts at offset 0.
                Byte[] moreBytes = new Byte[fw.Value.Buffer.Length - KBUpload];
                Buffer.BlockCopy(fw.Value.Buffer, KBUpload, moreBytes, 0, moreBytes.Length);
                fwUpload[fw.Key] = new UploadChunk() { ChunkNumber = fw.Value.ChunkNumber + 1, Buffer = moreBytes, Priority = fw.Value.Priority };
            }

            // The entry is paired with executingCommand. The lock guards the queue, which other
            // code shares, and the event is set afterwards to wake whatever waits on it.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationList));
            eventQueueAdded.Set();
        }

        /// <summary>
        /// Sends the LE command for the first queued file and then removes it, which makes the
        /// next-priority file the head.
        /// </summary>
        private void FinishFWUpload()
        {
            KeyValuePair<String, UploadChunk> fw = fwUpload.ElementAt(0);

            List<CommandQueueEntry> configurationList = new List<CommandQueueEntry>();

            DLib.DCommand command = dLevel.CreateCommand(KnownCommands.LE.ToString());

            DParameter param = command.requestParams["H0"];
            // Unlike LD, LE gets the name without padding. The data element 3 is removed, so no
            // payload is sent.
            param.Elements[(UInt32)2].Value = fw.Key;
            param.Elements.Remove((UInt32)3);

            command.requestParams["H0"] = param;
            configurationList.Add(new CommandQueueEntry(KnownCommands.LE, command));

            fwUpload.Remove(fw.Key);
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, configurationList));
            eventQueueAdded.Set();
        }
        #endregion
        #endregion

        /// <summary>
        /// Does nothing for flags when F0 is absent. Any failure while decoding is swallowed, which
        /// leaves the fields set up to that point unchanged.
        /// </summary>
        private void ExtractDeviceState(Dictionary<String, DLib.DParameter> parameters, DLib.DLibError err, ref DeviceState ds)
        {
            if (parameters != null && parameters.ContainsKey("F0"))
            {
                #region extract flags
                try
                {
                    DLib.DParameter P0 = parameters["F0"];

                    // An "E" in element 1 marks the device Abnormal. Every other value counts as
                    // Normal.
                    if (P0.Elements[(UInt32)1].Value.ToString().Equals("E"))
                        ds.Status.Status = DeviceComponentStatus.Abnormal.ToString();
                    else
                        ds.Status.Status = DeviceComponentStatus.Normal.ToString();

                    ds.Status.HWError = GetErrorCode(P0);

                    // Sensor states are decoded from elements 18, 17 and 9 together with
                    // sensorlLevelValue. The raw element 18 bytes are also kept in ioPortReading.
                    SensorMaintenanceEntry sme = unitMaintenance.DecodeSensorData((Byte[])P0.Elements[18].Value, (Byte[])P0.Elements[17].Value, sensorlLevelValue.ToArray(), (Byte[])P0.Elements[9].Value);
                    ds.Status.Sensors = sme.SensorInfos;
                    ioPortReading = (Byte[])P0.Elements[18].Value;

                    // The F0 parameter is saved and the event is set only when a waiter has
                    // created eventUnitStateAvailable.
                    if (eventUnitStateAvailable != null)
                    {
                        f0UnitState = P0;
                        eventUnitStateAvailable.Set();
                    }

                    Byte[] input = (Byte[])P0.Elements[9].Value;
                    // In the first byte of element 9, bit 0x40 marks the input slot as loaded and
                    // bit 0x10 marks the output slot as loaded.
                    ds.Status.InputSlotState = (input[0] & 0x40).Equals(0x40) ? SlotState.Loaded : SlotState.NotLoaded;
                    ds.Status.OutputSlotState = (input[0] & 0x10).Equals(0x10) ? SlotState.Loaded : SlotState.NotLoaded;

                    Byte[] sens = (Byte[])P0.Elements[13].Value;
                    // Byte 2 of element 13 reads 0 when the input shutter is closed. The output
                    // shutter state is not reported here.
                    ds.Status.InputShutterState = sens[2] == 0 ? ShutterState.Closed : ShutterState.Open;
                    ds.Status.OutputShutterState = ShutterState.Unknown;

                    // blLogExtracted is true when the old blExtractLog equals the new flag, where
                    // the flag is true for any nonzero byte 3 of element 11. For example, old
                    // false with byte 0 gives true.
                    blLogExtracted = blExtractLog == Convert.ToBoolean(((Byte[])P0.Elements[11].Value)[3]);

                    blExtractLog = ((Byte[])P0.Elements[11].Value)[3] == 1;
                }
                catch { }
                #endregion
            }

            // Only the first nonzero error is kept. Later errors are ignored while usErrorCode is
            // still nonzero.
            if (err.Error != 0 && usErrorCode == 0)
                usErrorCode = (UInt16)(err.Error);
        }
    }
}
