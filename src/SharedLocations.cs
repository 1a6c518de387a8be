/*
 * Exposes, through COM, file transfers to two kinds of shared location: a SharePoint document
 * library reached with the SharePoint client object model, and SkyDrive reached through
 * SkyDriveAPI. Each method sets its cancelled out parameter to true first and clears it only after
 * the work finishes, so an exception or an abandoned sign-in leaves it true. The SharePoint
 * methods each open their own ClientContext, using either the process's default credentials or an
 * explicit user, password and domain. The SkyDrive methods first try to renew an access token from
 * the caller's refresh token, fall back to an interactive sign-in, and return the newest refresh
 * token for the caller to keep.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.SharePoint.Client;
using FileAccess = System.IO.FileAccess;
using System.IO.Compression;

namespace CyviRel.SharedLocations
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[Guid("53FE50ED-6164-5BA2-BFB4-B39A699F857F")]
    public partial class SharedLocations : ISharedLocations
	{
		// Enable TLS 1.2 when only older protocols are configured.
		static SharedLocations()
		{
			// SystemDefault is left for the OS to choose. The flags compare as numbers:
			// Tls12 is 3072, so Ssl3|Tls (240) is below it and gains Tls12, while a value holding
			// only Tls13 is not below it and is left as is.
			if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault && ServicePointManager.SecurityProtocol < SecurityProtocolType.Tls12)
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			}
		}

        // Upload File to Sharepoint 
		public void UploadFileToSharePoint(string srcFilePath, string serverUrl, string documentLibrary, string dstDocumentRelativeUrl, bool overwriteIfExists, bool useCurrentUserCredentials, string userName, string password, string domain, out bool cancelled, out string serverRelativeUrl)
		{
            cancelled = true;
            String serverRelativeUrlValue;
            using (var context = new ClientContext(serverUrl))
            {
                if (useCurrentUserCredentials)
                {
                    context.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    context.Credentials = new NetworkCredential(userName, password, domain);
                }

                Microsoft.SharePoint.Client.Web web = context.Web;
                // Load only queues the request and ExecuteQuery sends it, so the first round trip
                // to the site happens here, and a rejected address or credential throws before any
                // file is opened.
                context.Load(web);
                context.ExecuteQuery();
                // GetByTitle finds the library by its display title. RootFolder must be loaded and
                // executed before its ServerRelativeUrl can be read below.
                Microsoft.SharePoint.Client.List lib = web.Lists.GetByTitle(documentLibrary);
                context.Load(lib.RootFolder);
                context.ExecuteQuery();

                using (var fileStream = new FileStream(srcFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // The relative path is appended to the library root as given: a root of
                    // /sites/team/Docs and a path of reports/q1.docx give
                    // /sites/team/Docs/reports/q1.docx.
                    serverRelativeUrlValue = $"{lib.RootFolder.ServerRelativeUrl}/{dstDocumentRelativeUrl}";

					// SaveBinaryDirect streams the local file straight to that URL;
					// overwriteIfExists decides whether a file already at the URL may be replaced.
					Microsoft.SharePoint.Client.File.SaveBinaryDirect(context, serverRelativeUrlValue, fileStream, overwriteIfExists);
					fileStream.Close();
                }

                cancelled = false;
                // The URL is assigned only on success; if anything above throws, the out parameter
                // is left unassigned for the caller.
                serverRelativeUrl = serverRelativeUrlValue;
            }
        }

        // Download File from Sharepoint and delete it
		public void DownloadAndRemoveFileFromSharePoint(string serverUrl, string srcDocumentRelativeUrl, string dstFilePath, bool useCurrentUserCredentials, string userName, string password, string domain, out bool cancelled)
		{
            cancelled = true;
            using (var context = new ClientContext(serverUrl))
            {
                if (useCurrentUserCredentials)
                {
                    context.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    context.Credentials = new NetworkCredential(userName, password, domain);
                }
                // The file is checked out before its content is copied; the check-out request is
                // sent by the second ExecuteQuery.
                var file = context.Web.GetFileByServerRelativeUrl(srcDocumentRelativeUrl);
                context.ExecuteQuery();
                file.CheckOut();
                
                context.ExecuteQuery();
                using (var webFile = Microsoft.SharePoint.Client.File.OpenBinaryDirect(context, srcDocumentRelativeUrl))
                {
                    // FileMode.Truncate needs dstFilePath to exist already and empties it. A
                    // missing local file makes this constructor throw before anything on the
                    // server is deleted.
                    using (var stream = new FileStream(dstFilePath, FileMode.Truncate))
                    {
                        byte[] buffer = new byte[4096];
                        int read = 0;
                        while ((read = webFile.Stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, read);
                        }
                        stream.Close();
                    }

                    webFile.Stream.Close();
                }

                // Deletion is queued only after the local copy is fully written, so a failed
                // download leaves the file on the server, still checked out.
                file.DeleteObject();
                context.ExecuteQuery();
            }

            cancelled = false;
        }

        // Delete File from Sharepoint
		public void RemoveFileFromSharePoint(string serverUrl, string documentRelativeUrl, bool useCurrentUserCredentials, string userName, string password, string domain, out bool cancelled)
		{
            cancelled = true;
            using (var context = new ClientContext(serverUrl))
            {
                if (useCurrentUserCredentials)
                {
                    context.Credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    context.Credentials = new NetworkCredential(userName, password, domain);
                }

                var file = context.Web.GetFileByServerRelativeUrl(documentRelativeUrl);
                context.ExecuteQuery();
                file.DeleteObject();
                context.ExecuteQuery();
            }

            cancelled = false;
        }

        // Upload a new file to SkyDrive
		public void UploadFileToSkyDrive(IntPtr parentHwnd, string refreshToken, string srcFilePath, string dstFolderName, string dstFileName, bool forEditing, bool automaticallyChangeNameIfAlreadyExists, out string link, out string fileId, out string updatedRefreshToken, out bool cancelled)
		{
			link = null;
			fileId = null;
			updatedRefreshToken = null;
			cancelled = true;
			var api = new SkyDriveAPI();
			string accessToken = null;
			// If the refresh token is empty or cannot be exchanged, the sign-in dialog is shown
			// over parentHwnd, and updatedRefreshToken takes whatever that dialog returns,
			// possibly null.
			if (string.IsNullOrEmpty(refreshToken) || !api.AccessTokenFromRefreshToken(refreshToken, out accessToken, out updatedRefreshToken))
			{
				accessToken = api.AuthenticateUser(parentHwnd, out updatedRefreshToken);
			}

            // A null or empty access token means sign-in produced none: nothing is uploaded, link
            // and fileId stay null and cancelled stays true.
            if (!string.IsNullOrEmpty(accessToken))
            {
                // forEditing chooses an edit link over a read-only one. The name flag lets a
                // clashing upload retry under names such as report (2).docx.
                link = api.UploadFile(srcFilePath, dstFolderName, dstFileName, accessToken, forEditing ? SkyDriveAPI.LinkType.edit : SkyDriveAPI.LinkType.read, automaticallyChangeNameIfAlreadyExists, out fileId);
                cancelled = false;
            }
		}

        // Download a file from Skydrive and remove it
		public void DownloadAndRemoveFileFromSkyDrive(IntPtr parentHwnd, string refreshToken, string fileId, string dstFilePath, out string updatedRefreshToken, out bool cancelled)
		{
			updatedRefreshToken = null;
			cancelled = true;
			var api = new SkyDriveAPI();
			string accessToken = null;
			if (string.IsNullOrEmpty(refreshToken) || !api.AccessTokenFromRefreshToken(refreshToken, out accessToken, out updatedRefreshToken))
			{
				accessToken = api.AuthenticateUser(parentHwnd, out updatedRefreshToken);
			}

			if (!string.IsNullOrEmpty(accessToken))
			{
				// Errors from the temporary move, download or delete propagate to the caller, with
				// cancelled still true.
				api.DownloadAndRemoveFile(fileId, dstFilePath, accessToken);
				cancelled = false;
			}
		}

        // Remove a file from SkyDrive
		public void RemoveFileFromSkyDrive(IntPtr parentHwnd, string refreshToken, string fileId, out string updatedRefreshToken, out bool cancelled)
		{
			updatedRefreshToken = null;
			cancelled = true;
			var api = new SkyDriveAPI();
			string accessToken = null;
			if (string.IsNullOrEmpty(refreshToken) || !api.AccessTokenFromRefreshToken(refreshToken, out accessToken, out updatedRefreshToken))
			{
				accessToken = api.AuthenticateUser(parentHwnd, out updatedRefreshToken);
			}

			if (!string.IsNullOrEmpty(accessToken))
			{
				// A failed delete throws out of this method, leaving cancelled true.
				api.RemoveFile(fileId, accessToken);
				cancelled = false;
			}
		}
	}
}
