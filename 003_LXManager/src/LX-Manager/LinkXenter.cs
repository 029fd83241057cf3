/*
 * Client for a remote REST service: it holds the host, credentials, kiosk id and session token,
 * and reports device events and transaction details. Each constructor call creates a Restful
 * client for the host and becomes the static Current instance. Login obtains a token that both
 * Post methods send with their requests, so it must succeed first unless a usable token was passed
 * to the constructor. Calls are logged through one lazily created static Logger.
 */
using OBMENEX.Embedded.Logger;
using OBMENEX.LX_Manager.Controllers;
using OBMENEX.LX_Manager.Models;
using OBMENEX.LX_Manager.Models.Schemas;
using OBMENEX.Utils;
using System;
using System.Net;

namespace OBMENEX.LX_Manager
{
    public class LinkXenter
    {
        #region Static
        #region Fields
        internal string token;
        private static Logger _logger;
        #endregion

        /// <summary>
        /// Created on first access from the assembly name and a fixed multi-line info block, then
        /// reused for the life of the process.
        /// </summary>
        internal static Logger Logger
        {
            get
            {
                if (_logger == null)
                {
                    var appName = typeof(LinkXenter).Assembly.GetName().Name;
                    var appInfo = $"{appName}\nhttp://www.vendor.example\nDiseño e integración de tecnologías electrónicas y de computo.\nE-mail: contact@vendor.example\nCONTACTO:\nOficina: (000) 0000000\nCelular: (000) 0000001";
                    _logger = new Logger(appName, appInfo);
                }

                return _logger;
            }
        }
        /// <summary>
        /// Overwritten by every constructor, so it refers to the most recently created instance.
        /// </summary>
        internal static LinkXenter Current;
        #endregion

        #region Properties
        public string Host { get; }
        public long KioskId { get; }
        public string Password { get; }
        /// <summary>
        /// Backed by the internal token field, which Login assigns directly.
        /// </summary>
        public string Token { get => token; private set => token = value; }
        public string Username { get; }
        internal Restful RestClient { get; }
        #endregion

        #region Constructors
        public LinkXenter(string host, string username, string password, long kioskId, string token)
        {
            Current = this;

            Host = host;
            Username = username;
            Password = password;
            KioskId = kioskId;
            Token = token;

            RestClient = new Restful(host);
        }
        #endregion

        #region Methods
        /// <summary>
        /// A non-OK response is returned as is and the existing token is kept; only an OK response
        /// replaces it. The first log line is written before the request, whatever the outcome.
        /// </summary>
        public Status Login()
        {
            Logger.Message($"Logged in as kiosk: '{KioskId}' to {Host}", "LOGIN");

            var response = RestClient.SolutionLogin(Username, Password, KioskId);

            if (response.Code != HttpStatusCode.OK)
            {
                Logger.Message($"Login failed: {response.Serialize()}", "LOGIN");
                return response;
            }

            token = response.Token;

            Logger.Message("Login successful", "LOGIN");

            return response;
        }

        /// <summary>
        /// The date is converted to UTC and formatted with milliseconds, e.g. 14:30:05.12 UTC
        /// becomes 14:30:05.120 in the time part.
        /// </summary>
        public Status PostEvent(DateTime date, string header, string message)
        {
            var request = new PostEventRequest
            {
                Date = date.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                Header = header,
                Message = message
            };

            Logger.Message($"Posting device event: {request.Serialize(OBMENEX.Enums.Serializer.Json_WithoutFormatting)}", "REST");
            var response = RestClient.DevicePostEvent(request, Token);
            Logger.Message($"Response code: '{response.Code}'", "REST");

            return response;
        }

        /// <summary>
        /// Debt and AmountToPay are not stored in the database, so for a transaction reloaded from
        /// it they are zero and PendingReturn equals deposited minus returned.
        /// </summary>
        public Status PostTransactionDetail(MoneyTransaction transaction)
        {
            var request = new PostTransactionRequest
            {
                Id = transaction.Id,
                Date = transaction.CreatedAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"),
                Type = transaction.Type,
                Users = transaction.Users,
                Documents = transaction.Documents,
                Accounting = transaction.Accounting,

                Debt = transaction.Debt,
                AmountToPay = transaction.AmountToPay,
                Deposited = transaction.DepositedTotal,
                Returned = transaction.ReturnedTotal,
                PendingReturn = transaction.PendingReturn,
                CurrentValues = transaction.AccountingTotal,

                Details = transaction.Details
            };

            Logger.Message($"Posting transaction detail: {request.Serialize(OBMENEX.Enums.Serializer.Json_WithoutFormatting)}", "TRANSACTION-DETAIL-REQUEST");
            var response = RestClient.MoneyPostTransaction(request, Token);
            Logger.Message($"Transaction detail response: '{response.Serialize(OBMENEX.Enums.Serializer.Json_WithoutFormatting)}'", "TRANSACTION-DETAIL-RESPONSE");

            return response;
        }
        #endregion
    }
}
