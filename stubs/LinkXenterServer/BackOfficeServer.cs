// Stands in for the LinkXenter back-office server: login, transaction details and device events over HTTP, on loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace LinkXenterServer
{
    public class BackOfficeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _username;
        private readonly string _password;
        private readonly HashSet<string> _tokens = new HashSet<string>();

        /// <summary>The JSON bodies of the transactions accepted, in order.</summary>
        public List<string> Transactions { get; } = new List<string>();

        /// <summary>The JSON bodies of the events accepted, in order.</summary>
        public List<string> Events { get; } = new List<string>();

        /// <summary>The tokens issued, in order.</summary>
        public List<string> Tokens { get; } = new List<string>();

        public BackOfficeServer(string url, string username, string password)
        {
            _username = username;
            _password = password;
            _listener.Prefixes.Add(url);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }

                lock (_tokens)
                    Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.RawUrl.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var method = context.Request.HttpMethod;
            Console.WriteLine($"{method} /{string.Join("/", path)}");

            if (method == "GET" && path.Length == 5 && path[0] == "v1" && path[1] == "auth")
            {
                if (path[2] != _username || path[3] != _password || !long.TryParse(path[4], out _))
                {
                    Reply(context, HttpStatusCode.Unauthorized, new { code = HttpStatusCode.Unauthorized, message = "invalid_credentials" });
                    return;
                }

                var token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                Tokens.Add(token);
                Reply(context, HttpStatusCode.OK, new { code = HttpStatusCode.OK, message = "ok", token });
            }
            else if (method == "POST" && path.Length == 3 && path[0] == "v1" && (path[1] == "transaction" || path[1] == "event"))
            {
                if (!_tokens.Contains(path[2]))
                {
                    Reply(context, HttpStatusCode.Unauthorized, new { code = HttpStatusCode.Unauthorized, message = "invalid_token" });
                    return;
                }

                (path[1] == "transaction" ? Transactions : Events).Add(body);
                Reply(context, HttpStatusCode.OK, new { code = HttpStatusCode.OK, message = "ok" });
            }
            else
            {
                Reply(context, HttpStatusCode.NotFound, new { code = HttpStatusCode.NotFound, message = "invalid_request" });
            }
        }

        private static void Reply(HttpListenerContext context, HttpStatusCode code, object content)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
            context.Response.StatusCode = (int)code;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose() => _listener.Close();
    }
}
