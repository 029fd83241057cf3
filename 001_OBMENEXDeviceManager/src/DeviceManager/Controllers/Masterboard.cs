using System;
using System.Threading.Tasks;
using OBMENEX.DeviceManager.Models;
using OBMENEX.DeviceManager.Models.Enums;
using OBMENEX.Enums;
using OBMENEX.Models;

namespace OBMENEX.DeviceManager.Controllers
{
    internal class Masterboard
    {
        /// <summary>
        /// Se activa cuando un sensor cambia de estado
        /// </summary>
        internal event Action<Sensor, SensorState> DoorManeuvered;

        /// <summary>
        /// Dispara cuando la impresora cambia de estatus, puede ser cuando se queda sin papel
        /// o se encuentra a punto de terminarse.
        /// </summary>
        internal event Action<PrinterStatus> PrinterStatusChanged;

        internal async Task<Response> Open(string port)
        {
            return await Task.Run(
                () => new Response
                {
                    Action = DeviceAction.Open,
                    Successful = true,
                    Params = new[] {new {port}}
                }
            );
        }

        internal async Task<Response> Close()
        {
            return await Task.Run(
                () => new Response
                {
                    Action = DeviceAction.Close,
                    Successful = true,
                    Params = Array.Empty<object>()
                }
            );
        }

        internal async Task<Response> TurnLight(Light light)
        {
            return await Task.Run(
                ()=> new Response
                {
                    Action = DeviceAction.Close,
                    Successful = true,
                    Params = Array.Empty<object>()
                }
            );
        }

        internal async Task<Response<bool>> IsSensorOpen(Sensor door)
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

        internal async Task<Response> UnlockDoor(Door door)
        {
            return await Task.Run(
                () => new Response
                {
                    Action = DeviceAction.Close,
                    Successful = true,
                    Params = Array.Empty<object>()
                }
            );
        }
    }
}
