using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviRel.SharedLocations.Tests
{
    /// <summary>
    /// The stand-in server of stubs/StubServer, started once on a free port, with the settings
    /// pointing the library at it.
    /// </summary>
    static class StandIn
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public static readonly StubServer.Program Server;

        static StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(DataFolder);
            Server = new StubServer.Program(port, DataFolder);
            Environment.SetEnvironmentVariable("SKYDRIVE_LOGIN_URL", Server.BaseAddress.TrimEnd('/'));
            Environment.SetEnvironmentVariable("SKYDRIVE_API_URL", Server.BaseAddress + "v5.0");
            Environment.SetEnvironmentVariable("SHORTENER_URL", Server.BaseAddress + "v1/shorten");
        }

        public static string Temp(string content)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A GET with redirects left to the caller: the body as JSON, or the Location of a redirect.
        /// </summary>
        public static JToken Get(string pathAndQuery)
        {
            var request = (HttpWebRequest)WebRequest.Create(pathAndQuery.StartsWith("http") ? pathAndQuery : Server.BaseAddress + pathAndQuery);
            request.AllowAutoRedirect = false;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return response.Headers["Location"] ?? JToken.Parse(new StreamReader(response.GetResponseStream()).ReadToEnd());
                }
            }
            catch (WebException e) when (e.Response != null)
            {
                return JToken.Parse(new StreamReader(e.Response.GetResponseStream()).ReadToEnd());
            }
        }

        /// <summary>
        /// The access token that the stand-in's sign-in trades refreshToken for; null if refused.
        /// </summary>
        public static string AccessToken(string refreshToken)
        {
            return (string)Get("oauth20_token.srf?grant_type=refresh_token&refresh_token=" + refreshToken)["access_token"];
        }

        /// <summary>
        /// A GET of the Live files API as the user who signed in before.
        /// </summary>
        public static JToken Live(string path)
        {
            return Get("v5.0/" + path + "?access_token=" + AccessToken(Server.Live.RefreshToken));
        }
    }
}
