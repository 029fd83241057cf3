/*
 * Turns two kinds of stored data into display-ready objects for the Maintenance class. One kind is
 * SQLite rows, read through the shared oleDBConnection, which become FRU, part, schema,
 * recovery-step and affected-part records; schema images can be cached under an Images folder or
 * drawn over by DrawParts. The other kind is binary device logs (.dat) and firmware logs
 * (FW_log_*.log), which become LogFileEntryInfo lists. Each log record is rebuilt as a DParameter
 * through dLevel and handed to ExtractParameterData, which picks a decoder from currentModel,
 * while InvokeLogParseProgressEvent reports the percentage of bytes consumed. The remaining
 * helpers build tab-separated text lines from note data, element arrays and structure members.
 */
namespace BelvaNia
{
    using AxCX25Lib;
    using CX25Lib;
    using DLib;
    using BelvaNia.Models.G60;
    using BelvaNia.Models.G960;
    using BelvaNia.Models.GSR50;
    using BelvaNia.Properties;
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.PointOfService;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Data;
    using System.Data.SQLite;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows.Forms;

    public partial class Maintenance : IMaintenance
    {
        /// <summary>
        /// Builds one FRUInfo per run of consecutive rows that share the same FRU code in column 0,
        /// so the query must return rows ordered or grouped by that code. Otherwise a single FRU
        /// comes out split into several items. Columns: 0/1 FRU code and description, 2–5 part
        /// fields, 6 the part code tied to the schema, 7 schema ID, 8 schema description, 10 image
        /// blob. An empty result gives an empty list.
        /// </summary>
        private List<FRUInfo> FillFRUInfo(string strSql, bool withImages)
        {
            List<FRUInfo> list = new List<FRUInfo>();
            SQLiteDataReader reader = new SQLiteCommand(strSql, this.oleDBConnection).ExecuteReader();
            List<PartInfo> parts = new List<PartInfo>();
            Dictionary<int, List<string>> schemaParts = new Dictionary<int, List<string>>();
            Dictionary<int, Schema> schemas = new Dictionary<int, Schema>();
            FRUInfo item = new FRUInfo();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // A change of FRU code closes the item collected so far and starts fresh
                    // collections. Example: codes A, A, B flush A with two parts when the first B
                    // row arrives. The check is skipped on the first row because the new item has
                    // no code yet.
                    if (!string.IsNullOrEmpty(item.Name.Code) && !item.Name.Code.Equals(Convert.ToString(reader[0])))
                    {
                        item.Schemas = this.FillSchemas(schemas, schemaParts, withImages);
                        item.Parts = parts.ToArray();
                        list.Add(item);
                        schemaParts = new Dictionary<int, List<string>>();
                        schemas = new Dictionary<int, Schema>();
                        parts = new List<PartInfo>();
                        item = new FRUInfo();
                    }
                    item.Name.Code = Convert.ToString(reader[0]);
                    item.Name.Description = Convert.ToString(reader[1]);
                    PartInfo part = new PartInfo {
                        Code = Convert.ToString(reader[2]),
                        Class = Convert.ToString(reader[3]),
                        Function = Convert.ToString(reader[4]),
                        DefaultState = (SensorState) Enum.Parse(typeof(SensorState), Convert.ToString(reader[5])),
                        FRUData = { Code = Convert.ToString(reader[0]), 
                        Description = Convert.ToString(reader[1]) }
                    };
                    // Rows with the same schema ID share one Schema entry; only the first such row
                    // supplies its description and image.
                    int schemaKey = Convert.ToInt32(reader[7]);
                    if (!schemas.ContainsKey(schemaKey))
                    {
                        schemas.Add(schemaKey, new Schema
                        {
                            Description = Convert.ToString(reader[8]),
                            Image = ((reader[10] == null) || (reader[10] == DBNull.Value) || !withImages) ? null : ((byte[]) reader[10])
                        });
                        schemaParts.Add(schemaKey, new List<string>());
                    }
                    // The key always exists at this point, because it was added just above when it
                    // was missing, so this appends the part code to that schema's list.
                    schemaParts.First<KeyValuePair<int, List<string>>>(c => c.Key == schemaKey).Value.Add(Convert.ToString(reader[6]));
                    parts.Add(part);
                }
                // The last FRU never meets a code change inside the loop, so it is flushed here
                // after the rows run out.
                if (!string.IsNullOrEmpty(item.Name.Code))
                {
                    item.Schemas = this.FillSchemas(schemas, schemaParts, withImages);
                    item.Parts = parts.ToArray();
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a single Schema with the part codes of all rows drawn onto it. The description
        /// (column 1) and the image bytes (column 2) come from the first row only, and every row
        /// adds its part code from column 0. With no rows, or no image, an empty Schema comes back.
        /// </summary>
        private Schema FillUnitSchema(string strSql)
        {
            Schema image = new Schema();
            SQLiteDataReader reader = new SQLiteCommand(strSql, this.oleDBConnection).ExecuteReader();
            if (reader.HasRows)
            {
                byte[] buffer = null;
                string description = string.Empty;
                List<string> list = new List<string>();
                while (reader.Read())
                {
                    list.Add(Convert.ToString(reader[0]));
                    // The buffer still being null marks the first row; later rows only add part
                    // codes.
                    if (buffer == null)
                    {
                        description = Convert.ToString(reader[1]);
                        buffer = (byte[]) reader[2];
                    }
                }
                reader.Close();
                if (buffer != null)
                {
                    image.Description = description;
                    image.Image = this.DrawParts(list.ToArray(), buffer);
                }
            }
            return image;
        }

        /// <summary>
        /// Looks up the part codes linked to an error through ErrorHWParts and turns each one into
        /// a PartInfo with GetPartInfo, passing false as its second argument. The error ID is an
        /// int, so it is formatted straight into the SQL text. The result is an empty array when
        /// nothing is linked.
        /// </summary>
        private PartInfo[] GetAffectedParts(int errorID)
        {
            string strSql = string.Format("SELECT UnitParts.[Code] FROM UnitParts INNER JOIN ErrorHWParts ON ErrorHWParts.[PartID] = UnitParts.[ID] WHERE ErrorHWParts.[ErrorID] = {0};", errorID);
            // AdjustTableNames may rewrite the query text, so it runs before the command is built.
            this.AdjustTableNames(ref strSql);
            SQLiteDataReader reader = new SQLiteCommand(strSql, this.oleDBConnection).ExecuteReader();
            List<PartInfo> list = new List<PartInfo>();
            while (reader.Read())
            {
                string item = Convert.ToString(reader[0]);
                list.Add(this.GetPartInfo(item, false));
            }
            reader.Close();
            return list.ToArray();
        }

        /// <summary>
        /// Collects the recovery steps linked to an error through ErrorRecoverySteps, in reader
        /// order, as Code/Reason/Check/Action records. The query text passes through
        /// AdjustTableNames in the same way as GetAffectedParts.
        /// </summary>
        private RecoveryStep[] GetRecoverySteps(int errorID)
        {
            string strSql = string.Format("SELECT RecoverySteps.[Code], RecoverySteps.[Reason], RecoverySteps.[Check], RecoverySteps.[Action] FROM ErrorRecoverySteps INNER JOIN RecoverySteps ON ErrorRecoverySteps.[StepID] = RecoverySteps.[ID] WHERE ErrorRecoverySteps.[ErrorID] = {0};", errorID);
            this.AdjustTableNames(ref strSql);
            SQLiteDataReader reader = new SQLiteCommand(strSql, this.oleDBConnection).ExecuteReader();
            List<RecoveryStep> list = new List<RecoveryStep>();
            while (reader.Read())
            {
                list.Add(new RecoveryStep { 
                    Code = Convert.ToString(reader[0]),
                    Reason = Convert.ToString(reader[1]),
                    Check = Convert.ToString(reader[2]),
                    Action = Convert.ToString(reader[3])
                });
            }
            reader.Close();
            return list.ToArray();
        }

        /// <summary>
        /// Fills partInfo.Schemas with one Schema per distinct image file in which the part has
        /// coordinates. When withImages is set, a missing image file is first taken from the
        /// Schemas blob and written to disk, and DrawParts then marks the coordinates on the
        /// images. The list keeps every (path, coordinates) pair, so a part placed twice on one
        /// schema yields two pairs but one Schema.
        /// </summary>
        private void GetSchematics(int partID, bool withImages, ref PartInfo partInfo)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            List<string> descriptions = new List<string>();
            SQLiteDataReader reader = new SQLiteCommand(string.Format("SELECT PartCoordinates.Coordinates, Schemas.[File], Schemas.[Description], Schemas.[ID] FROM (Schemas INNER JOIN PartCoordinates ON Schemas.[ID] = PartCoordinates.[SchemaID]) WHERE PartCoordinates.[PartID] = {0};", partID), this.oleDBConnection).ExecuteReader();
            while (reader.Read())
            {
                string coordinates = Convert.ToString(reader[0]);
                // The path is resolved against the process's current directory, so where the cache
                // lands depends on the working directory at call time.
                string path = Path.GetFullPath(@"Images\" + Convert.ToString(reader[1]));
                string description = Convert.ToString(reader[2]);
                int schemaID = Convert.ToInt32(reader[3]);
                // The blob is fetched only when the cached file is missing, so later calls read
                // the image from disk instead of the database.
                if (withImages && !File.Exists(path))
                {
                    SQLiteCommand command = new SQLiteCommand(string.Format("SELECT Schemas.[Image] FROM Schemas WHERE Schemas.[ID] = {0};", schemaID), this.oleDBConnection);
                    byte[] buffer = (byte[]) command.ExecuteScalar();
                    // An empty blob writes no file, but the path is still recorded below.
                    if (buffer.Length != 0)
                    {
                        MemoryStream stream = new MemoryStream(buffer);
                        Image image = Image.FromStream(stream);
                        if (!Directory.Exists(new FileInfo(path).Directory.Name))
                        {
                            Directory.CreateDirectory(new FileInfo(path).Directory.Name);
                        }
                        image.Save(path);
                        stream.Close();
                    }
                    command.Dispose();
                }
                list.Add(new KeyValuePair<string, string>(path, coordinates));
                // The count equals 1 only right after the first pair for this path is added, so
                // each distinct file gives exactly one description, in the order it first appears.
                // Example: paths P, P, Q give descriptions for P and Q only.
                if (list.Count(r => r.Key == path) == 1) descriptions.Add(description);
            }
            reader.Close();
            if (list.Count > 0)
            {
                // The array length is the number of distinct paths; the Distinct over characters
                // does not change the group count. Index i here lines up with descriptions[i].
                partInfo.Schemas = new Schema[list.GroupBy(r => r.Key).Select(r => r.Key.Distinct<char>()).Count<IEnumerable<char>>()];
                for (int i = 0; i < descriptions.Count; i++)
                {
                    partInfo.Schemas[i].Description = descriptions[i];
                }
                if (withImages)
                {
                    this.DrawParts(list, ref partInfo.Schemas);
                }
            }
        }

        /// <summary>
        /// Parses the binary .dat logs for the current model into entries whose header ticks fall
        /// after lFromTicks and, unless lToTicks is 0, not after lToTicks. Each record is a
        /// LOG_ENTRY_HEADER followed by uiTotalSize payload bytes. Nothing is returned when dLevel
        /// is null or the folder is missing.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedLogEntries(string strLogFolderPath, long lFromTicks, long lToTicks)
        {
            List<LogFileEntryInfo> list = new List<LogFileEntryInfo>();
            if ((this.dLevel != null) && !string.IsNullOrEmpty(strLogFolderPath))
            {
                DirectoryInfo directory = new DirectoryInfo(strLogFolderPath);
                if (directory.Exists)
                {
                    long totalSize = 0L;
                    long processedSize = 0L;
                    ushort lastProgress = 0;
                    ushort progress = 0;
                    LOG_ENTRY_HEADER header;
                    int headerSize = Marshal.SizeOf(typeof(LOG_ENTRY_HEADER));
                    int detailSize = Marshal.SizeOf(typeof(LOG_ENTRY_DETAIL));
                    // Only files whose names start with the first three characters of the model
                    // name are taken, newest first by last write time.
                    FileInfo[] files = (from r in directory.GetFiles(this.currentModel.ToString().Substring(0, 3) + "*.dat")
                        orderby r.LastWriteTimeUtc descending
                        select r).ToArray<FileInfo>();
                    // The total covers every matched file, including the ones skipped below, and
                    // the progress percentage is measured against it.
                    totalSize = files.Sum<FileInfo>(f => f.Length);
                    byte[] buffer = new byte[0];
                    foreach (FileInfo file in files)
                    {
                        // Files with "BV" or "StatInfo" in the name are matched by the pattern but
                        // are not in this record format, so they are passed over.
                        if (!file.Name.Contains("BV") && !file.Name.Contains("StatInfo"))
                        {
                            // Any exception in a file drops the rest of that file silently;
                            // entries already added from it stay in the list.
                            try
                            {
                                int length = (int) file.Length;
                                // One buffer is resized for each file rather than allocated fresh,
                                // and the read fills it from the start.
                                Array.Resize<byte>(ref buffer, length);
                                BinaryReader reader = new BinaryReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                                reader.Read(buffer, 0, length);
                                reader.Close();
                                // The loop stops once fewer than a whole header remains, so a
                                // trailing partial header is ignored.
                                for (int i = 0; i < (length - headerSize); )
                                {
                                    header = Utilities.BytesToStructure<LOG_ENTRY_HEADER>(buffer, i);
                                    i += headerSize;
                                    long lTicks = header.lTicks;
                                    // Reaching the upper bound stops reading the current file, not
                                    // just this record; processing carries on with the next file.
                                    if ((lToTicks != 0L) && (lTicks > lToTicks))
                                    {
                                        break;
                                    }
                                    if (header.lTicks > lFromTicks)
                                    {
                                        LogFileEntryInfo item = new LogFileEntryInfo();
                                        // Ticks outside DateTime's range would throw in the
                                        // constructor, so they give an empty timestamp instead.
                                        bool validTicks = (header.lTicks >= DateTime.MinValue.Ticks) && (header.lTicks <= DateTime.MaxValue.Ticks);
                                        item.HeaderInfo.TimeStamp = validTicks ? new DateTime(header.lTicks).ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff") : string.Empty;
                                        item.HeaderInfo.Direction = (OperationDirection) header.bEntryDirection;
                                        item.HeaderInfo.WFSCommand = Encoding.ASCII.GetString(header.bCmdName);
                                        List<string> strLogEntries = new List<string>();
                                        switch (((BinaryLogDataType) header.bDataType))
                                        {
                                            case BinaryLogDataType.Cmd:
                                                // A command payload is a chain of LOG_ENTRY_DETAIL
                                                // headers, each followed by uiDataSize data bytes,
                                                // until uiTotalSize bytes are used. The offsets are
                                                // relative to i, the first byte after the entry
                                                // header.
                                                if (header.uiTotalSize > 0)
                                                {
                                                    DCommand command = this.dLevel.CreateCommand(item.HeaderInfo.WFSCommand, false);
                                                    DParameter parameter = null;
                                                    int startIndex = 0;
                                                    while (startIndex < header.uiTotalSize)
                                                    {
                                                        LOG_ENTRY_DETAIL detail = Utilities.BytesToStructure<LOG_ENTRY_DETAIL>(buffer, i + startIndex);
                                                        startIndex += detailSize;
                                                        byte[] data = new byte[detail.uiDataSize];
                                                        Buffer.BlockCopy(buffer, i + startIndex, data, 0, data.Length);
                                                        startIndex += detail.uiDataSize;
                                                        parameter = this.dLevel.CreateParameter(Encoding.ASCII.GetString(detail.bDetName));
                                                        parameter.FromBytes(data);
                                                        // An "A0" parameter is rebuilt as two-character
                                                        // strings, one for each 16-bit word. Example: word
                                                        // 0x4241 turns into the bytes 41 42 through
                                                        // BitConverter on a little-endian machine, giving
                                                        // the text "AB".
                                                        if (parameter.Name.Equals("A0"))
                                                        {
                                                            ushort[] values = Utilities.BytesToStructureArray<ushort>(data, 0, data.Length / 2);
                                                            parameter.Elements.Clear();
                                                            foreach (ushort value in values)
                                                            {
                                                                parameter.Elements.Add((uint) (parameter.Elements.Count + 1), new Element((uint) (parameter.Elements.Count + 1), string.Empty, DataType.STRING, 2, null, Encoding.ASCII.GetString(BitConverter.GetBytes(value))));
                                                            }
                                                        }
                                                        string strError = string.Empty;
                                                        strLogEntries.AddRange(this.ExtractParameterData(command.Name, command, parameter, data, ref strError));
                                                        // Only the first non-empty error text is kept; after
                                                        // that the entry's ErrorCode is not overwritten.
                                                        if (string.IsNullOrEmpty(item.HeaderInfo.ErrorCode))
                                                        {
                                                            item.HeaderInfo.ErrorCode = strError;
                                                        }
                                                    }
                                                }
                                                break;

                                            case BinaryLogDataType.Param:
                                                if (header.uiTotalSize > 0)
                                                {
                                                    for (int j = 0; j < header.uiTotalSize; )
                                                    {
                                                        LOG_ENTRY_DETAIL detail = Utilities.BytesToStructure<LOG_ENTRY_DETAIL>(buffer, i + j);
                                                        j += detailSize;
                                                        byte[] paramData = new byte[detail.uiDataSize];
                                                        Buffer.BlockCopy(buffer, i + j, paramData, 0, paramData.Length);
                                                        j += detail.uiDataSize;
                                                        // "FX" details are skipped in parameter entries and
                                                        // are never decoded.
                                                        if (!Encoding.ASCII.GetString(detail.bDetName).Equals("FX"))
                                                        {
                                                            DParameter param = this.dLevel.CreateParameter(Encoding.ASCII.GetString(detail.bDetName));
                                                            param.FromBytes(paramData);
                                                            string paramError = string.Empty;
                                                            strLogEntries.AddRange(this.ExtractParameterData(string.Empty, null, param, paramData, ref paramError));
                                                        }
                                                    }
                                                }
                                                break;

                                            case BinaryLogDataType.Event:
                                                if (header.uiTotalSize > 0)
                                                {
                                                    // An event payload is taken as plain ASCII text and
                                                    // becomes a single log line.
                                                    byte[] eventData = new byte[header.uiTotalSize];
                                                    Buffer.BlockCopy(buffer, i, eventData, 0, eventData.Length);
                                                    strLogEntries.Add(Encoding.ASCII.GetString(eventData));
                                                    item.HeaderInfo.EntryType = EntryType.Event;
                                                }
                                                break;
                                        }
                                        // An entry is kept if it names a command or produced at
                                        // least one line; a record with neither is dropped.
                                        if (!string.IsNullOrEmpty(item.HeaderInfo.WFSCommand.Trim()) || (strLogEntries.Count > 0))
                                        {
                                            item.LogEntries = strLogEntries.ToArray();
                                            list.Add(item);
                                        }
                                    }
                                    // Records outside the time range still advance by their
                                    // payload size, so parsing stays aligned with the next header.
                                    i += (int) header.uiTotalSize;
                                    // Progress is the share of all bytes consumed so far. Example:
                                    // 1000 total bytes, 400 done in earlier files and i = 150
                                    // gives 55%. The event fires only when the whole percentage
                                    // changes.
                                    progress = (ushort) (((processedSize + i) * 100L) / totalSize);
                                    if (progress != lastProgress)
                                    {
                                        this.InvokeLogParseProgressEvent(new LogParseProgressEventArgs(progress));
                                        lastProgress = progress;
                                    }
                                }
                                processedSize += file.Length;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Parses firmware log files into one entry per file, with the timestamp taken from the
        /// file name. Files outside the tick range are skipped, and a bound of 0 means that side is
        /// open. An entry is added only if decoding produced lines.
        /// </summary>
        private List<LogFileEntryInfo> GetParsedFWLogEntries(string strLogFolderPath, long lFromTicks, long lToTicks)
        {
            long fileTicks;
            List<LogFileEntryInfo> list = new List<LogFileEntryInfo>();
            if ((this.dLevel != null) && !string.IsNullOrEmpty(strLogFolderPath))
            {
                DirectoryInfo directory = new DirectoryInfo(strLogFolderPath);
                if (directory.Exists)
                {
                    long totalSize = 0L;
                    long processedSize = 0L;
                    ushort lastProgress = 0;
                    ushort progress = 0;
                    FileInfo[] files = (from r in directory.GetFiles("FW_log_*.log")
                        orderby r.LastWriteTimeUtc descending
                        select r).ToArray<FileInfo>();
                    totalSize = files.Sum<FileInfo>(f => f.Length);
                    byte[] buffer = new byte[0];
                    foreach (FileInfo file in files)
                    {
                        // Rebuilds the 19 characters after "FW_log_", shaped YYYYMMDD_HHMMSS_mmm,
                        // into "YYYY/MM/DD HH:MM:SS.mmm" for DateTime.Parse. The inserts run from
                        // right to left, so each index still refers to the unshifted text.
                        string fileDate = file.Name.Substring(7, 0x13).Replace("_", " ").Remove(15, 1).Insert(15, ".").Insert(13, ":").Insert(11, ":").Insert(6, "/").Insert(4, "/");
                        DateTime time = DateTime.Parse(fileDate);
                        fileTicks = time.Ticks;
                        if (((lFromTicks != 0L) && (fileTicks < lFromTicks)) || ((lToTicks != 0L) && (fileTicks > lToTicks)))
                        {
                            // Skipped files still count toward processedSize, so the progress bar
                            // keeps moving past them.
                            processedSize += file.Length;
                        }
                        else
                        {
                            List<string> strLogEntries = new List<string>();
                            int length = (int) file.Length;
                            Array.Resize<byte>(ref buffer, length);
                            BinaryReader reader = new BinaryReader(new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                            reader.Read(buffer, 0, length);
                            reader.Close();
                            LogFileEntryInfo item = new LogFileEntryInfo();
                            item.HeaderInfo.TimeStamp = time.ToLocalTime().ToString("yyyy/MM/dd HH:mm:ss.fff");
                            item.HeaderInfo.Direction = OperationDirection.Out;
                            item.HeaderInfo.WFSCommand = "LG";
                            // Records begin at a fixed offset in the file. Each is a two-character
                            // ASCII name, a two-byte length that Utilities.ReverseNumber
                            // byte-swaps, and that many data bytes.
                            for (int i = 262414; i < length; )
                            {
                                string strCommand = Encoding.ASCII.GetString(buffer, i, 2);
                                i += 2;
                                ushort dataLength = Utilities.ReverseNumber(BitConverter.ToUInt16(buffer, i));
                                i += 2;
                                if (dataLength > 0)
                                {
                                    // The data handed to FromBytes starts with the length as a
                                    // 4-byte int, followed by the record bytes. A copy that would
                                    // run past the buffer is swallowed, and the tail is left
                                    // zeroed.
                                    byte[] data = new byte[dataLength + 4];
                                    try
                                    {
                                        Buffer.BlockCopy(BitConverter.GetBytes((int) dataLength), 0, data, 0, 4);
                                        Buffer.BlockCopy(buffer, i, data, 4, dataLength);
                                    }
                                    catch
                                    {
                                    }
                                    if (!strCommand.Equals("FX"))
                                    {
                                        DParameter par = this.dLevel.CreateParameter(strCommand);
                                        par.FromBytes(data);
                                        // Errors reported by the decoder go straight into the
                                        // entry's ErrorCode through the ref argument.
                                        strLogEntries.AddRange(this.ExtractParameterData(string.Empty, null, par, data, ref item.HeaderInfo.ErrorCode));
                                    }
                                }
                                i += dataLength;
                                progress = (ushort) (((processedSize + i) * 100L) / totalSize);
                                if (progress != lastProgress)
                                {
                                    this.InvokeLogParseProgressEvent(new LogParseProgressEventArgs(progress));
                                    lastProgress = progress;
                                }
                                // An "O9" record ends the file's parsing after it has been
                                // decoded.
                                if (strCommand.Equals("O9"))
                                {
                                    break;
                                }
                            }
                            processedSize += file.Length;
                            if (strLogEntries.Count > 0)
                            {
                                item.LogEntries = strLogEntries.ToArray();
                                list.Add(item);
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Sends decoding to the model-specific extractor for currentModel. Any other model gets an
        /// empty list and leaves strError unchanged.
        /// </summary>
        private List<string> ExtractParameterData(string strCommand, DCommand dCmd, DParameter par, byte[] data, ref string strError)
        {
            List<string> list = new List<string>();
            switch (this.currentModel)
            {
                case SupportedModel.G60_DL:
                    return this.ExtractParameterDataG60(strCommand, dCmd, par, data, ref strError);

                case SupportedModel.GSR50_DL:
                    return this.ExtractParameterDataGSR50(strCommand, dCmd, par, data, ref strError);

                case SupportedModel.G960_DL:
                    return this.ExtractParameterDataG960(strCommand, dCmd, par, data, ref strError);
            }
            return list;
        }

        /// <summary>
        /// Turns note records into lines of category, note ID and count, with identical (category,
        /// ID) pairs merged. Records that fail the validity check still add a None entry when their
        /// denomination type is 1 to 3, so they are counted rather than lost.
        /// </summary>
        private void DecodetStoredNotes(BelvaNia.Models.GSR50.NotesInfoParameter[] notesInfo, ref List<string> decoded, bool blOnlyExistingCurrency = true)
        {
            List<NoteIDCount> notes = new List<NoteIDCount>();
            foreach (BelvaNia.Models.GSR50.NotesInfoParameter parameter in notesInfo)
            {
                // Bits 2–3 of DenominationData give the denomination type (0–3), and the high
                // nibble of Category gives the category (0–15). Example: DenominationData 0x06
                // gives type 1, and Category 0x25 gives category 2.
                byte denominationType = (byte) ((parameter.DenominationData & 15) >> 2);
                byte category = (byte) ((parameter.Category & 240) >> 4);
                bool valid = ((denominationType != 0) && (category != 0))
                    || (((denominationType == 0) && (parameter.CurrencyCode != 0)) && (parameter.UnitCode != 0))
                    || ((((denominationType != 0) && (category == 0)) && (parameter.CurrencyCode != 0)) && (parameter.UnitCode != 0));
                if (valid)
                {
                    NoteIDCount noteCount = new NoteIDCount();
                    // Categories 3 to 7 match no branch, so the NoteIDCount keeps its default
                    // category.
                    if (category == 0)
                    {
                        noteCount.Category = NoteCategory.Genuine;
                    }
                    else if (category == 1)
                    {
                        noteCount.Category = NoteCategory.Category3;
                    }
                    else if (category == 2)
                    {
                        noteCount.Category = NoteCategory.Category2;
                    }
                    else if ((category >= 8) && (category <= 15))
                    {
                        noteCount.Category = NoteCategory.Damaged;
                    }
                    if (denominationType == 0)
                    {
                        // The ID packs UnitCode, CurrencyCode, the low 3 bits of the publication
                        // code and the high nibble of the generation code, read as a little-endian
                        // uint on a little-endian machine. Example: 01, 02, 0x0B→03, 0x50→05 gives
                        // 0x05030201.
                        byte[] noteIDBytes = new byte[] { parameter.UnitCode, parameter.CurrencyCode, (byte) (parameter.PubllicationCode & 7), (byte) (parameter.RecognitionGenerationCode >> 4) };
                        noteCount.NoteID = BitConverter.ToUInt32(noteIDBytes, 0);
                    }
                    else
                    {
                        // A denominated note is reported as None with the default ID, so all such
                        // notes merge into one counted line.
                        noteCount.Category = NoteCategory.None;
                    }
                    notes.Add(noteCount);
                    continue;
                }
                if (((denominationType == 1) || (denominationType == 2)) || (denominationType == 3))
                {
                    notes.Add(new NoteIDCount { 
                        Category = NoteCategory.None
                    });
                }
            }
            foreach (var entry in from n in notes
                        group n by new { 
                            Category = n.Category,
                            NoteID = n.NoteID
                        } into grouping
                        select new { 
                            grouping.Key,
                            Count = grouping.Count<NoteIDCount>()
                        })
            {
                // Each line is tab-separated: category name, the ID as eight hex digits, and the
                // count.
                decoded.Add(string.Format("\t{0}\t0x{1:X8}\t{2}", entry.Key.Category, entry.Key.NoteID, entry.Count));
            }
        }

        /// <summary>
        /// Writes six dispense blocks, reading elements in groups of three from uiStartingIndex:
        /// the first is the denomination code and the second the note count. Example: start 4 reads
        /// 4/5, then 7/8, and so on. The third element of each group is not printed.
        /// </summary>
        private void DecodeDispensingNotes(DParameter par, uint uiStartingIndex, ref List<string> decoded)
        {
            for (uint i = 0; i < 6; i++)
            {
                decoded.Add(string.Format("\tDispense {0}", i + 1));
                decoded.Add(string.Format("\t\tDenomination Code:\t0x{0:X8}", Utilities.ReverseNumber(BitConverter.ToInt32((byte[]) par.Elements[(uint) (uiStartingIndex + (i * 3))].Value, 0))));
                decoded.Add(string.Format("\t\tNumber of Notes:\t{0}", Convert.ToInt32(par.Elements[(uint) ((uiStartingIndex + (i * 3)) + 1)].Value)));
            }
        }

        /// <summary>
        /// Prints up to uiCount denomination codes from consecutive elements and stops early at the
        /// end of the element list. When blFillDenominations is set, availableDenominations is
        /// replaced with a new list and filled with the same values.
        /// </summary>
        private void DecodeAcceptableDenominations(DParameter par, uint uiStartingIndex, uint uiCount, ref List<string> decoded, bool blFillDenominations = false)
        {
            if (blFillDenominations)
            {
                this.availableDenominations = new List<uint>();
            }
            for (uint i = 0; (i < uiCount) && ((uiStartingIndex + i) < par.Elements.Count); i++)
            {
                byte[] sourceArray = (byte[]) par.Elements[(uint) (uiStartingIndex + i)].Value;
                // The bytes are reversed before the uint is read, which flips their order.
                // Example: 01 02 03 04 prints as 0x01020304 on a little-endian machine.
                Array.Reverse(sourceArray);
                decoded.Add(string.Format("\t\t0x{0:X8}", BitConverter.ToUInt32(sourceArray, 0)));
                if (blFillDenominations)
                {
                    this.availableDenominations.Add(BitConverter.ToUInt32(sourceArray, 0));
                }
            }
        }

        /// <summary>
        /// Puts the caption first and then each value after a tab. Example: "X" with {"a","b"}
        /// gives "X\ta\tb", and an empty list gives just the caption.
        /// </summary>
        private string GetListValues(List<string> list, string caption)
        {
            string str = caption;
            foreach (string value in list)
            {
                str = string.Concat(new object[] { str, "\t", value });
            }
            return str;
        }

        /// <summary>
        /// Uses the member name both as the row label and as the byte[] member read from each
        /// structure. The bytes are decoded as ASCII and NUL padding is removed, giving one
        /// tab-separated column per list item.
        /// </summary>
        private string GetPropertyString<V>(List<V> list, string name)
        {
            string str = name;
            foreach (V entry in list)
            {
                str = string.Concat(new object[] { str, "\t", Encoding.ASCII.GetString(Utilities.GetStructureMemberValue<byte[]>(entry, name)).Replace("\0", string.Empty) });
            }
            return str;
        }

        /// <summary>
        /// Like the byte[] version, but it reads a member of type T and formats it, with "{0}" used
        /// when no format is given.
        /// </summary>
        private string GetPropertyString<V, T>(List<V> list, string name, string format = "")
        {
            string str = name;
            if (string.IsNullOrEmpty(format))
            {
                format = "{0}";
            }
            foreach (V entry in list)
            {
                str = string.Concat(new object[] { str, "\t", string.Format(format, Utilities.GetStructureMemberValue<T>(entry, name)) });
            }
            return str;
        }

        /// <summary>
        /// Shows an enum name when the formatted text parses as U. Enum.TryParse also accepts any
        /// numeric text, so an undefined number prints as that number. Text that does not parse is
        /// shown as it is.
        /// </summary>
        private string GetPropertyString<V, T, U>(List<V> list, string name, string format = "") where U: struct
        {
            string str = name;
            if (string.IsNullOrEmpty(format))
            {
                format = "{0}";
            }
            foreach (V entry in list)
            {
                U parsed;
                string formatted = string.Format(format, Utilities.GetStructureMemberValue<T>(entry, name));
                if (Enum.TryParse<U>(formatted, out parsed))
                {
                    str = string.Concat(new object[] { str, "\t", parsed });
                    continue;
                }
                str = string.Concat(new object[] { str, "\t", formatted });
            }
            return str;
        }

        /// <summary>
        /// Returns the stored database version number held in lDatabaseVersion.
        /// </summary>
        private long DatabaseVersion =>
            this.lDatabaseVersion;
    }
}
