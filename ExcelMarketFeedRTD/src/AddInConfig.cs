/*
 * Holds the add-in's settings and the parsed contents of a two-line version file. CreateDefault
 * fills fixed defaults, places the data folder under the user's roaming ApplicationData, and puts
 * version.txt beside the YahooFacade assembly. It then asks UpdateChecker to read the installed
 * version from that path.
 */
using System;
using System.IO;
using ExcelMarketFeedLib.Yahoo;

namespace ExcelMarketFeedRTD
{
    internal class VersionTxt
    {
        public string Version { get; set; }
        /// <summary>
        /// Strips every leading 'v' and parses the rest on each access, so "v12" gives 12, while
        /// "v1.2" throws FormatException.
        /// </summary>
        public int VersionNumber => int.Parse(Version.TrimStart('v'));
        public string AddInUrl { get; set; }

        public static VersionTxt Parse(string rawVersion)
        {
            // Splits on '\n' only, and Trim then drops the '\r' left by CRLF files; text with no
            // newline makes lines[1] throw IndexOutOfRangeException.
            var lines = rawVersion.Split('\n');
            return new VersionTxt
            {
                Version = lines[0].Trim(),
                AddInUrl = lines[1].Trim()
            };
        }

        public override string ToString()
        {
            // Writes the same version-then-URL layout that Parse reads, so the two round-trip.
            return Version + "\n" + AddInUrl;
        }
    }

    internal class AddInConfig
    {
        /// <summary>
        /// The Application Data directory where the add-in related files are stored.
        /// </summary>
        public string ApplicationDataDir { get; set; }
        public string VersionTxtPath { get; set; }
        public string VersionTxtUrl { get; set; }
        public string AddInInstallUrl { get; set; }

        /// <summary>
        /// Computed on every read, so it follows any later change to ApplicationDataDir.
        /// </summary>
        public string LogsDir => Path.Combine(ApplicationDataDir, "logs");
        public int StocksLimit { get; set; }
        public int OptionsLimit { get; set; }
        public TimeSpan UpdatesInterval { get; set; }
        public TimeSpan StatsUpdateInterval { get; set; }
        public string StatsUpdateUrl { get; set; }
        public VersionTxt InstalledVersion { get; set; }

        public static AddInConfig CreateDefault()
        {
            var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ExcelMarketFeedRTD");
            var config = new AddInConfig
            {
                ApplicationDataDir = appDataDir,
                VersionTxtPath = Path.Combine(Path.GetDirectoryName(YahooFacade.AssemblyPath), "version.txt"),
                VersionTxtUrl = "https://addin-updates.example/addins/version.txt",
                AddInInstallUrl = "https://addin-updates.example/",
                StocksLimit = 200,
                OptionsLimit = 2000,
                UpdatesInterval = TimeSpan.FromSeconds(30),
                StatsUpdateInterval = TimeSpan.FromMinutes(1),
                StatsUpdateUrl = "https://addin-updates.example/submit-stats/",
            };
            // Assigned after the initializer because the lookup needs VersionTxtPath to be set
            // first.
            config.InstalledVersion = new UpdateChecker().GetInstalledVersion(config.VersionTxtPath);

            return config;
        }
    }
}
