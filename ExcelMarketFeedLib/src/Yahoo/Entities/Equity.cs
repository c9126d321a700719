using Newtonsoft.Json.Linq;
using ExcelMarketFeedLib.Utils;

namespace ExcelMarketFeedLib.Yahoo.Entities
{
    /// <summary>
    /// A ticker that Yahoo knows. Its one-year daily history and its option expirations load in the background;
    /// a load that fails counts as loaded, with no data.
    /// </summary>
    public class Equity
    {
        private readonly YahooFacade _facade;
        private readonly Task<List<HistoricQuote>> _history;
        private readonly Task<long[]> _expirations;
        private readonly Dictionary<long, Task<List<Option>>> _chains = new();

        internal Equity(string ticker, YahooFacade facade)
        {
            Ticker = ticker;
            _facade = facade;
            _history = Task.Run(() => Load(LoadHistory, new List<HistoricQuote>()));
            _expirations = Task.Run(() => Load(() => GetOptionChain(null)["expirationDates"].ToObject<long[]>(), new long[0]));
        }

        public string Ticker { get; }

        public bool HistoricQuotesLoaded => _history.IsCompleted;

        /// <summary>
        /// Index 0 is the latest trading day, 1 the one before; false out of range or before the history has loaded.
        /// </summary>
        public bool TryFindHistoricQuote(out HistoricQuote quote, int index)
        {
            var history = HistoricQuotesLoaded ? _history.Result : new List<HistoricQuote>();
            quote = index >= 0 && index < history.Count ? history[index] : null;
            return quote != null;
        }

        /// <summary>
        /// False while the chain of expiry number expiryIndex (0 the nearest) is loading, and starts its load.
        /// Else true, with the contract of that type whose strike is priceIndex strikes above the one nearest
        /// priceSpot, or null where either index falls outside.
        /// </summary>
        public bool TryFindOption(out Option option, int expiryIndex, decimal priceSpot, int priceIndex, OptionType type)
        {
            option = null;
            if (!_expirations.IsCompleted)
                return false;
            var expirations = _expirations.Result;
            if (expiryIndex < 0 || expiryIndex >= expirations.Length)
                return true;

            var date = expirations[expiryIndex];
            Task<List<Option>> chain;
            lock (_chains)
            {
                if (!_chains.TryGetValue(date, out chain))
                    _chains[date] = chain = Task.Run(() => Load(() => LoadChain(date), new List<Option>()));
            }
            if (!chain.IsCompleted)
                return false;

            var contracts = chain.Result.Where(o => o.SecuritySymbol.Type == type).OrderBy(o => o.SecuritySymbol.Strike).ToList();
            if (contracts.Count == 0)
                return true;
            var nearest = contracts.OrderBy(o => Math.Abs(o.SecuritySymbol.Strike - priceSpot)).First();
            var index = contracts.IndexOf(nearest) + priceIndex;
            option = index >= 0 && index < contracts.Count ? contracts[index] : null;
            return true;
        }

        private T Load<T>(Func<T> load, T empty)
        {
            try
            {
                return load();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Loading {Ticker} failed: {ex.Message}");
                return empty;
            }
        }

        private JToken GetOptionChain(long? date)
        {
            var query = date == null ? "" : "?date=" + date;
            return _facade.GetJson("/v7/finance/options/" + Uri.EscapeDataString(Ticker) + query)["optionChain"]["result"][0];
        }

        private List<Option> LoadChain(long date)
        {
            var options = GetOptionChain(date)["options"][0];
            return options["calls"].Concat(options["puts"])
                .Select(c => new Option((OptionSecuritySymbol)SecuritySymbol.Parse((string)c["contractSymbol"])))
                .ToList();
        }

        private List<HistoricQuote> LoadHistory()
        {
            var result = _facade.GetJson("/v8/finance/chart/" + Uri.EscapeDataString(Ticker) + "?range=1y&interval=1d")["chart"]["result"][0];
            var timestamps = result["timestamp"].ToObject<long[]>();
            var bars = result["indicators"]["quote"][0];
            var adjClose = result["indicators"]["adjclose"][0]["adjclose"];
            var history = new List<HistoricQuote>();
            // Newest first; Yahoo leaves a day's values null where it has none.
            for (var i = timestamps.Length - 1; i >= 0; i--)
            {
                if (bars["close"][i].Type == JTokenType.Null)
                    continue;
                history.Add(new HistoricQuote
                {
                    QuoteDate = DateTimeUtils.FromEpochTime(timestamps[i]).Date,
                    Open = (decimal)bars["open"][i],
                    Close = (decimal)bars["close"][i],
                    AdjustedClose = (decimal)adjClose[i],
                    High = (decimal)bars["high"][i],
                    Low = (decimal)bars["low"][i],
                    Volume = (long)bars["volume"][i]
                });
            }
            return history;
        }
    }
}
