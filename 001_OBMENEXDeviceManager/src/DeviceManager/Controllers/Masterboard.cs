/*
 * Drives a MasterBoard I/O card at one fixed address. It opens the port, switches light and lock
 * outputs, reads input sensors, and translates the card's sensor events into Sensor, SensorState
 * and PrinterStatus values. Three static maps tie the program's enums to card channels, and the
 * Sensors map is used forwards for queries and in reverse for incoming events. Commands run on
 * worker tasks and turn the card's Ok/Error reply into a Response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MasterBoard;
using MasterBoard.Model;
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Enums;
using OBMENEX.Models;
using Response = OBMENEX.Models.Response;
using Sensor = OBMENEX.DeviceManager.Models.Enums.Sensor;

namespace OBMENEX.DeviceManager.Controllers
{
    internal class Masterboard
    {
        /// <summary>
        /// Every command in this class targets this one card address.
        /// </summary>
        private const DeviceAddress Address = DeviceAddress.Address04;

        /// <summary>
        /// Canales de la tarjeta para cada sensor, luz y puerta
        /// </summary>
        private static readonly Dictionary<Sensor, MasterBoard.Model.Sensor> Sensors = new Dictionary<Sensor, MasterBoard.Model.Sensor>
        {
            { Sensor.BackDoor, MasterBoard.Model.Sensor.InPut01 },
            { Sensor.FrontDoor, MasterBoard.Model.Sensor.InPut02 },
            { Sensor.Printer, MasterBoard.Model.Sensor.Printer },
        };
        /// <summary>
        /// A Light with no entry here, such as Light.Off, never matches, so TurnLight with it
        /// switches every light off.
        /// </summary>
        private static readonly Dictionary<Light, OUTS> Lights = new Dictionary<Light, OUTS>
        {
            { Light.CoinAcceptorLight, OUTS.Ch01 },
            { Light.BillAcceptorLight, OUTS.Ch02 },
        };
        /// <summary>
        /// Only BackDoor has an output. Any other Door makes the indexer in UnlockDoor throw
        /// KeyNotFoundException inside the task.
        /// </summary>
        private static readonly Dictionary<Door, OUTS> Doors = new Dictionary<Door, OUTS>
        {
            { Door.BackDoor, OUTS.OUT01 },
        };

        private readonly ControllerMaster _controllerMaster = new ControllerMaster();

        internal Masterboard()
        {
            _controllerMaster.EMessageReceive += ControllerMaster_EMessageReceive;
        }

        /// <summary>
        /// Se activa cuando un sensor cambia de estado
        /// </summary>
        internal event Action<Sensor, SensorState> DoorManeuvered;

        /// <summary>
        /// Dispara cuando la impresora cambia de estatus, puede ser cuando se queda sin papel
        /// o se encuentra a punto de terminarse.
        /// </summary>
        internal event Action<PrinterStatus> PrinterStatusChanged;

        /// <summary>
        /// The port is wrapped in an anonymous object so the Response records which port was
        /// requested.
        /// </summary>
        internal async Task<Response> Open(string port)
        {
            return await Task.Run(
                () => ToResponse(DeviceAction.Open, _controllerMaster.Open(port), new[] {new {port}})
            );
        }

        internal async Task<Response> Close()
        {
            return await Task.Run(
                () => ToResponse(DeviceAction.Close, _controllerMaster.Close(), Array.Empty<object>())
            );
        }

        internal async Task<Response> TurnLight(Light light)
        {
            return await Task.Run(
                ()=>
                {
                    // Writes every mapped channel, not just the requested one. For
                    // CoinAcceptorLight, Ch01 gets Color.Blanco and Ch02 gets Color.None, so at
                    // most one light is lit after the call.
                    var results = Lights.Select(x => _controllerMaster.Lights(Address, x.Value, x.Key == light ? Color.Blanco : Color.None, 0, 0)).ToArray();
                    // Success requires every channel write to be Ok, and the first non-null error
                    // is reported as the Exception.
                    return new Response
                    {
                        Action = DeviceAction.Close,
                        Successful = results.All(x => x.Ok),
                        Exception = results.FirstOrDefault(x => x.Error != null)?.Error,
                        Params = Array.Empty<object>()
                    };
                }
            );
        }

        internal async Task<Response<bool>> IsSensorOpen(Sensor door)
        {
            return await Task.Run(
                () =>
                {
                    // Reads all inputs in one call, and the requested sensor is picked out of the
                    // returned status afterwards.
                    var r = _controllerMaster.Input(Address);
                    // A failed read short-circuits the Result to false, so IsOpen never sees that
                    // status. Sensor.Unknown has no map entry and throws from the indexer.
                    return new Response<bool>
                    {
                        Action = DeviceAction.Close,
                        Successful = r.Ok,
                        Exception = r.Error,
                        Params = Array.Empty<object>(),
                        Result = r.Ok && IsOpen(r.SensorStatus, Sensors[door])
                    };
                }
            );
        }

        internal async Task<Response<bool>> IsPaperLevelLow()
        {
            return await Task.Run(
                () => new Response<bool>
                {
                    Action = DeviceAction.Close,
                    Successful = true,
                    Params = Array.Empty<object>()
                }
            );
        }

        /// <summary>
        /// Passing true drives the door's output channel. The Doors lookup limits this to BackDoor.
        /// </summary>
        internal async Task<Response> UnlockDoor(Door door)
        {
            return await Task.Run(
                () => ToResponse(DeviceAction.Close, _controllerMaster.Out(Address, Doors[door], true), Array.Empty<object>())
            );
        }

        private void ControllerMaster_EMessageReceive(MasterBoard.Response e)
        {
            // Only sensor-change messages are translated. Other card messages, and inputs with no
            // entry in Sensors, raise no event.
            if (e.DeviceAction != DeviceActions.SensorChange)
                return;
            // Shifts the card's printer key by two into PrinterStatus: a key whose integer value
            // is 0 becomes 2, which is Normal.
            if (e.SensorChange.Key == MasterBoard.Model.Sensor.Printer)
                PrinterStatusChanged?.Invoke((PrinterStatus)((int)e.SensorStatus.Printer.Key + 2));
            else if (Sensors.ContainsValue(e.SensorChange.Key))
                DoorManeuvered?.Invoke(Sensors.First(x => x.Value == e.SensorChange.Key).Key, e.SensorChange.Value ? SensorState.Open : SensorState.Closed);
        }

        /// <summary>
        /// For a non-printer channel, reads the SensorStatus property whose name equals the channel
        /// name (for example InPut01) and casts it to bool. A channel without a same-named bool
        /// property throws.
        /// </summary>
        private static bool IsOpen(SensorStatus status, MasterBoard.Model.Sensor sensor) =>
            sensor == MasterBoard.Model.Sensor.Printer
                ? status.Printer.Key == SensorPrinter.UpdStatusDoorOpen
                : (bool)typeof(SensorStatus).GetProperty(sensor.ToString()).GetValue(status);

        private static Response ToResponse(DeviceAction action, MasterBoard.Response r, object[] parameters) => new Response
        {
            Action = action,
            Successful = r.Ok,
            Exception = r.Error,
            Params = parameters
        };
    }
}
