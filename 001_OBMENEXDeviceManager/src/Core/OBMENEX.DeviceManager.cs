/*
 * Coordinates the cash kiosk's devices: the _sc, _cctalk, _f53 and _masterboard controllers, plus
 * the local print queue. Init must run first. It builds the controllers, wires their events into
 * this class's public events and opens each serial port. It also sets the _initialized flag that
 * every command except the printer, dispense-level, simulation and stub methods checks through
 * CheckDevicesInitialized. Most commands run their device tasks in parallel, wait a bounded time,
 * log an XML result tagged OK or ERROR, and turn exceptions into an empty array, a null or a
 * failed response instead of throwing. Dispensing by amount splits the amount greedily over the
 * configured units and calls itself again to cover shortfalls.
 */
using OBMENEX.DeviceManager.Controllers;
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Embedded.Logger;
using OBMENEX.Enums;
using OBMENEX.Models;
using OBMENEX.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using CashUnit = BelvaNia.CashUnit;

namespace OBMENEX.DeviceManager
{
    public class DeviceManager
    {
        /// <summary>
        /// The controller fields stay null until Init assigns them; the _initialized check stands
        /// between them and the command methods.
        /// </summary>
        private CcTalk _cctalk;
        private Masterboard _masterboard;
        /// <summary>
        /// Set to true only by Init, once the port-open wait ends, whether or not every device
        /// opened; no member here sets it back to false.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// The logger is static and shared, so constructing a second DeviceManager replaces the
        /// logger the first one writes to.
        /// </summary>
        public static Logger Logger;
        private readonly Configuration _config;
        private Sc _sc;
        private F53 _f53;

        /// <summary>
        /// Creates an instance of the Device Manager
        /// </summary>
        /// <param name="config">DeviceManager configuration</param>
        public DeviceManager(Configuration config = null)
        {
            // Subscribes to the whole AppDomain, so exceptions unhandled on any thread reach
            // OnUnhandledException, not only ones raised by this class.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Hooks this instance's own public events to logging handlers, so every
            // DocumentAccepted and DoorManeuvered raise is logged before or alongside external
            // subscribers.
            DocumentAccepted += DeviceManager_DocumentAccepted;
            DoorManeuvered += DeviceManager_DoorManeuvered;
            PrinterStatusChanged += DeviceManager_PrinterStatusChanged;

            Logger = new Logger("DeviceManager", "LOGGER SESSION STARTS", '■', 120);
            // A null config falls back to a default Configuration, which the dispense methods then
            // read for hoppers and cassettes.
            config = config ?? new Configuration();
            _config = config;

            Logger.Message(_config.Serialize(Serializer.Xml), "CONFIGURATION");
        }

        /// <summary>
        /// Logs printer status changes forwarded from the masterboard through PrinterStatusChanged.
        /// </summary>
        private void DeviceManager_PrinterStatusChanged(PrinterStatus status)
        {
            Logger.Message($"Status: {status}", "PRINTER-STATUS-CHANGED");
        }

