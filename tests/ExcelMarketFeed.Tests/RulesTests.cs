/*
 * Checks the rules beneath the worksheet functions by calling library types directly: option
 * symbol parsing, option and history lookups, symbol limits, version.txt parsing and the stored
 * config. Lookups whose data loads in the background are polled for up to 20 s, as the fixture's
 * Cell does. The fixture is still needed for its server URL and for the environment variables that
 * point config loading at its directory.
 */
using ExcelMarketFeedLib.Yahoo;
using ExcelMarketFeedLib.Yahoo.Entities;
using ExcelMarketFeedRTD;
using Xunit;

namespace ExcelMarketFeed.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: symbols, option lookup, history, limits, versions and the stored config.
    /// </summary>
    [Collection("AddIn")]
    public class RulesTests
    {
        private readonly AddInFixture _addIn;
        private readonly YahooFinanceService _service;

        public RulesTests(AddInFixture addIn)
        {
            _addIn = addIn;
            // A service of its own on the same server, so these checks do not go through the
            // add-in's service.
            _service = new YahooFinanceService(new YahooFacade(addIn.Url));
        }

        [Fact]
        public void OccSymbolsParseToOptionsAndAnythingElseToAPlainSymbol()
        {
            // The root may contain a dot; the last 15 characters give expiry 270115, type P and
            // strike 00512500 in thousandths, which is 512.5.
            var put = _service.GetSecuritySymbol<OptionSecuritySymbol>("BRK.B270115P00512500");
            Assert.Equal(("BRK.B", new DateTime(2027, 1, 15), 512.5m, OptionType.Put), (put.Root, put.Expiry, put.Strike, put.Type));
            Assert.Null(_service.GetSecuritySymbol<OptionSecuritySymbol>("AAPL"));
            // Month 13 is not a valid date, so this symbol does not parse as an option.
            Assert.Null(_service.GetSecuritySymbol<OptionSecuritySymbol>("AAPL261318C00150000"));
            Assert.Equal("AAPL", _service.GetSecuritySymbol<SecuritySymbol>("AAPL").RawValue);
        }

        [Fact]
        public void OptionLookupMovesFromTheNearestStrikeAndGivesNullOutsideTheChain()
        {
            var equity = _service.FindEquity("AAPL");
            string Lookup(int expiryIndex, decimal spot, int priceIndex, OptionType type = OptionType.Call)
            {
                Option option = null;
                // TryFindOption returns false until the chain has loaded, so it is retried every
                // 100 ms for up to 20 s; a lookup that stays false returns null.
                for (var end = DateTime.UtcNow.AddSeconds(20); !equity.TryFindOption(out option, expiryIndex, spot, priceIndex, type) && DateTime.UtcNow < end;)
                    Thread.Sleep(100);
                // Substring(10) drops AAPL and the six-digit expiry, leaving the type and strike,
                // for example C00230000.
                return option?.SecuritySymbol.RawValue.Substring(10);
            }

            // With spot 231.45 the nearest strike in the served chain is 230; index 5 moves five
            // strikes up to 255, index -5 moves five down to 205, and index 6 runs past the chain.
            Assert.Equal("C00230000", Lookup(0, 231.45m, 0));
            Assert.Equal("P00255000", Lookup(0, 231.45m, 5, OptionType.Put));
            Assert.Equal("C00205000", Lookup(0, 231.45m, -5));
            Assert.Null(Lookup(0, 231.45m, 6));
            // A spot above every strike picks the highest strike, 255, rather than returning null.
            Assert.Equal("C00255000", Lookup(0, 1000m, 0));
            // Expiry index 4 lies past the served expiries, and -1 lies before them.
            Assert.Null(Lookup(4, 231.45m, 0));
            Assert.Null(Lookup(-1, 231.45m, 0));
            Assert.Null(_service.FindEquity("NOPE"));
        }

        [Fact]
        public void HistoryIndexZeroIsTheLatestDayAndOutOfRangeIsFalse()
        {
            var equity = _service.FindEquity("KO");
            // History loads in the background, so HistoricQuotesLoaded is polled before the
            // lookups.
            for (var end = DateTime.UtcNow.AddSeconds(20); !equity.HistoricQuotesLoaded && DateTime.UtcNow < end;)
                Thread.Sleep(100);
            Assert.True(equity.TryFindHistoricQuote(out var latest, 0));
            Assert.True(equity.TryFindHistoricQuote(out var before, 1));
            Assert.True(latest.QuoteDate > before.QuoteDate && latest.QuoteDate <= DateTime.UtcNow.Date);
            Assert.False(equity.TryFindHistoricQuote(out _, -1));
            Assert.False(equity.TryFindHistoricQuote(out _, 1000));
        }

        [Fact]
        public void LimitsCountStocksAndOptionsApartAndRemoveFreesASlot()
        {
            // One stock slot and one option slot, counted separately.
            var limits = new SymbolsLimits(_service, new AddInConfig { StocksLimit = 1, OptionsLimit = 1 });
            Assert.True(limits.IsWithinLimit("AAPL"));
            // Asking again for a symbol that is already counted does not take another slot.
            Assert.True(limits.IsWithinLimit("AAPL"));
            Assert.False(limits.IsWithinLimit("MSFT"));
            Assert.True(limits.IsWithinLimit("AAPL261218C00150000"));
            Assert.False(limits.IsWithinLimit("AAPL261218P00150000"));
            // #N/A is not counted against either limit.
            Assert.True(limits.IsWithinLimit("#N/A"));
            limits.Remove("AAPL");
            Assert.True(limits.IsWithinLimit("MSFT"));
        }

        [Fact]
        public void VersionTxtTakesWindowsLineEndsAndAMissingOneCountsAsV0()
        {
            // CRLF line endings and a trailing newline are accepted.
            var version = VersionTxt.Parse("v12\r\nhttps://example.test/ExcelMarketFeed.exe\r\n");
            Assert.Equal((12, "https://example.test/ExcelMarketFeed.exe"), (version.VersionNumber, version.AddInUrl));
            // A version.txt that does not exist reads as version 0.
            Assert.Equal(0, new UpdateChecker().GetInstalledVersion(Path.Combine(_addIn.Dir, "none", "version.txt")).VersionNumber);
        }

        [Fact]
        public void AStoredConfigOverridesTheDefaultsAndItsAbsenceLeavesThem()
        {
            var stored = new ExcelMarketDataGateway().LoadAddInConfig();
            Assert.Equal((TimeSpan.FromSeconds(1), _addIn.Url + "/submit-stats/", 20), (stored.UpdatesInterval, stored.StatsUpdateUrl, stored.StocksLimit));
            var home = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            try
            {
                // Pointing XDG_CONFIG_HOME at a folder with no config makes the gateway fall back
                // to defaults; the finally block restores it because the add-in and the other
                // tests rely on it.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_addIn.Dir, "empty"));
                var defaults = new ExcelMarketDataGateway().LoadAddInConfig();
                Assert.Equal((TimeSpan.FromSeconds(30), AddInConfig.CreateDefault().StatsUpdateUrl), (defaults.UpdatesInterval, defaults.StatsUpdateUrl));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            }
        }
    }
}
