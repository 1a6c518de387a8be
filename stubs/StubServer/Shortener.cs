// Stand-in for the link shortener: /v1/shorten keeps the long link under a new code and answers a
// short link on this server, and a GET of the short link redirects to the long link.
using System.Collections.Generic;
using System.Net;

namespace StubServer
{
    public class Shortener
    {
        private readonly string baseAddress;
        private readonly List<string> links = new List<string>();

        public Shortener(string baseAddress)
        {
            this.baseAddress = baseAddress;
        }

        public void Handle(HttpListenerContext context, string path)
        {
            var query = context.Request.QueryString;
            int code;
            if (path == "/v1/shorten" && query["username"] != null && query["apikey"] != null && query["longurl"] != null)
            {
                links.Add(query["longurl"]);
                Program.ReplyJson(context, 200, new { data = new { url = baseAddress + "s/" + (links.Count - 1).ToString("x") } });
            }
            else if (path.StartsWith("/s/") && int.TryParse(path.Substring(3), System.Globalization.NumberStyles.HexNumber, null, out code) && code < links.Count)
            {
                context.Response.Redirect(links[code]);
            }
            else
            {
                Program.Reply(context, 404, "Unknown link.");
            }
        }
    }
}
