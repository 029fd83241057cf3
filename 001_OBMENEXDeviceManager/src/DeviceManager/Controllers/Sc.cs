/*
 * Simulates a bill acceptor with no hardware behind it. Open, Close, Enable and Disable run on
 * worker tasks and always report success, and SimulateInsertion lets a caller feed in a document
 * as if it had been inserted. The only state is the acceptance flag, which Enable and Disable
 * write and SimulateInsertion reads. An insertion is therefore forwarded only after Enable's task
 * has completed and before a later Disable.
 */
using System;
using System.Threading.Tasks;
using OBMENEX.Enums;
using OBMENEX.Models;

namespace OBMENEX.DeviceManager.Controllers
{
    internal class Sc
    {
        /// <summary>
        /// Starts false, so insertions are dropped until Enable has been awaited.
        /// </summary>
        private bool _isEnabledForAcceptance;

        internal event Action<Document> BillEscrowed;
        internal event Action<Document> BillAccepted;
        internal event Action BillJammed;

        /// <summary>
        /// Echoes the port back in Params, and no port is opened.
        /// </summary>
        internal async Task<Response> Open(string port)
        {
            return await Task.Run(
               () => new Response
               {
                   Action = DeviceAction.Open,
                   Params = new[] {new {port}},
                   Successful = true
               }
           );
        }

        internal async Task<Response> Close()
        {
            return await Task.Run(
               () => new Response()
               {
                   Action = DeviceAction.Close,
                   Params = Array.Empty<object>(),
                   Successful = true
               }
            );
        }

        internal async Task<Response> Enable()
        {
            return await Task.Run(
                () =>
                {
                    _isEnabledForAcceptance = true;
                    return new Response()
                    {
                        Action = DeviceAction.Unlock,
                        Params = Array.Empty<object>(),
                        Successful = true
                    };
                }
            );
        }

        internal async Task<Response> Disable()
        {
            return await Task.Run(
                () =>
                {
                    _isEnabledForAcceptance = false;
                    return new Response()
                    {
                        Action = DeviceAction.Lock,
                        Params = Array.Empty<object>(),
                        Successful = true
                    };
                }
            );
        }

        /// <summary>
        /// Simula la inserción de una moneda cuando la aceptación está habilitada
        /// </summary>
        internal void SimulateInsertion(Document doc)
        {
            // Coins and any other non-bill type are dropped silently even while enabled, and bills
            // are dropped while disabled.
            if (doc.Type != DocumentType.Bill || !_isEnabledForAcceptance) return;
            // Raised synchronously on the caller's thread.
            BillAccepted?.Invoke(doc);
        }

        private Currency ParseCurrency(string currency)
        {
            switch (currency.ToUpper())
            {
                case "MXN":
                case "MXP":
                    return Currency.MXN;
                case "USD":
                    return Currency.USD;
            }

            return Currency.Unknown;
        }
    }
}
