using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using BelvaNia;
using G60DLevelDriver = DLib.G60DLevelDriver;
using Xunit;

namespace Kiosk.Tests.BelvaNia
{
    /// <summary>Maintenance's jobs on a G60 over D-Level (unit 1), with rows the tests put in the copy of the maintenance database</summary>
    [Collection("DLib G60 stand-in")]
    public class MaintenanceTests
    {
        private readonly List<ErrorOccurredEventArgs> errors = new List<ErrorOccurredEventArgs>();

        private readonly Maintenance maintenance = new Maintenance();
        public MaintenanceTests()
        {
            string image;
            using (Bitmap bitmap = new Bitmap(60, 60))
            using (MemoryStream png = new MemoryStream())
            {
                bitmap.Save(png, ImageFormat.Png);
                image = "X'" + BitConverter.ToString(png.ToArray()).Replace("-", "") + "'";
            }
            Execute("INSERT OR REPLACE INTO Units VALUES (1, 10)",
                "INSERT OR REPLACE INTO Schemas VALUES (10, 'Transport', 'g60transport.png', " + image + "), (11, 'Gates', 'g60gates.png', " + image + ")",
                "INSERT OR REPLACE INTO UnitParts VALUES (101, 1, 'SAV', 'Sensor', 'Entry slot', 'Off'), (102, 1, 'MPK', 'Motor', 'Pick', 'Off'), (103, 1, 'SOL1', 'Solenoid', 'Gate', 'On')",
                "INSERT OR REPLACE INTO UnitFRUs VALUES (201, 1, 'TRAN', 'Transport'), (202, 1, 'GATE', 'Gate unit')",
                "INSERT OR IGNORE INTO FRUParts VALUES (201, 101), (201, 102), (202, 103)",
                "DELETE FROM PartCoordinates WHERE PartID IN (101, 102, 103)",
                "INSERT INTO PartCoordinates VALUES (101, 10, 'Box,10,10,20,20'), (101, 10, 'Circle,30,30,40,40'), (102, 10, 'Line,0,0,50,50'), (103, 11, 'Triangle,5,5,15,5,10,15')",
                "INSERT OR REPLACE INTO UnitErrorsHW VALUES (301, 1, '9134', 'Pick jam', 'A note jammed at the pick'), (302, 1, '92**', 'Stacker error', 'A stacker failed')",
                "INSERT OR REPLACE INTO UnitErrorsSP VALUES (401, 1, '5001', 'Command refused', 'Reset the device'), (402, 0, '7001', 'Service stopped', 'Restart the service')",
                "DELETE FROM UnitErrorsBV WHERE UnitID = 1",
                "INSERT INTO UnitErrorsBV VALUES (1, 'B1', 'Validator dirty')",
                "INSERT OR REPLACE INTO RecoverySteps VALUES (501, 'MPK', 'A note at the pick', 'Open the transport', 'Take the note out')",
                "DELETE FROM ErrorRecoverySteps WHERE ErrorID = 301",
                "DELETE FROM ErrorHWParts WHERE ErrorID = 301",
                "INSERT INTO ErrorRecoverySteps VALUES (301, 501)",
                "INSERT INTO ErrorHWParts VALUES (301, 102)",
                "DELETE FROM UnitSettings WHERE UnitID = 1",
                "INSERT INTO UnitSettings VALUES (1, 'MaxNotesIn', 'Notes taken in one cash in')",
                "DELETE FROM PolymerSizes",
                "INSERT INTO PolymerSizes VALUES ('AUD', 30), ('CAD', 40)");
            maintenance.ErrorOccurred += (sender, e) => errors.Add(e);
            maintenance.Init(SupportedModel.G60_DL);
        }

        /// <summary>Runs statements on the copy of the maintenance database next to BelvaNia.dll</summary>
        private static void Execute(params string[] statements)
        {
            SQLiteConnection db = new SQLiteConnection("Data Source=" + Path.Combine(Path.GetDirectoryName(typeof(Control).Assembly.Location), "PELVEREXMaintenance.db"));
            db.Open();
            foreach (string sql in statements)
                new SQLiteCommand(sql, db).ExecuteReader().Close();
            db.Close();
        }

        [Fact]
        public void GetErrorInfoGivesTheErrorItsRecoveryStepsAndTheAffectedParts()
        {
            ErrorInfo info = maintenance.GetErrorInfo("9134");

            Assert.Equal("Pick jam", info.Message);
            Assert.Equal("A note jammed at the pick", info.Description);
            Assert.Equal("Take the note out", Assert.Single(info.RecoverySteps).Action);
            Assert.Equal("Pick", Assert.Single(info.PartsAffected).Function);
            Assert.Empty(errors);
        }

