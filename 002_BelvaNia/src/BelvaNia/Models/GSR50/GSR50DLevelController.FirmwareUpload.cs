/*
 * Picks firmware files whose header version differs from what the device reports, then uploads
 * them one at a time, and also works out a dated, numbered output folder under an SD tree.
 * GetFirmwareFilesToUpdate fills the shared fwUpload dictionary in priority order.
 * ContinueFWUpload and FinishFWUpload always work on its first entry. ContinueFWUpload sends the
 * file as LD commands of at most 1464 bytes each, and FinishFWUpload closes it with an LE command
 * and removes it. Both push their commands onto configurationQueue under a lock and then signal
 * eventQueueAdded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Configuration;

namespace BelvaNia.Models.GSR50
{
    internal partial class GSR50DLevelController : DeviceControllerDLevelBase
    {
        #region Firmware Upload
        /// <summary>
        /// Folder choice: a non-empty strFirmwareFolder wins. Otherwise unitSettings.FirmwarePath
        /// is used only when it is set, exists and ds.Versions is not null. Otherwise the folder is
        /// empty, nothing is scanned, and the method returns false. It returns true only when at
        /// least one file was queued.
        /// </summary>
        private bool GetFirmwareFilesToUpdate(DeviceState ds, string strFirmwareFolder = null)
        {
            // The dictionary is replaced on every call, so any upload still pending from an
            // earlier selection is dropped.
            fwUpload = new Dictionary<string, UploadChunk>();
            string tmpFolder = string.IsNullOrEmpty(strFirmwareFolder) ? (!string.IsNullOrEmpty(unitSettings.FirmwarePath) && Directory.Exists(unitSettings.FirmwarePath) && ds.Versions != null ? unitSettings.FirmwarePath : string.Empty) : strFirmwareFolder;
            if (!string.IsNullOrEmpty(tmpFolder))
            {
                try
                {
                    DirectoryInfo firmwareDirectory = new DirectoryInfo(tmpFolder);
                    if (firmwareDirectory.Exists)
                    {
                        FWFileHeader header = new FWFileHeader();
                        // The extension test ignores case, but only the seven upper-cased names in
                        // the switch are acted on; any other .PRG or .DAT file is skipped.
                        foreach (var file in firmwareDirectory.GetFiles().Where(d => d.Extension.ToUpper().Equals(".PRG") || d.Extension.ToUpper().Equals(".DAT")).ToArray())
                        {
                            VersionInfo fileVersion = new VersionInfo();
                            switch (file.Name.ToUpper())
                            {
                                #region Firmware file detection
                                #region BRU - GSR_BOOT.PRG
                                case "GSR_BOOT.PRG":
                                    {
                                        // The header version is upper-cased, but the device's
                                        // string is compared as-is with case-sensitive Equals. Any
                                        // difference, including case or padding, queues the file
                                        // for upload.
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BRU Boot")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        // BRU files compare the header Version alone, while the BV
                                        // cases below join Version and Level. For example, Version
                                        // "0102" with Level "A" is compared as "0102A".
                                        if (!Encoding.ASCII.GetString(header.Version).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 1 });
                                    }
                                    break;
                                #endregion

                                #region BRU - GSR_MAIN.PRG
                                case "GSR_MAIN.PRG":
                                    {
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BRU Main")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        if (!Encoding.ASCII.GetString(header.Version).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 2 });
                                    }
                                    break;
                                #endregion

                                #region BRU - GSR_SUB.PRG
                                case "GSR_SUB.PRG":
                                    {
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BRU Sub")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        if (!Encoding.ASCII.GetString(header.Version).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 3 });
                                    }
                                    break;
                                #endregion

                                #region BV - BV_MAN.PRG
                                case "BV_MAN.PRG":
                                    {
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BV Main")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        if (!string.Format("{0}{1}", Encoding.ASCII.GetString(header.Version), Encoding.ASCII.GetString(header.Level)).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 4 });
                                    }
                                    break;
                                #endregion

                                #region BV - BV_SUB.PRG
                                case "BV_SUB.PRG":
                                    {
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BV Sub")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        if (!string.Format("{0}{1}", Encoding.ASCII.GetString(header.Version), Encoding.ASCII.GetString(header.Level)).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 5 });
                                    }
                                    break;
                                #endregion
                                #region BV - BV_EX1.DAT
                                case "BV_EX1.DAT":
                                    {
                                        fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BV Ext1")) ?? default(VersionInfo);
                                        header = GetFWFileHeader(file.FullName);
                                        if (!string.Format("{0}{1}", Encoding.ASCII.GetString(header.Version), Encoding.ASCII.GetString(header.Level)).ToUpper().Equals(fileVersion.Version))
                                            fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 6 });
                                    }
                                    break;
                                #endregion
                                #region BV - BV_EX2.DAT
                                case "BV_EX2.DAT":
                                    fileVersion = ds.Versions?.FirstOrDefault(v => v.Name.Equals("BV Ext2")) ?? default(VersionInfo);
                                    header = GetFWFileHeader(file.FullName);
                                    if (!string.Format("{0}{1}", Encoding.ASCII.GetString(header.Version), Encoding.ASCII.GetString(header.Level)).ToUpper().Equals(fileVersion.Version))
                                        fwUpload.Add(file.Name.ToUpper(), new UploadChunk { ChunkNumber = 1, Buffer = GetFWFileBytes(file.FullName), Priority = 7 });
                                    break;
                                #endregion
                                    #endregion
                            }
                        }
                        #region Sort
                        // ContinueFWUpload and FinishFWUpload take ElementAt(0), so they rely on
                        // this rebuilt dictionary enumerating in priority order.
                        fwUpload = fwUpload.OrderBy(u => u.Value.Priority).ToDictionary(u => u.Key, u => u.Value);
                        #endregion
                        #region ID call check
                        // This is true only when both kinds are queued: at least one BRU file
                        // (priority 1-3) and at least one BV file (priority 4-7). GSR_MAIN.PRG
                        // plus BV_SUB.PRG gives true, while BV files alone give false.
                        blIDCallRequired = fwUpload.Where(u => u.Value.Priority > 3).Count() > 0 && fwUpload.Where(u => u.Value.Priority < 4).Count() > 0;
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the whole selection is discarded, so a partial list is never
                    // returned, and the exception message is logged as ASCII bytes.
                    fwUpload.Clear();
                    logger?.LogData(new DLevelLogEntry(BinaryLogPacketType.Error, BinaryLogDataType.Event, Encoding.ASCII.GetBytes(ex.Message)));
                }
            }
            return fwUpload.Count>0;
        }

        /// <summary>
        /// Reads only the first Marshal.SizeOf(FWFileHeader) bytes and maps them onto the
        /// structure. FileShare.ReadWrite lets the file be opened even while another process has it
        /// open for writing.
        /// </summary>
        private FWFileHeader GetFWFileHeader(string strFileName)
        {
            int Size = Marshal.SizeOf(typeof(FWFileHeader));
            FileStream fileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader file = new BinaryReader(fileStream);
            Byte[] buffer = file.ReadBytes(Size);
            file.Close();
            fileStream.Close();
            return Utilities.BytesToStructure<FWFileHeader>(buffer);
        }

        private byte[] GetFWFileBytes(string strFileName)
        {
            byte[] fileContent = null;
            FileStream fileStream = new FileStream(strFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader file = new BinaryReader(fileStream);
            // The whole file, header included, is loaded into memory; this is the content that is
            // later split into chunks.
            fileContent = file.ReadBytes((int)fileStream.Length);
            file.Close();
            fileStream.Close();
            return fileContent;
        }

        /// <summary>
        /// Only sends the RT command; fwUpload is not touched here.
        /// </summary>
        private void StartFWUpload()
        {
            SendRTCommand();
        }
        private void ContinueFWUpload()
        {
            List<CommandQueueEntry> remQueue = new List<CommandQueueEntry>();
            // Always takes the first remaining entry, which is the lowest priority still pending.
            var cFile = fwUpload.ElementAt(0);
            var cCommand = dLevel.CreateCommand(KnownCommands.LD.ToString());
            var allParams = cCommand.requestParams["H0"];
            // Puts the chunk number in reversed byte order. On a little-endian machine, chunk 1
            // gives bytes 01 00 00 00, reversed to 00 00 00 01, and is stored as 0x01000000.
            byte[] bT = BitConverter.GetBytes((UInt32)cFile.Value.ChunkNumber); Array.Reverse(bT);
            allParams.Elements[1].Value = BitConverter.ToUInt32(bT, 0);
            // The file name is padded to 12 characters, so "BV_EX1.DAT" becomes "BV_EX1.DAT"
            // followed by two spaces. GSR_BOOT.PRG and GSR_MAIN.PRG already fill all 12.
            allParams.Elements[2].Value = cFile.Key.PadRight(12, ' ');
            // A 3000-byte file goes out as chunks of 1464, 1464 and 72 bytes, numbered 1, 2 and 3.
            int chunkLength = cFile.Value.Buffer.Length >= 1464 ? 1464 : cFile.Value.Buffer.Length;
            byte[] chunkContent = new byte[chunkLength];
            Buffer.BlockCopy(cFile.Value.Buffer, 0, chunkContent, 0, chunkLength);
            allParams.Elements[3].Value = chunkContent;
            cCommand.requestParams["H0"] = allParams;

            remQueue.Add(new CommandQueueEntry(KnownCommands.LD, cCommand));
            int bufLength = cFile.Value.Buffer.Length;
            // After the last chunk the entry stays in the dictionary with ChunkNumber 0 and a null
            // Buffer. This marks the file as fully sent until FinishFWUpload removes it.
            if (bufLength.Equals(chunkLength))
            {
                fwUpload[cFile.Key] = new UploadChunk { ChunkNumber = 0, Buffer = null, Priority = cFile.Value.Priority };
            }
            else
            {
                // The unsent remainder is copied into a new array, and the chunk number is
                // advanced for the next call.
                byte[] tBuffer = new byte[cFile.Value.Buffer.Length - chunkLength];
                Buffer.BlockCopy(cFile.Value.Buffer, chunkLength, tBuffer, 0, tBuffer.Length);
                fwUpload[cFile.Key] = new UploadChunk { ChunkNumber = cFile.Value.ChunkNumber + 1, Buffer = tBuffer, Priority = cFile.Value.Priority };
            }
            // The LD command is queued together with executingCommand while holding the lock.
            // eventQueueAdded is set afterwards so the waiting side picks it up.
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, remQueue));
            eventQueueAdded.Set();
        }

        private void FinishFWUpload()
        {
            var cFile = fwUpload.ElementAt(0);
            List<CommandQueueEntry> remQueue = new List<CommandQueueEntry>();
            var cCommand = dLevel.CreateCommand(KnownCommands.LE.ToString());
            var allParams = cCommand.requestParams["H0"];
            // Unlike LD, the LE request carries the unpadded file name, and the entry at 3, which
            // LD uses for chunk content, is removed.
            allParams.Elements[2].Value = cFile.Key;
            allParams.Elements.Remove(3);
            cCommand.requestParams["H0"] = allParams;
            remQueue.Add(new CommandQueueEntry(KnownCommands.LE, cCommand));
            // The finished file is removed here, so the next ContinueFWUpload starts on the next
            // file by priority.
            fwUpload.Remove(cFile.Key);
            lock (configurationQueue) configurationQueue.Add(new CommandExecutionEntry(executingCommand, remQueue));
            eventQueueAdded.Set();
        }
        #endregion

        /// <summary>
        /// Returns the path of the next numbered subfolder without creating it. The result is an
        /// empty string if anything throws or if the highest existing name is not an integer.
        /// </summary>
        private string CreateVerifySDTree()
        {
            string rootFolder = string.Empty;
            string outFolder = string.Empty;
            // On Linux the root is the entry assembly's folder; otherwise it is a fixed folder
            // under the drive root of CommonApplicationData.
            if (Utilities.IsLinux)
                rootFolder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            else
                rootFolder = Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), string.Format(@"ProgramData\Pelvitia Draveria\BelvaNiaLibrary\"));

            try
            {
                string settingFolder = Path.Combine(rootFolder, "SD", "Setting");
                string datFileName = Path.Combine(settingFolder, "Setting.dat");
                // Setting.dat is written only when missing: 16 bytes, with 0x03 first and zeros
                // after. A failure here is logged and does not stop the rest of the method.
                if (!File.Exists(datFileName))
                {
                    #region Create Setting folder with Setting.dat
                    try
                    {
                        if (!Directory.Exists(settingFolder))
                        {
                            Directory.CreateDirectory(settingFolder);
                        }
                        byte[] buffer = new byte[16];
                        buffer[0] = 0x03;
                        File.WriteAllBytes(datFileName, buffer);

                    }
                    catch (Exception ex)
                    {
                        logger?.LogData(new DLevelLogEntry(BinaryLogPacketType.Error, BinaryLogDataType.Event, Encoding.ASCII.GetBytes(ex.Message)));
                    }
                    #endregion
                }
                // The dated folder is SD/<device identifier>/<local date as yyyyMMdd> and is
                // created if absent.
                rootFolder = Path.Combine(rootFolder, "SD", string.Format("{0}", deviceState.Identifier), DateTime.Now.ToString("yyyyMMdd"));
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }
                int xmlId = 0;
                 var dirList = new DirectoryInfo(rootFolder).GetDirectories();
                if (dirList != null && dirList.Length>0)
                {
                    // Takes the highest name in descending string order, which matches numeric
                    // order for four-digit names: 0001 and 0002 give 2, so the result is 0003. If
                    // a non-numeric name sorts highest, TryParse fails and outFolder stays empty.
                    if (int.TryParse(dirList.Select(d => d.Name).OrderByDescending(d => d).Select(d => d).FirstOrDefault(), out xmlId))
                        outFolder = Path.Combine(rootFolder, string.Format("{0:D4}", xmlId + 1));
                }
                else
                {
                    // An empty date folder starts the numbering at 0001.
                    outFolder = Path.Combine(rootFolder, string.Format("{0:D4}", xmlId + 1));
                }
            }catch (Exception ex)
            {
                // Any exception, such as a failure to create a folder, is logged; outFolder keeps
                // whatever it held, which is empty before the number is chosen.
                logger?.LogData(new DLevelLogEntry(BinaryLogPacketType.Error, BinaryLogDataType.Event, Encoding.ASCII.GetBytes(ex.Message)));
            }
            return outFolder;
        }
    }
}
