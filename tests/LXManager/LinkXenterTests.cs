using LinkXenterServer;
using Newtonsoft.Json.Linq;
using OBMENEX.LX_Manager;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Kiosk.Tests.LXManager
{
    public class LinkXenterTests : IDisposable
    {
        private readonly BackOfficeServer _server;
        private readonly LinkXenter _linkXenter;

        public LinkXenterTests()
        {
            var host = $"http://127.0.0.1:{FreePort()}/";
            _server = new BackOfficeServer(host, "kiosk", "secret");
            _linkXenter = new LinkXenter(host, "kiosk", "secret", 7, "not-issued");
        }

        public void Dispose() => _server.Dispose();

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void LoginTakesTheIssuedToken()
        {
            Assert.Equal(HttpStatusCode.OK, _linkXenter.Login().Code);
            Assert.Equal(_server.Tokens[0], _linkXenter.Token);
        }

        [Fact]
        public void LoginWithAWrongPasswordIsRefused()
        {
            var linkXenter = new LinkXenter(_linkXenter.Host, "kiosk", "wrong", 7, "not-issued");

            Assert.Equal(HttpStatusCode.Unauthorized, linkXenter.Login().Code);
            Assert.Equal("not-issued", linkXenter.Token);
            Assert.Empty(_server.Tokens);
        }

        [Fact]
        public void LoginWithAPasswordHoldingUrlCharactersTakesTheIssuedToken()
        {
            var host = $"http://127.0.0.1:{FreePort()}/";
            using (var server = new BackOfficeServer(host, "kiosk", "se/c?r#t%"))
            {
                Assert.Equal(HttpStatusCode.OK, new LinkXenter(host, "kiosk", "se/c?r#t%", 7, "not-issued").Login().Code);
                Assert.Single(server.Tokens);
            }
        }

        [Fact]
        public void PostEventAfterLogin()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, _linkXenter.PostEvent(DateTime.Now, "VAULT", "vault_opened").Code);
            _linkXenter.Login();

            Assert.Equal(HttpStatusCode.OK, _linkXenter.PostEvent(new DateTime(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc), "VAULT", "vault_opened").Code);
            var posted = JObject.Parse(Assert.Single(_server.Events));
            Assert.Equal("2026-03-04 10:00:00.000", (string)posted["date"]);
            Assert.Equal("VAULT", (string)posted["header"]);
            Assert.Equal("vault_opened", (string)posted["message"]);
        }

        [Fact]
        public void PostTransactionDetailOfARegisteredPayment()
        {
            var path = Path.GetTempFileName();
            var payment = new Database(path).RegisterPayment(new[] { DatabaseTests.Doc("bills", 100, 2), DatabaseTests.Doc("coins", 5, 1) }, "ana");
            File.Delete(path);
            _linkXenter.Login();

            Assert.Equal(HttpStatusCode.OK, _linkXenter.PostTransactionDetail(payment).Code);
            var posted = JObject.Parse(Assert.Single(_server.Transactions));
            Assert.Equal(payment.Id, (long)posted["localId"]);
            Assert.Equal("payment", (string)posted["type"]);
            Assert.Equal(205m, (decimal)posted["deposited"]);
            Assert.Equal(205m, (decimal)posted["currentValues"]);
            Assert.Equal(2, ((JArray)posted["documents"]).Count);
        }
    }
}