        [Fact]
        public void GetErrorInfoFallsBackToTheModulesErrorThenToTheServiceErrorsOfTheUnitAndOfAllUnits()
        {
            ErrorInfo module = maintenance.GetErrorInfo("9201");
            ErrorInfo service = maintenance.GetErrorInfo("5001");
            ErrorInfo common = maintenance.GetErrorInfo("7001");

            Assert.Equal("Stacker error", module.Message);
            Assert.Equal("Reset the device", Assert.Single(service.RecoverySteps).Action);
            Assert.Equal("Restart the service", Assert.Single(common.RecoverySteps).Action);
        }

        [Fact]
        public void GetModelErrorsListsTheHardwareServiceAndValidatorErrors()
        {
            ErrorInfo[] hardware = maintenance.GetModelErrors(ErrorType.Hardware);
            ErrorInfo[] service = maintenance.GetModelErrors(ErrorType.Software);
            ErrorInfo[] validator = maintenance.GetModelErrors(ErrorType.BV);

            Assert.Equal(new[] { "9134", "92**" }, hardware.Select(e => e.Code));
            Assert.Equal("Take the note out", hardware[0].RecoverySteps[0].Action);
            Assert.Equal("Reset the device", Assert.Single(service).RecoverySteps[0].Action);
            Assert.Equal("Validator dirty", Assert.Single(validator).Message);
            Assert.Empty(errors);
        }

        [Fact]
        public void GetPartInfoAndGetPartsInfoGiveEachPartWithItsFruAndSchemas()
        {
            PartInfo part = maintenance.GetPartInfo("SAV", false);
            PartInfo[] parts = maintenance.GetPartsInfo();

            Assert.Equal("TRAN", part.FRUData.Code);
            Assert.Equal("Transport", Assert.Single(part.Schemas).Description);
            Assert.Equal(new[] { "MPK", "SAV", "SOL1" }, parts.Select(p => p.Code).OrderBy(c => c));
            Assert.Equal(SensorState.On, parts.Single(p => p.Code == "SOL1").DefaultState);
            Assert.Empty(errors);
        }

        [Fact]
        public void GetFruInfoAndGetFrusInfoGiveTheFrusWithTheirPartsMarkedOnTheirSchemas()
        {
            FRUInfo transport = maintenance.GetFRUInfo("TRAN");
            FRUInfo[] frus = maintenance.GetFRUsInfo(true);

            Assert.Equal("Transport", transport.Name.Description);
            Assert.Equal(new[] { "MPK", "SAV" }, transport.Parts.Select(p => p.Code).Distinct().OrderBy(c => c));
            Assert.NotNull(Assert.Single(transport.Schemas).Image);
            Assert.Equal(new[] { "GATE", "TRAN" }, frus.Select(f => f.Name.Code));
            Assert.Equal("Gates", Assert.Single(frus[0].Schemas).Description);
            Assert.Empty(errors);
        }

        [Fact]
        public void GetUnitSensorStateSchemaMarksTheSensorsOnTheUnitsSchema()
        {
            Schema schema = maintenance.GetUnitSensorStateSchema(new[] { "SAV" });

            Assert.Equal("Transport", schema.Description);
            using (Bitmap marked = new Bitmap(new MemoryStream(schema.Image)))
                Assert.NotEqual(0, marked.GetPixel(15, 15).A);
            Assert.Empty(errors);
        }

        [Fact]
        public void TheSettingsDescriptionsAndTheSuggestedPolymerSkipLengthComeFromTheDatabase()
        {
            SettingDescription description = Assert.Single(maintenance.GetModelSettingsDescriptions());
            object skip = maintenance.GetSuggestedSettingValue(SuggestedSetting.PolymerSkipLenght, new List<string> { "AUD", "CAD" });

            Assert.Equal("MaxNotesIn", description.Setting);
            Assert.Equal(40, skip);
        }

        /// <summary>The logs of a G60 that connects and runs the job (cleared first), and their folder: the entry assembly's Log/,
        /// so the log tests run without xunit's app domain (trait Run=NoAppDomain), where there is an entry assembly</summary>
        private static string LogOfAG60(Action<Control> job)
        {
            Control control = new Control();
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            control.ClearControllerLogs();
            DLevelControlTestBase.Close(control);
            control = new Control(); // its Init logs its version, which tells the log's format
            control.Init(SupportedModel.G60_DL);
            control.Connect(false);
            job(control);
            DLevelControlTestBase.Close(control);
            return Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "Log");
        }

