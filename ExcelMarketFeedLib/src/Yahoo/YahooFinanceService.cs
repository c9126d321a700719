using ExcelMarketFeedLib.Yahoo.Entities;

namespace ExcelMarketFeedLib.Yahoo
{
    /// <summary>
    /// Quotes, symbols and equities for the add-in's cells; safe to call from any thread.
    /// </summary>
    public class YahooFinanceService
    {
        private readonly Dictionary<string, Equity> _equities = new();

        public YahooFinanceService(YahooFacade facade)
        {
            Facade = facade;
        }

        public YahooFacade Facade { get; }

        public Quote GetQuote(string symbol) => Facade.QuotesUpdater.GetQuote(symbol);

        /// <summary>
        /// The symbol parsed, as T; null where it is not a T (an OCC contract symbol is an OptionSecuritySymbol).
        /// </summary>
        public T GetSecuritySymbol<T>(string symbol) where T : SecuritySymbol => SecuritySymbol.Parse(symbol) as T;

        /// <summary>
        /// The stored equity, fetched at once the first time; null where Yahoo does not know the ticker.
        /// </summary>
        public Equity FindEquity(string ticker)
        {
            lock (_equities)
            {
                if (!_equities.TryGetValue(ticker, out var equity) && GetQuote(ticker) != null)
                    _equities[ticker] = equity = new Equity(ticker, Facade);
                return equity;
            }
        }
    }
}
