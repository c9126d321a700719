/*
 * Updates an add-in by comparing the version in the local version.txt under the destination
 * directory with a remote version.txt. When the version numbers differ, it downloads the installer
 * named by the remote file into a fresh temp directory and runs it with "/S". A failed install is
 * retried every ten seconds until a time window runs out. The temp directory is deleted in a
 * finally block, so it is removed whether the update succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace ExcelMarketFeedRTDUpdater
{
    class Program
    {
        // Example of calling the app
        // ExcelMarketFeedRTDUpdater.exe https://<myblobstorage-url>/version.txt "%APPDATA%\Microsoft\AddIns\ExcelMarketFeed"

        static void Main(string[] args)
        {
            // With fewer than two arguments, this prints usage and waits for Enter, then returns
            // without touching the network.
            if (args.Length < 2)
            {
                Console.WriteLine(@"
Download excel installation files and update the add-in.
Usage
> ExcelMarketFeedRTDUpdater.exe [URL] [DESTINATION_DIRECTORY] [optional RETRY_FOR_MINUTES]

  where:
        [URL] - URL to version.txt file.
        [DESTINATION_DIRECTORY] - directory path to the add-in.
        [optional RETRY_FOR_MINUTES] - number of mintes to retry the update.
");
                Console.WriteLine("Press enter to continue...");
                Console.ReadLine();
                return;
            }

            string versionUrl = args[0];
            string dstDir = args[1];
            // The retry window defaults to ten minutes. A third argument replaces it in whole
            // minutes, and int.Parse throws on non-integer text before any download.
            TimeSpan retryFor = TimeSpan.FromMinutes(10);
            if (args.Length > 2)
                retryFor = TimeSpan.FromMinutes(int.Parse(args[2]));

            Console.WriteLine("Checking for updates...");
            Console.WriteLine("versionUrl: " + versionUrl);
            Console.WriteLine("dstDir: " + dstDir);
            Console.WriteLine($"retryFor: {retryFor}");

            // A missing or unparsable local file falls back to "v0", so any remote version other
            // than 0 triggers an install.
            VersionTxt installedVer = GetInstalledVersion(Path.Combine(dstDir,"version.txt"));
            VersionTxt latestVer = GetLatestVersion(versionUrl);
            Console.WriteLine($"retryFor: {retryFor}");
            Console.WriteLine("Installed version " + installedVer.Version +
                  ", the latest version " + latestVer.Version + ".");

            // Only equality is tested, so any difference in number leads to an install, including
            // a lower remote number.
            if (installedVer.VersionNumber == latestVer.VersionNumber)
            {
                Console.WriteLine("Installed version " + installedVer.Version +
                    " is the latests, nothing to update.");
                return;
            }

            Console.WriteLine("Downloading the latest add-in from " + latestVer.AddInUrl + "...");
            string tmpDirPath = CreateTempDir();
            Console.WriteLine("tmpDirPath: " + tmpDirPath);

            try
            {
                // The installer is downloaded once, outside the loop, and only running it is
                // retried.
                string tmpFile = DownloadTheFile(latestVer.AddInUrl, tmpDirPath);
                Console.WriteLine("Add-in downloaded to " + tmpFile + ", trying to update...");

                DateTime startedAt = DateTime.Now;
                int attempt = 0;
                // The deadline is checked before each attempt. With a 1-minute window, attempts
                // start about every 10 seconds plus installer run time until the minute has
                // passed. A 0-minute window makes no attempt at all.
                while (startedAt + retryFor > DateTime.Now)
                {
                    try
                    {
                        // The counter is incremented inside the interpolation, so the printed
                        // number and the final count agree.
                        Console.WriteLine($"Attempt #{attempt += 1}...");
                        RunInstaller(tmpFile);
                        Console.WriteLine("Update completed!");
                        return;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Failed to update add-in: " + e.ToString());
                    }

                    // The pause follows failed attempts only, because success returns.
                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }

                Console.WriteLine($"Update failed :( with {attempt} attemps.");
                throw new ApplicationException("Update failed :(");
            }
            finally
            {
                // This runs on the success return, on the final exception and on a download error,
                // so the downloaded installer is deleted each time.
                Directory.Delete(tmpDirPath, true);
            }
        }

        private static VersionTxt GetLatestVersion(string url)
        {
            using (WebClient client = new WebClient())
            {
                // The response bytes are decoded as UTF-8. Download errors here are not caught and
                // end the run before a temp directory exists.
                string rawVersion = System.Text.Encoding.UTF8.GetString(client.DownloadData(url));
                return VersionTxt.Parse(rawVersion);
            }
        }

        private static VersionTxt GetInstalledVersion(string filePath)
        {
            try
            {
                return VersionTxt.Parse(File.ReadAllText(filePath));
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot get installed version, going to use v0 as default: " + e.Message);
                return new VersionTxt() { Version = "v0", AddInUrl = "" };
            }
        }

        private static string DownloadTheFile(string url, string dirPath)
        {
            // The file name is the last segment of the URL path, so a query string is dropped. For
            // example, ".../download/v6/ExcelMarketFeed.exe" is saved as ExcelMarketFeed.exe.
            string uri = new Uri(url).LocalPath;
            string fileName = Path.GetFileName(uri);
            string dstFile = Path.Combine(dirPath, fileName);
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(url, dstFile);
            }

            return dstFile;
        }

        private static string CreateTempDir()
        {
            // GetTempFileName creates an empty file with a unique name and returns its full path,
            // which Combine keeps as is. The file is deleted so a directory can take that name.
            string tmpDirPath = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
            File.Delete(tmpDirPath);
            Directory.CreateDirectory(tmpDirPath);
            return tmpDirPath;
        }

        private static void RunInstaller(string installerPath)
        {
            using (Process process = new Process())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(installerPath);
                startInfo.Arguments = "/S";
                // With shell execute off, the installer path is started directly as an executable.
                startInfo.UseShellExecute = false;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
                // A non-zero exit code becomes an exception, which the retry loop in Main counts
                // as a failed attempt.
                if (process.ExitCode != 0)
                    throw new ApplicationException("Installer exited with code " + process.ExitCode + ".");
            }
        }

        private static void ExtractZip(string zipPath, string extractPath)
        {
            ZipFile.ExtractToDirectory(zipPath, extractPath);
        }

        /// <summary>
        /// Extracts the zip into its own temp directory and copies only its top-level files into
        /// dstDir, overwriting files of the same name. It returns how many were copied. The temp
        /// directory is removed even if a copy throws.
        /// </summary>
        private static int CopyOverwriteFiles(string zipPath, string dstDir)
        {
            string tmp = CreateTempDir();
            ExtractZip(zipPath, tmp);
            int copiedFileCount = 0;
            try
            {
                foreach (string file in Directory.GetFiles(tmp))
                {
                    File.Copy(file, Path.Combine(dstDir, Path.GetFileName(file)), true);
                    copiedFileCount++;
                }
            }
            finally
            {
                Directory.Delete(tmp, true);
            }

            return copiedFileCount;
        }

        /// <summary>
        /// Two-line text file that contains version of the add-in and the URL from which
        /// the installation file can be download. Note that the installation file is NOT
        /// part of the version.txt. It must be downloaded separatelty.
        ///     v6
        ///     https://github.com/user/project/releases/download/v6/ExcelMarketFeed.exe
        /// </summary>
        private class VersionTxt
        {
            public string Version { get; set; }
            /// <summary>
            /// Leading 'v' characters are stripped, so "v6" gives 6. Text such as "6.1" throws
            /// FormatException.
            /// </summary>
            public int VersionNumber { get => int.Parse(Version.TrimStart(new char[] { 'v' })); }
            public string AddInUrl { get; set; }

            public static VersionTxt Parse(string rawVersion)
            {
                // Splitting on '\n' and trimming handles "\r\n" endings. Text with no newline
                // throws IndexOutOfRangeException, and lines after the second are ignored.
                var lines = rawVersion.Split('\n');
                return new VersionTxt()
                {
                    Version = lines[0].Trim(),
                    AddInUrl = lines[1].Trim()
                };
            }

            public override string ToString()
            {
                // Rebuilds the two-line form without a trailing newline.
                return Version + "\n" + AddInUrl;
            }
        }
    }
}
