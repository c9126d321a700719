/*
 * Sets up one shared environment for the test classes in the AddIn collection. It picks a free
 * loopback port and starts the market server on it, serving from a temporary www folder. It then
 * writes a config.json into the add-in's app-data folder and opens the add-in with AutoOpen, so
 * the add-in reads that config at start. Tests query the server through Get and Quote, change
 * served files through Publish, poll worksheet functions through Cell, and run the project's
 * executables through Run and RunUntil.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ExcelMarketFeedRTD;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ExcelMarketFeed.Tests
{
    /// <summary>
    /// The stand-in server on a free port, and the add-in loaded against it, as Excel loads it, with a stored
    /// config that points it at the server.
    /// </summary>
    public class AddInFixture
    {
        /// <summary>
        /// A fresh directory for each fixture instance, so runs never share logs, config or served
        /// files; everything the fixture writes lives under it.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "emf-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;

        public AddInFixture()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped at once so the
            // server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}";
            MarketServer.Program.Start(port, Www);
            // Announcing v1 means the update check finds nothing newer until a test publishes v2.
            Publish("version.txt", $"v1\n{Url}/ExcelMarketFeed.exe");

            // Both variables are set before config.json is written and before AutoOpen, since
            // XDG_CONFIG_HOME decides where AppDataDir lies and the add-in's quote requests go to
            // EMF_YAHOO_URL.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("EMF_YAHOO_URL", Url);
            Directory.CreateDirectory(AppDataDir);
            // One-second intervals let the update and stats jobs run well within the tests'
            // 20-second polls; StocksLimit 20 is the limit the Excel test fills.
            File.WriteAllText(Path.Combine(AppDataDir, "config.json"), new JObject
            {
                ["VersionTxtUrl"] = Url + "/version.txt", ["AddInInstallUrl"] = Url + "/ExcelMarketFeed.exe",
                ["StatsUpdateUrl"] = Url + "/submit-stats/", ["UpdatesInterval"] = "00:00:01", ["StatsUpdateInterval"] = "00:00:01",
                ["StocksLimit"] = 20
            }.ToString());
            // Opening the add-in last means its jobs start with the config and server above
            // already in place.
            new ExcelMarketFeedAddIn().AutoOpen();
        }

        public string Www => Path.Combine(Dir, "www");
        public string AppDataDir => Path.Combine(Dir, "config", "ExcelMarketFeedRTD");

        public void Publish(string path, string text) => File.WriteAllText(Path.Combine(Www, path), text);

        public JToken Get(string path) => JToken.Parse(new WebClient().DownloadString(Url + path));

        /// <summary>
        /// Escaping the symbol keeps symbols such as ^GSPC intact in the query string; the first
        /// entry of the result array is returned.
        /// </summary>
        public JObject Quote(string symbol) => (JObject)Get("/v7/finance/quote?symbols=" + Uri.EscapeDataString(symbol))["quoteResponse"]["result"][0];

        /// <summary>
        /// The cell's value once ready (by default neither #N/A nor #LOADING...), else after 20 s.
        /// </summary>
        public static object Cell(Func<object> formula, Func<object, bool> ready = null)
        {
            // By default a cell is ready once it shows neither placeholder; callers pass their own
            // test when they wait for a value to change.
            ready ??= v => !"#N/A".Equals(v) && !"#LOADING...".Equals(v);
            var value = formula();
            // Polls every 100 ms; after 20 s the last value is returned anyway, so the assertion
            // reports it instead of the loop hanging.
            for (var end = DateTime.UtcNow.AddSeconds(20); !ready(value) && DateTime.UtcNow < end; value = formula())
                Thread.Sleep(100);
            return value;
        }

        public static string Run(string program, params string[] args) => RunUntil(null, program, args);

        /// <summary>
        /// Runs one of the project's programs under Mono, stdin closed, until it ends or prints a line that starts
        /// with stopAt, and returns what it printed.
        /// </summary>
        public static string RunUntil(string stopAt, string program, params string[] args)
        {
            // Each argument is quoted with inner quotes escaped, so a formula such as
            // =EMF.YF.Price("AAPL") reaches the program as one argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", args.Prepend(program).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            };
            using var process = Process.Start(start);
            // With stdin closed, a program that reads input sees end of input instead of blocking.
            process.StandardInput.Close();
            var output = new StringBuilder();
            for (var line = process.StandardOutput.ReadLine(); line != null; line = process.StandardOutput.ReadLine())
            {
                output.AppendLine(line);
                if (stopAt != null && line.StartsWith(stopAt))
                {
                    // Killing the process once stopAt appears ends programs that would keep
                    // running; the output read so far is still returned.
                    process.Kill();
                    break;
                }
            }
            process.WaitForExit();
            return output.ToString();
        }
    }

    /// <summary>
    /// Every class marked [Collection("AddIn")] shares one AddInFixture, so the server and add-in
    /// are set up once and those tests do not run in parallel.
    /// </summary>
    [CollectionDefinition("AddIn")]
    public class AddInCollection : ICollectionFixture<AddInFixture>
    {
    }
}
