/*
 * Serves canned text and records POST bodies for tests on a free loopback port. The constructor
 * starts Serve on a pool thread, which answers one request at a time until Dispose closes the
 * listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace AllCalc.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that serves the given paths and records the body of each POST.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public Dictionary<string, string> Files { get; } = new Dictionary<string, string>();
        public List<string> Posts { get; } = new List<string>();
        public string BaseUrl { get; }

        public TestHttpServer()
        {
            // Port 0 lets the OS pick a free port, and the probe is stopped so HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Close makes the pending GetContextAsync throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                string body = null;
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        lock (Posts) Posts.Add(reader.ReadToEnd());
                    // POST gets 204 with no content, since body stays null.
                    context.Response.StatusCode = 204;
                }
                else if (!Files.TryGetValue(context.Request.Url.AbsolutePath, out body))
                {
                    // Only a path missing from Files gets 404. Keys are matched on
                    // Url.AbsolutePath, so a query string is ignored, and found text goes out with
                    // the default 200.
                    context.Response.StatusCode = 404;
                }

                // The length is set before writing, so the response is sent with its byte length.
                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
