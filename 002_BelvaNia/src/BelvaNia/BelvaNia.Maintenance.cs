/*
 * Answers maintenance questions for the selected model by querying a SQLite reference database
 * over the shared oleDBConnection, with most queries filtered by modelIDs[currentModel]. Sensor
 * history comes from log entries whose state, maintenance and level fields are space-separated hex
 * bytes. Those bits are mapped to sensors through the sensorStateNames, sensorMaintNames and
 * sensorLevelNames dictionaries and joined with part and FRU rows. Other methods look up errors
 * through a chain of fallback queries, list model errors, parts and FRUs, build a schematic with
 * chosen sensors lit, and read setting descriptions and a suggested polymer skip length.
 * Caller-supplied text goes through EscapeSqlLiteral, and failures are caught so each method
 * returns whatever it had built, usually an empty or default value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.IO;

namespace BelvaNia
{
    public partial class Maintenance: IMaintenance
    {
        #region Class Inteface Maintenance
        /// <summary>
        /// Get sensors maintenance statistics of a serialnumber for all sensors together overt all dates: FTC088139DF056 from Folder: D:\Unleaded_Units\
        /// </summary>
        /// <param name="strLogFolderPath">string: Unit folder path: D:\Unleaded_Units\</param>
        /// <returns>SensorMaintenanceEntry array: sensor maintenance statistics object</returns>
        public SensorMaintenanceEntry[] GetSensorMaintenanceStatistics(string strLogFolderPath)
        {
            // Result list; it is filled only in the final loop, so a failure anywhere before that
            // returns an empty array.
            List<SensorMaintenanceEntry> records = new List<SensorMaintenanceEntry>();
            // One bucket per distinct entry timestamp, in order of first appearance; each bucket
            // gathers the SensorInfo values of every sensor code for that moment.
            List<KeyValuePair<DateTime, List<SensorInfo>>> levelTime = new List<KeyValuePair<DateTime, List<SensorInfo>>>();
            try
            {
                List<MaintenanceStatusEntry> maintenance = new List<MaintenanceStatusEntry>();

                // Selects the log loader by model family; a model in neither group leaves
                // maintenance empty, so the method returns an empty array.
                switch (this.currentModel)
                {
                    case SupportedModel.G60_SP:
                    case SupportedModel.G600_SP:
                    case SupportedModel.G750_SP:
                    case SupportedModel.F56_F53_SP:
                    case SupportedModel.F510_SP:
                    case SupportedModel.GSR50_SP:
                    case SupportedModel.G730_SP:
                        // The loader receives the unit folder path and fills the list in place
                        // through ref.
                        LoadSensorMaintenanceStatisticsSP(strLogFolderPath, ref maintenance);
                        break;
                    case SupportedModel.GSR50_DL:
                    case SupportedModel.G60_DL:
                    case SupportedModel.G960_DL:
                        LoadSensorMaintenanceStatisticsDL(strLogFolderPath, ref maintenance);
                        break;
                }

                // Entries kept after collapsing runs of unchanged maintenance and level data.
                List<MaintenanceStatusEntry> entries = new List<MaintenanceStatusEntry>();

                // Starts as a blank entry, so the first loop pass reaches the entries.Count == 0
                // branch or the change test, and the first entry is always kept either way.
                MaintenanceStatusEntry lastMaintenance = new MaintenanceStatusEntry();
                foreach (MaintenanceStatusEntry entry in maintenance)
                {
                    // An entry is kept when its Maintenance or Level text differs from the entry
                    // just before it. Example with Maintenance values A, A, B, B, A: the 1st, 3rd
                    // and 5th entries are kept. A change in State alone does not keep an entry,
                    // and the comparison is skipped when the previous entry's text is null or
                    // empty.
                    if ((!string.IsNullOrEmpty(lastMaintenance.Maintenance) &&
                        !lastMaintenance.Maintenance.Equals(entry.Maintenance)) ||
                        (!string.IsNullOrEmpty(lastMaintenance.Level) &&
                        !lastMaintenance.Level.Equals(entry.Level)))
                    {
                        entries.Add(entry);
                    }
                    else if (entries.Count == 0)
                    {
                        entries.Add(entry);
                    }
                    // The comparison is always against the previous raw entry, not the last kept
                    // one.
                    lastMaintenance = entry;
                }

                // With no entries, no database work is done and an empty array is returned.
                if (entries.Count > 0)
                {
                    // Only codes that have a level name are decoded. Each code is also looked up
                    // in sensorStateNames and sensorMaintNames, so a code missing from either
                    // throws KeyNotFoundException, and the catch then returns an empty result.
                    foreach (string code in sensorLevelNames.Keys.Where(r => !string.IsNullOrEmpty(r)))
                    {
                        // Same part-to-FRU join as GetPartInfo, keyed by the dictionary code for
                        // the current model.
                        string sql = string.Format("SELECT UnitParts.[Class], UnitParts.[Function], UnitParts.[DefaultState], UnitParts.[ID] AS PartID, UnitFRUs.[Code] AS FRUCode, UnitFRUs.[Class] AS FRUClass FROM (UnitParts INNER JOIN FRUParts ON UnitParts.[ID] = FRUParts.[PartID]) INNER JOIN UnitFRUs ON FRUParts.[FRUID] = UnitFRUs.[ID] WHERE UnitParts.[UnitID] = {0} AND UnitParts.[Code] = '{1}'",
                                                    modelIDs[this.currentModel],
                                                    code);
                        AdjustTableNames(ref sql);
                        SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                        SQLiteDataReader reader = command.ExecuteReader();

                        // A code with no part row adds nothing to any timestamp bucket.
                        if (reader.HasRows)
                        {
                            // Only the first joined row is read, so a part linked to several FRUs
                            // reports only the first FRU.
                            reader.Read();
                            SensorInfo sensorInfo = new SensorInfo();
                            sensorInfo.Empty();
                            sensorInfo.PartInfo.Code = code;
                            sensorInfo.PartInfo.Class = Convert.ToString(reader[0]);
                            sensorInfo.PartInfo.Function = Convert.ToString(reader[1]);
                            // Enum.Parse requires the stored DefaultState text to name a
                            // SensorState member; otherwise it throws and the whole call returns
                            // empty.
                            sensorInfo.PartInfo.DefaultState = (SensorState)Enum.Parse(typeof(SensorState), Convert.ToString(reader[2]));
                            sensorInfo.PartInfo.FRUData.Code = Convert.ToString(reader[4]);
                            sensorInfo.PartInfo.FRUData.Description = Convert.ToString(reader[5]);
                            int id = Convert.ToInt32(reader[3]);

                            // The dictionaries hold 1-based bit numbers, converted here to a
                            // zero-based byte and bit. Example: value 11 gives index 10, byte 1,
                            // bit 2.
                            int stateIndex = sensorStateNames[code] - 1;
                            int stateByte = stateIndex / 8;
                            int stateBit = stateIndex % 8;

                            // Same split for the maintenance bit. Example: value 5 gives byte 0,
                            // bit 4. A value of 0 gives -1, which the check further down treats as
                            // having no maintenance data.
                            int maintulocBit = sensorMaintNames[code] - 1;
                            int maintByte = maintulocBit / 8;
                            int maintBit = maintulocBit % 8;

                            // Zero-based token index into the Level text; a dictionary value of 0
                            // gives -1 and level decoding is skipped.
                            int levelIndex = sensorLevelNames[code] - 1;

                            // One sensorInfo variable is updated for each kept entry and then
                            // added to that entry's bucket. A field that an entry cannot decode
                            // keeps the value from the previous entry.
                            foreach (MaintenanceStatusEntry entry in entries)
                            {
                                // FirstOrDefault yields a default pair with a null Value when no
                                // bucket exists for this timestamp.
                                KeyValuePair<DateTime, List<SensorInfo>> levelSensors = levelTime.FirstOrDefault(r => r.Key.Equals(entry.Timestamp));
                                // Creates and registers a bucket for a timestamp that has no
                                // sensors yet.
                                if (levelSensors.Value == null || levelSensors.Value.Count == 0)
                                {
                                    levelSensors = new KeyValuePair<DateTime, List<SensorInfo>>(entry.Timestamp, new List<SensorInfo>());
                                    levelTime.Add(levelSensors);
                                }

                                // IndexOf locates the registered pair, so the append at the end of
                                // the loop writes into the list held in levelTime.
                                int index = levelTime.IndexOf(levelSensors);

                                if (entry.State != null)
                                {
                                    // State is a row of hex byte tokens; stateByte selects the
                                    // token that holds this sensor's bit.
                                    string[] stateArray = entry.State.Split(' ');
                                    // When the text is too short for the byte, CurrentState is
                                    // left unchanged.
                                    if (stateArray.Length > 0 && stateArray.Length > stateByte)
                                    {
                                        // Bits are numbered from the most significant end: bit 0
                                        // is 0x80. Example: bit 2 shifts the mask to 0x20; token
                                        // "A4" is 1010 0100, and 0xA4 & 0x20 is non-zero, so the
                                        // sensor is On.
                                        uint mask = 0x80;
                                        // A token that is not valid hex throws FormatException,
                                        // which the catch turns into an empty result.
                                        byte val = Convert.ToByte(stateArray[stateByte], 16);

                                        for (int i = 0; i < stateBit; i++)
                                        {
                                            mask >>= 1; // to get desired value (0x80 >> numero de bits)
                                        }

                                        if ((val & mask) > 0)
                                        {
                                            sensorInfo.CurrentState = SensorState.On;
                                        }
                                        else
                                        {
                                            sensorInfo.CurrentState = SensorState.Off;
                                        }
                                    }
                                }

                                // Maintenance decoding runs only for sensors that have a
                                // maintenance bit mapped.
                                if (maintulocBit >= 0)
                                {
                                    if (entry.Maintenance != null)
                                    {
                                        string[] maintHexa = entry.Maintenance.Split(' ');
                                        // Empty tokens, such as those left by doubled spaces, are
                                        // skipped and leave the previous level in place.
                                        if (maintHexa.Length > 0 && maintHexa.Length > maintByte && !string.IsNullOrEmpty(maintHexa[maintByte]))
                                        {
                                            byte val = Convert.ToByte(maintHexa[maintByte], 16);

                                            // Two encodings are used: a two-bit field per sensor
                                            // for three models, and a whole byte value for all
                                            // other models.
                                            switch (this.currentModel)
                                            {
                                                case SupportedModel.G60_SP:
                                                case SupportedModel.G750_SP:
                                                case SupportedModel.G730_SP:
                                                    // Each sensor owns a pair of bits, and both masks
                                                    // shift by two per step: maintBit 0 uses 0x80/0x40,
                                                    // 1 uses 0x20/0x10, 2 uses 0x08/0x04 and 3 uses
                                                    // 0x02/0x01.
                                                    uint maintMask = 0x80;
                                                    uint maintHighMask = 0x40;
                                                    for (int i = 0; i < maintBit; i++)
                                                    {
                                                        maintMask >>= 2; // to get desired value (0x80 >> numero de bits)
                                                        maintHighMask >>= 2;
                                                    }
                                                    // The upper bit of the pair means Medium and the
                                                    // lower bit means High. Medium is tested first, so a
                                                    // pair with both bits set reads as Medium. Example:
                                                    // maintBit 1 with byte 0x10 misses 0x20 but matches
                                                    // 0x10, giving High.
                                                    if ((val & maintMask) > 0)
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.Medium;
                                                    }
                                                    else if ((val & maintHighMask) > 0)
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.High;
                                                    }
                                                    else
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.Normal;
                                                    }
                                                    break;
                                                // The byte value is the level itself: 2 is High, 1
                                                // is Medium, and any other value, including 3 or
                                                // higher, is Normal.
                                                default:
                                                    if (val == 2)
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.High;
                                                    }
                                                    else if (val == 1)
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.Medium;
                                                    }
                                                    else
                                                    {
                                                        sensorInfo.MaintenanceLevel = SensorMaintenanceLevel.Normal;
                                                    }
                                                    break;
                                            }
                                        }
                                    }
                                }

                                // Raw level values are read only for sensors with a level
                                // position.
                                if (levelIndex >= 0)
                                {
                                    string[] levelHexa = null;
                                    // Null or empty Level text leaves levelHexa null, so
                                    // MaintenanceLevelValue keeps its earlier value.
                                    if (!string.IsNullOrEmpty(entry.Level))
                                    {
                                        levelHexa = entry.Level.Split(' ');
                                    }

                                    // Guards the token count against levelIndex before either
                                    // model branch reads a token.
                                    if (levelHexa != null && levelHexa.Length > levelIndex)
                                    {
                                        switch (this.currentModel)
                                        {
                                            // On these models four sensors share one token, so the
                                            // token index is levelIndex / 4. Example: levelIndex 9
                                            // reads token 2. Convert.ToInt16 with base 16 reads
                                            // tokens as 16-bit two's complement, so "01F4" gives
                                            // 500 and values above 7FFF come out negative.
                                            case SupportedModel.G750_SP:
                                            case SupportedModel.G730_SP:
                                                sensorInfo.MaintenanceLevelValue = Convert.ToInt16(levelHexa[levelIndex / 4].ToString(), 16);
                                                break;
                                            // These models store one hex token per sensor at
                                            // levelIndex. Models not listed in either branch never
                                            // set MaintenanceLevelValue.
                                            case SupportedModel.G600_SP:
                                            case SupportedModel.GSR50_SP:
                                            case SupportedModel.GSR50_DL:
                                                sensorInfo.MaintenanceLevelValue = Convert.ToInt16(levelHexa[levelIndex].ToString(), 16);
                                                break;
                                        }
                                    }
                                }

                                // Appends this sensor's decoded state to the bucket for the
                                // entry's timestamp.
                                levelTime[index].Value.Add(sensorInfo);
                            }
                        }
                        // Closes the reader before the next code's query reuses the connection.
                        reader.Close();
                    }

                    // Emits one record per timestamp in first-seen order. Sensors inside each
                    // record follow the enumeration order of sensorLevelNames keys.
                    foreach (KeyValuePair<DateTime, List<SensorInfo>> levelItems in levelTime)
                    {
                        records.Add(new SensorMaintenanceEntry { TimeStamp = levelItems.Key, SensorInfos = levelItems.Value.ToArray() });
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are reported through the error event rather than thrown, and the caller
                // receives whatever records holds.
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingMaintenanceRecords,
                                                            ex.Message,
                                                            0));
            }
            return records.ToArray();
        }

        /// <summary>
        /// Find sensor maintenance records with a given sensor above given level: FTC088139DF056 from Folder: D:\Unleaded_Units\
        /// </summary>
        /// <param name="strLogFolderPath">string: Unit folder path: D:\Unleaded_Units\</param>
        /// <param name="minLevel">SensorMaintenanceLevel: minimum maintenance level to search</param>
        /// <returns>SensorMaintenanceEntry array: Sensor maintenance statistics</returns>
        public SensorMaintenanceEntry[] SearchSensorMaintenanceForLevelAbove(string strLogFolderPath, SensorMaintenanceLevel minLevel)
        {
            // Trim runs outside any try, so a null path throws to the caller. Filtering is
            // inclusive: an entry is kept when at least one sensor's level is equal to or greater
            // than minLevel by enum value.
            return GetSensorMaintenanceStatistics(strLogFolderPath.Trim())
                .Where(r => r.SensorInfos.Where(s => s.MaintenanceLevel >= minLevel).Count() > 0)
                .ToArray();
        }

        /// <summary>
        /// Get error information based on its code (based on master error list).
        /// </summary>
        /// <param name="strErrorCode">string: Error code: 0x9134</param>
        /// <returns>ErrorInfo: Error object</returns>
        public ErrorInfo GetErrorInfo(string strErrorCode)
        {
            // This default ErrorInfo is returned unchanged for an empty code, a code with no
            // match, or a failed query.
            ErrorInfo info;
            info = new ErrorInfo();

            try
            {
                // Marks a row taken from UnitErrorsSP, whose third column is a recovery action
                // instead of a description.
                bool other = false;
                if (!string.IsNullOrEmpty(strErrorCode))
                {
                    string sql = string.Format("SELECT UnitErrorsHW.[ID], UnitErrorsHW.[Message], UnitErrorsHW.[Description] FROM UnitErrorsHW WHERE UnitErrorsHW.[Code] = '{0}' AND UnitErrorsHW.[UnitID] = {1};",
                                               EscapeSqlLiteral(strErrorCode),
                                               modelIDs[this.currentModel]);
                    AdjustTableNames(ref sql);
                    SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                    SQLiteDataReader reader = command.ExecuteReader();

                    // Fallback chain, stopping at the first query that returns rows: exact
                    // hardware code, hardware prefix pattern, exact software code, software prefix
                    // pattern, then an exact software code stored under UnitID 0.
                    if (!reader.HasRows)
                    {
                        // The pattern is the first two characters plus the literal text "**",
                        // matched with = and not LIKE. Example: "9134" looks for the stored code
                        // "91**". A one-character code uses that single character.
                        string modCode = strErrorCode.Length >= 2 ? strErrorCode.Substring(0, 2) : strErrorCode.Substring(0, 1);
                        // Each reader is closed before the command text is replaced and the
                        // command runs again.
                        reader.Close();
                        sql = string.Format("SELECT UnitErrorsHW.[ID], UnitErrorsHW.[Message], UnitErrorsHW.[Description] FROM UnitErrorsHW WHERE UnitErrorsHW.[Code] = '{0}**' AND UnitErrorsHW.[UnitID] = {1};",
                                            EscapeSqlLiteral(modCode),
                                            modelIDs[this.currentModel]);
                        AdjustTableNames(ref sql);
                        command.CommandText = sql;
                        reader = command.ExecuteReader();
                    }

                    if (!reader.HasRows)
                    {
                        // From here on, any row found comes from the software table.
                        other = true;
                        reader.Close();
                        sql = string.Format("SELECT UnitErrorsSP.[ID], UnitErrorsSP.[Message], UnitErrorsSP.[Recovery] FROM UnitErrorsSP WHERE UnitErrorsSP.[Code] = '{0}' AND UnitErrorsSP.[UnitID] = {1};",
                                           EscapeSqlLiteral(strErrorCode),
                                           modelIDs[this.currentModel]);
                        AdjustTableNames(ref sql);
                        command.CommandText = sql;
                        reader = command.ExecuteReader();
                    }

                    if (!reader.HasRows)
                    {
                        string modCode = strErrorCode.Length >= 2 ? strErrorCode.Substring(0, 2) : strErrorCode.Substring(0, 1);
                        other = true;
                        reader.Close();
                        sql = string.Format("SELECT UnitErrorsSP.[ID], UnitErrorsSP.[Message], UnitErrorsSP.[Recovery] FROM UnitErrorsSP WHERE UnitErrorsSP.[Code] = '{0}**' AND UnitErrorsSP.[UnitID] = {1};",
                                            EscapeSqlLiteral(modCode),
                                            modelIDs[this.currentModel]);
                        AdjustTableNames(ref sql);
                        command.CommandText = sql;
                        reader = command.ExecuteReader();
                    }

                    // Rows with UnitID 0 act as entries shared by all models and are searched only
                    // by exact code.
                    if (!reader.HasRows)
                    {
                        other = true;
                        reader.Close();
                        sql = string.Format("SELECT UnitErrorsSP.[ID], UnitErrorsSP.[Message], UnitErrorsSP.[Recovery] FROM UnitErrorsSP WHERE UnitErrorsSP.[Code] = '{0}' AND UnitErrorsSP.[UnitID] = 0;",
                                           EscapeSqlLiteral(strErrorCode));
                        AdjustTableNames(ref sql);
                        command.CommandText = sql;
                        reader = command.ExecuteReader();
                    }

                    // Only the first matching row is used.
                    if (reader.HasRows)
                    {
                        string action = string.Empty;
                        reader.Read();
                        // Resets info so that only fields from the matched row are set.
                        info = new ErrorInfo();
                        info.Empty();

                        // The returned code is always the caller's text, even when a prefix
                        // pattern row matched.
                        info.Code = strErrorCode;
                        info.Message = Convert.ToString(reader[1]);
                        if (!other)
                        {
                            info.Description = Convert.ToString(reader[2]);
                        }
                        else
                        {
                            action = Convert.ToString(reader[2]);
                        }

                        int id = Convert.ToInt32(reader[0]);
                        // The reader is closed before GetRecoverySteps and GetAffectedParts run
                        // their own queries.
                        reader.Close();
                        if (!other)
                        {
                            // Hardware errors load their steps by row id. Software errors get a
                            // single step whose action is the Recovery column text.
                            info.RecoverySteps = GetRecoverySteps(id);
                        }
                        else
                        {
                            // Builds a one-element array and fills its element in place.
                            info.RecoverySteps = new RecoveryStep[1];
                            info.RecoverySteps[0].Empty();
                            info.RecoverySteps[0].Action = action;
                        }
                        if (!other)
                        {
                            // Affected parts are loaded only for hardware errors; software errors
                            // keep the values set by Empty().
                            info.PartsAffected = GetAffectedParts(id);
                        }
                    }
                    else
                    {
                        reader.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingErrorInfo,
                                                            ex.Message,
                                                            0));
            }
            return info;
        }

        /// <summary>
        /// Get a list of all known errors for a product.
        /// </summary>
        /// <param name="errorType">ErrorType: ErrorType: enum -> ErrorType.Hardware | ErrorType.Software | ErrorType.BV</param>
        /// <returns>ErrorInfo array: Error object array</returns>
        public ErrorInfo[] GetModelErrors(ErrorType errorType = ErrorType.Hardware)
        {
            List<ErrorInfo> errors = new List<ErrorInfo>();
            try
            {
                string sql = string.Empty;
                // Hardware and software queries return the same five columns, using NULL
                // placeholders, so one read loop handles both. BV returns only code and message.
                switch (errorType)
                {
                    case ErrorType.Hardware:
                        sql = string.Format("SELECT UnitErrorsHW.[ID], UnitErrorsHW.[Message], UnitErrorsHW.[Description], NULL AS [Recovery], UnitErrorsHW.[Code] FROM UnitErrorsHW WHERE UnitErrorsHW.[UnitID] = {0} ORDER BY UnitErrorsHW.[Code];",
                                            modelIDs[this.currentModel]);
                        break;
                    case ErrorType.Software:
                        sql = string.Format("SELECT UnitErrorsSP.[ID], UnitErrorsSP.[Message], NULL AS [Description], UnitErrorsSP.[Recovery], UnitErrorsSP.[Code] FROM UnitErrorsSP WHERE UnitErrorsSP.[UnitID] = {0} ORDER BY UnitErrorsSP.[Code];",
                                            modelIDs[this.currentModel]);
                        break;
                    case ErrorType.BV:
                        sql = string.Format("SELECT UnitErrorsBV.[Code], UnitErrorsBV.[Message] FROM UnitErrorsBV WHERE UnitErrorsBV.[UnitID] = {0} ORDER BY UnitErrorsBV.[Code];",
                                            modelIDs[this.currentModel]);
                        break;
                }
                AdjustTableNames(ref sql);
                SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                SQLiteDataReader reader = command.ExecuteReader();

                // BV rows carry no id, so they get no recovery steps and no affected parts.
                if (errorType == ErrorType.BV)
                {
                    while (reader.Read())
                    {
                        ErrorInfo longErr = new ErrorInfo();
                        longErr.Empty();
                        longErr.Code = Convert.ToString(reader[0]);
                        longErr.Message = Convert.ToString(reader[1]);
                        errors.Add(longErr);
                    }
                }
                else
                {
                    while (reader.Read())
                    {
                        string action = string.Empty;
                        int id = Convert.ToInt32(reader[0]);
                        ErrorInfo info = new ErrorInfo();
                        info.Empty();
                        info.Message = Convert.ToString(reader[1]);
                        info.Description = Convert.ToString(reader[2]);
                        // A NULL Recovery column comes back as DBNull, and Convert.ToString turns
                        // it into an empty string, so every hardware row takes the
                        // GetRecoverySteps branch.
                        action = Convert.ToString(reader[3]);
                        info.Code = Convert.ToString(reader[4]);
                        // A software row with an empty Recovery value also falls back to the
                        // recovery steps stored by id.
                        if (string.IsNullOrEmpty(action))
                        {
                            info.RecoverySteps = GetRecoverySteps(id);
                        }
                        else
                        {
                            info.RecoverySteps = new RecoveryStep[1];
                            info.RecoverySteps[0].Empty();
                            info.RecoverySteps[0].Action = action;
                        }
                        // Affected parts are attached only for hardware errors.
                        if (errorType == ErrorType.Hardware)
                        {
                            info.PartsAffected = GetAffectedParts(id);
                        }

                        errors.Add(info);
                    }
                }

                reader.Close();
            }
            catch (Exception ex)
            {
                // Errors added before a failure stay in the list and are still returned.
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorGetModelErrors,
                                                            ex.Message,
                                                            0));
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Gets the information of a specific FRU from each module in the unit.
        /// </summary>
        /// <param name="strPartCode">string: Part code: MPK</param>
        /// <param name="withImages">bool: Defines if image should be loaded with info or only text, default=true</param>
        /// <returns>PartInfo: Part Information</returns>
        public PartInfo GetPartInfo(string strPartCode, bool withImages = true)
        {
            // Returned as is when no part matches or the query fails.
            PartInfo info = new PartInfo();
            try
            {
                string sql = string.Format("SELECT UnitParts.[Class], UnitParts.[Function], UnitParts.[DefaultState], UnitParts.[ID] AS PartID, UnitFRUs.[Code] AS FRUCode, UnitFRUs.[Class] AS FRUClass FROM (UnitParts INNER JOIN FRUParts ON UnitParts.[ID] = FRUParts.[PartID]) INNER JOIN UnitFRUs ON FRUParts.[FRUID] = UnitFRUs.[ID] WHERE UnitParts.[UnitID] = {0} AND UnitParts.[Code] = '{1}'",
                                         modelIDs[this.currentModel],
                                         EscapeSqlLiteral(strPartCode));
                AdjustTableNames(ref sql);
                SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                SQLiteDataReader reader = command.ExecuteReader();
                // Only the first joined row is used, so a part in several FRUs reports the first
                // FRU returned.
                if (reader.HasRows)
                {
                    reader.Read();
                    info = new PartInfo();
                    info.Code = strPartCode;
                    info.Class = Convert.ToString(reader[0]);
                    info.Function = Convert.ToString(reader[1]);
                    // If the DefaultState text names no SensorState member, the exception is
                    // caught, and the fields already assigned stay set in the returned value.
                    info.DefaultState = (SensorState)Enum.Parse(typeof(SensorState), Convert.ToString(reader[2]));
                    info.FRUData.Code = Convert.ToString(reader[4]);
                    info.FRUData.Description = Convert.ToString(reader[5]);
                    int id = Convert.ToInt32(reader[3]);
                    // GetSchematics fills the part's schematic data through ref using the part row
                    // id, with or without image data depending on withImages.
                    GetSchematics(id, withImages, ref info);
                }
                command.Dispose();
                reader.Close();
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingPartInfo,
                                                            ex.Message,
                                                            0));
            }
            return info;
        }

        /// <summary>
        /// Gets the information of all FRUs from each module in the unit.
        /// </summary>
        /// <param name="withImages">bool: Defines if image should be loaded with info or only text, default=true</param>
        /// <returns>PartInfo array: Parts Information</returns>
        public PartInfo[] GetPartsInfo(bool withImages = false)
        {
            List<PartInfo> parts = new List<PartInfo>();
            try
            {
                PartInfo info;
                // The inner join yields one row per part-FRU pair, so a part linked to two FRUs
                // appears twice in the result.
                string sql = string.Format("SELECT UnitParts.[Class], UnitParts.[Function], UnitParts.[DefaultState], UnitParts.[ID] AS PartID, UnitFRUs.[Code] AS FRUCode, UnitFRUs.[Class] AS FRUClass, UnitParts.[Code] FROM (UnitParts INNER JOIN FRUParts ON UnitParts.[ID] = FRUParts.[PartID]) INNER JOIN UnitFRUs ON FRUParts.[FRUID] = UnitFRUs.[ID] WHERE UnitParts.[UnitID] = {0}",
                                         modelIDs[this.currentModel]);
                AdjustTableNames(ref sql);
                SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    info = new PartInfo();
                    // Column 6 is the part code, added to this query because no single code is
                    // given.
                    info.Code = Convert.ToString(reader[6]);
                    info.Class = Convert.ToString(reader[0]);
                    info.Function = Convert.ToString(reader[1]);
                    info.DefaultState = (SensorState)Enum.Parse(typeof(SensorState), Convert.ToString(reader[2]));
                    info.FRUData.Code = Convert.ToString(reader[4]);
                    info.FRUData.Description = Convert.ToString(reader[5]);
                    int id = Convert.ToInt32(reader[3]);
                    GetSchematics(id, withImages, ref info);
                    parts.Add(info);
                }
                command.Dispose();
                reader.Close();
            }
            catch (Exception ex)
            {
                // Parts read before a failure stay in the list and are still returned.
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingPartsInfo,
                                                            ex.Message,
                                                            0));
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Returns details about a Field Replaceable Unit (FRU). A FRU can have several schematics, but only returns one.
        /// </summary>
        /// <param name="strFRUCode">string: FRU code: TMPK</param>
        /// <returns>FRUInfo: FRU information object</returns>
        public FRUInfo GetFRUInfo(string strFRUCode)
        {
            FRUInfo info = new FRUInfo();
            try
            {
                // A null or empty code returns the default FRUInfo without querying.
                if (!string.IsNullOrEmpty(strFRUCode))
                {
                    // Only parts that have coordinates on a schema join in, so an FRU whose parts
                    // have no PartCoordinates rows is not found.
                    string sql = string.Format("SELECT UnitFRUs.[Code], UnitFRUs.[Class], UnitParts.[Code] AS PartCode, UnitParts.[Class] AS PartClass, UnitParts.[Function], UnitParts.[DefaultState], PartCoordinates.Coordinates, Schemas.ID, Schemas.Description, Schemas.File, Schemas.Image FROM ((Units INNER JOIN (UnitParts INNER JOIN (UnitFRUs INNER JOIN FRUParts ON UnitFRUs.ID = FRUParts.FRUID) ON UnitParts.ID = FRUParts.PartID) ON (Units.ID = UnitParts.UnitID) AND (Units.ID = UnitFRUs.UnitID)) INNER JOIN PartCoordinates ON UnitParts.ID = PartCoordinates.PartID) INNER JOIN Schemas ON PartCoordinates.SchemaID = Schemas.ID WHERE UnitParts.UnitID = {0} AND UnitFRUs.[Code] = '{1}';",
                                             modelIDs[this.currentModel],
                                             EscapeSqlLiteral(strFRUCode));
                    AdjustTableNames(ref sql);
                    // Images are always requested here; FillFRUInfo builds the list and only its
                    // first FRUInfo is returned.
                    List<FRUInfo> frus = FillFRUInfo(sql, true);
                    if (frus.Count > 0)
                    {
                        info = frus[0];
                    }
                }
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingFruInfo,
                                                            ex.Message,
                                                            0));
            }
            return info;
        }

        /// <summary>
        /// Returns information about all Field Replaceable Units (FRU).
        /// </summary>
        /// <param name="withImages">bool: Defines if image should be loaded with info or only text, default=true</param>
        /// <returns>FRUInfo array: List of FRUInformation elements</returns>
        public FRUInfo[] GetFRUsInfo(bool withImages = false)
        {
            List<FRUInfo> results = new List<FRUInfo>();
            try
            {
                // Same join as GetFRUInfo for every FRU of the model, ordered by FRU code.
                string sql = string.Format("SELECT UnitFRUs.[Code], UnitFRUs.[Class], UnitParts.[Code] AS PartCode, UnitParts.[Class] AS PartClass, UnitParts.[Function], UnitParts.[DefaultState], PartCoordinates.Coordinates, Schemas.ID AS SchemaID, Schemas.Description, Schemas.File, Schemas.Image FROM ((Units INNER JOIN (UnitParts INNER JOIN (UnitFRUs INNER JOIN FRUParts ON UnitFRUs.ID = FRUParts.FRUID) ON UnitParts.ID = FRUParts.PartID) ON (Units.ID = UnitParts.UnitID) AND (Units.ID = UnitFRUs.UnitID)) INNER JOIN PartCoordinates ON UnitParts.ID = PartCoordinates.PartID) INNER JOIN Schemas ON PartCoordinates.SchemaID = Schemas.ID WHERE UnitParts.UnitID = {0} ORDER BY UnitFRUs.Code;",
                                         modelIDs[this.currentModel]);
                AdjustTableNames(ref sql);
                // If the query or fill throws, results keeps its initial empty list.
                results = FillFRUInfo(sql, withImages);
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingFrusInfo,
                                                            ex.Message,
                                                            0));
            }
            return results.ToArray();
        }

        /// <summary>
        /// Generates a schema of the unit with only the sensor provided turned on (Independient of the real read state).
        /// </summary>
        /// <param name="sensorsOn">Array of string: Sensors to set on: {"SAV", "MPK"}</param>
        /// <returns>Schema: Schema object</returns>
        public Schema GetUnitSensorStateSchema(string[] sensorsOn)
        {
            Schema schema;
            schema = new Schema();
            try
            {
                // Builds a quoted, comma-separated list. Example: {"SAV", "MPK"} becomes "'SAV',
                // 'MPK'" once the trailing ", " is removed. A null array throws inside the try and
                // returns an empty Schema.
                string arraySensors = string.Empty;
                foreach (string sensorOn in sensorsOn)
                {
                    arraySensors += string.Format("'{0}', ", EscapeSqlLiteral(sensorOn));
                }
                if (arraySensors.Length > 0)
                {
                    // Removes the final ", " that the loop leaves after the last code; an empty
                    // array leaves the list empty.
                    arraySensors = arraySensors.Substring(0, arraySensors.Length - 2);
                }
                // The Schemas join requires both the coordinate's schema and the unit's own schema
                // to match, so only coordinates drawn on the unit's schema are returned.
                string sql = string.Format("SELECT PartCoordinates.Coordinates, Schemas.Description, Schemas.Image FROM ((Units INNER JOIN UnitParts ON Units.ID = UnitParts.UnitID) INNER JOIN PartCoordinates ON UnitParts.ID = PartCoordinates.PartID) INNER JOIN Schemas ON PartCoordinates.SchemaID = Schemas.ID AND Units.SchemaID = Schemas.ID WHERE UnitParts.UnitID = {0} AND UnitParts.[Code] IN ({1});",
                                           modelIDs[this.currentModel],
                                           arraySensors);
                AdjustTableNames(ref sql);
                // FillUnitSchema builds the schema from the selected coordinates, description and
                // image.
                schema = FillUnitSchema(sql);
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs((ushort)ErrorCode.ErrorLoadingFrusInfo,
                                                            ex.Message,
                                                            0));
            }
            return schema;
        }

        /// <summary>
        /// Get a list of team engineer settings descriptions.
        /// </summary>
        /// <returns>SettingDescription List: TE descriptions</returns>
        public SettingDescription[] GetModelSettingsDescriptions()
        {
            List<SettingDescription> teDescriptions = new List<SettingDescription>();
            try
            {
                // Returns every setting name and description stored for the current model.
                string sql = string.Format("SELECT SettingName, SettingDescription FROM UnitSettings WHERE UnitID = {0};",
                                        modelIDs[this.currentModel]);
                AdjustTableNames(ref sql);
                SQLiteCommand command = new SQLiteCommand(sql, oleDBConnection);
                SQLiteDataReader reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // A NULL description column comes back as DBNull, which Convert.ToString turns
                    // into an empty string.
                    string description = reader[1] != null ? Convert.ToString(reader[1]) : string.Empty;
                    teDescriptions.Add(new SettingDescription { Setting = Convert.ToString(reader[0]), Description = description });
                }
                // Exceptions are swallowed without raising the error event, so a failure returns
                // whatever descriptions were read so far.
                reader.Close();
            }
            catch { }
            return teDescriptions.ToArray();
        }

        /// <summary>
        /// Get a suggested value for a given configuration.
        /// </summary>
        /// <param name="settingType">SuggestedSetting: Setting type: SuggestedSetting.PolymerSkipLenght</param>
        /// <param name="objParam">object: Param to use to get the suggested setting: PolymerCurrency[string] | PolymerCurrencies[List<string>]</param>
        /// <returns>object: Recommended setting value</returns>
        public object GetSuggestedSettingValue(SuggestedSetting settingType, object objParam)
        {
            // Stays null for an unhandled setting type, a null or unsupported parameter, or any
            // failure.
            object retVal = null;
            try
            {
                switch (settingType)
                {
                    case SuggestedSetting.PolymerSkipLenght:
                        if (objParam != null)
                        {
                            string sql = string.Empty;
                            // Types are compared exactly: a string, a List<string> or a string[]
                            // is handled, and anything else leaves sql empty and returns null.
                            if (objParam.GetType() == typeof(string))
                            {
                                sql = string.Format("SELECT PolymerSizes.[CurrencyCode], PolymerSizes.[PolymerSkipLength] FROM PolymerSizes WHERE PolymerSizes.[CurrencyCode] = '{0}'",
                                                    EscapeSqlLiteral(objParam as string));
                            }
                            else if (objParam.GetType() == typeof(List<string>))
                            {
                                string listCodes = string.Empty;
                                foreach (string code in (objParam as List<string>))
                                {
                                    // Joins the codes with OR. Example: ["EUR", "USD"] gives
                                    // "PolymerSizes.[CurrencyCode] = 'EUR' OR
                                    // PolymerSizes.[CurrencyCode] = 'USD'". An empty list leaves
                                    // "WHERE ()", which SQLite rejects, and the swallowed
                                    // exception returns null.
                                    listCodes += string.IsNullOrEmpty(listCodes) ?
                                                 string.Format("PolymerSizes.[CurrencyCode] = '{0}'", EscapeSqlLiteral(code)) :
                                                 string.Format(" OR PolymerSizes.[CurrencyCode] = '{0}'", EscapeSqlLiteral(code));
                                }
                                sql = string.Format("SELECT PolymerSizes.[CurrencyCode], PolymerSizes.[PolymerSkipLength] FROM PolymerSizes WHERE ({0})",
                                                    listCodes);
                            }
                            else if (objParam.GetType() == typeof(string[]))
                            {
                                string listCodes = string.Empty;
                                foreach (string code in (objParam as string[]))
                                {
                                    // Same OR chain as the List<string> case, built from an array.
                                    listCodes += string.IsNullOrEmpty(listCodes) ?
                                                 string.Format("PolymerSizes.[CurrencyCode] = '{0}'", EscapeSqlLiteral(code)) :
                                                 string.Format(" OR PolymerSizes.[CurrencyCode] = '{0}'", EscapeSqlLiteral(code));
                                }
                                sql = string.Format("SELECT PolymerSizes.[CurrencyCode], PolymerSizes.[PolymerSkipLength] FROM PolymerSizes WHERE ({0})",
                                                    listCodes);
                            }
                            if (!string.IsNullOrEmpty(sql))
                            {
                                List<int> polySkips = new List<int>();
                                SQLiteCommand command = new SQLiteCommand(sql, this.oleDBConnection);
                                SQLiteDataReader reader = command.ExecuteReader();

                                while (reader.Read())
                                {
                                    polySkips.Add(Convert.ToInt32(reader[1]));
                                }
                                command.Dispose();
                                reader.Close();

                                // Returns the largest skip length among the matched currencies,
                                // boxed as an int. Example: rows 12 and 15 give 15; no matching
                                // rows give 0.
                                retVal = polySkips.Count > 0 ? polySkips.Max() : 0;
                            }
                        }
                        break;
                }
            }
            catch { }
            // Because the catch is empty, callers cannot tell a failure apart from an unsupported
            // parameter: both return null.
            return retVal;
        }
        #endregion

        /// <summary>
        /// Escapes a value for use inside a quoted SQL string literal.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote so the value cannot end the literal early. Example: "it's"
            // becomes "it''s". A null value stays null, and string.Format then inserts it as empty
            // text, giving ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
