using OBMENEX.DeviceManager;
using OBMENEX.Enums;
using OBMENEX.Models;
using System;
using System.Linq;

// Starts the devices (the I/O board on the serial port COM12), takes a bill, gives change and stops.
var manager = new DeviceManager();
manager.DocumentAccepted += doc => Console.WriteLine($"Accepted: {doc}");
manager.DoorManeuvered += (sensor, state) => Console.WriteLine($"Door: {sensor} {state}");
foreach (var r in await manager.Init())
    Console.WriteLine($"Init {r.Device}: {(r.Response?.Successful == true ? "OK" : r.Response?.Exception?.Message ?? "no answer")}");
await manager.EnableAcceptance();
manager.SimDocumentInsertion(new Document { Type = DocumentType.Bill, Value = 100, Count = 1, Currency = Currency.Rubl, Inserted = true });
var change = await manager.Dispense(78m);
Console.WriteLine($"Change of 78: {string.Join(", ", change.DispensedDocs.Select(x => $"{x.Count} x {x.Value}"))}");
Console.WriteLine($"Back door open: {(await manager.IsSensorOpen(OBMENEX.DeviceManager.Models.Enums.Sensor.BackDoor))?.Result}");
await manager.Terminate();
