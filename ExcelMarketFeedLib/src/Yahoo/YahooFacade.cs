using System.Net.Http;
using System.Collections.Concurrent;
using System.Net;
using ExcelMarketFeedLib.Utils;
using ExcelMarketFeedLib.Yahoo.Entities;
using Newtonsoft.Json.Linq;

namespace ExcelMarketFeedLib.Yahoo
{
    /// <summary>
    /// Entry point to Yahoo Finance's HTTP API: the client, the quotes updater and the market monitor.
    /// </summary>
    public class YahooFacade
    {
        public const string DefaultBaseUrl = "https://query1.finance.yahoo.com";

        public static string AssemblyPath => typeof(YahooFacade).Assembly.Location;

        public YahooFacade(string baseUrl)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            QuotesUpdater = new QuotesUpdater(this);
        }

        public string BaseUrl { get; }
        public HttpClient HttpClient { get; } = new HttpClient();
        public FacadeConfig Config { get; } = new FacadeConfig();
        public FacadeStats Stats { get; } = new FacadeStats();
        public QuotesUpdater QuotesUpdater { get; }
        public MarketMonitor Monitor { get; } = new MarketMonitor();
        public Guid SessionId { get; } = Guid.NewGuid();
        public Version AppVersion => typeof(YahooFacade).Assembly.GetName().Version;

        /// <summary>
        /// A facade on the URL that EMF_YAHOO_URL names, else on Yahoo's, with its quotes updater started.
        /// </summary>
        public static YahooFacade CreateDefault()
        {
            var facade = new YahooFacade(Environment.GetEnvironmentVariable("EMF_YAHOO_URL") ?? DefaultBaseUrl);
            facade.QuotesUpdater.Start();
            return facade;
        }

        /// <summary>
        /// GETs a path of the API; null where the answer is not 200 OK.
        /// </summary>
        internal JObject GetJson(string pathAndQuery)
        {
            var body = HttpUtils.GetString(HttpClient, BaseUrl + pathAndQuery, out var statusCode);
            return statusCode == HttpStatusCode.OK ? JObject.Parse(body) : null;
        }
    }

    public class FacadeConfig
    {
        /// <summary>
        /// Time between two rounds of the quotes updater; a change applies to the next round.
        /// </summary>
        public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromSeconds(30);
    }

    public class FacadeStats
    {
        public DateTime LastUpdateTime { get; set; }
    }

    /// <summary>
    /// Fetches, in one request a round, every symbol asked for and the market index that the monitor follows.
    /// </summary>
    public class QuotesUpdater
    {
        public const string MarketIndex = "^GSPC";

        private readonly YahooFacade _facade;
        private readonly ConcurrentDictionary<string, bool> _symbols = new();
        private readonly ConcurrentDictionary<string, Quote> _quotes = new();
        private volatile bool _stopped;

        public event EventHandler Updated;

        internal QuotesUpdater(YahooFacade facade)
        {
            _facade = facade;
        }

        internal void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "QuotesUpdater" }.Start();
        }

        /// <summary>
        /// Ends the rounds after the current one.
        /// </summary>
        public void Stop() => _stopped = true;

        private void Run()
        {
            var lastRound = DateTime.MinValue;
            while (!_stopped)
            {
                if (DateTime.UtcNow - lastRound >= _facade.Config.UpdateInterval)
                {
                    lastRound = DateTime.UtcNow;
                    try
                    {
                        Fetch(_symbols.Keys.Append(MarketIndex));
                        _facade.Stats.LastUpdateTime = DateTime.Now;
                        Updated?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Quotes update failed: " + ex.Message);
                    }
                }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The stored quote, or null where Yahoo does not know the symbol. A symbol asked for the first time is
        /// fetched at once and joins the rounds.
        /// </summary>
        internal Quote GetQuote(string symbol)
        {
            lock (_symbols)
            {
                if (_symbols.TryAdd(symbol, true))
                    Fetch(new[] { symbol });
            }
            return _quotes.TryGetValue(symbol, out var quote) ? quote : null;
        }

        private void Fetch(IEnumerable<string> symbols)
        {
            var json = _facade.GetJson("/v7/finance/quote?symbols=" + string.Join(",", symbols.Select(Uri.EscapeDataString)));
            foreach (JObject result in json["quoteResponse"]["result"])
            {
                var quote = new Quote(result);
                _quotes[quote.Symbol] = quote;
                if (quote.Symbol == MarketIndex)
                    _facade.Monitor.Update(quote);
            }
        }
    }

    /// <summary>
    /// Follows the market state and the market date of the market index.
    /// </summary>
    public class MarketMonitor
    {
        public string MarketState { get; private set; }
        public DateTime MarketDate { get; private set; }

        /// <summary>
        /// Raised when the market state or the market date changes.
        /// </summary>
        public event EventHandler MarketStateChanged;

        internal void Update(Quote index)
        {
            var state = index.AccessField<string>("marketState");
            var date = DateTimeUtils.FromEpochTime(index.AccessField<long>("regularMarketTime")).Date;
            if (state == MarketState && date == MarketDate)
                return;
            MarketState = state;
            MarketDate = date;
            MarketStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
