/*
 * Starts the stub server under mono at the configured ApiEndpoint once for the "Stub" collection,
 * gathers its standard output, and kills it when the collection ends. Tests observe the server
 * through Printed, which counts output lines containing a text, and WaitFor, which polls a
 * condition. The assembly attribute runs tests one at a time, so they never interleave on the
 * shared server state or on its output counts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopConnect.Tests
{
    /// <summary>Starts the stub server of stubs/ at the test App.config's ApiEndpoint and keeps its output.</summary>
    public class StubFixture : IDisposable
    {
        readonly Process process;
        readonly List<string> lines = new List<string>();

        public static string ApiEndpoint
        {
            get { return ConfigurationManager.AppSettings["ApiEndpoint"]; }
        }

        // tests/DesktopConnect.Tests/bin/{Configuration}/net48 -> stubs/StubServer/bin/{Configuration}/net48
        public static string BuildDirectory(string project)
        {
            // TrimEnd drops a trailing separator so Name is the last folder (net48) rather than
            // empty.
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            // Five Parent steps climb from net48 to the repository root; the configuration folder
            // name and framework folder name are then reused under the other project's bin.
            return Path.Combine(output.Parent.Parent.Parent.Parent.Parent.FullName, project, "bin", output.Parent.Name, output.Name);
        }

        public StubFixture()
        {
            process = Process.Start(new ProcessStartInfo("mono", "StubServer.exe " + ApiEndpoint + "/")
            {
                WorkingDirectory = BuildDirectory(Path.Combine("stubs", "StubServer")),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output arrives on another thread, hence the lock; e.Data is null at end of stream,
            // which Printed skips.
            process.OutputDataReceived += (s, e) => { lock (lines) { lines.Add(e.Data); } };
            process.BeginOutputReadLine();
            // Every test waits until the server has printed "listening on", for up to 20 seconds.
            Assert.True(WaitFor(() => Printed("listening on") > 0), "the stub server did not start");
        }

        public int Printed(string text)
        {
            lock (lines)
            {
                return lines.Count(l => l != null && l.Contains(text));
            }
        }

        /// <summary>
        /// Polls every 100 ms and returns false on timeout rather than throwing, so callers choose
        /// the assertion message; a condition already true returns at once.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    /// <summary>
    /// Binds the "Stub" name to StubFixture so all classes in the collection share one instance.
    /// </summary>
    [CollectionDefinition("Stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }
}