        [Fact]
        [Trait("Run", "NoAppDomain")]
        public void TheLogJobsReadTheControlLogAndTheDLevelLogOfAG60()
        {
            string folder = LogOfAG60(control =>
            {
                AutoResetEvent signed = new AutoResetEvent(false);
                control.CommandExecuted += (sender, e) => { if (e.CommandType == CommandType.GetNoteSignature) signed.Set(); };
                control.ResetDevice(ResetType.Soft, false);
                control.GetNoteSignature(NoteCategory.Genuine, 99, true);
                signed.WaitOne(10000);
                G60DLevelDriver.Device.InsertNotes(1, 4, 3);
                control.AcceptCash(false, false);
                control.AcceptCash(true, false);
                control.GetNoteSignature(NoteCategory.Genuine, 99, true);
                signed.WaitOne(10000);
            });

            LogFileEntryInfo[] entries = maintenance.GetLogEntries(folder);
            LogFileErrorInfo[] logErrors = maintenance.GetLogErrors(folder);
            VersionInfo[] versions = maintenance.GetComponentVersions(folder);

            Assert.Contains(entries, e => e.HeaderInfo.Service == "CLIB" && e.HeaderInfo.WFSCommand == "ResetUnit");
            Assert.Contains(entries, e => e.HeaderInfo.WFSCommand == "RT" && e.LogEntries.Any(l => l.StartsWith("\tDate:\t20")));
            Assert.Contains(entries, e => e.HeaderInfo.WFSCommand == "FP" && e.LogEntries.Contains("\tMax Unrecognized:\t10"));
            Assert.Contains(entries, e => e.HeaderInfo.WFSCommand == "IV" && e.LogEntries.Contains("\tValidation Mode:\tTest") && e.LogEntries.Contains("\tIV Mode:\tFalse"));
            Assert.Contains(entries, e => e.HeaderInfo.WFSCommand == "DP");
            Assert.Equal(2, logErrors.Count(e => e.WFSCommand == "SG" && e.ErrorCode == "002F01"));
            Assert.Equal(new[] { "Init", "Connect", "Connect", "ResetUnit", "ResetUnit", "GetNoteSignature", "GetNoteSignature", "AcceptCash", "AcceptCash", "AcceptCash", "AcceptCash", "GetNoteSignature", "GetNoteSignature", "Disconnect", "Disconnect" },
                entries.Where(e => e.HeaderInfo.Service == "CLIB" && e.HeaderInfo.EntryType == EntryType.Exe).Select(e => e.HeaderInfo.WFSCommand).SkipWhile(c => c != "Init").ToArray());
            Assert.Contains(entries, e => e.HeaderInfo.WFSCommand == "AcceptCash" && e.LogEntries.Contains("EUR10:\t3"));
            Assert.Equal(2, logErrors.Count(e => e.Service == "CLIB" && e.ErrorCode == "0x2F01"));
            Assert.Contains(versions, v => v.Name == "BRU Main" && v.Version == G60DLevelDriver.Device.FirmwareVersion);
            Assert.Empty(errors);
        }

        [Fact]
        [Trait("Run", "NoAppDomain")]
        public void TheControlLogGoesOnAfterAnEntryItCannotWrite()
        {
            string folder = LogOfAG60(control =>
            {
                CashUnit[] units = control.GetDeviceCashUnits(false);
                units[0].Currency.CurrencyCode = "EU"; // its entry has no three-letter code to write
                Assert.ThrowsAny<Exception>(() => control.SetDeviceCashUnits(units, false)); // a G60 refuses it so
                control.ResetDevice(ResetType.Soft, false);
            });

            Assert.Contains(maintenance.GetLogEntries(folder), e => e.HeaderInfo.Service == "CLIB" && e.HeaderInfo.WFSCommand == "ResetUnit");
        }

        [Fact]
        [Trait("Run", "NoAppDomain")]
        public void GetSensorMaintenanceStatisticsReadsTheSensorsOfThePartsMapInTheDLevelLog()
        {
            Execute("DELETE FROM PartsMap WHERE UnitID = 1", "INSERT INTO PartsMap VALUES (1, 'SAV', 'State', 1), (1, 'SAV', 'Maintenance', 1), (1, 'SAV', 'Level', 1)");
            try
            {
                Maintenance mapped = new Maintenance();
                mapped.Init(SupportedModel.G60_DL);
                string folder = LogOfAG60(control => control.GetDeviceState(false));

                SensorInfo sensor = Assert.Single(Assert.Single(mapped.GetSensorMaintenanceStatistics(folder)).SensorInfos);

                Assert.Equal("Entry slot", sensor.PartInfo.Function);
                Assert.Equal(SensorState.Off, sensor.CurrentState);
                Assert.Equal(SensorMaintenanceLevel.Normal, sensor.MaintenanceLevel);
            }
            finally
            {
                Execute("DELETE FROM PartsMap WHERE UnitID = 1");
            }
        }

        [Fact]
        public void GetLogEntriesOfACx25ReadsTheLinesAfterAShortOne()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "CX25Log.dat"), new[]
            {
                "[01/02/2026:10:20:30.400] > Reset",
                "[01/02/2026:10:20:31.500]" + new string(' ', 9) + "Recv" + new string(' ', 8) + "06 15"
            });
            Maintenance cx25 = new Maintenance();
            cx25.Init(SupportedModel.CX25);

            LogFileEntryInfo[] entries = cx25.GetLogEntries(folder);
            Directory.Delete(folder, true);

            LogFileEntryInfo entry = Assert.Single(entries, e => e.HeaderInfo.Service == "CX25");
            Assert.Equal(OperationDirection.Recieve, entry.HeaderInfo.Direction);
            Assert.Equal(new[] { "06 15" }, entry.LogEntries);
        }
    }
}
