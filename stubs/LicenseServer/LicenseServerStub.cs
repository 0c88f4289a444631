// Stand-in for the licence server, for trying and testing the add-in on this machine.
// It ALWAYS refuses: every POST to one of the five endpoints the add-in calls gets
// HTTP 403 and {"error":"bad_request","message":"..."}; it issues no code, secret or token.
// Unknown paths get 404, other methods on a known path 405.
// Start: mono LicenseServer.exe [port]   (listens on http://127.0.0.1:<port>/, default 8765)
// then point the add-in at it: VELREREL_LICENSE_SERVER=http://127.0.0.1:8765
// In a test: var s = new LicenseServerStub(); s.Start(port); ... s.Stop();
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VelreRel.Stubs
{
    public sealed class LicenseServerStub : IDisposable
    {
        public const int DefaultPort = 8765;
        public const int RefusalStatus = 403;
        public const string RefusalError = "bad_request";
        public const string RefusalMessage = "The licence server stand-in refuses every request: no licence is issued here.";

        public static readonly string[] Endpoints =
        {
            "/api/v1/auth/request-otp",
            "/api/v1/auth/verify-otp",
            "/api/v1/license/activate",
            "/api/v1/license/refresh",
            "/api/v1/license/deactivate",
        };

        private HttpListener _listener;
        private Thread _thread;
        private readonly List<string> _requests = new List<string>();

        public int Port { get; private set; }
        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }
        /// <summary>The base address the add-in's VELREREL_LICENSE_SERVER takes (no trailing slash).</summary>
        public string BaseAddress { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>"METHOD path" of each request answered so far, oldest first.</summary>
        public string[] Requests { get { lock (_requests) return _requests.ToArray(); } }

        public void Start(int port)
        {
            if (_listener != null) throw new InvalidOperationException("already started");
            Port = port;
            var l = new HttpListener();
            l.Prefixes.Add(Url);
            l.Start();
            _listener = l;
            _thread = new Thread(Loop) { IsBackground = true, Name = "LicenseServerStub" };
            _thread.Start();
        }

        public void Stop()
        {
            HttpListener l = _listener;
            _listener = null;
            if (l == null) return;
            try { l.Stop(); } catch { }
            try { l.Close(); } catch { }
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(2000);
            _thread = null;
        }

        public void Dispose() { Stop(); }

        private void Loop()
        {
            HttpListener l = _listener;
            while (l != null && l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); }
                catch { break; } // stopped
                try { Answer(ctx); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            // The body is read and dropped: nothing in it can change the answer.
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) r.ReadToEnd();
            lock (_requests) _requests.Add(req.HttpMethod + " " + path);

            int status;
            string json;
            if (Array.IndexOf(Endpoints, path) < 0)
            {
                status = 404;
                json = "{\"error\":\"not_found\",\"message\":\"No such endpoint.\"}";
            }
            else if (req.HttpMethod != "POST")
            {
                status = 405;
                json = "{\"error\":\"method_not_allowed\",\"message\":\"Use POST.\"}";
            }
            else
            {
                status = RefusalStatus;
                json = "{\"error\":\"" + RefusalError + "\",\"message\":\"" + RefusalMessage + "\"}";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            HttpListenerResponse resp = ctx.Response;
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
            resp.OutputStream.Close();
            resp.Close();
        }

        public static int Main(string[] args)
        {
            int port = DefaultPort;
            if (args.Length > 0 && (!int.TryParse(args[0], out port) || port <= 0 || port > 65535))
            {
                Console.Error.WriteLine("usage: LicenseServer.exe [port]   (default " + DefaultPort + ")");
                return 2;
            }
            var server = new LicenseServerStub();
            server.Start(port);
            Console.WriteLine("Licence server stand-in (always refuses) on " + server.Url + " - stop with Ctrl+C or kill.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
