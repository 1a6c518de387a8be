/*
 * Shortens a link by sending it, URL-escaped, in a GET to the shortener address. That address
 * comes from the SHORTENER_URL environment variable or its default, and the request also carries
 * fixed username and key parameters. The method returns the url field inside the JSON reply's data
 * object.
 */
using System;
using System.Security;
using System.IO.Compression;

namespace CyviRel.SharedLocations
{
	public partial class SharedLocations : ISharedLocations
	{
		/// <summary>
		/// Shortens a link.
		/// </summary>
		public string ShortenLink(string originalLink)
		{

			string uri = string.Format(
				SkyDriveAPI.Setting("SHORTENER_URL", "https://shortener.example/v1/shorten") + "?username={0}&apikey={1}&longurl={2}",
				Uri.EscapeDataString("m-files"),
				Uri.EscapeDataString("YOUR_API_KEY"),
				Uri.EscapeDataString(originalLink));

            ShortenedLink response = null;
			SkyDriveAPI.MakeRequest(
				"GET", null, uri, null, out response);

            return response.data.url;
        }

        private class ShortenedLink
        {
			public Data data { get; set; }

            public class Data
            {
                public string url { get; set; }
            }
        }
    }
}
