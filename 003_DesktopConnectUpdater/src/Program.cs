/*
 * Downloads an update package from a URL given on the command line, unpacks it into the working
 * directory and then starts DesktopConnect.exe from there. UpdaterArgs turns the positional
 * arguments into a URL, a save path and an update folder, and fills any gaps with defaults. Main
 * runs the download, a pause and then the extraction, in that order. If the download or the
 * extraction returns false, it stops before the launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Ionic.Zip;


namespace DesktopConnect.Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            // Arguments are positional: URL, save path, then update folder. Any argument left out
            // keeps its default.
            var updaterArgs = new UpdaterArgs(args);

            //Download the ZIP file
            if (!DownloadUpdateFile(updaterArgs))
            {
                return;
            }

            //Wait for 3 seconds
            System.Threading.Thread.Sleep(3000);

            //UnZIP the Update files
            if (!UnzipFiles(updaterArgs))
            {
                return;
            }

            //Open DesktopConnect.exe
            Process.Start(Directory.GetCurrentDirectory() + "\\DesktopConnect.exe");

        }

        /// <summary>
        /// The update folder is created first so DownloadFile has somewhere to write. Any download
        /// exception is printed and turned into false instead of being thrown.
        /// </summary>
        static bool DownloadUpdateFile(UpdaterArgs args)
        {
            if (!Directory.Exists(args.UpdateDirectory))
            {
                Directory.CreateDirectory(args.UpdateDirectory);
            }
            WebClient client = new WebClient();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; // use this line to enable TLS 1.0, 1.1, 1.2
            try
            {
                client.DownloadFile(args.DownloadURL, args.SavePath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
            return true;
        }


        static bool UnzipFiles(UpdaterArgs updaterArgs)
        {
            // Only a .zip path is extracted, in any letter case because of ToLower. An .exe or any
            // other extension is left as downloaded and still counts as success.
            switch (Path.GetExtension(updaterArgs.SavePath).ToLower())
            {
                case ".zip":
                    return IonicUnzipFiles(updaterArgs);
                case ".exe":
                    break;
            }
            return true;
        }

        private static bool IonicUnzipFiles(UpdaterArgs updaterArgs)
        {
            using (ZipFile zip = ZipFile.Read(updaterArgs.SavePath))
            {
                try
                {
                    // Existing files are deleted before each entry is extracted
                    // to the current working directory. An entry whose path
                    // leads out of that directory is skipped.
                    foreach (ZipEntry e in zip)
                    {
                        // For example, with working directory C:\App, the entry "bin/app.dll"
                        // resolves to C:\App\bin\app.dll and is kept, while "../x.dll" resolves to
                        // C:\x.dll and is skipped.
                        if (!Path.GetFullPath(e.FileName.Replace('\\', '/')).StartsWith(updaterArgs.TargetDirectory + Path.DirectorySeparatorChar))
                        {
                            continue;
                        }
                        // File.Exists resolves the entry name against the working directory, which
                        // is the same place Extract writes to.
                        if (File.Exists(e.FileName))
                        {
                            File.Delete(e.FileName);
                        }
                        e.Extract();
                    }
                }
                catch (Exception ex1)
                {
                    // An error on one entry stops the loop. Entries that were already extracted
                    // stay in place.
                    Console.WriteLine("Error " + ex1.Message);
                    return false;
                }
            }
            return true;
        }
    }

    public class UpdaterArgs
    {
        public UpdaterArgs(string[] args)
        {

            // With null args every property keeps its initializer: SavePath stays null and
            // TargetDirectory keeps its default instead of the working directory.
            if (args == null)
            {
                return;
            }
            if (args.Length > 0)
            {
                this.DownloadURL = args[0];
            }

            if (args.Length > 1)
            {
                this.SavePath = args[1];
            }
            if (args.Length > 2)
            {
                this.UpdateDirectory = args[2];
            }

            if (String.IsNullOrEmpty(this.SavePath))
            {
                this.SavePath = this.UpdateDirectory + "\\" + GetFilenameFromURL();
            }

            // Taken from the working directory so that the entry check in IonicUnzipFiles compares
            // against where Extract writes.
            this.TargetDirectory = Environment.CurrentDirectory;

        }

        string GetFilenameFromURL()
        {
            if (string.IsNullOrEmpty(this.DownloadURL))
            {
                return "";
            }
            var array = this.DownloadURL.Split('/');
            // Returns the text after the last slash, or the whole URL if it has no slash. A URL
            // ending in '/' gives an empty name.
            return array[array.Length - 1];
        }
        public string SavePath { get; set; }
        public string DownloadURL { get; set; } = "http://localhost/MileNexUpdates/Bravonor_DesktopConnect_Update.zip";

        public string UpdateDirectory { get; set; } = "Updates";
        public string TargetDirectory { get; set; } = "Testing";

    }
}
