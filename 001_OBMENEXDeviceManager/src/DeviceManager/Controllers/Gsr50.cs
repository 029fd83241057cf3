/*
 * Wraps a GSR50 device object behind the same async, Response-returning calls the other
 * controllers use, and forwards its accepted-cash notifications as BillAccepted. Each command runs
 * on a worker task through Task.Run and returns a Response built in place with Successful set to
 * true. The wrapped device object is touched only by the constructor's event subscription.
 * Accepted documents pass from the device event through Gsr50_BillAccepted, which stamps them
 * before raising BillAccepted to subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OBMENEX.Enums;
using OBMENEX.Models;
using BelvaNia;
using Currency = OBMENEX.Enums.Currency;

namespace OBMENEX.DeviceManager.Controllers
{
    internal class Gsr50
    {
        /// <summary>
        /// Created with the controller and kept for its lifetime, so the CashAccepted subscription
        /// below stays attached as long as this instance lives.
        /// </summary>
        private readonly Fujitsu_GSR50.GSR50 _gsr50 = new Fujitsu_GSR50.GSR50();

        /// <summary>
        /// Raised on whatever thread the device raises CashAccepted on. Subscribers receive the
        /// same Document instance, already marked as inserted.
        /// </summary>
        internal event Action<Document> BillAccepted;

        internal Gsr50()
        {
            // Subscribing here means notifications can arrive as soon as the controller is
            // constructed, before Open or Enable is called.
            _gsr50.CashAccepted += Gsr50_BillAccepted;
        }

        internal async Task<Response> Close()
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response
                    {
                        Action = DeviceAction.Close,
                        Params = Array.Empty<object>(),
                        Successful = true
                    };
                    return response;
                }
            );
        }

        internal async Task<Response> Disable()
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response
                    {
                        Action = DeviceAction.Lock,
                        Params = Array.Empty<object>(),
                        Successful = true
                    };
                    return response;
                }
            );
        }

        /// <summary>
        /// Echoes the requested documents back as the Result. ToArray runs inside the task, so a
        /// null sequence faults the returned task instead of throwing at the call.
        /// </summary>
        internal async Task<Response<Document[]>> Dispense(IEnumerable<Document> docs)
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response<Document[]>
                    {
                        Action = DeviceAction.Dispense,
                        Successful = true,
                        Result = docs.ToArray()
                    };
                    return response;
                }
            );
        }

        /// <summary>
        /// The amount is not read, and the Result is always an empty array.
        /// </summary>
        internal async Task<Response<Document[]>> DispenseByAmount(decimal amount)
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response<Document[]>
                    {
                        Action = DeviceAction.Dispense,
                        Successful = true,
                        Result = Array.Empty<Document>()
                    };
                    return response;
                }
            );
        }

        /// <summary>
        /// values is not read, and the Result is always an empty array.
        /// </summary>
        internal async Task<Response<Document[]>> EmptyToCashbox(CashUnit[] values = null)
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response<Document[]>
                    {
                        Action = DeviceAction.Refund,
                        Successful = true,
                        Result = Array.Empty<Document>()
                    };
                    return response;
                }
            );
        }

        internal async Task<Response> Enable()
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response
                    {
                        Action = DeviceAction.Unlock,
                        Params = Array.Empty<object>(),
                        Successful = true
                    };
                    return response;
                }
            );
        }

        internal async Task<Response> Open()
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response
                    {
                        Action = DeviceAction.Open,
                        Successful = true
                    };

                    return response;
                }
            );
        }

        /// <summary>
        /// resetType defaults to ClearNoteJam, but the body does not read it.
        /// </summary>
        internal async Task<Response> Reset(ResetType resetType = ResetType.ClearNoteJam)
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response
                    {
                        Action = DeviceAction.Reset,
                        Successful = true
                    };

                    return response;
                }
            );
        }

        internal async Task<Response<CashUnit[]>> GetSettings()
        {
            return await Task.Run(
                () =>
                {
                    var response = new Response<CashUnit[]>
                    {
                        Action = DeviceAction.Reset,
                        Successful = true
                    };
                    return response;
                }
                );
        }

        /// <summary>
        /// Changes the incoming document in place and then forwards it. With no subscribers, the
        /// null-conditional invoke skips forwarding, but the document is still stamped.
        /// </summary>
        private void Gsr50_BillAccepted(Document doc)
        {
            doc.Inserted = true;
            doc.ContainerId = GetContainerId(doc);
            BillAccepted?.Invoke(doc);
        }

        private string GetContainerId(Document doc)
        {
            // Returns null here, so every document forwarded by BillAccepted carries a null
            // ContainerId.
            return null;
        }
    }
}
