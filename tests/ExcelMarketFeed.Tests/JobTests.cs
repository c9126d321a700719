/*
 * Drives each job of the add-in end to end. Worksheet functions are called directly, as Excel
 * would call them, and polled with Cell until they leave their loading state. Their values are
 * then compared with what the server returns for the same request. Two tests run the project's
 * executables, the Excel host and the updater, and check what they print.
 */
using System.Reflection;
using ExcelMarketFeedLib.Yahoo;
using ExcelMarketFeedRTD;
using Newtonsoft.Json.Linq;
using Xunit;
using static ExcelMarketFeed.Tests.AddInFixture;
using static ExcelMarketFeedRTD.ExcelMarketFeedAddIn;

namespace ExcelMarketFeed.Tests
{
    /// <summary>
    /// One test a job, through the add-in's worksheet functions as Excel calls them.
    /// </summary>
    [Collection("AddIn")]
    public class JobTests
    {
        private readonly AddInFixture _addIn;

        public JobTests(AddInFixture addIn)
        {
            _addIn = addIn;
        }

        [Fact]
        public void AutoOpenSetsUpLoggingAndAppliesTheStoredUpdateInterval()
        {
            // AutoOpen must have created exactly one log file; FileShare.ReadWrite lets the test
            // read it while the add-in may still hold it open for writing.
            var log = Directory.GetFiles(Path.Combine(_addIn.AppDataDir, "logs")).Single();
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("Session", reader.ReadToEnd());
            // YahooService is a non-public static property, so reflection reads it to check that
            // the stored interval of one second reached the facade's config.
            var service = (YahooFinanceService)typeof(ExcelMarketFeedAddIn).GetProperty("YahooService", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(TimeSpan.FromSeconds(1), service.Facade.Config.UpdateInterval);
        }

        [Fact]
        public void QuoteFieldsEqualTheServersQuoteAndFollowItsChanges()
        {
            // Pairs each worksheet function with the field of the server's quote that it should
            // show.
            var fields = new (Func<string, object> Function, string Field)[]
            {
                (YahooPrice, "regularMarketPrice"), (YahooChange, "regularMarketChange"), (YahooChangePercent, "regularMarketChangePercent"),
                (YahooPrevClose, "regularMarketPreviousClose"), (YahooOpen, "regularMarketOpen"), (YahooBid, "bid"), (YahooBidSize, "bidSize"),
                (YahooAsk, "ask"), (YahooAskSize, "askSize"), (YahooVolume, "regularMarketVolume"), (YahooLow, "regularMarketDayLow"),
                (YahooHigh, "regularMarketDayHigh"), (YahooAverageDailyVolume10Day, "averageDailyVolume10Day"),
                (YahooAverageDailyVolume3Month, "averageDailyVolume3Month"), (YahooMarketCap, "marketCap")
            };
            var quote = _addIn.Quote("AAPL");
            foreach (var (function, field) in fields)
                Assert.Equal((decimal)quote[field], Convert.ToDecimal(Cell(() => function("AAPL"))));

            Assert.Equal(69.34m, Cell(() => YahooPrice("KO")));
            var data = Path.Combine(_addIn.Www, "quotes.json");
            // Editing quotes.json changes what the server answers; the custom ready test then
            // waits until the cell no longer shows 69.34, that is, until an update has fetched
            // 70.02.
            File.WriteAllText(data, File.ReadAllText(data).Replace("69.34", "70.02"));
            Assert.Equal(70.02m, Cell(() => YahooPrice("KO"), v => !69.34m.Equals(v)));
        }

        [Fact]
        public void ExDividendDateIsTheEpochFieldAsADate()
        {
            // dividendDate is in Unix seconds; the worksheet function is expected to return it as
            // a UTC DateTime.
            var expected = DateTimeOffset.FromUnixTimeSeconds((long)_addIn.Quote("MSFT")["dividendDate"]).UtcDateTime;
            Assert.Equal(expected, Cell(() => YahooExDividendDate("MSFT")));
        }

        [Fact]
        public void ContractDetailsComeFromTheOptionSymbol()
        {
            // The symbol splits into root AAPL, expiry 261218 read as yyMMdd, type P, and strike
            // 00152500 in thousandths, which is 152.5.
            Assert.Equal(new DateTime(2026, 12, 18), Cell(() => YahooExpiry("AAPL261218P00152500")));
            Assert.Equal("AAPL", Cell(() => YahooRoot("AAPL261218P00152500")));
            Assert.Equal(152.5m, Cell(() => YahooStrike("AAPL261218P00152500")));
            Assert.Equal("Put", Cell(() => YahooOptionType("AAPL261218P00152500")));
        }

        [Fact]
        public void OptionLookupFindsTheContractOneStrikeAboveTheSpotAtTheSecondExpiry()
        {
            // expirationDates[1] is the second expiry, matching expiry index 1 below; with spot
            // 478.2 and strike index 1, the expected strike is 485, written in thousandths as
            // 00485000.
            var expiry = DateTimeOffset.FromUnixTimeSeconds((long)_addIn.Get("/v7/finance/options/MSFT")["optionChain"]["result"][0]["expirationDates"][1]);
            Assert.Equal($"MSFT{expiry:yyMMdd}C00485000", Cell(() => YahooOptionLookup("MSFT", 1, 478.2m, 1, "call")));
        }

        [Fact]
        public void ServerStatsShowTheMonitorAndTheSession()
        {
            // An early call with an unknown field; its result is checked only on the last line,
            // after the known fields have loaded.
            YahooStats("nosuchfield");
            Assert.Equal((string)_addIn.Quote("^GSPC")["marketState"], Cell(() => YahooStats("marketstate")));
            // MarketDate is compared with today's UTC date.
            Assert.Equal(DateTime.UtcNow.Date, Cell(() => YahooStats("MarketDate")));
            Assert.Equal(typeof(YahooFacade).Assembly.GetName().Version.ToString(), Cell(() => YahooStats("version")));
            Assert.IsType<Guid>(Cell(() => YahooStats("sessionid")));
            Assert.IsType<DateTime>(Cell(() => YahooStats("lastupdatetime")));
            Assert.Equal("#N/A", YahooStats("nosuchfield"));
        }

        [Fact]
        public void HistoryEqualsTheServersChartNewestFirst()
        {
            // An early request for a symbol the server lacks; the end of the test expects it to
            // have settled to #N/A.
            YahooHistoricClose("NOPE", 1);
            var chart = _addIn.Get("/v8/finance/chart/AAPL?range=1y&interval=1d")["chart"]["result"][0];
            // Index 1 means one day back from the newest, which in the chart's oldest-first arrays
            // is the second-to-last entry; with 252 timestamps, day is 250.
            var day = chart["timestamp"].Count() - 2;
            var bars = chart["indicators"]["quote"][0];
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds((long)chart["timestamp"][day]).UtcDateTime.Date, Cell(() => YahooHistoricTradingDate("AAPL", 1)));
            Assert.Equal((decimal)bars["open"][day], Cell(() => YahooHistoricOpen("AAPL", 1)));
            Assert.Equal((decimal)bars["close"][day], Cell(() => YahooHistoricClose("AAPL", 1)));
            Assert.Equal((decimal)chart["indicators"]["adjclose"][0]["adjclose"][day], Cell(() => YahooHistoricAdjustedClose("AAPL", 1)));
            Assert.Equal((decimal)bars["high"][day], Cell(() => YahooHistoricHigh("AAPL", 1)));
            Assert.Equal((decimal)bars["low"][day], Cell(() => YahooHistoricLow("AAPL", 1)));
            Assert.Equal((long)bars["volume"][day], Cell(() => YahooHistoricVolume("AAPL", 1)));
            Assert.Equal("#N/A", YahooHistoricClose("NOPE", 1));
        }

