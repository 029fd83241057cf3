namespace BelvaNia
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    // Maintenance's private helpers that its fragments call and that were missing.
    public partial class Maintenance : IMaintenance
    {
        private static readonly string[] localizedTables = { "UnitSettings", "RecoverySteps", "UnitFRUs", "UnitParts", "UnitErrorsBV", "UnitErrorsHW", "UnitErrorsSP" };

        private void InvokeErrorEvent(ErrorOccurredEventArgs e)
        {
            if (this.ErrorOccurred != null)
            {
                this.ErrorOccurred(this, e);
            }
        }

        private void InvokeLogParseProgressEvent(LogParseProgressEventArgs e)
        {
            if (this.LogParseProgress != null)
            {
                this.LogParseProgress(this, e);
            }
        }

        /// <summary>
        /// Points the localized tables of a query at their translation (table name + culture suffix), when the database has one
        /// </summary>
        private void AdjustTableNames(ref string strSql)
        {
            if (!string.IsNullOrEmpty(strTabSuffix))
            {
                strSql = Regex.Replace(strSql, @"\b(" + string.Join("|", localizedTables) + @")\b", "$1" + strTabSuffix);
            }
        }

        /// <summary>
        /// Reads the positions of each part in the unit's state, maintenance, level, media-remain, motor and solenoid data
        /// (table PartsMap, from database version CU_PARTS_MAP_VERSION on)
        /// </summary>
        private void DownloadPartsMap()
        {
            sensorStateNames = new Dictionary<string, int>();
            sensorMaintNames = new Dictionary<string, int>();
            sensorLevelNames = new Dictionary<string, int>();
            sensorJamMaps = new Dictionary<string, List<int>>();
            motorStateNames = new Dictionary<string, int>();
            solenoidStateNames = new Dictionary<string, int>();

            if (lDatabaseVersion < CU_PARTS_MAP_VERSION || !modelIDs.ContainsKey(currentModel))
                return;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(string.Format("SELECT PartsMap.[Code], PartsMap.[Kind], PartsMap.[Position] FROM PartsMap WHERE PartsMap.[UnitID] = {0};", modelIDs[currentModel]), oleDBConnection))
                {
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        string code = Convert.ToString(reader[0]);
                        int position = Convert.ToInt32(reader[2]);
                        switch (Convert.ToString(reader[1]))
                        {
                            case "State": sensorStateNames[code] = position; break;
                            case "Maintenance": sensorMaintNames[code] = position; break;
                            case "Level": sensorLevelNames[code] = position; break;
                            case "Motor": motorStateNames[code] = position; break;
                            case "Solenoid": solenoidStateNames[code] = position; break;
                            case "Jam":
                                if (!sensorJamMaps.ContainsKey(code))
                                    sensorJamMaps[code] = new List<int>();
                                sensorJamMaps[code].Add(position);
                                break;
                        }
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_GET_PARTS_INFO_EXCEPTION, ex.Message, 0));
            }
            foreach (string code in sensorLevelNames.Keys.Concat(sensorMaintNames.Keys).ToList())
            {
                if (!sensorStateNames.ContainsKey(code)) sensorStateNames[code] = 0;
                if (!sensorMaintNames.ContainsKey(code)) sensorMaintNames[code] = 0;
                if (!sensorLevelNames.ContainsKey(code)) sensorLevelNames[code] = 0;
            }
        }

        /// <summary>
        /// Reads the error categories (code, description) of the unit
        /// </summary>
        private void ExtractErrorCategories()
        {
            errorCategories = new Dictionary<string, string>();
            if (!modelIDs.ContainsKey(currentModel))
                return;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(string.Format("SELECT ErrorCategories.[Code], ErrorCategories.[Description] FROM ErrorCategories WHERE ErrorCategories.[UnitID] = {0};", modelIDs[currentModel]), oleDBConnection))
                {
                    SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        errorCategories[Convert.ToString(reader[0])] = Convert.ToString(reader[1]);
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                InvokeErrorEvent(new ErrorOccurredEventArgs(ERROR_GET_ERROR_LIST_EXCEPTION, ex.Message, 0));
            }
        }

        private static bool BitIsSet(byte[] data, int position)
        {
            int index = position - 1;
            return data != null && index >= 0 && index / 8 < data.Length && (data[index / 8] & (0x80 >> (index % 8))) > 0;
        }

        private SensorInfo NewSensorInfo(string code)
        {
            SensorInfo sensor = new SensorInfo();
            sensor.Empty();
            sensor.PartInfo = GetPartInfo(code, false);
            sensor.PartInfo.Code = code;
            return sensor;
        }

        /// <summary>
        /// The state (On/Off) of the named sensors in the unit's I/O data (those whose position the parts map gives)
        /// </summary>
        internal SensorInfo[] DecodeSensorData(string[] sensorNames, byte[] ioPortStatus)
        {
            return sensorNames.Where(code => sensorStateNames != null && sensorStateNames.ContainsKey(code) && sensorStateNames[code] > 0).Select(code =>
            {
                SensorInfo sensor = new SensorInfo();
                sensor.Empty();
                sensor.PartInfo.Code = code;
                sensor.CurrentState = BitIsSet(ioPortStatus, sensorStateNames[code]) ? SensorState.On : SensorState.Off;
                return sensor;
            }).ToArray();
        }

        /// <summary>
        /// The state, maintenance level and level value of each sensor of the unit, from its I/O data, maintenance request,
        /// sensor levels and media-remain data (each may be null)
        /// </summary>
        internal SensorMaintenanceEntry DecodeSensorData(byte[] ioPortStatus, byte[] maintenanceRequest = null, byte[] sensorLevels = null, byte[] mediaRemains = null, long[] cashUnitCapacities = null)
        {
            List<SensorInfo> sensors = new List<SensorInfo>();
            if (sensorStateNames != null)
            {
                foreach (string code in sensorStateNames.Keys)
                {
                    SensorInfo sensor = NewSensorInfo(code);
                    if (ioPortStatus != null && sensorStateNames[code] > 0)
                        sensor.CurrentState = BitIsSet(ioPortStatus, sensorStateNames[code]) ? SensorState.On : SensorState.Off;

                    int maintPosition = sensorMaintNames.ContainsKey(code) ? sensorMaintNames[code] : 0;
                    if (maintenanceRequest != null && maintPosition > 0)
                    {
                        int index = maintPosition - 1;
                        switch (currentModel)
                        {
                            case SupportedModel.G60_SP:
                            case SupportedModel.G750_SP:
                            case SupportedModel.G730_SP:
                                byte pair = index / 4 < maintenanceRequest.Length ? maintenanceRequest[index / 4] : (byte)0;
                                sensor.MaintenanceLevel = (pair & (0x80 >> (2 * (index % 4)))) > 0 ? SensorMaintenanceLevel.Medium :
                                                          (pair & (0x40 >> (2 * (index % 4)))) > 0 ? SensorMaintenanceLevel.High : SensorMaintenanceLevel.Normal;
                                break;
                            default:
                                sensor.MaintenanceLevel = BitIsSet(maintenanceRequest, maintPosition) ? SensorMaintenanceLevel.WearOutAlert : SensorMaintenanceLevel.None;
                                break;
                        }
                    }

                    int levelPosition = sensorLevelNames.ContainsKey(code) ? sensorLevelNames[code] : 0;
                    if (sensorLevels != null && levelPosition > 0 && levelPosition <= sensorLevels.Length)
                    {
                        sensor.MaintenanceLevelValue = sensorLevels[levelPosition - 1];
                        if (maintenanceRequest == null)
                            sensor.MaintenanceLevel = sensor.MaintenanceLevelValue >= 2 ? (currentModel == SupportedModel.GSR50_DL ? SensorMaintenanceLevel.ReplacementNeeded : SensorMaintenanceLevel.WearOutAlert) :
                                                      sensor.MaintenanceLevelValue == 1 ? SensorMaintenanceLevel.Medium : SensorMaintenanceLevel.Normal;
                    }

                    if (mediaRemains != null && sensorJamMaps.ContainsKey(code))
                        sensor.Jammed = sensorJamMaps[code].Any(position => BitIsSet(mediaRemains, position));

                    sensors.Add(sensor);
                }
            }
            return new SensorMaintenanceEntry { TimeStamp = DateTime.Now, SensorInfos = sensors.ToArray() };
        }

        /// <summary>
        /// The sensors at which the media-remain data shows notes left behind
        /// </summary>
        internal SensorInfo[] DecodeMediaRemainsData(byte[] mediaRemains)
        {
            List<SensorInfo> sensors = new List<SensorInfo>();
            if (sensorJamMaps != null && mediaRemains != null)
            {
                foreach (KeyValuePair<string, List<int>> map in sensorJamMaps.Where(m => m.Value.Any(position => BitIsSet(mediaRemains, position))))
                {
                    SensorInfo sensor = NewSensorInfo(map.Key);
                    sensor.CurrentState = SensorState.On;
                    sensor.Jammed = true;
                    sensors.Add(sensor);
                }
            }
            return sensors.ToArray();
        }

        /// <summary>
        /// The activation counts of the unit's motors
        /// </summary>
        internal MotorInfo[] DecodeMotorData(ulong[] activations)
        {
            List<MotorInfo> motors = new List<MotorInfo>();
            if (motorStateNames != null)
            {
                foreach (KeyValuePair<string, int> motor in motorStateNames.OrderBy(m => m.Value))
                {
                    MotorInfo info = new MotorInfo();
                    info.Empty();
                    info.PartInfo = GetPartInfo(motor.Key, false);
                    info.PartInfo.Code = motor.Key;
                    if (activations != null && motor.Value > 0 && motor.Value <= activations.Length)
                        info.ActivationTimes = activations[motor.Value - 1];
                    motors.Add(info);
                }
            }
            return motors.ToArray();
        }

        /// <summary>
        /// The operation counts of the unit's solenoids
        /// </summary>
        internal SolenoidInfo[] DecodeSolenoidData(uint[] operations)
        {
            List<SolenoidInfo> solenoids = new List<SolenoidInfo>();
            if (solenoidStateNames != null)
            {
                foreach (KeyValuePair<string, int> solenoid in solenoidStateNames.OrderBy(s => s.Value))
                {
                    SolenoidInfo info = new SolenoidInfo();
                    info.Empty();
                    info.PartInfo = GetPartInfo(solenoid.Key, false);
                    info.PartInfo.Code = solenoid.Key;
                    if (operations != null && solenoid.Value > 0 && solenoid.Value <= operations.Length)
                        info.OperationTimes = operations[solenoid.Value - 1];
                    solenoids.Add(info);
                }
            }
            return solenoids.ToArray();
        }

        /// <summary>
        /// The sensor state, maintenance request and sensor level strings that the service provider traced (its lpszExtra)
        /// </summary>
        private void LoadSensorMaintenanceStatisticsSP(string strLogFolderPath, ref List<MaintenanceStatusEntry> maintenance)
        {
            List<LogFileEntryInfo> entries = new List<LogFileEntryInfo>();
            entries.AddRange(GetParsedLogEntries<WFSImplementation.WFSCDM.CDMInfoCommands, WFSImplementation.WFSCDM.CDMExecuteCommands, WFSImplementation.WFSCDM.CDMMessages>(strLogFolderPath, 0, 0, ServiceType.CDM, false));
            entries.AddRange(GetParsedLogEntries<WFSImplementation.WFSCIM.CIMInfoCommands, WFSImplementation.WFSCIM.CIMExecuteCommands, WFSImplementation.WFSCIM.CIMMessages>(strLogFolderPath, 0, 0, ServiceType.CIM, false));
            AddMaintenanceStatus(entries, "I/O port", "Maintenance request", "Sensor Level", ref maintenance);
        }

        /// <summary>
        /// The I/O and maintenance request data of the F0 replies in the D-Level binary logs
        /// </summary>
        private void LoadSensorMaintenanceStatisticsDL(string strLogFolderPath, ref List<MaintenanceStatusEntry> maintenance)
        {
            AddMaintenanceStatus(GetParsedLogEntries(strLogFolderPath, 0, 0), "\tI/O:", "\tMaintenance:", "\tSensor Level:", ref maintenance);
        }

        private static void AddMaintenanceStatus(List<LogFileEntryInfo> entries, string stateKey, string maintenanceKey, string levelKey, ref List<MaintenanceStatusEntry> maintenance)
        {
            Func<string[], string, string> value = (lines, key) =>
            {
                string line = lines.FirstOrDefault(l => l.StartsWith(key, StringComparison.OrdinalIgnoreCase));
                return line == null ? null : line.Substring(line.IndexOfAny(new[] { '=', ':' }, key.Length - 1) + 1).Trim();
            };
            foreach (LogFileEntryInfo entry in entries.Where(e => e.LogEntries != null).OrderBy(e => e.HeaderInfo.TimeStamp))
            {
                MaintenanceStatusEntry status = new MaintenanceStatusEntry
                {
                    State = value(entry.LogEntries, stateKey),
                    Maintenance = value(entry.LogEntries, maintenanceKey),
                    Level = value(entry.LogEntries, levelKey)
                };
                DateTime timestamp;
                if ((status.State != null || status.Maintenance != null || status.Level != null) &&
                    DateTime.TryParseExact(entry.HeaderInfo.TimeStamp, "yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                {
                    status.Timestamp = timestamp;
                    maintenance.Add(status);
                }
            }
        }

        /// <summary>
        /// The schemas of a FRU, each with its parts marked on its image
        /// </summary>
        private Schema[] FillSchemas(Dictionary<int, Schema> schemas, Dictionary<int, List<string>> schemaParts, bool withImages)
        {
            return schemas.Select(schema => new Schema
            {
                Description = schema.Value.Description,
                Image = (withImages && schema.Value.Image != null) ? DrawParts(schemaParts[schema.Key].ToArray(), schema.Value.Image) : schema.Value.Image
            }).ToArray();
        }

        /// <summary>
        /// Marks parts on a schema image. A part's coordinates are "Element,x1,y1,x2,y2[,x3,y3]" items separated by ';',
        /// Element one of DrawElementType.
        /// </summary>
        private byte[] DrawParts(string[] partCoordinates, byte[] image)
        {
            using (MemoryStream input = new MemoryStream(image))
            using (Bitmap bitmap = new Bitmap(Image.FromStream(input)))
            {
                DrawParts(partCoordinates, bitmap);
                using (MemoryStream output = new MemoryStream())
                {
                    bitmap.Save(output, ImageFormat.Png);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Marks the parts on the schema images that are files (path, coordinates), one schema per file
        /// </summary>
        private void DrawParts(List<KeyValuePair<string, string>> pathCoordinates, ref Schema[] schemas)
        {
            int index = 0;
            foreach (IGrouping<string, KeyValuePair<string, string>> file in pathCoordinates.GroupBy(r => r.Key))
            {
                if (index < schemas.Length && File.Exists(file.Key))
                {
                    schemas[index].Image = DrawParts(file.Select(r => r.Value).ToArray(), File.ReadAllBytes(file.Key));
                }
                index++;
            }
        }

        private void DrawParts(string[] partCoordinates, Bitmap bitmap)
        {
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.Red, 2))
            using (Brush brush = new SolidBrush(Color.FromArgb(128, Color.Red)))
            {
                foreach (string item in partCoordinates.Where(c => !string.IsNullOrEmpty(c)).SelectMany(c => c.Split(';')))
                {
                    string[] fields = item.Split(',');
                    DrawElementType element;
                    if (fields.Length < 5 || !Enum.TryParse(fields[0].Trim(), true, out element))
                        continue;
                    Point[] points = Enumerable.Range(0, (fields.Length - 1) / 2).Select(i => new Point(Convert.ToInt32(fields[1 + 2 * i]), Convert.ToInt32(fields[2 + 2 * i]))).ToArray();
                    Rectangle bounds = Rectangle.FromLTRB(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
                    switch (element)
                    {
                        case DrawElementType.Line: graphics.DrawLine(pen, points[0], points[1]); break;
                        case DrawElementType.Circle: graphics.FillEllipse(brush, bounds); break;
                        case DrawElementType.CircleHollow: graphics.DrawEllipse(pen, bounds); break;
                        case DrawElementType.Box: graphics.FillRectangle(brush, bounds); break;
                        case DrawElementType.BoxHollow: graphics.DrawRectangle(pen, bounds); break;
                        case DrawElementType.Triangle: if (points.Length > 2) graphics.FillPolygon(brush, points.Take(3).ToArray()); break;
                        case DrawElementType.TriangleHollow: if (points.Length > 2) graphics.DrawPolygon(pen, points.Take(3).ToArray()); break;
                    }
                }
            }
        }
    }
}

namespace BelvaNia
{
    /// <summary>
    /// Utilities.BytesToStructure called on the bytes (as the CX25 log parsing does)
    /// </summary>
    internal static class ByteArrayExtensions
    {
        public static T BytesToStructure<T>(this byte[] arrayData, int iOffset = 0)
        {
            return Utilities.BytesToStructure<T>(arrayData, iOffset);
        }
    }
}
