// Stand-in for a SharePoint site, doing the work on disk: a document library is the folder
// <data>/<site path>/<library title>, and a file's server-relative URL is its path below <data>.
// It answers the batches that the client stand-in in stubs/Microsoft.SharePoint.Client sends to
// <site>/_vti_bin/client.svc/ProcessQuery, and PUT and GET of a file's URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class SharePointSite
    {
        private const string ProcessQuery = "/_vti_bin/client.svc/ProcessQuery";
        private readonly string dataFolder;
        private readonly HashSet<string> checkedOut = new HashSet<string>();

        public SharePointSite(string dataFolder)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
        }

        /// <summary>
        /// Credentials are never looked at here, so any request is served, whereas a real
        /// SharePoint site answers 401 to a request it can't authenticate.
        /// </summary>
        public void Handle(HttpListenerContext context, string path)
        {
            var method = context.Request.HttpMethod;
            if (method == "POST" && path.EndsWith(ProcessQuery))
            {
                Execute(context, path.Substring(0, path.Length - ProcessQuery.Length));
                return;
            }

            var file = LocalPath(path);
            if (method == "PUT")
            {
                if (!Directory.Exists(Path.GetDirectoryName(file)))
                {
                    Program.Reply(context, 404, "The folder of " + Uri.UnescapeDataString(path) + " does not exist.");
                }
                else if (File.Exists(file) && context.Request.Headers["Overwrite"] == "F")
                {
                    Program.Reply(context, 412, "A file with the name " + Uri.UnescapeDataString(path) + " already exists.");
                }
                else
                {
                    using (var stream = File.Create(file))
                    {
                        context.Request.InputStream.CopyTo(stream);
                    }
                    Program.Reply(context, 201, "");
                }
            }
            else if (method == "GET" && File.Exists(file))
            {
                Program.Reply(context, 200, File.ReadAllBytes(file), "application/octet-stream");
            }
            else
            {
                Program.Reply(context, 404, "File Not Found.");
            }
        }

        // Runs the batch's actions in order; the first that fails refuses the rest.
        private void Execute(HttpListenerContext context, string sitePath)
        {
            var results = new JArray();
            foreach (JObject action in JArray.Parse(Program.ReadBody(context)))
            {
                var url = (string)action["url"];
                var file = url == null ? null : LocalPath(url);
                string error = null;
                JToken result = null;
                switch ((string)action["op"])
                {
                    case "web":
                        error = Directory.Exists(LocalPath(sitePath)) ? null : "The site " + sitePath + " does not exist.";
                        break;
                    case "rootfolder":
                        var rootFolder = sitePath + "/" + action["list"];
                        error = Directory.Exists(LocalPath(rootFolder)) ? null : "List '" + action["list"] + "' does not exist at site with URL '" + sitePath + "'.";
                        result = rootFolder;
                        break;
                    case "checkout":
                        error = !File.Exists(file) ? "File Not Found." : !checkedOut.Add(file) ? "The file " + url + " is checked out." : null;
                        break;
                    case "delete":
                        error = File.Exists(file) ? null : "File Not Found.";
                        if (error == null)
                        {
                            File.Delete(file);
                            checkedOut.Remove(file);
                        }
                        break;
                }
                if (error != null)
                {
                    Program.Reply(context, 500, error);
                    return;
                }
                results.Add(result);
            }
            Program.ReplyJson(context, 200, results);
        }

        private string LocalPath(string serverRelativeUrl)
        {
            var segments = serverRelativeUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString);
            return Path.Combine(new[] { dataFolder }.Concat(segments).ToArray());
        }
    }
}
