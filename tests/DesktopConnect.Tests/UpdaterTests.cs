/*
 * Runs DesktopConnect.Updater.exe under mono in a temporary folder holding a copy of the updater,
 * DotNetZip.dll and a DesktopConnect.exe whose text is "old build", then checks its output and the
 * files left behind. One test downloads the update zip from the stub, one gives a missing URL, and
 * one serves a local zip with a corrupted entry. Dispose removes the folder and any zip written
 * beside it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Xunit;

namespace DesktopConnect.Tests
{
    [Collection("Stub")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance, and xUnit builds one instance per test, so runs never share a
        /// folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));

        public UpdaterTests()
        {
            Directory.CreateDirectory(folder);
            foreach (var name in new[] { "DesktopConnect.Updater.exe", "DotNetZip.dll" })
            {
                System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            }
            System.IO.File.WriteAllText(Path.Combine(folder, "DesktopConnect.exe"), "old build");
        }

        string RunUpdater(string url)
        {
            var start = new ProcessStartInfo("mono", "DesktopConnect.Updater.exe " + url)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono ignore case and backslash differences in file paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Reading the output to its end before waiting keeps a full pipe from stalling the
                // process; the wait is capped at 60 seconds.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            // File.Delete does nothing when the zip was never written.
            System.IO.File.Delete(folder + ".zip");
        }

        [Fact]
        public void UpdaterReplacesTheFilesAndStartsTheApp()
        {
            var url = new API.Service.Version(ApiTests.SignIn("alice", "alice-pass")).Get().url;

            var output = RunUpdater(url);
            Assert.Contains("DesktopConnect started from " + folder, output);
            // The downloaded archive is kept under Updates in the app folder.
            Assert.True(System.IO.File.Exists(Path.Combine(folder, "Updates", "DesktopConnect_Update.zip")));
            Assert.NotEqual("old build", System.IO.File.ReadAllText(Path.Combine(folder, "DesktopConnect.exe")));
        }

        [Fact]
        public void UpdaterStopsBeforeUnzippingWhenTheDownloadFails()
        {
            // A missing file gives a 404, which must be printed while DesktopConnect.exe stays the
            // old build.
            var output = RunUpdater(StubFixture.ApiEndpoint + "/updates/missing.zip");
            Assert.Contains("404", output);
            Assert.DoesNotContain("DesktopConnect started", output);
            Assert.Equal("old build", System.IO.File.ReadAllText(Path.Combine(folder, "DesktopConnect.exe")));
        }

        [Fact]
        public void UpdaterDoesNotStartTheAppWhenAnEntryFailsToExtract()
        {
            // The stand-in app, then an entry whose stored bytes no longer match their checksum.
            var zip = new MemoryStream();
            using (var update = new ZipFile())
            {
                // No compression, so the entry's text is stored as plain bytes that the search
                // below can find.
                update.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
                // The empty directory path puts DesktopConnect.exe at the root of the archive.
                update.AddFile(Path.Combine(StubFixture.BuildDirectory(Path.Combine("stubs", "DesktopConnect")), "DesktopConnect.exe"), "");
                update.AddEntry("notes.txt", "update notes");
                update.Save(zip);
            }
            var bytes = zip.ToArray();
            // Finds the first offset where 12 ASCII bytes read "update notes" and flips its lowest
            // bit, so the stored data no longer matches the entry's checksum.
            bytes[Enumerable.Range(0, bytes.Length).First(i => Encoding.ASCII.GetString(bytes, i, 12) == "update notes")] ^= 1;
            System.IO.File.WriteAllBytes(folder + ".zip", bytes);

            // A file URI, so the updater reads the local zip instead of the stub.
            var output = RunUpdater(new Uri(folder + ".zip").AbsoluteUri);
            Assert.Contains("Error", output);
            Assert.DoesNotContain("DesktopConnect started", output);
        }
    }
}
