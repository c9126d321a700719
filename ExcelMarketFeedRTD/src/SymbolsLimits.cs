/*
 * Caps how many distinct symbols formulas may use, with one quota for option symbols and another
 * for all other symbols. IsWithinLimit admits a symbol into its set until that set reaches the
 * configured limit, and Remove frees the symbol's slot. Both run under the same lock, so a check
 * and the add that follows it happen together across threads.
 */
namespace ExcelMarketFeedRTD
{
    using System.Collections.Generic;
    using System.Linq;
    using ExcelMarketFeedLib.Yahoo;
    using ExcelMarketFeedLib.Yahoo.Entities;
    using Serilog;

    internal class SymbolsLimits
    {
        private YahooFinanceService _service;
        private AddInConfig _config;

        private ISet<string> _allowedStocks = new HashSet<string>();
        private ISet<string> _allowedOptions = new HashSet<string>();

        private object _locker = new object();

        public SymbolsLimits(YahooFinanceService service, AddInConfig config)
        {
            _service = service;
            _config = config;
        }

        public bool IsWithinLimit(string symbol)
        {
            if (ExcelValues.IsSpecialValue(symbol))
                return true;
            lock (_allowedStocks)
            {
                if (IsOption(symbol))
                    return IsWithinLimit(symbol, _allowedOptions, _config.OptionsLimit);
                return IsWithinLimit(symbol, _allowedStocks, _config.StocksLimit);
            }
        }

        public void Remove(string symbol)
        {
            lock (_allowedStocks)
            {
                if (IsOption(symbol))
                    _allowedOptions.Remove(symbol);
                else
                    _allowedStocks.Remove(symbol);
            }
        }

        /// <summary>
        /// A symbol counts as an option when the service can resolve it as an OptionSecuritySymbol.
        /// </summary>
        private bool IsOption(string symbol)
        {
            return _service.GetSecuritySymbol<OptionSecuritySymbol>(symbol) != null;
        }

        /// <summary>
        /// For example, with a limit of 2 and A and B admitted, A returns true again and C returns
        /// false; after Remove(A), C is admitted.
        /// </summary>
        private bool IsWithinLimit(string symbol, ISet<string> symbols, int limit)
        {
            if (symbols.Contains(symbol))
                return true;
            if (symbols.Count >= limit)
                return false;
            symbols.Add(symbol);
            return true;
        }
    }
}