        [Fact]
        public void InExcelOneStockPastTheStoredLimitShowsLimitAndSpecialInputsAreEchoed()
        {
            // Twenty distinct symbols, S0 to S19, fill the stored StocksLimit of 20, so AAPL as
            // the 21st should be the only cell that shows #LIMIT!.
            var formulas = Enumerable.Range(0, 20).Select(i => $"=EMF.YF.Price(\"S{i}\")").Append("=EMF.YF.Price(\"AAPL\")");
            // The arguments are --seconds 20, then the 21 price formulas in A1 to A21, then a Root
            // formula with an empty symbol, which lands in A22.
            var output = Run("Excel.exe", formulas.Prepend("20").Prepend("--seconds").Append("=EMF.YF.Root(\"\")").ToArray());
            // The host may print several lines for one cell; grouping by the cell name and keeping
            // the last line gives each cell's final value.
            var cells = output.Split('\n').Where(l => l.StartsWith("A")).GroupBy(l => l.Split(' ')[0]).Select(g => g.Last()).ToList();
            Assert.Single(cells, c => c.EndsWith("-> #LIMIT!"));
            // The empty input to Root is echoed back as an empty value, so the A22 line ends with
            // the arrow and nothing after it.
            Assert.Contains(cells, c => c.StartsWith("A22 ") && c.EndsWith("-> "));
        }

