// Stand-in server for the outside services that CyviRel.SharedLocations reaches and that can't be
// had here: a SharePoint site (SharePointSite.cs), the Live sign-in and REST files API (Live.cs)
// and a link shortener (Shortener.cs). It listens on http://127.0.0.1:PORT/ only.
// Usage: StubServer.exe PORT DATA_FOLDER
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace StubServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var server = new Program(int.Parse(args[0]), args[1]);
            Console.WriteLine(server.BaseAddress);
            Console.WriteLine("Refresh token: " + server.Live.RefreshToken);
            Thread.Sleep(Timeout.Infinite);
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly SharePointSite site;
        private readonly Shortener shortener;

        public string BaseAddress { get; }

        public Live Live { get; }

        public Program(int port, string dataFolder)
        {
            BaseAddress = "http://127.0.0.1:" + port + "/";
            site = new SharePointSite(dataFolder);
            Live = new Live(BaseAddress);
            shortener = new Shortener(BaseAddress);
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // Requests are served one at a time, so the services need no locks.
        private void Serve()
        {
            while (true)
            {
                var context = listener.GetContext();
                var path = context.Request.RawUrl.Split('?')[0];
                try
                {
                    if (path.StartsWith("/v5.0/") || path.StartsWith("/oauth20_"))
                    {
                        Live.Handle(context, path);
                    }
                    else if (path.StartsWith("/v1/shorten") || path.StartsWith("/s/"))
                    {
                        shortener.Handle(context, path);
                    }
                    else
                    {
                        site.Handle(context, path);
                    }
                }
                catch (Exception e)
                {
                    Reply(context, 500, e.Message);
                }
                context.Response.Close();
            }
        }

        public static string ReadBody(HttpListenerContext context)
        {
            return new StreamReader(context.Request.InputStream).ReadToEnd();
        }

        public static void Reply(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public static void Reply(HttpListenerContext context, int status, string text)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(text), "text/plain");
        }

        public static void ReplyJson(HttpListenerContext context, int status, object value)
        {
            Reply(context, status, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)), "application/json");
        }
    }
}
