/*
 * Wraps the SkyDrive REST API used by SharedLocations: token renewal, interactive sign-in, folder
 * lookup and creation, upload with a shared link, download and delete. Every call goes through the
 * untyped MakeRequest, which sends the body and turns a failed response into an exception built
 * from its error body. The generic MakeRequest and MakeDownloadRequest add JSON parsing or a file
 * copy on top of it. Addresses come from environment variables with fixed defaults, and each API
 * URL carries the access token as a query parameter. Interactive sign-in runs AuthenticationForm
 * on its own STA thread and waits for it to finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace CyviRel.SharedLocations
{
	class SkyDriveAPI
	{
		private const string SkyDriveClientID = "YOUR_CLIENT_ID";

		// The Live addresses, each from its environment variable where set.
		internal static string LoginUrl { get { return Setting("SKYDRIVE_LOGIN_URL", "https://login.live.com"); } }
		internal static string ApiUrl { get { return Setting("SKYDRIVE_API_URL", "https://apis.live.net/v5.0"); } }

		/// <summary>
		/// Returns the variable's value whenever it is set, even when empty; only an unset variable
		/// falls back to defaultValue.
		/// </summary>
		internal static string Setting(string name, string defaultValue)
		{
			return Environment.GetEnvironmentVariable(name) ?? defaultValue;
		}

		/// <summary>
		/// The member names reach the API only through GetLinkTypeIdentifier, which maps each one
		/// to a link path segment.
		/// </summary>
		public enum LinkType
		{
			read,
			edit,
		}

		#region API
		/// <summary>
		/// Blocks the calling thread until the sign-in dialog closes. The form runs on a new
		/// single-threaded-apartment thread, which the WebBrowser control requires, and its results
		/// come back through the shared parameters object, read only after Join returns. Both
		/// outputs are null if the dialog closes without tokens.
		/// </summary>
		public string AuthenticateUser(IntPtr parentHwnd, out string refreshToken)
		{
			var thread = new Thread(AuthenticationThread);
			thread.SetApartmentState(ApartmentState.STA);
			var parameters = new AuthenticationThreadParams(parentHwnd, SkyDriveClientID);
			thread.Start(parameters);
			thread.Join();
			refreshToken = parameters.RefreshToken;
			return parameters.AccessToken;
		}

		/// <summary>
		/// Exchanges a refresh token for a fresh access and refresh token pair. Any failure is
		/// swallowed, including a network error, an error reply or a reply missing either token.
		/// The method then returns false with the original refresh token and a null access token,
		/// so callers can fall back to interactive sign-in.
		/// </summary>
		public bool AccessTokenFromRefreshToken(string refreshToken, out string accessToken, out string updatedRefreshToken)
		{
			try
			{
				var request = string.Format(
					LoginUrl + "/oauth20_token.srf?client_id={0}&redirect_uri=" + LoginUrl + "/oauth20_desktop.srf&grant_type=refresh_token&refresh_token={1}",
					Uri.EscapeDataString(SkyDriveClientID),
					Uri.EscapeDataString(refreshToken));

				SkyDriveRefreshTokenResponse response = null;
				MakeRequest("GET", null, request, null, out response);

				if (!string.IsNullOrEmpty(response.refresh_token) && !string.IsNullOrEmpty(response.access_token))
				{
					updatedRefreshToken = response.refresh_token;
					accessToken = response.access_token;
					return true;
				}
			}
			catch { }

			updatedRefreshToken = refreshToken;
			accessToken = null;
			return false;
		}

		/// <summary>
		/// Searches the direct children of the SkyDrive root for an item of type folder whose name
		/// compares equal to dstFolderName. If none is found, it creates that folder and calls
		/// itself again to repeat the search and upload. It returns the shared link and sets fileId
		/// from the upload.
		/// </summary>
		public string UploadFile(string srcFilePath, string dstFolderName, string dstFilename, string accessToken, LinkType linkType, bool automaticallyChangeNameIfAlreadyExists, out string fileId)
		{
			fileId = null;

			// Search for our folder
			var getMeDirectChildrenUri = string.Format(
				ApiUrl + "/me/skydrive/files?access_token={0}",
				Uri.EscapeDataString(accessToken));
			SkyDriveFolderList skyDriveFolderList = null;
			MakeRequest("GET", null, getMeDirectChildrenUri, null, out skyDriveFolderList);

			foreach (var skyDriveFileOrFolder in skyDriveFolderList.data)
			{
				// We already have our folder. 
				if (skyDriveFileOrFolder.name.CompareTo(dstFolderName) == 0 && skyDriveFileOrFolder.type == "folder")
				{
					// Loops until an upload succeeds. With renaming allowed, each
					// resource_already_exists error moves to the next name, so report.docx becomes
					// report (2).docx and then report (3).docx. Any other error, or that error
					// without renaming, is rethrown.
					while (true)
					{
						try
						{
							return UploadFileToFolder(srcFilePath, skyDriveFileOrFolder.id, dstFilename, accessToken, linkType, out fileId);
						}
						catch(SkyDriveException skyDriveException)
						{
							if ((skyDriveException.ErrorObject.error.code == "resource_already_exists" &&
								automaticallyChangeNameIfAlreadyExists))
							{
								dstFilename = GetFileNameWithNextSuffix(dstFilename);
							}
							else
							{
								throw skyDriveException;
							}
						}
					}
				}
			}

			// Not found - create a new folder
			CreateNewFolder("me/skydrive", dstFolderName, accessToken);

			return UploadFile(srcFilePath, dstFolderName, dstFilename, accessToken, linkType, automaticallyChangeNameIfAlreadyExists, out fileId);
		}

		/// <summary>
		/// Adds or advances a numeric suffix before the extension: notes.txt becomes notes (2).txt
		/// and notes (2).txt becomes notes (3).txt. Only a space and a bracketed number at the very
		/// end of the base name counts as a suffix, and a number too large for an int makes
		/// int.Parse throw.
		/// </summary>
		private static string GetFileNameWithNextSuffix(string filename)
		{
			var newFilename = System.IO.Path.GetFileNameWithoutExtension(filename);

			var suffix = 2;

			var regIsAlreadyWithSuffix =
				Regex.Match(
					newFilename,
					@" \(\d+\)\z",
					RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

			if (regIsAlreadyWithSuffix.Success)
			{
				// The inner match takes the digits from a suffix such as " (7)", giving 8 as the
				// next number. Cutting at the match index drops the old suffix before the new one
				// is added.
				suffix = int.Parse(Regex.Match(regIsAlreadyWithSuffix.Value, @"\d+").Value) + 1;
				newFilename = newFilename.Substring(0, regIsAlreadyWithSuffix.Index);
			}

			newFilename = string.Format("{0} ({1})", newFilename, suffix);

			newFilename += System.IO.Path.GetExtension(filename);

			return newFilename;
		}

		/// <summary>
		/// The upload sends overwrite=false, so a name clash fails instead of replacing a file. The
		/// method then asks for a shared link of the requested kind on the new file id.
		/// </summary>
		private static string UploadFileToFolder(string srcFilePath, string folderId, string dstFilename, string accessToken, LinkType linkType, out string fileId)
		{
			// Upload the file. 
			var dstFilenameEscaped = Uri.EscapeDataString(dstFilename);
			var uploadUri = string.Format(
				ApiUrl + "/{0}/files/{1}?access_token={2}&overwrite=false",
				Uri.EscapeDataString(folderId),
				dstFilenameEscaped,
				Uri.EscapeDataString(accessToken));

			using (var outStream = new FileStream(srcFilePath, FileMode.Open, FileAccess.Read))
			{
				SkyDriveUploadResponse uploadResponse = null;
				// The raw file bytes form the PUT body; MakeRequest sets ContentLength from the
				// stream's remaining length.
				MakeRequest("PUT", null, uploadUri, outStream, out uploadResponse);

				fileId = uploadResponse.id;

				// Create a link for the uploaded file.
				var getLinkUri = string.Format(
					ApiUrl + "/{0}/{1}?access_token={2}",
					Uri.EscapeDataString(uploadResponse.id),
					Uri.EscapeDataString(GetLinkTypeIdentifier(linkType)),
					Uri.EscapeDataString(accessToken));
				SkyDriveLink skyDriveLink = null;
				MakeRequest("GET", null, getLinkUri, null, out skyDriveLink);

                var link = skyDriveLink.link;
                // Only a link containing all three parts is rewritten. For example,
                // .../redir.aspx?cid=A&page=view&resid=B&parid=C&x=y becomes
                // .../redir?page=view&resid=B&x=y after the three replacements.
                if (link.IndexOf("/redir.aspx?") != -1 &&
                link.IndexOf("?cid=") != -1 &&
                link.IndexOf("&parid=") != -1)
                {
                    link = Regex.Replace(link, @"\/redir\.aspx\?", "/redir?");
                    link = Regex.Replace(link, @"\?cid\=[^\&]+\&", "?");
                    link = Regex.Replace(link, @"\&parid\=[^\&]+\&", "&");
                }

                return link;
			}
		}

		/// <summary>
		/// Returns the path segment requested after the file id; a value outside the two members
		/// throws ArgumentException.
		/// </summary>
		private static string GetLinkTypeIdentifier(LinkType linkType)
		{
			if (linkType == LinkType.read)
			{
				return "shared_read_link";
			}
			else if (linkType == LinkType.edit)
			{
				return "shared_edit_link";
			}
			else
			{
				throw new ArgumentException("linkType");
			}
		}

		/// <summary>
		/// Moves the file into a new temporary folder under its own parent, downloads it from
		/// there, then deletes it. restoreSource is true only between a successful move and a
		/// successful delete, so a failure in that window moves the file back. A temporary folder
		/// that was created is then deleted, whether or not the download worked. Errors during this
		/// cleanup are swallowed, while the original exception still propagates.
		/// </summary>
		public void DownloadAndRemoveFile(string fileId, string dstFilePath, string accessToken)
		{
			SkyDriveFileOrFolder tempFolder = null;
			SkyDriveNoResult dummyResult = null;

			SkyDriveFileOrFolder fileInfo = null;

            bool restoreSource = false;

			try
			{
				// Get information about the file
				var getFileInfoUri = string.Format(
					ApiUrl + "/{0}?access_token={1}",
					Uri.EscapeDataString(fileId),
					Uri.EscapeDataString(accessToken));
				MakeRequest("GET", null, getFileInfoUri, null, out fileInfo);

				// Appending the current tick count gives each call's temporary folder a different
				// name.
				var folderName = "Download Folder " + DateTime.Now.Ticks.ToString();

				// Create a temporary folder
				tempFolder = CreateNewFolder(fileInfo.parent_id, folderName, accessToken);

				// Move the file to a temporary location.
				var tempDestination = JsonConvert.SerializeObject(new SkyDriveDestination(tempFolder.id));
				using (var tempDestinationStream = new MemoryStream(Encoding.UTF8.GetBytes(tempDestination)))
				{
					var moveFileUri = string.Format(
						ApiUrl + "/{0}?access_token={1}",
						Uri.EscapeDataString(fileId),
						Uri.EscapeDataString(accessToken));
					// MOVE is a custom verb whose JSON body names the destination folder id.
					// restoreSource is set only after the move returns, so a failed move causes no
					// move back.
					MakeRequest("MOVE", "application/json", moveFileUri, tempDestinationStream, out dummyResult);
                    restoreSource = true;
				}

				// If we are still here, we are now done and the file is in the temp folder. Download the file. 
				var downloadFileUri = string.Format(
					ApiUrl + "/{0}/content?access_token={1}",
					Uri.EscapeDataString(fileId),
					Uri.EscapeDataString(accessToken));
				// The download writes with FileMode.Truncate, so dstFilePath must already exist
				// locally.
				MakeDownloadRequest("GET", null, downloadFileUri, null, dstFilePath);

				// Remove the file
				this.RemoveFile(fileId, accessToken);

                // Mark as not to do restore
                restoreSource = false;
			}
			finally
			{
				// Move file back into its original folder if an error occured.
				if (restoreSource)
				{
					try
					{
						// parent_id was read before the move, so it still names the folder the
						// file came from.
						var tempDestination = JsonConvert.SerializeObject(new SkyDriveDestination(fileInfo.parent_id));

						using (var tempDestinationStream = new MemoryStream(Encoding.UTF8.GetBytes(tempDestination)))
						{
							var moveFileBackUri = string.Format(
									ApiUrl + "/{0}?access_token={1}",
									Uri.EscapeDataString(fileId),
									Uri.EscapeDataString(accessToken));
							MakeRequest("MOVE", "application/json", moveFileBackUri, tempDestinationStream, out dummyResult);
						}
					}
					catch
					{
					}
				}

				// Remove the temporary folder.
				if (tempFolder != null)
				{
					try
					{
						var deleteFolderUri = string.Format(
								ApiUrl + "/{0}?access_token={1}",
								Uri.EscapeDataString(tempFolder.id),
								Uri.EscapeDataString(accessToken));
						// This runs after the move-back attempt, so a restored file is no longer
						// inside the folder being deleted.
						MakeRequest("DELETE", null, deleteFolderUri, null, out dummyResult);
					}
					catch
					{
					}
				}
			}
		}

		public void RemoveFile(string fileId, string accessToken)
		{
			// Delete the file.
			var deleteUri = string.Format(
				ApiUrl + "/{0}?access_token={1}",
				Uri.EscapeDataString(fileId),
				Uri.EscapeDataString(accessToken));
			SkyDriveNoResult skyDriveNoResult = null;
			// Passing SkyDriveNoResult tells MakeRequest not to read the response body.
			MakeRequest("DELETE", null, deleteUri, null, out skyDriveNoResult);
		}

		/// <summary>
		/// parentId may be a path such as me/skydrive or a folder id. The name travels as a JSON
		/// body, and the parsed reply supplies the new folder's id.
		/// </summary>
		private SkyDriveFileOrFolder CreateNewFolder(string parentId, string name, string accessToken)
		{
			// Create a new folder.
			var newFolderUri = string.Format(
				ApiUrl + "/{0}?access_token={1}",
				Uri.EscapeDataString(parentId),
				Uri.EscapeDataString(accessToken));
			var newFolderData = JsonConvert.SerializeObject(new SkyDriveName(name));

			SkyDriveFileOrFolder skydriveFileOrFolder = null;
			using (var newFolderDataStream = new MemoryStream(Encoding.UTF8.GetBytes(newFolderData)))
			{
				MakeRequest("POST", "application/json", newFolderUri, newFolderDataStream, out skydriveFileOrFolder);
			}

			return skydriveFileOrFolder;
		}

		#endregion API

		#region Request making
		/// <summary>
		/// Sends the request through the untyped overload and fills result from the JSON body. For
		/// SkyDriveNoResult the body is not read and an empty instance is returned instead. The
		/// response is closed in every case, and JSON that deserializes to null leaves result null.
		/// </summary>
		internal static void MakeRequest<ResultType>(string verb, string contentType, string uri, Stream body, out ResultType result) where ResultType : class, new()
		{
			result = default(ResultType);

			HttpWebResponse httpWebResponse = MakeRequest(verb, contentType, uri, body);

			try
			{
				if (typeof(ResultType) == typeof(SkyDriveNoResult))
				{
					result = new ResultType();
				}
				else
				{
					var text = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
					result = JsonConvert.DeserializeObject<ResultType>(text);
				}
			}
			finally
			{
				if (httpWebResponse != null)
				{
					httpWebResponse.Close();
				}
			}
		}

		/// <summary>
		/// Copies the response body into dstFilePath in 4096-byte chunks. FileMode.Truncate keeps
		/// the file's identity but replaces its whole content, and a missing file throws.
		/// </summary>
		internal static void MakeDownloadRequest(string verb, string contentType, string uri, Stream body, string dstFilePath)
		{
			HttpWebResponse httpWebResponse = MakeRequest(verb, contentType, uri, body);

			try
			{
				byte[] buffer = new byte[4096];
				var read = 0;
				using (var responseStream = httpWebResponse.GetResponseStream())
				{
					using (var fileStream = new FileStream(dstFilePath, FileMode.Truncate, FileAccess.Write))
					{
						while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
						{
							fileStream.Write(buffer, 0, read);
						}
						fileStream.Close();
					}

					responseStream.Close();
				}
			}
			finally
			{
				if (httpWebResponse != null)
				{
					httpWebResponse.Close();
				}
			}
		}

		/// <summary>
		/// Returns the open response, which the caller must close. A WebException is turned into
		/// another exception. Its error body is read first as SkyDriveError, giving
		/// SkyDriveException, then as OAuthError, giving an ApplicationException of the form
		/// "error: description". Failing both, the WebException's own message is wrapped.
		/// </summary>
		internal static HttpWebResponse MakeRequest(string verb, string contentType, string uri, Stream body)
		{
            // Unlike the static constructor, this tests the Tls12 bit itself, so Tls12 is added
            // even when only Tls13 is set. SystemDefault is left alone. The check runs before
            // every request because the setting is process-wide.
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault &&
                (ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) == 0)
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }

            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
			request.Method = verb;

			if (contentType != null)
			{
				request.ContentType = contentType;
			}

			if (body != null)
			{
				// Only bytes from the current position onward are sent: a 10,000-byte stream at
				// position 0 gives 10000. The stream must support Length and Position.
				request.ContentLength = body.Length - body.Position;
				byte[] buffer = new byte[4096];
				var read = 0;
				using (Stream requestStream = request.GetRequestStream())
				{
					while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
					{
						requestStream.Write(buffer, 0, read);
					}
					requestStream.Close();
				}
			}

			HttpWebResponse httpWebResponse = null;
			try
			{
				httpWebResponse = request.GetResponse() as HttpWebResponse;
			}
			catch (System.Net.WebException webException)
			{
				string responseString = "";

				// A failure with no HTTP response, such as a refused connection, leaves
				// responseString empty.
				httpWebResponse = webException.Response as HttpWebResponse;
				if (httpWebResponse != null)
				{
					responseString = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
					httpWebResponse.Close();
				}

				SkyDriveError skyDriveError = null;
				try
				{
					skyDriveError = JsonConvert.DeserializeObject<SkyDriveError>(responseString);
				}
				catch { }

				if (skyDriveError != null)
				{
					throw new SkyDriveException(skyDriveError, webException);
				}

				OAuthError oauthError = null;
				try
				{
					oauthError = JsonConvert.DeserializeObject<OAuthError>(responseString);
				}
				catch { }

				if (oauthError != null)
				{
					throw new ApplicationException(oauthError.error + ": " + oauthError.error_description, webException);
				}

				throw new ApplicationException(webException.Message, webException);
			}

			return httpWebResponse;
		}

		#endregion Request making

		#region Authentication
		/// <summary>
		/// Runs on the STA thread started by AuthenticateUser. The caller's raw window handle is
		/// wrapped in a NativeWindow so it can own the modal dialog, and ReleaseHandle in finally
		/// detaches the wrapper without destroying the caller's window. Tokens are copied into the
		/// shared parameters object only after ShowDialog returns.
		/// </summary>
		private void AuthenticationThread(object obj)
		{
			AuthenticationForm authenticationForm = new AuthenticationForm();
			var parameters = obj as AuthenticationThreadParams;
			NativeWindow window = null;
			try
			{
				window = GetWindowFromHwnd(parameters.ParentHwnd);
				authenticationForm.StartPosition = FormStartPosition.CenterParent;
				authenticationForm.SkyDriveClientID = parameters.SkyDriveClientID;
				authenticationForm.ShowDialog(window);
				parameters.RefreshToken = authenticationForm.RefreshToken;
				parameters.AccessToken = authenticationForm.AccessToken;
			}
			finally
			{
				if (window != null)
				{
					window.ReleaseHandle();
				}
			}
		}

		/// <summary>
		/// Carries the inputs and results between AuthenticateUser and the sign-in thread; the
		/// outputs are read only after Join returns.
		/// </summary>
		private class AuthenticationThreadParams
		{
			public AuthenticationThreadParams(IntPtr parentHwnd, string skyDriveClientID)
			{
				this.ParentHwnd = parentHwnd;
				this.AccessToken = null;
				this.RefreshToken = null;
				this.SkyDriveClientID = skyDriveClientID;
			}

			public IntPtr ParentHwnd { get; set; }
			public string RefreshToken { get; set; }
			public string AccessToken { get; set; }
			public string SkyDriveClientID { get; set; }
		}

		private NativeWindow GetWindowFromHwnd(IntPtr handle)
		{
			var window = new NativeWindow();
			window.AssignHandle(handle);
			return window;
		}
		#endregion Authentication

		#region Local classes
		/// <summary>
		/// Keeps the parsed error object so UploadFile can test its code; the exception message
		/// comes from error.message.
		/// </summary>
		private class SkyDriveException : Exception
		{
			public SkyDriveError ErrorObject;

			public SkyDriveException(SkyDriveError container, Exception inner) : base(container.error.message, inner)
			{
				ErrorObject = container;
			}
		}

		/// <summary>
		/// A marker type: passing it to the generic MakeRequest skips reading the response body.
		/// </summary>
		private class SkyDriveNoResult
		{
		}

		private class SkyDriveRefreshTokenResponse
		{
			public string access_token { get; set; }
			public string refresh_token { get; set; }
		}

		private class SkyDriveLink
		{
			public string link { get; set; }
		}

		public class OAuthError
		{
			public string error { get; set; }
			public string error_description { get; set; }
		}

		public class SkyDriveError
		{
			public SkyDriveErrorDetails error { get; set; }
		}

		public class SkyDriveErrorDetails
		{
			public string code { get; set; }
			public string message { get; set; }
		}

		private class SkyDriveUploadResponse
		{
			public string id { get; set; }
			public string source { get; set; }
		}

		private class SkyDriveFolderList
		{
			public List<SkyDriveFileOrFolder> data { get; set; }
		}

		/// <summary>
		/// Property names match the JSON keys, so JsonConvert fills them without attributes;
		/// UploadFile uses id, name and type, and DownloadAndRemoveFile uses parent_id.
		/// </summary>
		private class SkyDriveFileOrFolder
		{
			public string id { get; set; }
			public string name { get; set; }
			public string description { get; set; }
			public string parent_id { get; set; }
			public string upload_location { get; set; }
			public int count { get; set; }
			public string link { get; set; }
			public string type { get; set; }
			public DateTime created_time { get; set; }
			public DateTime updated_time { get; set; }
		}

		/// <summary>
		/// Serialized as the JSON body of a MOVE request, with destination holding the target
		/// folder id.
		/// </summary>
		private class SkyDriveDestination
		{
			public SkyDriveDestination()
			{
			}

			public SkyDriveDestination(string destination_)
			{
				this.destination = destination_;
			}

			public string destination { get; set; }
		}

		/// <summary>
		/// Serialized as the JSON body that CreateNewFolder posts, with name holding the new
		/// folder's name.
		/// </summary>
		private class SkyDriveName
		{
			public SkyDriveName()
			{
			}

			public SkyDriveName(string name_)
			{
				this.name = name_;
			}

			public string name { get; set; }
		}
		#endregion Local classes
	}
}
