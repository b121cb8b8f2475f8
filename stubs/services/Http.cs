// The HTTP listener the stand-in web services share: 127.0.0.1 only, one request at a time.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public abstract class HttpService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly int Port;

        protected HttpService(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // A port nothing listens on now.
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string Url { get { return "http://127.0.0.1:" + Port + "/"; } }

        protected abstract void Handle(HttpListenerContext context, byte[] body);

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    byte[] body;
                    using (var memory = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(memory);
                        body = memory.ToArray();
                    }
                    lock (this) Handle(context, body);
                }
                catch (Exception ex) { Answer(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        protected static void Answer(HttpListenerContext context, int status, string type, byte[] data)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        protected static void Answer(HttpListenerContext context, int status, string text)
        {
            Answer(context, status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));
        }

        public virtual void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }
}
