/*
 * Runs SharedLocations' SharePoint upload, download-and-remove and remove against the StubServer
 * site, whose "Docs" library of sites/team is the folder Library below StandIn.DataFolder, and
 * checks each result on disk. Each test names its file with a new Guid, so tests sharing the
 * folder never touch each other's files.
 */
using System;
using System.IO;
using Xunit;

namespace CyviRel.SharedLocations.Tests
{
    public class SharePointTests
    {
        private static readonly string Site = StandIn.Server.BaseAddress + "sites/team";
        private static readonly string Library = Path.Combine(StandIn.DataFolder, "sites", "team", "Docs");
        private readonly SharedLocations locations = new SharedLocations();
        private bool cancelled;

        public SharePointTests()
        {
            // xUnit builds a new instance for each test, so this runs before every one; without
            // the folder the site's "rootfolder" action finds no library and refuses the batch.
            Directory.CreateDirectory(Library);
        }

        [Fact]
        public void UploadStoresTheFileAndRefusesToOverwriteItUnasked()
        {
            var name = Guid.NewGuid() + ".txt";
            locations.UploadFileToSharePoint(StandIn.Temp("report"), Site, "Docs", name, false, false, "user", "secret", "domain", out cancelled, out var serverRelativeUrl);

            Assert.False(cancelled);
            Assert.Equal("/sites/team/Docs/" + name, serverRelativeUrl);
            Assert.Equal("report", File.ReadAllText(Path.Combine(Library, name)));
            // The file now exists and this call asks for no overwrite, so the site answers 412 and
            // the upload must throw; the next line checks that the first content survived.
            Assert.ThrowsAny<Exception>(() => locations.UploadFileToSharePoint(StandIn.Temp("other"), Site, "Docs", name, false, false, "user", "secret", "domain", out cancelled, out serverRelativeUrl));
            Assert.Equal("report", File.ReadAllText(Path.Combine(Library, name)));
        }

        [Fact]
        public void UploadToALibraryThatIsNotThereFails()
        {
            Assert.ThrowsAny<Exception>(() => locations.UploadFileToSharePoint(StandIn.Temp("report"), Site, "Missing", "a.txt", false, true, null, null, null, out cancelled, out _));
        }

        [Fact]
        public void DownloadAndRemoveReplacesTheLocalFileAndDeletesTheServerOne()
        {
            var name = Guid.NewGuid() + ".txt";
            File.WriteAllText(Path.Combine(Library, name), "server copy");
            // The local text (23 characters) is longer than the server's "server copy" (11), so
            // the check below also shows the local file was cut to the new length, not written
            // over from its start.
            var local = StandIn.Temp("a longer local content");

            locations.DownloadAndRemoveFileFromSharePoint(Site, "/sites/team/Docs/" + name, local, false, "user", "secret", "domain", out cancelled);

            Assert.False(cancelled);
            Assert.Equal("server copy", File.ReadAllText(local));
            Assert.False(File.Exists(Path.Combine(Library, name)));
        }

        [Fact]
        public void RemoveDeletesTheFile()
        {
            var name = Guid.NewGuid() + ".txt";
            File.WriteAllText(Path.Combine(Library, name), "server copy");

            locations.RemoveFileFromSharePoint(Site, "/sites/team/Docs/" + name, false, "user", "secret", "domain", out cancelled);

            Assert.False(cancelled);
            Assert.False(File.Exists(Path.Combine(Library, name)));
        }
    }
}