        [Fact]
        public void ANewerPublishedVersionOffersTheInstallUrl()
        {
            // The gateway reads version.txt from the stored VersionTxtUrl and offers the stored
            // AddInInstallUrl when the published version is newer.
            var gateway = new ExcelMarketDataGateway();
            var config = gateway.LoadAddInConfig();
            try
            {
                _addIn.Publish("version.txt", $"v2\n{_addIn.Url}/ExcelMarketFeed.exe");
                Assert.True(gateway.TryGetLatestAvailableVersion(config, out var url));
                Assert.Equal(config.AddInInstallUrl, url);
            }
            finally
            {
                // version.txt is put back to v1 even if an assertion fails, since the add-in and
                // the other tests share it; after that no newer version is offered.
                _addIn.Publish("version.txt", $"v1\n{_addIn.Url}/ExcelMarketFeed.exe");
            }
            Assert.False(gateway.TryGetLatestAvailableVersion(config, out _));
        }

        [Fact]
        public void StatsArePostedWithTheVersionAndTheActiveFormulas()
        {
            // Waiting for one price makes sure at least one formula is active when stats are
            // posted.
            Cell(() => YahooPrice("AAPL"));
            var stats = Path.Combine(_addIn.Www, "stats.log");
            JObject last = null;
            // Each line of stats.log is parsed as JSON; the loop waits up to 20 s for the file and
            // keeps its last line.
            for (var end = DateTime.UtcNow.AddSeconds(20); last == null && DateTime.UtcNow < end; Thread.Sleep(200))
                last = File.Exists(stats) ? JObject.Parse(File.ReadAllLines(stats).Last()) : null;
            Assert.Equal(1, (int)last["version"]);
            Assert.True((int)last["activeFormulas"] >= 1);
            Assert.Equal(Environment.MachineName, (string)last["machineName"]);
        }

        [Fact]
        public void TheUpdaterInstallsANewerVersionAndLeavesTheSameAlone()
        {
            var installed = Directory.CreateDirectory(Path.Combine(_addIn.Dir, "installed")).FullName;
            Directory.CreateDirectory(Path.Combine(_addIn.Www, "upd"));
            // The test's own copy of ExcelMarketFeed.exe is served as the v2 installer.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelMarketFeed.exe"), Path.Combine(_addIn.Www, "upd", "ExcelMarketFeed.exe"));
            _addIn.Publish("upd/version.txt", $"v2\n{_addIn.Url}/upd/ExcelMarketFeed.exe");

            // Installed v1 against published v2 makes the updater install.
            File.WriteAllText(Path.Combine(installed, "version.txt"), "v1\nx");
            var output = Run("ExcelMarketFeedRTDUpdater.exe", _addIn.Url + "/upd/version.txt", installed, "1");
            Assert.Contains("installed silently", output);
            Assert.Contains("Update completed!", output);
            // The updater prints the temporary folder it downloaded into, and that folder must be
            // gone after a successful install.
            Assert.False(Directory.Exists(output.Split('\n').Single(l => l.StartsWith("tmpDirPath: ")).Substring(12).Trim()));

            // An installer that exits with 1 (here one that cannot start) fails the attempt, which is tried again.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExcelMarketFeedRTD.dll"), Path.Combine(_addIn.Www, "upd", "Broken.exe"));
            _addIn.Publish("upd/broken.txt", $"v2\n{_addIn.Url}/upd/Broken.exe");
            // A failed install is attempted again, so the run is stopped as soon as the updater
            // prints Attempt #2.
            var failed = RunUntil("Attempt #2", "ExcelMarketFeedRTDUpdater.exe", _addIn.Url + "/upd/broken.txt", installed, "1");
            Assert.Contains("Installer exited with code 1.", failed);
            Assert.DoesNotContain("Update completed!", failed);

            // With v2 both installed and published, the updater reports that there is nothing to
            // update.
            File.WriteAllText(Path.Combine(installed, "version.txt"), "v2\nx");
            Assert.Contains("nothing to update", Run("ExcelMarketFeedRTDUpdater.exe", _addIn.Url + "/upd/version.txt", installed));
        }
    }
}
