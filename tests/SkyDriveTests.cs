/*
 * Runs SharedLocations' SkyDrive upload, download-and-remove and remove against StubServer's Live
 * handler, each test in its own folder named "Shared " plus a Guid, so other tests' files in the
 * shared root stay out of its checks. Upload uses the server's seeded refresh token unless given
 * another and leaves the out values in fields, which Folders and Children check through the REST
 * API. The last two tests pass a token the server doesn't know, so the upload runs on a worker
 * task while Navigate completes the sign-in window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyviRel.SharedLocations.Tests
{
    public class SkyDriveTests
    {
        private readonly SharedLocations locations = new SharedLocations();
        private readonly string folder = "Shared " + Guid.NewGuid().ToString("N");
        private string link, fileId, refreshToken;
        private bool cancelled;

        private string Upload(string content, string name, bool forEditing = false, bool rename = true, string token = null)
        {
            locations.UploadFileToSkyDrive(IntPtr.Zero, token ?? StandIn.Server.Live.RefreshToken, StandIn.Temp(content), folder, name, forEditing, rename, out link, out fileId, out refreshToken, out cancelled);
            return fileId;
        }

        private JToken[] Folders()
        {
            return StandIn.Live("me/skydrive/files")["data"].Where(item => (string)item["name"] == folder).ToArray();
        }

        private JToken[] Children()
        {
            // Single() needs exactly one folder of this test's name, so repeated uploads must
            // reuse the folder made by the first.
            return StandIn.Live(Folders().Single()["id"] + "/files")["data"].ToArray();
        }

        [Fact]
        public void UploadMakesTheFolderOnceAndGivesAReadOrEditLink()
        {
            var read = Upload("first", "a.txt");
            var readLink = link;
            Assert.False(cancelled);
            // The server issues a new refresh token on every grant, so the out token must differ
            // from the seeded one and still be one the server accepts.
            Assert.NotEqual(StandIn.Server.Live.RefreshToken, refreshToken);
            Assert.NotNull(StandIn.AccessToken(refreshToken));
            var edit = Upload("second", "b.txt", forEditing: true);

            var id = (string)Folders().Single()["id"];
            Assert.Equal(new[] { id, id }, new[] { read, edit }.Select(file => (string)StandIn.Live(file)["parent_id"]));
            // The server's link is redir.aspx with cid and parid as well, so these patterns
            // require the library to reduce it to redir with only page, resid and authkey.
            Assert.Matches("^" + StandIn.Server.BaseAddress + @"redir\?page=view&resid=" + read + "&authkey=[^&]+$", readLink);
            Assert.Matches("^" + StandIn.Server.BaseAddress + @"redir\?page=edit&resid=" + edit + "&authkey=[^&]+$", link);
        }

        [Fact]
        public void ANameClashIsRenamedOnlyWhenAsked()
        {
            // Select is lazy, so the three uploads run while Assert.Equal walks names; the server
            // refuses a name already in the folder, so the second and third must come back as "a
            // (2).txt" and "a (3).txt".
            var names = new[] { "a.txt", "a.txt", "a.txt" }.Select(name => (string)StandIn.Live(Upload("x", name))["name"]);

            Assert.Equal(new[] { "a.txt", "a (2).txt", "a (3).txt" }, names);
            Assert.ThrowsAny<Exception>(() => Upload("x", "a.txt", rename: false));
        }

        [Fact]
        public void DownloadAndRemoveFillsTheLocalFileAndRemovesTheFile()
        {
            var id = Upload("server copy", "a.txt");
            var local = StandIn.Temp("a longer local content");

            locations.DownloadAndRemoveFileFromSkyDrive(IntPtr.Zero, StandIn.Server.Live.RefreshToken, id, local, out refreshToken, out cancelled);

            Assert.False(cancelled);
            Assert.Equal("server copy", File.ReadAllText(local));
            Assert.Empty(Children());
        }

        [Fact]
        public void AFailedDownloadPutsTheFileBack()
        {
            var id = Upload("server copy", "a.txt");

            Assert.ThrowsAny<Exception>(() => locations.DownloadAndRemoveFileFromSkyDrive(IntPtr.Zero, StandIn.Server.Live.RefreshToken, id, Path.Combine(StandIn.DataFolder, "missing", "a.txt"), out refreshToken, out cancelled));

            // The server gives every added item a new id, so the same id shows the file was kept
            // or moved back, not uploaded again.
            Assert.Equal(id, (string)Children().Single()["id"]);
        }

        [Fact]
        public void RemoveDeletesTheFile()
        {
            var id = Upload("server copy", "a.txt");

            locations.RemoveFileFromSkyDrive(IntPtr.Zero, StandIn.Server.Live.RefreshToken, id, out refreshToken, out cancelled);

            Assert.False(cancelled);
            Assert.Empty(Children());
        }

        [Fact]
        public async Task AnUnknownRefreshTokenSignsInThroughTheWindow()
        {
            // "unknown" isn't among the refresh tokens the server issued, so the token request
            // fails and the upload waits on the sign-in window; it runs on a worker so this thread
            // can drive that window.
            var upload = Task.Run(() => Upload("signed in", "a.txt", token: "unknown"));
            // The server's authorize page redirects at once to redirect_uri with a fresh code;
            // that redirect is what the window is told it reached.
            Navigate(authorizeUri => (string)StandIn.Get(authorizeUri));

            Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(30000)));
            Assert.False(cancelled);
            Assert.NotNull(StandIn.AccessToken(refreshToken));
            Assert.Equal("signed in", File.ReadAllText(Download(await upload)));
        }

        [Fact]
        public async Task RefusedConsentCancelsTheUpload()
        {
            var upload = Task.Run(() => Upload("not sent", "a.txt", token: ""));
            // An access_denied error on the desktop redirect page stands for the user refusing
            // consent; the upload must report cancelled and leave no folder behind.
            Navigate(authorizeUri => StandIn.Server.BaseAddress + "oauth20_desktop.srf?error=access_denied");

            Assert.Same(upload, await Task.WhenAny(upload, Task.Delay(30000)));
            Assert.True(cancelled);
            Assert.Empty(Folders());
        }

        private string Download(string id)
        {
            var local = StandIn.Temp("");
            locations.DownloadAndRemoveFileFromSkyDrive(IntPtr.Zero, StandIn.Server.Live.RefreshToken, id, local, out _, out _);
            return local;
        }

        /// <summary>
        /// Does what the browser engine, missing under Mono, would do: once the sign-in window is
        /// open, it raises the WebBrowser's Navigated event, on the window's thread, with the
        /// redirect that the user's visit to the authorize page ends on.
        /// </summary>
        private static void Navigate(Func<string, string> redirectFromAuthorizeUri)
        {
            var clock = Stopwatch.StartNew();
            AuthenticationForm form;
            // Invoke needs the form's window handle, so the loop waits for a form whose handle
            // exists, checking every 50 ms for up to 30 seconds.
            while ((form = Application.OpenForms.OfType<AuthenticationForm>().FirstOrDefault(f => f.IsHandleCreated)) == null)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 30, "The sign-in window did not open.");
                Thread.Sleep(50);
            }
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            var authorizeUri = string.Format((string)typeof(AuthenticationForm).GetField("uriTemplate", Private).GetValue(form), form.SkyDriveClientID);
            var redirect = new WebBrowserNavigatedEventArgs(new Uri(redirectFromAuthorizeUri(authorizeUri)));
            var browser = typeof(AuthenticationForm).GetField("webBrowser", Private).GetValue(form);
            // OnNavigated is protected, so reflection finds it, and Invoke runs it on the form's
            // thread.
            form.Invoke(new Action(() => typeof(WebBrowser).GetMethod("OnNavigated", Private).Invoke(browser, new object[] { redirect })));
        }
    }
}
