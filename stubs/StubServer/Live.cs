// Stand-in for the Live services. The sign-in (/oauth20_*.srf) is a plain stand-in: it consents at
// once and trades the codes and refresh tokens that it issued for new tokens. The REST files API
// (/v5.0/...) is a small working replacement with its items in memory, for the calls that
// SkyDriveAPI makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Live
    {
        private const string Root = "folder.root";
        private readonly string baseAddress;
        private readonly HashSet<string> codes = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private readonly Dictionary<string, Item> items = new Dictionary<string, Item>();

        public Live(string baseAddress)
        {
            this.baseAddress = baseAddress;
            items[Root] = new Item { id = Root, name = "SkyDrive", type = "folder" };
            // Stands for a user who signed in before.
            RefreshToken = Issue(refreshTokens);
        }

        public string RefreshToken { get; }

        public void Handle(HttpListenerContext context, string path)
        {
            var query = context.Request.QueryString;
            if (path == "/oauth20_authorize.srf")
            {
                // The client ID in the query isn't checked here, whereas the Live sign-in refuses
                // an app it doesn't know.
                context.Response.Redirect(query["redirect_uri"] + "?code=" + Issue(codes));
            }
            else if (path == "/oauth20_token.srf")
            {
                var grant = query["grant_type"];
                if (grant == "authorization_code" && codes.Remove(query["code"] ?? "") ||
                    grant == "refresh_token" && refreshTokens.Contains(query["refresh_token"] ?? ""))
                {
                    Program.ReplyJson(context, 200, new { access_token = Issue(accessTokens), refresh_token = Issue(refreshTokens), token_type = "bearer", expires_in = 3600 });
                }
                else
                {
                    Program.ReplyJson(context, 400, new { error = "invalid_grant", error_description = "The provided value for the input parameter is not valid." });
                }
            }
            else if (path == "/oauth20_desktop.srf")
            {
                Program.Reply(context, 200, "");
            }
            else if (!accessTokens.Contains(query["access_token"] ?? ""))
            {
                // An access token issued here stays good for the server's whole life, although the
                // reply says expires_in 3600; the Live service stops taking it after that many
                // seconds.
                Error(context, 401, "request_token_invalid", "The access token isn't valid.");
            }
            else
            {
                // Whole, so that an escaped "me%2Fskydrive" names the root too.
                Files(context, Uri.UnescapeDataString(path.Substring("/v5.0/".Length)).Split('/').ToList());
            }
        }

        private void Files(HttpListenerContext context, List<string> segments)
        {
            if (segments.Count >= 2 && segments[0] == "me" && segments[1] == "skydrive")
            {
                segments.RemoveAt(0);
                segments[0] = Root;
            }
            Item item;
            if (!items.TryGetValue(segments[0], out item))
            {
                Error(context, 404, "resource_not_found", "The resource '" + segments[0] + "' doesn't exist.");
                return;
            }

            var method = context.Request.HttpMethod;
            var action = segments.Count > 1 ? segments[1] : "";
            if (action == "" && method == "GET")
            {
                Program.ReplyJson(context, 200, item);
            }
            else if (action == "" && method == "POST")
            {
                var name = (string)JObject.Parse(Program.ReadBody(context))["name"];
                Program.ReplyJson(context, 201, Add("folder", name, item.id, null));
            }
            else if (action == "" && method == "MOVE")
            {
                var destination = (string)JObject.Parse(Program.ReadBody(context))["destination"];
                if (!items.ContainsKey(destination ?? ""))
                {
                    Error(context, 400, "request_body_invalid", "The destination isn't valid.");
                    return;
                }
                item.parent_id = destination;
                Program.ReplyJson(context, 200, item);
            }
            else if (action == "" && method == "DELETE")
            {
                Remove(item);
                Program.Reply(context, 204, "");
            }
            else if (action == "files" && method == "GET")
            {
                Program.ReplyJson(context, 200, new { data = Children(item.id) });
            }
            else if (action == "files" && method == "PUT" && segments.Count == 3)
            {
                if (Children(item.id).Any(child => child.name == segments[2]))
                {
                    Error(context, 400, "resource_already_exists", "The resource '" + segments[2] + "' already exists.");
                    return;
                }
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var file = Add("file", segments[2], item.id, body.ToArray());
                Program.ReplyJson(context, 201, new { file.id, source = baseAddress + "v5.0/" + file.id + "/content" });
            }
            else if (action == "content" && method == "GET" && item.content != null)
            {
                Program.Reply(context, 200, item.content, "application/octet-stream");
            }
            else if ((action == "shared_read_link" || action == "shared_edit_link") && method == "GET")
            {
                var page = action == "shared_read_link" ? "view" : "edit";
                Program.ReplyJson(context, 200, new { link = baseAddress + "redir.aspx?cid=" + Root + "&page=" + page + "&resid=" + item.id + "&parid=" + item.parent_id + "&authkey=" + Guid.NewGuid().ToString("N") });
            }
            else
            {
                Error(context, 400, "request_url_invalid", "The URL isn't valid.");
            }
        }

        private IEnumerable<Item> Children(string folderId)
        {
            return items.Values.Where(child => child.parent_id == folderId).ToList();
        }

        private Item Add(string type, string name, string parentId, byte[] content)
        {
            var item = new Item { id = type + "." + Guid.NewGuid().ToString("N"), name = name, type = type, parent_id = parentId, content = content };
            items[item.id] = item;
            return item;
        }

        private void Remove(Item item)
        {
            foreach (var child in Children(item.id))
            {
                Remove(child);
            }
            items.Remove(item.id);
        }

        private static string Issue(HashSet<string> issued)
        {
            var value = Guid.NewGuid().ToString("N");
            issued.Add(value);
            return value;
        }

        private static void Error(HttpListenerContext context, int status, string code, string message)
        {
            Program.ReplyJson(context, status, new { error = new { code, message } });
        }

        private class Item
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string parent_id { get; set; }
            [JsonIgnore]
            public byte[] content { get; set; }
        }
    }
}
