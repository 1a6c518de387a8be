/*
 * Declares the COM contract a native caller uses to move files to and from SharePoint and SkyDrive
 * and to shorten links. SharePoint members take a server URL, a current-user flag and an explicit
 * user name, password and domain. SkyDrive members take a parent window handle and a refresh
 * token, and return an updated token. Each file operation reports cancellation through an out
 * flag.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.SharePoint.Client;
using SP = Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace CyviRel.SharedLocations
{
    /// <summary>
    /// IUnknown-only binding exposes members through the vtable in declaration order, so reordering
    /// or inserting members breaks compiled COM clients. The fixed Guid keeps the interface
    /// identity stable.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("80A7ED1C-61CE-547F-80FB-D804BBE63EF9")]
    [ComVisible(true)]
    public interface ISharedLocations
    {
        void UploadFileToSharePoint(string srcFilePath, string serverUrl, string documentLibrary, string dstDocumentRelativeUrl,
            bool overwriteIfExists,
            bool useCurrentUserCredentials,
            string userName,
            string password,
            string domain,
            out bool cancelled,
            out string serverRelativeUrl);
        void DownloadAndRemoveFileFromSharePoint(string serverUrl, string srcDocumentRelativeUrl, string dstFilePath,
            bool useCurrentUserCredentials,
            string userName,
            string password,
            string domain,
            out bool cancelled);
        void RemoveFileFromSharePoint(string serverUrl, string srcDocumentRelativeUrl,
            bool useCurrentUserCredentials,
            string userName,
            string password,
            string domain,
            out bool cancelled);
        /// <summary>
        /// The parent window handle is an IntPtr so a native caller can pass its window across COM.
        /// </summary>
        void UploadFileToSkyDrive(
            IntPtr parentHwnd,
            string refreshToken,
            string srcFilePath,
            string dstFolderName,
            string dstFileName,
            bool forEditing,
            bool automaticallyChangeNameIfAlreadyExists,
            out string link,
            out string fileId,
            out string updatedRefreshToken,
            out bool cancelled);
        void DownloadAndRemoveFileFromSkyDrive(
            IntPtr parentHwnd,
            string refreshToken,
            string fileId,
            string dstFilePath,
            out string updatedRefreshToken,
            out bool cancelled);
        void RemoveFileFromSkyDrive(
            IntPtr parentHwnd,
            string refreshToken,
            string fileId,
            out string updatedRefreshToken,
            out bool cancelled);
        /// <summary>
        /// Unlike the file members, this takes no credentials, reports no cancellation and returns
        /// its result directly.
        /// </summary>
        string ShortenLink(string originalLink);
    }
}
