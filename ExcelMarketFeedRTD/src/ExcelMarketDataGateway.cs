/*
 * Owns one HttpClient that is shared by the update check and the stats reporter, and builds the
 * add-in configuration. StopStats acts only after StartStats has created a Stats instance.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace ExcelMarketFeedRTD
{
    class ExcelMarketDataGateway
    {
        private readonly HttpClient httpClient;
        private Stats stats;

        public ExcelMarketDataGateway()
        {
            httpClient = new HttpClient();
        }

        /// <summary>
        /// Get AddIn Configuration: config.json in ApplicationDataDir, where it exists, over the defaults.
        /// </summary>
        public AddInConfig LoadAddInConfig()
        {
            var config = AddInConfig.CreateDefault();
            var path = Path.Combine(config.ApplicationDataDir, "config.json");
            if (File.Exists(path))
                JsonConvert.PopulateObject(File.ReadAllText(path), config);
            return config;
        }

        /// <summary>
        /// Check if new add-in version is available
        /// </summary>
        /// <param name="downloadUrl">Download URL</param>
        public bool TryGetLatestAvailableVersion(AddInConfig config, out string downloadUrl)
        {
            var updateChecker = new UpdateChecker();
            return updateChecker.TryGetLatestAvailableVersion(httpClient, config, out downloadUrl);
        }

        public void StartStats(AddInConfig config)
        {
            // Keeps the instance in a field so that StopStats can later stop it.
            stats = new Stats(config, httpClient);
            stats.Start();
        }

        public void StopStats()
        {
            // Does nothing when StartStats was never called, because stats is still null.
            stats?.Stop();
        }
    }
}
