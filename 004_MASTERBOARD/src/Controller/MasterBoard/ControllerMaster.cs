/*
 * Controls a serial-attached board of lights, outputs, a buzzer and inputs, and watches its inputs
 * in the background. Each of Lights, Out, Buzzer and Input builds a 16-byte frame, sends it
 * through WriteReadData under the shared Lock and turns the reply into a Response, with caught
 * exceptions placed in its Error. The serial port, the lock, the polling task and its cancellation
 * source are static, and a named mutex stops a second instance from running. Open must come first:
 * it opens the port and starts polling Address04 through Inputs, whose loop calls Input about
 * every 200 ms and raises events on changes, power loss or reconnection. Close stops polling,
 * turns off channels 1 to 3 on addresses 0xA1 to 0xA8 and closes the port.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO.Ports;
using System.Text;
using System.Collections.Generic;

using System.Threading;
using System.Threading.Tasks;

using System.Reflection;
using System.Windows.Forms;

using OBMENEX.Embedded.Logger;
using OBMENEX.Utils;
using MasterBoard.Model;

namespace MasterBoard
{
    /// <summary>
    /// Because the port, lock and polling task are static, every instance would share them; the
    /// constructor's mutex check ends the process instead of letting a second instance run.
    /// </summary>
    public class ControllerMaster : IDisposable
    {
        #region Events
        /// <summary>
        /// Handler type for EMessageReceive; the Response's DeviceAction tells which event arrived:
        /// SensorChange, PowerDown, PowerUp, Disconnected or Reconnected.
        /// </summary>
        public delegate void MessageReceive(Response e);
        /// <summary>
        /// Raised from thread pool tasks through SendEvents, so subscribers run off the polling
        /// thread and may see events in a different order than they were sent.
        /// </summary>
        public event MessageReceive EMessageReceive;
        #endregion

        /// <summary>
        /// Static, so it is shared by all instances; only Dispose(bool) sets it.
        /// </summary>
        private static bool disposed = false;

        /// <summary>
        /// Starts as an empty task that finishes at once, so the status checks in Inputs and
        /// IsPoling see a completed task before any polling starts; Inputs replaces it with the
        /// polling loop.
        /// </summary>
        private static Task Task = Task.Factory.StartNew(() =>
        {
            
        });

        /// <summary>
        /// Stops the polling loop; Inputs creates a fresh source before each new loop, since the
        /// loop exits as soon as cancellation is requested on the current one.
        /// </summary>
        private static CancellationTokenSource Cts = new CancellationTokenSource();

        #region Definiciones

        /// <summary>
        /// One port for the whole process: 115200 baud, 8 data bits, no parity, two stop bits; Open
        /// sets the port name, and each Write and ReadData call resets its timeouts.
        /// </summary>
        private static readonly SerialPort Sp = new SerialPort
        {
            BaudRate = 115200,
            Parity = Parity.None,
            DataBits = 8,
            StopBits = StopBits.Two
        };

        /// <summary>
        /// Guards every port exchange; C# lock is reentrant, so Close can call Out and the commands
        /// can call WriteReadData while already holding it, and Inputs waits on it with
        /// Monitor.Wait.
        /// </summary>
        private static readonly object Lock = new object();
        #endregion

        #region Singleton
        /// <summary>
        /// Kept in a static field so the named mutex stays alive for the life of the process and
        /// later instances find it in IsSingleInstance.
        /// </summary>
        private static Mutex _mutex;
        #endregion

        public readonly string Topic = "MasterBoard";

        private readonly Logger _log;
        /// <summary>
        /// Set when an Input read gets no bytes and cleared once bytes come back, so PowerDown
        /// fires once per outage rather than on every poll.
        /// </summary>
        private bool _powerDown = false;

        /// <summary>
        /// Printer whose status GetPrinterStatus queries on each successfully parsed Input reply.
        /// </summary>
        public string NamePrinter { get; set; } = "SANEI SK1-31S-UNI-US";
        /// <summary>
        /// Last known input, output and printer state; Inputs seeds it from one read, then the
        /// polling loop updates it field by field as changes are seen.
        /// </summary>
        public SensorStatus SensorStatus { get; private set; } = new SensorStatus(); 
        /// <summary>
        /// True only while the polling task is in the Running state; a task scheduled but not yet
        /// started reads as false.
        /// </summary>
        public bool IsPoling => Task.Status == TaskStatus.Running;

        /// <summary>
        /// When set, Lights, Out, Buzzer and Input log the raw reply as hex through
        /// ByteArrayToString.
        /// </summary>
        public bool ReadBuffer { get; set; }

        public ControllerMaster()
        {

            // Makes sure the static placeholder task has finished, so the first Inputs call sees
            // RanToCompletion and is allowed to start polling.
            Task.Wait();

            // The logger must exist before the instance check below, which logs when it fails.
            LogAndSecurity(ref _log);

            // If another instance already holds the "MasterBoard" mutex, in this process or
            // another, a message box is shown and the whole process ends with exit code -1.
            if (!IsSingleInstance())
            {
                _log.Message("La libreria MasterBoard solo se puede abrir una vez.");
                MessageBox.Show("La libreria MasterBoard solo se puede abrir una vez.");
                Environment.Exit(-1);
            };
        }

        ~ControllerMaster()
        {
            // Only sets the static flag; the finalizer does not close the port.
            Dispose(false);
        }

       

        

        /// <summary>
        /// Opens the named COM port and starts background polling on Address04; call it before any
        /// command. Ok comes from Inputs, so it is false when the polling task did not start even
        /// though the port opened.
        /// </summary>
        public Response Open(string com)
        {
            lock (Lock)
            {
                try
                {
                    // Refuses a second Open while the port is open or polling is running, and puts
                    // both flags in the error text.
                    if(Sp.IsOpen || IsPoling)
                        return new Response
                        {
                            DeviceAction = DeviceActions.Open,
                            Error = new Exception($"Esta activa una conexion COM o Escanenado sensores " +
                                                  $"[IsOpen  : {Sp.IsOpen}, IsPoling : {IsPoling}].")
                        };

                    Sp.PortName = com;
                    Sp.Open();

                    // Starting polling also sends one Input read to seed SensorStatus, so the
                    // board must answer on the port that was just opened.
                    var ok = Inputs(DeviceAddress.Address04, true);

                    _log.Message($"Open : [COM : {com}, {Sp.IsOpen}, Inputs : {ok}]");
                    return new Response {DeviceAction = DeviceActions.Open, Ok = ok};
                }
                catch (Exception e)
                {
                    _log.Message($"Open : ERROR FATAL. {Sp.IsOpen}", e);
                    return new Response { DeviceAction = DeviceActions.Open, Error = e };
                }
            };
        }

        public Response Close()
        {
            lock (Lock)
            {
                try
                {
                    // Asks the polling loop to stop without waiting for it; the loop cannot run a
                    // read meanwhile, because Input needs the Lock this method holds.
                    Cts.Cancel();
                    // Turns off Ch01 to Ch03 on each address from 0xA1 to 0xA8, since A runs 1 to
                    // 8 and is added to 0xA0; each Out re-enters Lock and returns its failure
                    // instead of throwing, so the loop goes on.
                    for (byte A = 1; A < 9; A++)
                    {
                        Out((DeviceAddress)Convert.ToByte(0XA0 + A), OUTS.Ch01, false);
                        Out((DeviceAddress)Convert.ToByte(0XA0 + A), OUTS.Ch02, false);
                        Out((DeviceAddress)Convert.ToByte(0XA0 + A), OUTS.Ch03, false);
                    }
                    // Ok reports whether the port is shut afterwards.
                    Sp.Close();
                    _log.Message($"Close : {!Sp.IsOpen}");
                    return new Response { DeviceAction = DeviceActions.Close, Ok = !Sp.IsOpen };
                }
                catch (Exception e)
                {
                    _log.Message($"Close : ERROR FATAL. {!Sp.IsOpen}", e);
                    return new Response { DeviceAction = DeviceActions.Close, Error = e };
                }
            };

            
        }

        /// <summary>
        /// Sets light OUT on a device to a color with on and off times, each sent as two bytes,
        /// high byte first.
        /// </summary>
        public Response Lights(DeviceAddress deviceAddress, OUTS OUT, Color color, UInt16 onTime, UInt16 offTime)
        {
            lock (Lock)
            {
                try
                {
                    // Returns the parameter error only when both OUT and color are undefined; if
                    // either one is a defined value, the frame is sent.
                    if (!Enum.IsDefined(typeof(OUTS), OUT) && !Enum.IsDefined(typeof(Color), color))
                        return new Response
                        {
                            DeviceAction = DeviceActions.Lights,
                            OutLight = (byte) OUT,
                            Error = new Exception("Error parametros incorrectos.")
                        };

                    _log.Message($"Lights : {deviceAddress},{OUT},{color},{onTime},{offTime}");

                    // Dividir2Bytes returns [low, high] and the frame takes index 1 then 0, so an
                    // onTime of 500 (0x01F4) goes out as 0x01, 0xF4.
                    var OnTimeStream = Dividir2Bytes(onTime);
                    var OffTimeStream = Dividir2Bytes(offTime);
                    var COLORS = BYTESCOLORSGRB(color);
                    // Frame layout shared by the commands: 0x80, address, command letter, channel,
                    // three data bytes, four timing bytes, 0x0D, 0xEE, 0xEE, address, 0x80, 16
                    // bytes in all; here the read timeout is 200 ms, the write timeout 50 ms, and
                    // up to 30 bytes are read.
                    var result = WriteReadData(new byte[]
                    {
                    //PACKAGE
                    Convert.ToByte(0X80),
                    Convert.ToByte(deviceAddress),

                    //COMMANS
                    Convert.ToByte('T'), //84
                    Convert.ToByte(OUT),

                    //COLORS
                    COLORS[0],
                    COLORS[1],
                    COLORS[2],

                    //TIMINGS
                    OnTimeStream[1],
                    OnTimeStream[0],

                    OffTimeStream[1],
                    OffTimeStream[0],

                    //POST
                    0X0D,
                    0XEE,
                    0XEE,

                    Convert.ToByte(deviceAddress),
                    Convert.ToByte(0X80)

                    }, 200, 50, 30);

                        if(ReadBuffer)
                        _log.Message(ByteArrayToString("Lights",result.Buffer));

                        // Ok is true only when 1 to 15 bytes came back, which means WriteReadData
                        // took its retry path; a reply of 16 or more bytes, or none, gives false.
                        // Error carries any exception WriteReadData caught.
                        return new Response
                        {
                            DeviceAction = DeviceActions.Lights,
                            Ok = result.Buffer.Length > 0 && result.Buffer.Length < 16,
                            OutLight = (byte) OUT,
                            Error = result.Ex,
                            Buffer = result.Buffer
                        };

                }
                catch (Exception e)
                {
                    _log.Message($"Lights : ERROR FATAL. {deviceAddress},{OUT},{color},{onTime},{offTime}", e);
                    return new Response { DeviceAction = DeviceActions.Lights, OutLight = (byte)OUT, Error = e };
                }
            };
 
        }

       

        /// <summary>
        /// Turns background polling of one device on or off. Off returns true if a task was active
        /// and has now ended, false if none was. On returns true if the new task is still running
        /// 500 ms after starting, and false when a task is already active or has faulted.
        /// </summary>
        public bool Inputs(DeviceAddress deviceAddress, bool onOff)
        {
            lock (Lock)
            {
                if(!onOff)
                    if (Task.Status == TaskStatus.Running || Task.Status == TaskStatus.WaitingForActivation)
                    {
                        Cts?.Cancel();
                        while (!Task.IsCompleted) Monitor.Wait(Lock, 100);
                        _log.Message($"Inputs [deviceAddress:{deviceAddress}, onOff : {onOff}, Disable]");
                        return true;
                        
                    }
                    else
                    {
                        _log.Message($"Inputs [deviceAddress:{deviceAddress}, onOff : {onOff}, IsDisable]");
                        return false;
                        
                    }

                // A new loop starts only when the previous task ran to completion or was
                // cancelled; a running, waiting or faulted task makes this return false.
                if (Task.Status == TaskStatus.RanToCompletion || Task.Status == TaskStatus.Canceled)
                {
                    // Seeds the baseline from one read, so the loop reports only changes that
                    // happen after polling starts.
                    SensorStatus = Input(deviceAddress).SensorStatus;

                    Cts = new CancellationTokenSource();
                    // The loop reads the static Cts on every pass, not only the token passed to
                    // StartNew here.
                    Task = Task.Factory.StartNew(() =>
                    {
                        bool send = false;

                        var disconnected = false;

                        // One pass about every 200 ms: read the device while the port is open,
                        // otherwise try to reopen it.
                        while (!Cts.IsCancellationRequested)
                            try
                            {
                                if (Sp.IsOpen)
                                {
                                    // Reconnected fires on the first pass with an open port after
                                    // a Disconnected event.
                                    if (disconnected)
                                    {
                                        _log.Message($"EVENT => Reconnected [{Sp.PortName}]");
                                        SendEvents(new Response { DeviceAction = DeviceActions.Reconnected });
                                    }
                                    disconnected = false;

                                    send  = false;

                                    var result = Input(deviceAddress);
                                    // Passes whose read returns an error, including the PowerDown
                                    // and PowerUp results, leave SensorStatus unchanged.
                                    if (result.Error == null)
                                    {
                                        var ss = result.SensorStatus;

                                        // The printer change event carries the whole SensorStatus
                                        // object, which later passes keep updating in place.
                                        if (SensorStatus.Printer.Key != ss.Printer.Key ||
                                            SensorStatus.Printer.Value != ss.Printer.Value)
                                        {
                                            send = true;
                                            SensorStatus.Printer = ss.Printer;
                                            SendEvents(new Response {
                                                DeviceAction = DeviceActions.SensorChange,
                                                SensorChange = new KeyValuePair<Sensor, bool>(Sensor.Printer, ss.Printer.Value),
                                                SensorStatus = SensorStatus
                                            });
                                        }

                                        // Each field below is compared and copied separately,
                                        // giving one SensorChange event per field that differs;
                                        // the stored value is updated before the event, so the
                                        // next pass compares against the new value.
                                        if (result.Buffer?.Length != 0)
                                        {
                       

                                            if (SensorStatus.InPut01 != ss.InPut01)
                                            {
                                                send = true;
                                                SensorStatus.InPut01 = ss.InPut01;
                                                SendEvents(new Response {
                                                    DeviceAction = DeviceActions.SensorChange,
                                                    SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut01, ss.InPut01)
                                                });
                                            }

                                            if (SensorStatus.InPut02 != ss.InPut02)
                                            {
                                                send = true;
                                                SensorStatus.InPut02 = ss.InPut02;
                                                SendEvents(new Response {
                                                    DeviceAction = DeviceActions.SensorChange,
                                                    SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut02, ss.InPut02)
                                                });
                                            }

                                            if (SensorStatus.InPut03 != ss.InPut03)
                                            {
                                                send = true;
                                                SensorStatus.InPut03 = ss.InPut03;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut03, ss.InPut03) });
                                            }


                                            if (SensorStatus.InPut04 != ss.InPut04)
                                            {
                                                send = true;
                                                SensorStatus.InPut04 = ss.InPut04;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut04, ss.InPut04) });
                                            }

                                            if (SensorStatus.InPut05 != ss.InPut05)
                                            {
                                                send = true;
                                                SensorStatus.InPut05 = ss.InPut05;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut05, ss.InPut05) });
                                            }


                                            if (SensorStatus.InPut06 != ss.InPut06)
                                            {
                                                send = true;
                                                SensorStatus.InPut06 = ss.InPut06;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut06, ss.InPut06) });
                                            }

                                            if (SensorStatus.InPut07 != ss.InPut07)
                                            {
                                                send = true;
                                                SensorStatus.InPut07 = ss.InPut07;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut07, ss.InPut07) });
                                            }

                                            if (SensorStatus.InPut08 != ss.InPut08)
                                            {
                                                send = true;
                                                SensorStatus.InPut08 = ss.InPut08;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.InPut08, ss.InPut08) });

                                            }

                                            // Outputs are reported as the OutCh01 to OutCh03
                                            // sensors and checked in the order Ch03, Ch02, Ch01.
                                            if (SensorStatus.Ch03 != ss.Ch03)
                                            {
                                                send = true;
                                                SensorStatus.Ch03 = ss.Ch03;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.OutCh03, ss.Ch03) });
                                            }

                                            if (SensorStatus.Ch02 != ss.Ch02)
                                            {
                                                send = true;
                                                SensorStatus.Ch02 = ss.Ch02;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.OutCh02, ss.Ch02) });
                                            }

                                            if (SensorStatus.Ch01 != ss.Ch01)
                                            {
                                                send = true;
                                                SensorStatus.Ch01 = ss.Ch01;
                                                SendEvents(new Response { DeviceAction = DeviceActions.SensorChange, SensorChange = new KeyValuePair<Sensor, bool>(Sensor.OutCh01, ss.Ch01) });

                                            }

                                        }

                                        // Logs the full snapshot only on passes that raised at
                                        // least one change.
                                        if (send)
                                            _log.Message($"Sensors : {ss}.");
                                    }
                                }
                                else
                                {
                                    // Reopen attempt; after a successful open, stale bytes in both
                                    // buffers are dropped.
                                    try
                                    {
                                        Sp.Open();
                                        Sp.DiscardInBuffer();
                                        Sp.DiscardOutBuffer();
                                    }
                                    catch (Exception e)
                                    {
                                        // Disconnected fires once per outage; after that, each
                                        // failed attempt only waits 1 s before the next pass.
                                        if (!disconnected)
                                        {
                                            disconnected = true;
                                            _log.Message("EVENT => Disconnected", e);
                                            SendEvents(new Response { DeviceAction = DeviceActions.Disconnected, Error = e });
                                        }
                                        Thread.Sleep(1000);
                                    }
                                }
                                // Waits 200 ms or until cancellation, whichever comes first, so
                                // Close and Inputs(false) stop the loop without sitting through a
                                // full delay.
                                Cts.Token.WaitHandle.WaitOne(200);
                            }
                            catch (Exception e)
                            {
                                // Any other exception is logged and the loop goes on with its next
                                // pass.
                                _log.Message($"Sensors Exception : {e.Serialize()}.");
                                Console.WriteLine();
                            }
                    }, Cts.Token);

                    // Gives the new task 500 ms to start or fail before its state is checked.
                    Thread.Sleep(500);
                    _log.Message($"Inputs [deviceAddress:{deviceAddress}, onOff : {onOff}, false, {Task.Status}]");

                    // True when the task has not ended within that time.
                    return !Task.IsCompleted;
                }
                else
                {
                    _log.Message($"Inputs [deviceAddress:{deviceAddress}, onOff : {onOff}, false, {Task.Status}]");
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the device's input and output state with the 'I' command, using a 500 ms read
        /// timeout, a 200 ms write timeout and up to 30 bytes, and raises PowerDown or PowerUp
        /// events depending on the reply length.
        /// </summary>
        public Response Input(DeviceAddress deviceAddress)
        {
            lock (Lock)
            {
                try
                {
                    var result = WriteReadData(new byte[]
                    {
                        //PACKAGE
                        Convert.ToByte(0X80),
                        Convert.ToByte(deviceAddress),

                        //COMMANS
                        Convert.ToByte('I'), //73
                        0x00,

                        //COLORS
                        0x00,
                        0x00,
                        0x00,

                        //TIMINGS
                        0x00,
                        0x00,

                        0x00,
                        0x00,

                        //POST
                        0X0D,
                        0XEE,
                        0XEE, 

                        Convert.ToByte(deviceAddress),
                        Convert.ToByte(0X80)  

                        }, 500, 200, 30);

                    if (ReadBuffer)
                        _log.Message(ByteArrayToString("Input", result.Buffer));


                    // An empty reply is treated as power loss only once; later empty replies skip
                    // the loop below and return a Response with neither status nor error.
                    if (!_powerDown && (result.Buffer == null || result.Buffer.Length == 0))
                    {
                        _powerDown = true;
                        _log.Message("EVENT => PowerDown");
                        SendEvents(new Response { DeviceAction = DeviceActions.PowerDown });
                        return new Response { DeviceAction = DeviceActions.Inputs, Error = new Exception("PowerDown") };
                    }

                    if (result.Buffer != null && result.Buffer.Length != 0)
                        _powerDown = false;

                    for (var i = 0; i < result.Buffer.Length; i++)
                        try
                        {
                            // A reply longer than 18 bytes, or exactly 1 byte, is treated as the
                            // board powering up: PowerUp fires, up to 200 bytes are drained for 1
                            // s, both buffers are cleared and a PowerUp error is returned. The
                            // check sits inside the loop, so it runs at i = 0 before any frame
                            // search, and a full 30-byte read lands here.
                            if (result.Buffer.Length > 18 || result.Buffer.Length == 1)
                            {
                                _log.Message("EVENT => PowerUp");
                                SendEvents(new Response { DeviceAction = DeviceActions.PowerUp });

                                var tmp = new byte[200];
                                ReadData(ref tmp, 200, 1000);

                                Sp.DiscardInBuffer();
                                Sp.DiscardOutBuffer();
                                Thread.Sleep(200);

                                return new Response {DeviceAction = DeviceActions.Inputs, Error = new Exception("PowerUp")};
                            
                            }
                            
                            // Looks for a reply frame at offset i with 0x80, 0xA0 at the start and
                            // 0xA0, 0x80 at i+14 and i+15, whatever address was asked. Example: in
                            // a 16-byte reply starting at 0, Buffer[3] = 0x01 sets InPut08 and
                            // Buffer[13] = 0x01 sets Ch01. A scan that reaches past the end throws
                            // IndexOutOfRangeException, which is handled below.
                            if (result.Buffer[i] == 0x80 && result.Buffer[i + 1] == 0xA0 &&
                                result.Buffer[i + 15] == 0x80 && result.Buffer[i + 14] == 0xA0)
                            {
                                // Data bytes run in reverse: i+3 to i+10 hold InPut08 down to
                                // InPut01, and i+11 to i+13 hold Ch03 down to Ch01; only the value
                                // 0x01 counts as true.
                                var response = new Response {
                                    DeviceAction = DeviceActions.Inputs,
                                    Ok = true,
                                    Buffer = result.Buffer,
                                    SensorStatus = new SensorStatus
                                    { 
                                        Ch01 = result.Buffer[i + 13] == 0x01,
                                        Ch02 = result.Buffer[i + 12] == 0x01,
                                        Ch03 = result.Buffer[i + 11] == 0x01,
                                        InPut01 = result.Buffer[i + 10] == 0x01,
                                        InPut02 = result.Buffer[i + 9] == 0x01,
                                        InPut03 = result.Buffer[i + 8] == 0x01,
                                        InPut04 = result.Buffer[i + 7] == 0x01,
                                        InPut05 = result.Buffer[i + 6] == 0x01,
                                        InPut06 = result.Buffer[i + 5] == 0x01,
                                        InPut07 = result.Buffer[i + 4] == 0x01,
                                        InPut08 = result.Buffer[i + 3] == 0x01
                                    }
                                };

                                // Printer status is queried for each parsed reply, which adds a
                                // printer status call to every poll.
                                response.SensorStatus.Printer = GetPrinterStatus(NamePrinter);

                                return response;
                            }
                        }
                        catch (IndexOutOfRangeException e)
                        {
                            // Returns the raw buffer with the error, so callers can still see the
                            // reply that failed to parse.
                            _log.Message("Input : ERROR INDEX.", e);
                            return new Response { DeviceAction = DeviceActions.Inputs, Buffer = result.Buffer, Error = e };
                        }

                    // Reached when no frame start was found, for example an empty reply after
                    // PowerDown was already reported.
                    return new Response { DeviceAction = DeviceActions.Inputs, Buffer = result.Buffer };
                }
                catch (Exception e)
                {
                    _log.Message("Input : ERROR FATAL.", e);
                    return new Response { DeviceAction = DeviceActions.Inputs, Error = e };
                }
            };
        }
        /// <summary>
        /// Switches output OUT on or off with the 'O' command; value goes in the fifth byte as 0x01
        /// or 0x00.
        /// </summary>
        public Response Out(DeviceAddress deviceAddress, OUTS OUT, Boolean value)
        {
            lock (Lock)
            {
                try
                {
                    // Only OUT is validated; the address is converted to a byte without a check.
                    if (!Enum.IsDefined(typeof(OUTS), OUT))
                        return new Response
                        {
                            DeviceAction = DeviceActions.Outs,
                            OutLight = (byte)OUT,
                            Error = new Exception("Error parametros incorrectos.")
                        };

                    var result = WriteReadData(new byte[] {

                        0X80,
                        Convert.ToByte(deviceAddress),

                        Convert.ToByte('O'), //79
                        Convert.ToByte(OUT),

                        Convert.ToByte(value),

                        0x00,
                        0x00,

                        0x00,
                        0x00,

                        0x00,
                        0x00,

                        0X0D,
                        0XEE,
                        0XEE,
                        Convert.ToByte(deviceAddress),
                        0X80

                    }, 200, 50, 30);

                    if (ReadBuffer)
                        _log.Message(ByteArrayToString("Out", result.Buffer));

                    // Uses the same Ok rule as Lights: true only for replies of 1 to 15 bytes.
                    _log.Message($"Outs : [{deviceAddress},{OUT},{value}] Ok : {result.Buffer.Length > 0 && result.Buffer.Length < 16}");

                    return new Response
                    {
                        DeviceAction = DeviceActions.Outs,
                        Ok = result.Buffer.Length > 0 && result.Buffer.Length < 16,
                        OutLight = (byte)OUT,
                        Error = result.Ex,
                        Buffer = result.Buffer
                    };
                }
                catch (Exception e)
                {
                    _log.Message($"Outs : ERROR FATAL. {deviceAddress},{OUT},{value}", e);
                    return new Response { DeviceAction = DeviceActions.Outs, OutLight = (byte)OUT, Error = e };
                }
            };
        }

        ////////////////////BUZZER////////

        public Response Buzzer(DeviceAddress deviceAddress, UInt16 onTime, UInt16 offTime)
        {
            // Sends the 'O' command with 0x08 in the channel slot and the on and off times, high
            // byte first; failures are returned without being logged.
            lock (Lock)
            {
                try
                {
                    var OnTimeStream = Dividir2Bytes(onTime);
                    var OffTimeStream = Dividir2Bytes(offTime);

                    var result = WriteReadData(new byte[] {
                    //PACKAGE
                    Convert.ToByte(0X80),
                    Convert.ToByte(deviceAddress),

                    //COMMANS
                    Convert.ToByte('O'), //79
                    0x08,

                    //COLORS
                    0x00,
                    0x00,
                    0x00,

                    //TIMINGS
                    OnTimeStream[1],
                    OnTimeStream[0],

                    OffTimeStream[1],
                    OffTimeStream[0],

                    //POST
                    0X0D,
                    0XEE,
                    0XEE,

                    Convert.ToByte(deviceAddress),
                    Convert.ToByte(0X80)

                    }, 200, 50, 30);

                    if (ReadBuffer)
                        _log.Message(ByteArrayToString("Buzzer", result.Buffer));

                    // Ok follows the same 1-to-15-byte rule as Lights and Out.
                    return new Response
                    {
                        DeviceAction = DeviceActions.Buzzer,
                        Ok = result.Buffer.Length > 0 && result.Buffer.Length < 16,
                        Error = result.Ex,
                        Buffer = result.Buffer
                    };
                }
                catch (Exception e)
                {
                    return new Response { DeviceAction = DeviceActions.Buzzer, Error = e };
                }
            };
        }

        #region "Helpers Controller"

        /// <summary>
        /// If the "MasterBoard" mutex already exists this returns false; otherwise it creates the
        /// mutex without taking ownership and returns true. Only the mutex's existence matters,
        /// since it is never waited on.
        /// </summary>
        private static bool IsSingleInstance()
        {
            try
            {
                _mutex = Mutex.OpenExisting("MasterBoard");
            }
            catch
            {
                _mutex = new Mutex(false, "MasterBoard");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the logger into the field passed by ref, titled with the assembly name and
        /// version.
        /// </summary>
        private void LogAndSecurity(ref Logger LG)
        {
            var Assembly = typeof(ControllerMaster).Assembly.GetName();
            LG = new Logger(
                $"{Assembly.Name} V{Assembly.Version}",
                $"{Assembly.Name} V{Assembly.Version}\r\n" +
                "http://www.boardmaker.example\r\n" +
                "Diseño e integracion de tecnolgias electronicas y de computo.\r\n" +
                "e-mail: contacto@boardmaker.example\r\n" +
                "CONTACTO:\r\n" +
                "Ofc: 5550100000\r\n" +
                "Cel: 5550100001", '■', 120);
        }

        /// <summary>
        /// Asks the printer SDK for the named printer's status through a ref int; on success the
        /// code, cast to SensorPrinter, is paired with true, and on failure UpdStatusOffline is
        /// paired with false.
        /// </summary>
        public static KeyValuePair<SensorPrinter, bool> GetPrinterStatus(string printer)
        {
            var status = 0;
            return UpdSdk.api.GetPrinterStatus(printer, ref status)
                ? new KeyValuePair<SensorPrinter, bool>((SensorPrinter) status, true)
                : new KeyValuePair<SensorPrinter, bool>(SensorPrinter.UpdStatusOffline, false);
        }

        /// <summary>
        /// Wraps a reply longer than 16 bytes as a successful Outs response for the given output;
        /// any shorter reply gives a default Response.
        /// </summary>
        private Response ValidateBufferResponse(WriteReadCommand result, DeviceAddress deviceAddress, OUTS Out)
        {
            if (result.Buffer.Length > 16) {
                return new Response {DeviceAction = DeviceActions.Outs, Ok = true, OutLight = (byte)Out, Buffer = result.Buffer};
            };

            return new Response();
        }
        #endregion

        #region "Helpers Commands"
        /// <summary>
        /// Splits a 16-bit value into [low, high], so 500 gives {0xF4, 0x01}.
        /// </summary>
        private byte[] Dividir2Bytes(UInt16 i)
        {
            var LowByte = (byte) i;
            var HighByte = (byte) (i >> 8);
            return new byte[2] {LowByte, HighByte};
        }

        /// <summary>
        /// Maps a Color to three bytes in green, red, blue order, as Rojo {0,255,0} and Verde
        /// {255,0,0} show; a color not listed gives {0,0,0}.
        /// </summary>
        private byte[] BYTESCOLORSGRB(Color COLOR)
        {
            var RGB = new byte[3];

            switch (COLOR)
            {
                case Color.Rojo:
                    RGB = new byte[] {0, 255, 0};
                    break;
                case Color.Naranja:
                    RGB = new byte[] {169, 255, 40};
                    break;
                case Color.Amarillo:
                    RGB = new byte[] {255, 255, 0};
                    break;
                case Color.Lima:
                    RGB = new byte[] {255, 204, 0};
                    break;
                case Color.Verde:
                    RGB = new byte[] {255, 0, 0};
                    break;
                case Color.VerdeCian:
                    RGB = new byte[] {255, 0, 153};
                    break;
                case Color.Cian:
                    RGB = new byte[] {255, 0, 255};
                    break;
                case Color.Ceruleo:
                    RGB = new byte[] {135, 0, 209};
                    break;
                case Color.Azul:
                    RGB = new byte[] {0, 0, 255};
                    break;
                case Color.Violeta:
                    RGB = new byte[] {0, 139, 255};
                    break;
                case Color.Magenta:
                    RGB = new byte[] {0, 255, 255};
                    break;
                case Color.Fucsia:
                    RGB = new byte[] {0, 244, 161};
                    break;
                case Color.Blanco:
                    RGB = new byte[] {255, 255, 255};
                    break;
            }

            return RGB;
        }

        /// <summary>
        /// Sends a frame and reads the reply, writing the same frame once more if too few bytes
        /// arrived the first time.
        /// </summary>
        private WriteReadCommand WriteReadData(byte[] WCommands, int TimeOutRead = 50, int TimeOutWrite = 50, int bytesExpected  = 16)
        {
            lock (Lock)
            {
                try
                {
                    var responseBytes = new byte[bytesExpected];
                    var writeCount = WCommands.Length;
                    var readCount = 0;

                    if (Write(WCommands, 0, writeCount, TimeOutWrite))
                    {
                        // On timeout, ReadData shrinks responseBytes to the bytes actually
                        // received, so its Length is the count read.
                        ReadData(ref responseBytes, bytesExpected, TimeOutRead);

                        readCount = responseBytes.Length;

                        // Success needs more bytes than were sent: a 16-byte frame with 30 bytes
                        // expected succeeds on 17 to 30 bytes.
                        if (readCount > writeCount)
                            return new WriteReadCommand { Ok = true, Buffer = responseBytes };

                        // Second attempt with a fresh buffer and the same frame and timeouts;
                        // bytes left over from the first reply are not discarded first.
                        responseBytes = new byte[bytesExpected];
                        writeCount = WCommands.Length;
                        readCount = 0;
                        if (Write(WCommands, 0, writeCount, TimeOutWrite))
                        {
                            ReadData(ref responseBytes, bytesExpected, TimeOutRead);

                            readCount = responseBytes.Length;

                            if (readCount > writeCount)
                                return new WriteReadCommand { Ok = true, Buffer = responseBytes };

                        }
                        // Both attempts came back short: the second reply is returned with
                        // ReadError set.
                        return new WriteReadCommand { Buffer = responseBytes, ReadError = true };
                    }
                    // The first write failed, so no read is tried and no buffer is set.
                    return new WriteReadCommand { WriteError = true };
                }
                catch (Exception e)
                {
                    return new WriteReadCommand { ReadError = true, WriteError = true, Ex = e };
                }
            }
        }

        /// <summary>
        /// Applies the timeout to the port for this write; any exception, timeout or otherwise,
        /// gives false.
        /// </summary>
        private bool Write(byte[] buffer, int offset, int count, int TimeOut = -1)
        {
            try
            {
                Sp.WriteTimeout = TimeOut;
                Sp.Write(buffer, offset, count);
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads until bytesExpected bytes arrive or an exception ends the loop; on an exception
        /// responseBytes is replaced by an array of only the bytes read, so 12 bytes received out
        /// of 30 expected gives a 12-byte array. Returns true only when every expected byte
        /// arrived.
        /// </summary>
        private bool ReadData(ref byte[] responseBytes, int bytesExpected, int TimeOut = -1)
        {
            Sp.ReadTimeout = TimeOut;
            int userBufferOffset = 0;

            try
            {
                int readCount;

                // The loop also stops if Read returns 0.
                while (bytesExpected > 0 &&
                       (readCount = Sp.Read(responseBytes, userBufferOffset, bytesExpected)) > 0)
                {
                    userBufferOffset += readCount; // change offset to correspond to the number of bytes read / written
                    bytesExpected -= readCount;
                }
            }
            catch (TimeoutException)
            {
                //Get buffer actually 
                var cut = responseBytes;
                responseBytes = new byte[userBufferOffset];
                Buffer.BlockCopy(cut, 0, responseBytes, 0, userBufferOffset);
                return false;
            }
            catch (Exception)
            {
                //Get buffer actually 

                var cut = responseBytes;
                responseBytes = new byte[userBufferOffset];
                Buffer.BlockCopy(cut, 0, responseBytes, 0, userBufferOffset);

                return false;
            }

            // If no exception occurs and bytesExpected has been decremented to 0 then the read operation was successful
            return bytesExpected == 0;
        }

        /// <summary>
        /// Formats the bytes as "Name : 80,a0," in two-digit lowercase hex with a trailing comma; a
        /// null or empty array gives just the prefix.
        /// </summary>
        private string ByteArrayToString(string functionName,byte[] ba)
        {
            var hex = new StringBuilder(functionName+" : ");
            if (ba != null && ba.Length != 0)
            {
                foreach (var b in ba)
                {
                    hex.AppendFormat("{0:x2},", b);
                }
            }

            return hex.ToString();
        }
        #endregion

        #region "Send Events External"
        /// <summary>
        /// Invokes the event on a thread pool task, so handlers run without holding Lock and do not
        /// delay polling; callers here do not await the returned task.
        /// </summary>
        private Task SendEvents(Response value)
        {
            return Task.Run(() =>
            {
                EMessageReceive?.Invoke(value);
            });
        }
        #endregion

        /// <summary>
        /// Suppresses the finalizer once the flag has been set.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the static flag on the first call; the port is shut through Close, not here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                    if (disposing)
                    {
                    }

                    disposed = true;
                
            }
        }
    }
}
