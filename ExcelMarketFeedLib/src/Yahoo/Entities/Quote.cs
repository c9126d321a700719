using Newtonsoft.Json.Linq;

namespace ExcelMarketFeedLib.Yahoo.Entities
{
    /// <summary>
    /// Quote fields, named as Yahoo names them but in PascalCase.
    /// </summary>
    public enum QuoteFields
    {
        RegularMarketPrice, RegularMarketChange, RegularMarketChangePercent, RegularMarketPreviousClose,
        RegularMarketOpen, Bid, BidSize, Ask, AskSize, RegularMarketVolume, RegularMarketDayLow, RegularMarketDayHigh,
        AverageDailyVolume10Day, AverageDailyVolume3Month, MarketCap, DividendDate
    }

    /// <summary>
    /// One symbol's quote as Yahoo answers it.
    /// </summary>
    public class Quote
    {
        private readonly JObject _data;

        public Quote(JObject data)
        {
            _data = data;
        }

        public string Symbol => AccessField<string>("symbol");

        /// <summary>
        /// Yahoo's camelCase field of that name as T; default(T) where the quote lacks it.
        /// </summary>
        public T AccessField<T>(QuoteFields field)
        {
            var name = field.ToString();
            return AccessField<T>(char.ToLowerInvariant(name[0]) + name.Substring(1));
        }

        internal T AccessField<T>(string name)
        {
            var token = _data[name];
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }
    }
}
