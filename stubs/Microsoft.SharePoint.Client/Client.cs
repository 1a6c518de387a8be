// Stand-in for SharePoint's client library (Microsoft.SharePoint.Client), which no package registry
// here serves. It holds only what CyviRel.SharedLocations calls and speaks plain HTTP to the site at
// serverUrl (here the SharePoint stand-in in stubs/StubServer). As in the real client, Load,
// CheckOut and DeleteObject wait in the context until ExecuteQuery sends them to the site as one
// batch; SaveBinaryDirect and OpenBinaryDirect go straight to the file's URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Thrown when the site refuses a request, with the site's message.
    /// </summary>
    public class ServerException : Exception
    {
        public ServerException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class ClientContext : IDisposable
    {
        private readonly string url;
        private readonly List<KeyValuePair<object, Action<JToken>>> pending = new List<KeyValuePair<object, Action<JToken>>>();

        public ClientContext(string webFullUrl)
        {
            url = webFullUrl.TrimEnd('/');
            Web = new Web(this);
        }

        public ICredentials Credentials { get; set; }

        public Web Web { get; }

        public void Load(Web web)
        {
            Add(new { op = "web" }, null);
        }

        public void Load(Folder folder)
        {
            Add(new { op = "rootfolder", list = folder.ListTitle }, result => folder.ServerRelativeUrl = (string)result);
        }

        /// <summary>
        /// Sends every waiting action to the site in order, then hands each its result.
        /// </summary>
        public void ExecuteQuery()
        {
            var batch = new List<KeyValuePair<object, Action<JToken>>>(pending);
            pending.Clear();
            var request = CreateRequest("POST", url + "/_vti_bin/client.svc/ProcessQuery");
            request.ContentType = "application/json";
            var results = JArray.Parse(ReadText(Send(request, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(batch.ConvertAll(b => b.Key))))));
            for (int i = 0; i < batch.Count; i++)
            {
                batch[i].Value?.Invoke(results[i]);
            }
        }

        public void Dispose()
        {
        }

        internal void Add(object action, Action<JToken> done)
        {
            pending.Add(new KeyValuePair<object, Action<JToken>>(action, done));
        }

        internal HttpWebRequest CreateRequest(string method, string serverRelativeOrFullUrl)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(url), serverRelativeOrFullUrl));
            request.Method = method;
            request.Credentials = Credentials;
            return request;
        }

        /// <summary>
        /// Writes body, if any, and gives the response; a refusal becomes a ServerException.
        /// </summary>
        internal static HttpWebResponse Send(HttpWebRequest request, byte[] body)
        {
            try
            {
                if (body != null)
                {
                    request.ContentLength = body.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                throw new ServerException(ReadText((HttpWebResponse)e.Response), e);
            }
        }

        internal static string ReadText(HttpWebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }

    public class Web
    {
        private readonly ClientContext context;

        internal Web(ClientContext context)
        {
            this.context = context;
            Lists = new ListCollection();
        }

        public ListCollection Lists { get; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(context, serverRelativeUrl);
        }
    }

    public class ListCollection
    {
        public List GetByTitle(string title)
        {
            return new List(title);
        }
    }

    public class List
    {
        internal List(string title)
        {
            RootFolder = new Folder(title);
        }

        public Folder RootFolder { get; }
    }

    public class Folder
    {
        internal Folder(string listTitle)
        {
            ListTitle = listTitle;
        }

        internal string ListTitle { get; }

        public string ServerRelativeUrl { get; internal set; }
    }

    public class File
    {
        private readonly ClientContext context;
        private readonly string serverRelativeUrl;

        internal File(ClientContext context, string serverRelativeUrl)
        {
            this.context = context;
            this.serverRelativeUrl = serverRelativeUrl;
        }

        public void CheckOut()
        {
            context.Add(new { op = "checkout", url = serverRelativeUrl }, null);
        }

        public void DeleteObject()
        {
            context.Add(new { op = "delete", url = serverRelativeUrl }, null);
        }

        /// <summary>
        /// Stores the stream's content at serverRelativeUrl; without overwrite an existing file
        /// makes the site refuse it.
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            var request = context.CreateRequest("PUT", serverRelativeUrl);
            request.Headers["Overwrite"] = overwriteIfExists ? "T" : "F";
            var body = new MemoryStream();
            stream.CopyTo(body);
            ClientContext.Send(request, body.ToArray()).Close();
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            return new FileInformation(ClientContext.Send(context.CreateRequest("GET", serverRelativeUrl), null));
        }
    }

    public class FileInformation : IDisposable
    {
        private readonly HttpWebResponse response;

        internal FileInformation(HttpWebResponse response)
        {
            this.response = response;
            Stream = response.GetResponseStream();
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            response.Close();
        }
    }
}
