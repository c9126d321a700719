/*
 * Decides whether a newer add-in is available by comparing the version number read from a local
 * version file with one parsed from a downloaded version text. A missing or unreadable local file
 * counts as v0, so any published version above zero reports an update. A failed download or parse
 * is not caught here and reaches the caller.
 */
namespace ExcelMarketFeedRTD
{
    using ExcelMarketFeedLib.Utils;
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using Newtonsoft.Json.Linq;
    using Serilog;


    internal class UpdateChecker
    {
        private readonly ILogger Logger = Log.ForContext<UpdateChecker>();
        public UpdateChecker()
        {
        }

        public bool TryGetLatestAvailableVersion(HttpClient httpClient, AddInConfig config, out string downloadUrl)
        {
            Logger.Information("Going to check the latest version from {url}.", config.VersionTxtUrl);
            
            downloadUrl = string.Empty;

            var installedVersion = GetInstalledVersion(config.VersionTxtPath);
            var latestVersion = GetLatestVersion(httpClient, config.VersionTxtUrl);

            Logger.Information("Installed version v{installedVersion} at {path}, latest available is v{latestVersion} at {url}.", installedVersion.VersionNumber, config.VersionTxtPath, latestVersion.VersionNumber, latestVersion.AddInUrl);
            // An equal or older remote version reports no update and leaves downloadUrl empty;
            // otherwise the install URL comes from the config, not from the downloaded text.
            if (installedVersion.VersionNumber >= latestVersion.VersionNumber)
                return false;
            downloadUrl = config.AddInInstallUrl;
            return true;
        }

        public VersionTxt GetInstalledVersion(string filePath)
        {
            try
            {
                return VersionTxt.Parse(File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot get installed version, going to use v0 as default: " + ex.Message);
                return new VersionTxt() { Version = "v0", AddInUrl = "" };
            }
        }

        private VersionTxt GetLatestVersion(HttpClient httpClient, string url)
        {
            var responseText = HttpUtils.GetString(httpClient, url, out var statusCode);
            return VersionTxt.Parse(responseText);
        }
    }
}