        /// <summary>
        /// Disable document acceptance for one or more devices
        /// </summary>
        /// <param name="devices">Device(s) to manipulate</param>
        public async Task<DeviceResponse[]> DisableAcceptance(params Device[] devices)
        {
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-DISABLE");
                    CheckDevicesInitialized();

                    // An empty device list means every device; otherwise only the listed ones are
                    // disabled.
                    var scToStop = devices.Length == 0 || devices.Contains(Device.Sc);
                    var ccTalkToStop = devices.Length == 0 || devices.Contains(Device.CcTalk);
                    // A device that is not selected gets an already-successful placeholder
                    // response marked "Omitido", so it never counts as an error.
                    var scTask = scToStop ? _sc.Disable() : Task.Run(() => new Response { Action = DeviceAction.DeviceDisable, Successful = true, Params = new[] { ("Omitido") } });
                    var ccTalkTask = ccTalkToStop ? _cctalk.Disable() : Task.Run(() => new Response { Action = DeviceAction.DeviceDisable, Successful = true, Params = new[] { ("Omitido") } });
                    Task[] tasks = new[] { scTask, ccTalkTask };
                    // Waits at most 15 seconds; a task still running afterwards yields a null
                    // Response below, which the status check counts as ERROR.
                    Task.WaitAll(tasks, millisecondsTimeout: 15000);
                    var result = new[]
                    {
                        new DeviceResponse{ Device = Device.Sc, Response = scTask.IsCompleted ? scTask.Result : null },
                        new DeviceResponse{ Device = Device.CcTalk, Response = ccTalkTask.IsCompleted ? ccTalkTask.Result : null },
                    };
                    var status = result.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-DISABLE-{status}");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-DISABLE-EXCEPTION");
                    // Any exception, including the not-initialized one, ends in an empty array
                    // rather than a thrown error.
                    return Array.Empty<DeviceResponse>();
                }
            });
        }

        /// <summary>
        /// Activates the dispensers to dispense the denominations specified
        /// </summary>
        /// <param name="docs">Documents to dispense</param>
        /// <returns>Docs successfully dispensed</returns>
        public async Task<DispensationResult> Dispense(IEnumerable<Document> docs)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Zero and negative counts are dropped first; this deferred query is
                    // re-evaluated every time docs is enumerated below.
                    docs = docs.Where(x => x.Count > 0);
                    Logger.Message(docs.Serialize(Serializer.Xml), "CMD-RECEIVED-DISPENSE");
                    CheckDevicesInitialized();

                    // Coins go only to _cctalk and bills only to _f53, and only for values present
                    // in the configured hoppers or cassettes; a document whose value has no
                    // configured unit still appears in DocsToDispense but is sent to neither
                    // device.
                    var ccTalkDocsToDispense = docs.Where(x => x.Count > 0 && x.Type == DocumentType.Coin && _config.CcTalk.Hoppers.Any(y => x.Value == y.Value));
                    var billAcceptorDocsToDispense = docs.Where(x => x.Count > 0 && x.Type == DocumentType.Bill && _config.F53.Cassettes.Any(y => x.Value == y.Value));
                    var ccTalkTask = _cctalk.Dispense(ccTalkDocsToDispense);
                    var billAcceptorTask = _f53.Dispense(billAcceptorDocsToDispense);
                    var tasks = new[] { billAcceptorTask, ccTalkTask };
                    // Unlike the enable and disable commands, Result is read directly below, so
                    // reading it blocks until each dispense task finishes even after the 15-second
                    // wait expires.
                    Task.WaitAll(tasks, millisecondsTimeout: 15000);
                    var responses = new[]
                    {
                        new DeviceResponse<Document[]>{ Device = Device.CcTalk, Response = ccTalkTask.Result },
                        new DeviceResponse<Document[]>{ Device = Device.F53, Response = billAcceptorTask.Result },
                    };
                    var status = responses.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(responses.Serialize(Serializer.Xml), $"RESULT-DISPENSE-{status}");
                    var result = new DispensationResult
                    {
                        DeviceResponses = responses,
                        DocsToDispense = docs.ToArray(),
                        DispensedDocs = responses.Select(x => x.Response.Result ?? Array.Empty<Document>()).Merge(false)
                    };
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-DISPENSE-EXCEPTION");
                    // On exception no device responses are reported and DispensedDocs is left
                    // unset, while the requested documents are still returned.
                    var result = new DispensationResult
                    {
                        DeviceResponses = null,
                        DocsToDispense = docs.ToArray()
                    };
                    return result;
                }
            });
        }


        /// <summary>
        /// Activates the dispensers to dispense the amount spectified
        /// </summary>
        /// <param name="amount">Amount to dispense</param>
        /// <param name="prev">DispensationResult of previous dispense</param>
        /// <returns>Docs successfully dispensed</returns>
        public async Task<DispensationResult> Dispense(decimal amount, DispensationResult prev = null)
        {
            // Exceptions here, including those from the recursive call, yield null rather than a
            // DispensationResult.
            try
            {
                Logger.Message($"Amount: {amount:C}, Ignore: {(prev?.DocsToIgnoreNext).Serialize(Serializer.Xml)}", "CMD-RECEIVED-DISPENSE-AMOUNT");

                var docs = new List<Document>();
                var remaining = amount;

                // Builds one candidate document per configured cassette (bill) and hopper (coin),
                // leaving out any unit listed in prev.DocsToIgnoreNext by value, type and
                // currency, so a retry avoids units that fell short before.
                var units = _config.F53.Cassettes.Select(x => new Document { Type = DocumentType.Bill, Value = x.Value, Currency = x.Currency })
                    .Concat(_config.CcTalk.Hoppers.Select(x => new Document { Type = DocumentType.Coin, Value = x.Value, Currency = x.Currency }))
                    .Where(x => prev?.DocsToIgnoreNext?.Any(y => y.Value == x.Value && y.Type == x.Type && y.Currency == x.Currency) != true);
                // Greedy split from the largest value down. With units 100, 50, 20, 10, 5 and 1
                // and an amount of 186.50, the counts are 1, 1, 1, 1, 1 and 1, and 0.50 is left in
                // remaining.
                foreach (var doc in units.OrderByDescending(x => x.Value))
                {
                    // The integer cast truncates, so a unit larger than what remains gets a count
                    // of 0.
                    doc.Count = (int)(remaining / doc.Value);
                    remaining -= doc.Count * doc.Value;
                    docs.Add(doc);
                }

                // Units that received nothing are removed; if none remain, nothing can be
                // dispensed with the allowed units.
                docs = docs.Where(x => x.Count > 0).ToList();
                if (!docs.Any())
                {
                    // The cancelled result carries the previous totals and ignore list forward,
                    // reports this call's whole amount as not dispensed, and fakes successful
                    // responses for both dispensers, so this branch always logs OK.
                    var result = new DispensationResult()
                    {
                        OriginalAmountRequested = prev == null ? amount : prev.OriginalAmountRequested,
                        DocsToIgnoreNext = prev?.DocsToIgnoreNext,
                        TotalDispensedDocs = prev?.TotalDispensedDocs,
                        TotalAmountDispensed = prev?.TotalAmountDispensed ?? 0,
                        Cancelled = true,
                        AmountNotDispensed = amount,
                        DeviceResponses = new DeviceResponse<Document[]>[]
                        {
                            new DeviceResponse<Document[]> { Device = Device.CcTalk, Response = new Response<Document[]> {Action = DeviceAction.DeviceDispense, Successful = true } },
                            new DeviceResponse<Document[]> { Device = Device.F53, Response = new Response<Document[]> {Action = DeviceAction.DeviceDispense, Successful = true } },
                        }
                    };
                    var st = result.DeviceResponses?.Any(x => !x.Response.Successful) == true ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-DISPENSE-AMOUNT-{st}");
                    return result;
                }

                // Dispenses the greedy split through the document-based overload, which filters by
                // configured units and talks to the devices.
                var exactChange = await Dispense(docs);
                // ExpectedRemaining is the part of the amount the greedy split could not cover
                // with the allowed units, such as the 0.50 in the example above.
                exactChange.ExpectedRemaining = remaining;
                // OriginalAmountRequested keeps the amount from the first call of a retry chain,
                // not the reduced retry amount.
                exactChange.OriginalAmountRequested = prev == null ? amount : prev.OriginalAmountRequested;
                // Every unit whose request was not fully met is added to the ignore list with
                // Count 0, so the next round skips it.
                exactChange.DocsToIgnoreNext = GetDocsToIgnoreInNextDispensation(docs, exactChange.DispensedDocs);
                exactChange.AmountNotDispensed = exactChange.AmountRequested - exactChange.AmountDispensed;
                exactChange.TotalAmountDispensed = exactChange.AmountDispensed;
                if (prev != null)
                {
                    // On a retry the ignore list and the dispensed documents pile up across
                    // rounds, sorted by descending value, and TotalAmountDispensed adds the
                    // earlier rounds' total.
                    exactChange.DocsToIgnoreNext = exactChange.DocsToIgnoreNext.Select(x => x.Clone() as Document).Concat(prev.DocsToIgnoreNext).OrderByDescending(x => x.Value).ToArray();
                    exactChange.TotalDispensedDocs = exactChange.DispensedDocs.Select(x => x.Clone() as Document).Concat(prev.TotalDispensedDocs).OrderByDescending(x => x.Value).ToArray();
                    exactChange.TotalAmountDispensed += prev.TotalAmountDispensed;
                }
                var status = exactChange.DeviceResponses?.Any(x => !x.Response.Successful) == true ? "ERROR" : "OK";
                Logger.Message(exactChange.Serialize(Serializer.Xml), $"RESULT-DISPENSE-AMOUNT-{status}");

                // When more went undispensed than the greedy split already expected to leave over,
                // the method calls itself for that shortfall plus the leftover, passing this
                // result as prev so failed units are excluded. Otherwise this round's result is
                // final.
                return exactChange.AmountNotDispensed > exactChange.ExpectedRemaining ?
                    await Dispense(exactChange.AmountNotDispensed + exactChange.ExpectedRemaining, exactChange) :
                    exactChange;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(), "RESULT-DISPENSE-AMOUNT-EXCEPTION");
                return null;
            }
        }

        /// <summary>
        /// Empties a single dispense unit
        /// </summary>
        /// <param name="containerId">Container Id</param>
        /// <returns>Documents placed in storage</returns>
        public async Task<Response<Document>> EmptyDispenser(string containerId)
        {
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-EMPTY-DISPENSER");
                    CheckDevicesInitialized();

                    // Only the _cctalk controller is asked to empty the container; no other device
                    // is involved.
                    var t = _cctalk.Empty(containerId);
                    var tasks = new Task<Response<Document>>[] { t };
                    // Emptying gets a 90-second wait, longer than the other commands, and t.Result
                    // below blocks until the task completes regardless.
                    Task.WaitAll(tasks, millisecondsTimeout: 90000);
                    var response = new Response<Document>
                    {
                        Action = DeviceAction.EmptyDispenser,
                        Result = t.Result.Result,
                        Successful = t.Result.Successful,
                    };
                    var status = response.Successful ? "OK" : "ERROR";
                    Logger.Message(response.Serialize(Serializer.Xml), $"RESULT-EMPTY-DISPENSER-{status}");
                    return response;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-EMPTY-EXCEPTION");
                    // Failures return an unsuccessful response whose exception wraps the original
                    // and names the container ID, instead of null.
                    return new Response<Document>
                    {
                        Action = DeviceAction.EmptyDispenser,
                        Exception = new ObmenexException($"Ocurrió un error al intentar vaciar una unidad del dispensador con el container ID {containerId}", ErrorType.SystemError, ex),
                        Successful = false
                    };
                }
            });
        }

        /// <summary>
        /// Empties all dispense units (currently returns an empty document list)
        /// </summary>
        /// <returns>Documents placed in storage</returns>
        public async Task<Response<Document[]>> EmptyToCashbox(CashUnit[] values = null)
        {
            // Returns a response with an empty document array without calling any device; the
            // values argument is not read.
            return await Task.Run(() =>
            {
                return new Response<Document[]>()
                {
                    Result = Array.Empty<Document>()
                };
            });
        }

        /// <summary>
        /// Enables document acceptance for one or more devices
        /// </summary>
        /// <param name="devices">Devices to enable (all of them if omitted)</param>
        public async Task<DeviceResponse[]> EnableAcceptance(params Device[] devices)
        {
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-ENABLE");
                    CheckDevicesInitialized();

                    // Same selection rule as DisableAcceptance: no arguments enable all devices,
                    // and unselected ones get a successful "Omitido" placeholder.
                    var scToStop = devices.Length == 0 || devices.Contains(Device.Sc);
                    var ccTalkToStop = devices.Length == 0 || devices.Contains(Device.CcTalk);
                    var scTask = scToStop ? _sc.Enable() : Task.Run(() => new Response { Action = DeviceAction.DeviceEnable, Successful = true, Params = new[] { ("Omitido") } });
                    var ccTalkTask = ccTalkToStop ? _cctalk.Enable() : Task.Run(() => new Response { Action = DeviceAction.DeviceEnable, Successful = true, Params = new[] { ("Omitido") } });
                    Task[] tasks = new[] { scTask, ccTalkTask };
                    // After 15 seconds, any device still enabling reports a null Response and
                    // makes the logged status ERROR.
                    Task.WaitAll(tasks, millisecondsTimeout: 15000);
                    var result = new[]
                    {
                        new DeviceResponse{ Device = Device.Sc, Response = scTask.IsCompleted ? scTask.Result : null },
                        new DeviceResponse{ Device = Device.CcTalk, Response = ccTalkTask.IsCompleted ? ccTalkTask.Result : null },
                    };
                    var status = result.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-ENABLE-{status}");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-ENABLE-EXCEPTION");
                    return Array.Empty<DeviceResponse>();
                }
            });
        }

        /// <summary>
        /// Inits all devices
        /// </summary>
        /// <returns>Status of each device</returns>
        public async Task<DeviceResponse[]> Init()
        {
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-INIT");
                    // Builds fresh controllers on every call. _cctalk gets the configured hoppers
                    // and _f53 the cassettes and the polymer flag from _config.
                    _sc = new Sc();
                    _cctalk = new CcTalk(_config.CcTalk.Hoppers);
                    _f53 = new F53(_config.F53.Cassettes, _config.F53.PolymerEnabled);
                    _masterboard = new Masterboard();
                    // Controller events are bridged to this class's public events before the ports
                    // open, so events raised while opening are forwarded too.
                    _sc.BillEscrowed += Sc_BillEscrowed;
                    _sc.BillAccepted += Sc_BillAccepted;
                    _sc.BillJammed += Sc_BillJammed;
                    _cctalk.CoinAccepted += Cctalk_CoinAccepted;
                    _masterboard.DoorManeuvered += Masterboard_DoorManeuvered;
                    _masterboard.PrinterStatusChanged += Masterboard_PrinterStatusChanged;

                    // The four ports are fixed here rather than read from _config; all four opens
                    // run in parallel.
                    var t1 = _sc.Open("COM7");
                    var t2 = _cctalk.Open("COM6");
                    var t3 = _f53.Open("COM2");
                    var t4 = _masterboard.Open("COM12");
                    Task[] tasks = new[] { t1, t2, t3, t4 };
                    Task.WaitAll(tasks, millisecondsTimeout: 30000);
                    // Marked initialized as soon as the 30-second wait ends, even if some opens
                    // failed or are still running; the per-device results show which ones
                    // succeeded.
                    _initialized = true;
                    var result = new[] { new DeviceResponse { Device = Device.Sc, Response = t1.IsCompleted ? t1?.Result : null }, new DeviceResponse { Device = Device.CcTalk, Response = t2.IsCompleted ? t2?.Result : null }, new DeviceResponse { Device = Device.F53, Response = t3.IsCompleted ? t3?.Result : null }, new DeviceResponse { Device = Device.Masterboard, Response = t4.IsCompleted ? t4?.Result : null } };
                    var status = result.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-INIT-{status}");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-INIT-EXCEPTION");
                    return Array.Empty<DeviceResponse>();
                }
            });
        }

        /// <summary>
        /// Forwards escrow events from _sc unchanged to DocumentEscrowed subscribers.
        /// </summary>
        private void Sc_BillEscrowed(Document doc)
        {
            DocumentEscrowed?.Invoke(doc);
        }

        /// <summary>
        /// Forwards jams from _sc to BillJammed subscribers.
        /// </summary>
        private void Sc_BillJammed()
        {
            BillJammed?.Invoke();
        }

        /// <summary>
        /// Reads the default queue of the local print server; it does not need Init.
        /// </summary>
        public bool IsPaperLevelLow()
        {
            try
            {
                var isLowLevel = false;
                var localPrintServer = new LocalPrintServer();
                var pq = localPrintServer.DefaultPrintQueue;
                // By De Morgan this is true when the queue is offline, jammed, needs intervention,
                // has a paper problem or is in error, or when it is out of paper, so it reports
                // more than paper level.
                isLowLevel = !(!pq.IsOffline
                               && !pq.IsPaperJammed
                               && !pq.NeedUserIntervention
                               && !pq.HasPaperProblem
                               && !pq.IsInError) || pq.IsOutOfPaper;
                Logger.Message(isLowLevel ? "Low" : "OK", "PRINTER-LEVEL-REQUEST");
                return isLowLevel;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(Serializer.Xml) ?? "", "PRINTER-LEVEL-EXCEPTION");
                // If the printer cannot be queried, it reports low, which is the cautious answer.
                return true;
            }
        }

        public bool HasJobsInQueue()
        {
            try
            {
                // The default printer's name comes from System.Drawing settings and is matched by
                // exact name against local and connection queues.
                var printerName = new System.Drawing.Printing.PrinterSettings().PrinterName;
                var localPrintServer = new LocalPrintServer();
                var printQueues = localPrintServer.GetPrintQueues(new[] {
                    EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
                if (printQueues == null)
                    return false;
                var pQueue = printQueues.Where(x => x.Name.Equals(printerName)).FirstOrDefault();
                // If no queue has that name, pQueue is null and the resulting exception is caught
                // below, giving false.
                pQueue.Refresh();
                // Refreshes before reading NumberOfJobs so the count is current rather than a
                // cached snapshot.
                if (pQueue.NumberOfJobs <= 0)
                    return false;
                pQueue.Refresh();
                Logger.Message($"{pQueue.NumberOfJobs}", "PRINTER-HAS-JOBS");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(Serializer.Xml) ?? "", "PRINTER-HAS-JOBS-EXCEPTION");
                // Any failure while querying reports no pending jobs.
                return false;
            }
        }

        /// <summary>
        /// True when either _cctalk or _f53 reports a low level. There is no initialized check, so
        /// calling it before Init hits the null controllers.
        /// </summary>
        public bool AreDispenseValuesLow()
        {
            return _cctalk.IsLevelLow() || _f53.IsLevelLow();
        }

        #region Masterboard

        /// <summary>
        /// Gets if a sensor is open
        /// </summary>
        /// <param name="sensor">Sensor to verify</param>
        public async Task<Response<bool>> IsSensorOpen(Sensor sensor)
        {
            // Awaits the masterboard directly instead of wrapping in Task.Run; failures, including
            // the not-initialized one, return null rather than a failed response.
            try
            {
                Logger.Message(sensor, "CMD-RECEIVED-CHECK-SENSOR");
                CheckDevicesInitialized();
                var result = await _masterboard.IsSensorOpen(sensor);
                var status = result.Successful ? "OK" : "ERROR";
                Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-CHECK-SENSOR-{status}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(), "RESULT-CHECK-SENSOR-EXCEPTION");
                return null;
            }
        }

        #endregion Masterboard

        /// <summary>
        /// Gets device configuration (currently returns an empty response)
        /// </summary>
        /// <returns>Device configuration, list of currencies and values</returns>
        public async Task<Response<CashUnit[]>> GetSettings()
        {
            // Returns a newly constructed response without reading _config or any device.
            return await Task.Run(() =>
            {
                return new Response<CashUnit[]>();
            });
        }

        /// <summary>
        /// Resets the ccTalk device
        /// </summary>
        /// <returns>Status of the device</returns>
        public async Task<DeviceResponse[]> Reset()
        {
            // Only _cctalk is reset; the result array always holds exactly one entry.
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-RESET");
                    CheckDevicesInitialized();

                    var t1 = _cctalk.Reset();
                    var tasks = new[] { t1 };
                    Task.WaitAll(tasks, millisecondsTimeout: 15000);
                    var result = new[] { new DeviceResponse { Device = Device.CcTalk, Response = t1.IsCompleted ? t1.Result : null } };
                    var status = result.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-RESET-{status}");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-RESET-EXCEPTION");
                    return Array.Empty<DeviceResponse>();
                }
            });
        }

        /// <summary>
        /// Frees all resources used by all controllers
        /// </summary>
        /// <returns>Status of each device</returns>
        public async Task<DeviceResponse[]> Terminate()
        {
            return await Task.Run(() =>
            {
                try
                {
                    Logger.Message(string.Empty, "CMD-RECEIVED-TERMINATE");
                    CheckDevicesInitialized();

                    // All four controllers close in parallel with a 30-second wait. _initialized
                    // is left true afterwards, so later commands pass CheckDevicesInitialized and
                    // reach the closed controllers.
                    var t1 = _sc.Close();
                    var t2 = _cctalk.Close();
                    var t3 = _f53.Close();
                    var t4 = _masterboard.Close();
                    var tasks = new Task<Response>[] { t1, t2, t3, t4 };
                    Task.WaitAll(tasks, millisecondsTimeout: 30000);
                    var result = new[] { new DeviceResponse { Device = Device.Sc, Response = t1.IsCompleted ? t1.Result : null }, new DeviceResponse { Device = Device.CcTalk, Response = t2.IsCompleted ? t2.Result : null }, new DeviceResponse { Device = Device.F53, Response = t3.IsCompleted ? t3.Result : null }, new DeviceResponse { Device = Device.Masterboard, Response = t4.IsCompleted ? t4.Result : null } };
                    var status = result.Any(x => x.Response?.Successful != true) ? "ERROR" : "OK";
                    Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-TERMINATE-{status}");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Message(ex.Serialize(), "RESULT-TERMINATE-EXCEPTION");
                    return Array.Empty<DeviceResponse>();
                }
            });
        }

        /// <summary>
        /// Turns on/off the indicated light
        /// </summary>
        /// <param name="light">Light to modify</param>
        /// <returns>Response</returns>
        public async Task<Response> TurnLight(Light light)
        {
            // Same pattern as IsSensorOpen: direct await on the masterboard, with null on any
            // exception.
            try
            {
                Logger.Message(light, "CMD-RECEIVED-TURN-LIGHT");
                CheckDevicesInitialized();
                var result = await _masterboard.TurnLight(light);
                var status = result.Successful ? "OK" : "ERROR";
                Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-TURN-LIGHT-{status}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(), "RESULT-TURN-LIGHT-EXCEPTION");
                return null;
            }
        }

        /// <summary>
        /// Opens the specified door
        /// </summary>
        /// <param name="door">Door to open</param>
        /// <returns>Response</returns>
        public async Task<Response> UnlockDoor(Door door)
        {
            // Exceptions, including the not-initialized one, yield null rather than a failed
            // response, so callers must check for null.
            try
            {
                Logger.Message(door, "CMD-RECEIVED-UNLOCK-DOOR");
                CheckDevicesInitialized();
                var result = await _masterboard.UnlockDoor(door);
                var status = result.Successful ? "OK" : "ERROR";
                Logger.Message(result.Serialize(Serializer.Xml), $"RESULT-UNLOCK-DOOR-{status}");
                return result;
            }
            catch (Exception ex)
            {
                Logger.Message(ex.Serialize(), "RESULT-UNLOCK-DOOR-EXCEPTION");
                return null;
            }
        }

        /// <summary>
        /// Bills accepted by _sc and coins accepted by _cctalk both surface through the same
        /// DocumentAccepted event.
        /// </summary>
        private void Sc_BillAccepted(Document doc)
        {
            DocumentAccepted?.Invoke(doc);
        }

        private void Cctalk_CoinAccepted(Document doc)
        {
            DocumentAccepted?.Invoke(doc);
        }

        /// <summary>
        /// Forwards masterboard door events, which also reach DeviceManager_DoorManeuvered because
        /// it was subscribed in the constructor.
        /// </summary>
        private void Masterboard_DoorManeuvered(Sensor door, SensorState state)
        {
            DoorManeuvered?.Invoke(door, state);
        }

        private void Masterboard_PrinterStatusChanged(PrinterStatus status)
        {
            PrinterStatusChanged?.Invoke(status);
        }

        /// <summary>
        /// Every device command calls this first, and the exception it throws is turned by the
        /// callers' catch blocks into an empty array or null.
        /// </summary>
        private void CheckDevicesInitialized()
        {
            if(!_initialized)
            {
                throw new ObmenexException("Los dispositivos no han sido inicializados", ErrorType.SystemError, null);
            }
        }

        /// <summary>
        /// Routes a simulated document by type: bills to _sc and coins to _cctalk; any other type
        /// is ignored. There is no initialized check.
        /// </summary>
        public void SimDocumentInsertion(Document doc)
        {
            if (doc.Type == DocumentType.Bill)
            {
                _sc.SimulateInsertion(doc);
            }
            else if (doc.Type == DocumentType.Coin)
            {
                _cctalk.SimulateInsertion(doc);
            }
        }

        #region Events

        /// <summary>
        /// Raised for every accepted bill or coin; the constructor subscribes a logging handler
        /// here.
        /// </summary>
        public event Action<Document> DocumentAccepted;

        /// <summary>
        /// Raised when _sc escrows a bill.
        /// </summary>
        public event Action<Document> DocumentEscrowed;

        public event Action<Sensor, SensorState> DoorManeuvered;

        public event Action<PrinterStatus> PrinterStatusChanged;

        public event Action BillJammed;

        /// <summary>
        /// Carries the AppDomain's unhandled exception arguments, without the sender, to external
        /// subscribers.
        /// </summary>
        public event Action<UnhandledExceptionEventArgs> UnhandledException;

        #endregion Events

        #region Eventers

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // Subscribers are notified before the exception is logged.
            UnhandledException?.Invoke(args);
            Logger.Message(args.ExceptionObject.Serialize(), "UNHANDLED-EXCEPTION");
        }

        private void DeviceManager_DoorManeuvered(Sensor sensor, SensorState state)
        {
            Logger.Message($"Sensor: {sensor}, State: {state}", "EVENT-DOOR-MANEUVERED");
        }

        private void DeviceManager_DocumentAccepted(Document doc)
        {
            Logger.Message(doc.ToString(), "EVENT-DOCUMENT-ACCEPTED");
        }

        #endregion Eventers

        #region Helpers

        /// <summary>
        /// Maps a unit to its container ID by document type and value. A coin with Value 5 gives
        /// CcTalk_Hopper05, a bill with Value 5 falls through to Unknown, and a null unit also
        /// gives Unknown.
        /// </summary>
        internal static string GetContainerId(DispenserUnit unit)
        {
            if (unit == null)
            {
                return ContainerId.Unknown;
            }

            if(unit.DocType == DocumentType.Coin)
            {
                switch (unit.Value)
                {
                    case 01:
                        return ContainerId.CcTalk_Hopper01;
                    case 05:
                        return ContainerId.CcTalk_Hopper05;
                    case 10:
                        return ContainerId.CcTalk_Hopper10;
                }
            }
            else if (unit.DocType == DocumentType.Bill)
            {
                switch (unit.Value)
                {
                    case 20:
                        return ContainerId.F53_Cassette020;
                    case 50:
                        return ContainerId.F53_Cassette050;
                    case 100:
                        return ContainerId.F53_Cassette100;
                }
            }
            return ContainerId.Unknown;
        }

        /// <summary>
        /// Compares each requested document with the dispensed one of the same value, currency and
        /// type. Example: requesting 50 x2 and 20 x1 when only 50 x1 and 20 x1 came out yields a
        /// single 50 entry with Count 0.
        /// </summary>
        internal static Document[] GetDocsToIgnoreInNextDispensation(IEnumerable<Document> docsToDispense, IEnumerable<Document> dispensedDocs)
        {
            var result = new List<Document>();
            foreach (var doc in docsToDispense)
            {
                var dispensed = dispensedDocs.FirstOrDefault(x => doc.Value == x.Value && doc.Currency == x.Currency && doc.Type == x.Type);
                // A unit absent from the dispensed list counts as fully failed, and one that gave
                // fewer than requested counts as partly failed; either way it is ignored next
                // round.
                if (dispensed == null || dispensed.Count < doc.Count)
                {
                    // Cloning keeps the caller's requested document unchanged when Count is zeroed
                    // for the ignore list.
                    var ignore = doc.Clone() as Document;
                    ignore.Count = 0;
                    result.Add(ignore);
                }
            }
            // Sorted by descending value to match the order Dispense(decimal) uses when it merges
            // ignore lists.
            return result.OrderByDescending(x => x.Value).ToArray();
        }

        #endregion Helpers
    }
}
