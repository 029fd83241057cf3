using OBMENEX.DeviceManager;
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Enums;
using OBMENEX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Kiosk.Tests.MasterBoard;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Kiosk.Tests.DeviceManager
{
    /// <summary>
    /// Runs the stand-in board on a pty linked as COM12, the port that DeviceManager.Init opens, and one initialized
    /// DeviceManager: ControllerMaster allows one instance per process.
    /// </summary>
    public class DeviceManagerFixture : IDisposable
    {
        internal readonly BoardStandIn Board = new BoardStandIn("COM12");
        public readonly global::OBMENEX.DeviceManager.DeviceManager Manager;
        public readonly DeviceResponse[] InitResult;

        public DeviceManagerFixture()
        {
            Environment.SetEnvironmentVariable("KIOSK_SPOOLER", Board.Spooler);
            Board.SetSensors("00000000");
            Directory.SetCurrentDirectory(Board.Folder);
            Manager = new global::OBMENEX.DeviceManager.DeviceManager();
            InitResult = Manager.Init().Result;
        }

        public void Dispose() => Board.Dispose();
    }

    /// <summary>Runs the tests of a class in the order they are written.</summary>
    public class DeclarationOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(x => x.TestMethod.Method.ToRuntimeMethod().MetadataToken);
    }

    [Trait("Run", "DeviceManager")]
    [TestCaseOrderer("Kiosk.Tests.DeviceManager.DeclarationOrderer", "Kiosk.Tests")]
    public class DeviceManagerTests : IClassFixture<DeviceManagerFixture>
    {
        private readonly DeviceManagerFixture _fixture;
        private global::OBMENEX.DeviceManager.DeviceManager Manager => _fixture.Manager;

        public DeviceManagerTests(DeviceManagerFixture fixture) => _fixture = fixture;

        private static Document Bill(decimal value, int count = 1) => new Document { Type = DocumentType.Bill, Value = value, Count = count, Currency = Currency.Rubl };
        private static Document Coin(decimal value, int count = 1) => new Document { Type = DocumentType.Coin, Value = value, Count = count, Currency = Currency.Rubl };

        private List<Document> Insert(params Document[] docs)
        {
            var accepted = new List<Document>();
            Action<Document> handler = accepted.Add;
            Manager.DocumentAccepted += handler;
            foreach (var doc in docs) Manager.SimDocumentInsertion(doc);
            Manager.DocumentAccepted -= handler;
            return accepted;
        }

        private static string Dispensed(DispensationResult result) => string.Join(" ", result.DispensedDocs.Select(x => $"{x.Type}{x.Value}x{x.Count}"));

        [Fact]
        public void InitOpensEveryDevice()
        {
            Assert.Equal("Sc CcTalk F53 Masterboard", string.Join(" ", _fixture.InitResult.Select(x => x.Device)));
            Assert.All(_fixture.InitResult, x => Assert.True(x.Response.Successful));
        }

        [Fact]
        public async System.Threading.Tasks.Task CommandBeforeInitIsRefused()
        {
            var manager = new global::OBMENEX.DeviceManager.DeviceManager();
            Assert.Empty(await manager.EnableAcceptance());
            Assert.Null(await manager.TurnLight(Light.Off));
        }

        [Fact]
        public async System.Threading.Tasks.Task SimDocumentInsertionAcceptsBillsAndCoinsOnlyWhileEnabled()
        {
            await Manager.EnableAcceptance();
            Assert.Equal(new[] { 100m, 5m }, Insert(Bill(100), Coin(5)).Select(x => x.Value));
            await Manager.DisableAcceptance();
            Assert.Empty(Insert(Bill(100), Coin(5)));
        }

        [Fact]
        public async System.Threading.Tasks.Task AcceptanceIsEnabledAndDisabledForOneDevice()
        {
            await Manager.EnableAcceptance(Device.CcTalk);
            Assert.Equal("Coin", string.Join(" ", Insert(Bill(100), Coin(5)).Select(x => x.Type)));
            await Manager.EnableAcceptance(Device.Sc);
            var result = await Manager.DisableAcceptance(Device.CcTalk);
            Assert.All(result, x => Assert.True(x.Response.Successful));
            Assert.Equal("Bill", string.Join(" ", Insert(Bill(100), Coin(5)).Select(x => x.Type)));
        }

        [Fact]
        public async System.Threading.Tasks.Task DispenseDocumentsOfConfiguredUnits()
        {
            var result = await Manager.Dispense(new[] { Bill(100, 2), Coin(5), Bill(30) });
            Assert.Equal("Bill100x2 Coin5x1", Dispensed(result));
            Assert.All(result.DeviceResponses, x => Assert.True(x.Response.Successful));
        }

        [Fact]
        public async System.Threading.Tasks.Task DispenseAmountPicksLargestValuesFirst()
        {
            var result = await Manager.Dispense(178m);
            Assert.Equal("Bill100x1 Bill50x1 Bill20x1 Coin5x1 Coin1x3", Dispensed(result));
            Assert.Equal(0, result.AmountNotDispensed);
            Assert.False(result.Cancelled);
        }

        [Fact]
        public async System.Threading.Tasks.Task DispenseAmountLeavesOutUnitsToIgnore()
        {
            var prev = new DispensationResult { DocsToIgnoreNext = new[] { Bill(100, 0) }, DispensedDocs = new Document[0] };
            Assert.Equal("Bill50x4", Dispensed(await Manager.Dispense(200m, prev)));
        }

        [Fact]
        public async System.Threading.Tasks.Task EmptyDispenserAndReset()
        {
            Assert.True((await Manager.EmptyDispenser(ContainerId.CcTalk_Hopper05)).Successful);
            Assert.All(await Manager.Reset(), x => Assert.True(x.Response.Successful));
        }

        [Fact]
        public void AreDispenseValuesLow() => Assert.False(Manager.AreDispenseValuesLow());

        [Fact]
        public async System.Threading.Tasks.Task TurnLightLightsOnlyThatLight()
        {
            Assert.True((await Manager.TurnLight(Light.BillAcceptorLight)).Successful);
            var board = _fixture.Board.State;
            Assert.Contains("light 1 0 0 0 ", board);
            Assert.DoesNotContain("light 2 0 0 0 ", board);
        }

        [Fact]
        public async System.Threading.Tasks.Task UnlockDoorSetsItsOutput()
        {
            Assert.True((await Manager.UnlockDoor(Door.BackDoor)).Successful);
            Assert.Contains("out 1 1", _fixture.Board.State);
        }

        [Fact]
        public async System.Threading.Tasks.Task IsSensorOpenReadsTheBoard()
        {
            _fixture.Board.SetSensors("10000000");
            Assert.True((await Manager.IsSensorOpen(Sensor.BackDoor)).Result);
            Assert.False((await Manager.IsSensorOpen(Sensor.FrontDoor)).Result);
        }

        [Fact]
        public void DoorManeuveredAndPrinterStatusChangedComeFromTheBoard()
        {
            var doors = new List<string>();
            var printer = new List<PrinterStatus>();
            Manager.DoorManeuvered += (sensor, state) => { lock (doors) doors.Add($"{sensor} {state}"); };
            Manager.PrinterStatusChanged += printer.Add;
            _fixture.Board.SetSensors("01000000");
            _fixture.Board.SetPrinter("paper_end");
            BoardStandIn.WaitFor(() => doors.Contains("FrontDoor Open") && printer.Contains(PrinterStatus.Empty), 5000);
            Assert.Contains("FrontDoor Open", doors);
            Assert.Contains(PrinterStatus.Empty, printer);
        }

        [Fact]
        public async System.Threading.Tasks.Task TerminateClosesEveryDevice()
        {
            var result = await Manager.Terminate();
            Assert.Equal(4, result.Length);
            Assert.All(result, x => Assert.True(x.Response.Successful));
        }
    }
}
