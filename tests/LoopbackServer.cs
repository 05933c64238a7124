using System;
using System.IO;
using System.Net;
using System.Threading;

namespace Backend.Tests
{
    /// <summary>An HTTP server on loopback: the answer gives the body (200), an empty body (404) or null (304 Not Modified).</summary>
    public class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(Func<HttpListenerContext, string> answer)
        {
            Url = "http://127.0.0.1:" + new Random().Next(20000, 60000);
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // IsBackground keeps this loop from holding the process open after the tests end.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    var body = answer(context);
                    context.Response.StatusCode = body == null ? 304 : body == "" ? 404 : 200;
                    if (!string.IsNullOrEmpty(body))
                    {
                        // Disposing the writer flushes the body into the response stream.
                        using (var writer = new StreamWriter(context.Response.OutputStream))
                        {
                            writer.Write(body);
                        }
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Url has no trailing slash; the listener prefix adds one.
        /// </summary>
        public string Url { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
