/*
 * Parse turns a symbol into typed parts by trying the OCC pattern and then a valid yyMMdd date. On
 * success it returns an OptionSecuritySymbol with root, expiry, call or put, and strike. Any other
 * text becomes a plain SecuritySymbol that keeps only the raw text. Option wraps one parsed
 * contract symbol, and HistoricQuote holds one day's bar.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ExcelMarketFeedLib.Yahoo.Entities
{
    public enum OptionType { Call, Put }

    public class SecuritySymbol
    {
        // OCC contract symbol: root, yyMMdd expiry, C or P, strike x 1000 in 8 digits.
        private static readonly Regex OccSymbol = new Regex(@"^([A-Z0-9.]{1,6})(\d{6})([CP])(\d{8})$");

        public SecuritySymbol(string rawValue)
        {
            RawValue = rawValue;
        }

        public string RawValue { get; }

        /// <summary>
        /// An OCC contract symbol gives an OptionSecuritySymbol, anything else a plain SecuritySymbol.
        /// </summary>
        public static SecuritySymbol Parse(string rawValue)
        {
            // A null symbol is matched as empty text, so it fails and yields a plain
            // SecuritySymbol whose RawValue is null.
            var match = OccSymbol.Match(rawValue ?? "");
            // Six digits that form no real date, such as month 13, also fall back to a plain
            // symbol.
            if (!match.Success || !DateTime.TryParseExact(match.Groups[2].Value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry))
                return new SecuritySymbol(rawValue);
            return new OptionSecuritySymbol(rawValue)
            {
                Root = match.Groups[1].Value,
                Expiry = expiry,
                Type = match.Groups[3].Value == "C" ? OptionType.Call : OptionType.Put,
                Strike = decimal.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) / 1000m
            };
        }
    }

    public class OptionSecuritySymbol : SecuritySymbol
    {
        public OptionSecuritySymbol(string rawValue) : base(rawValue)
        {
        }

        /// <summary>
        /// The setters are internal, so outside this library only Parse fills them; an
        /// OptionSecuritySymbol built directly keeps Strike 0 and Type Call.
        /// </summary>
        public string Root { get; internal set; }
        public DateTime Expiry { get; internal set; }
        public decimal Strike { get; internal set; }
        public OptionType Type { get; internal set; }
    }

    public class Option
    {
        public Option(OptionSecuritySymbol securitySymbol)
        {
            SecuritySymbol = securitySymbol;
        }

        public OptionSecuritySymbol SecuritySymbol { get; }
    }

    public class HistoricQuote
    {
        public DateTime QuoteDate { get; set; }
        public decimal Open { get; set; }
        public decimal Close { get; set; }
        public decimal AdjustedClose { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public long Volume { get; set; }
    }
}
