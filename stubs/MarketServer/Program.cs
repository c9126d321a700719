// Stand-in for Yahoo Finance's HTTP API (quote, options and chart) and for the add-in's update site, on
// http://127.0.0.1:PORT/ alone. The figures come from WWW_DIR/quotes.json, copied there from beside this program
// when missing and read on each request; changes, times, option chains and daily history follow from them.
// Any other GET serves the file at that path under WWW_DIR; POST /submit-stats/ appends to WWW_DIR/stats.log.
// Usage: MarketServer.exe [PORT] [WWW_DIR]
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MarketServer
{
    public class Program
    {
        private static readonly Regex OccSymbol = new Regex(@"^([A-Z0-9.]{1,6})(\d{6})([CP])(\d{8})$");

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var www = Path.GetFullPath(args.Length > 1 ? args[1] : "www");
            Start(port, www);
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/, serving {www}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string www)
        {
            Directory.CreateDirectory(www);
            if (!File.Exists(Path.Combine(www, "quotes.json")))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "quotes.json"), Path.Combine(www, "quotes.json"));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Serve(context, www));
                    }
                }
                catch (HttpListenerException)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListenerContext context, string www)
        {
            var request = context.Request;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            var status = 200;
            byte[] body;
            try
            {
                var data = JObject.Parse(File.ReadAllText(Path.Combine(www, "quotes.json")));
                JObject json = null;
                if (request.HttpMethod == "POST" && path == "/submit-stats/")
                {
                    var stats = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd()).ToString(Formatting.None);
                    Console.WriteLine("Stats: " + stats);
                    lock (typeof(Program))
                        File.AppendAllText(Path.Combine(www, "stats.log"), stats + "\n");
                    json = new JObject();
                }
                else if (path == "/v7/finance/quote")
                {
                    var quotes = (request.QueryString["symbols"] ?? "").Split(',').Select(s => Quote(data, s)).Where(q => q != null);
                    json = Result("quoteResponse", new JArray(quotes));
                }
                else if (path.StartsWith("/v7/finance/options/"))
                {
                    var date = request.QueryString["date"];
                    var chain = Options(data, path.Substring(20), date == null ? (long?)null : long.Parse(date));
                    json = Result("optionChain", chain == null ? new JArray() : new JArray(chain));
                }
                else if (path.StartsWith("/v8/finance/chart/"))
                {
                    var chart = Chart(data, path.Substring(18));
                    status = chart == null ? 404 : 200;
                    json = Result("chart", chart == null ? null : new JArray(chart));
                }
                var file = Path.Combine(www, path.TrimStart('/'));
                if (json != null)
                    body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
                else if (File.Exists(file))
                    body = File.ReadAllBytes(file);
                else
                    (status, body) = (404, Encoding.UTF8.GetBytes("Not found"));
            }
            catch (Exception ex)
            {
                (status, body) = (500, Encoding.UTF8.GetBytes(ex.Message));
            }
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JObject Result(string name, JArray result) => new JObject
        {
            [name] = new JObject { ["result"] = result, ["error"] = result == null ? "Not Found" : null }
        };

        /// <summary>
        /// The quote of a symbol in the data, or of an option contract on one; null for any other.
        /// </summary>
        private static JObject Quote(JObject data, string symbol)
        {
            var contract = OccSymbol.Match(symbol);
            if (!(data[contract.Success ? contract.Groups[1].Value : symbol] is JObject figures))
                return null;
            var quote = (JObject)figures.DeepClone();
            if (contract.Success)
            {
                var price = (decimal)figures["regularMarketPrice"];
                var strike = decimal.Parse(contract.Groups[4].Value) / 1000m;
                // Contract prices here are intrinsic value plus 1 against the underlying's current
                // price, not traded prices as Yahoo gives. With a price of 100, a 95 call is worth
                // 6 and a 95 put is worth 1, and bid and ask sit 0.05 either side.
                var value = Math.Max(0, contract.Groups[3].Value == "C" ? price - strike : strike - price) + 1m;
                quote = new JObject
                {
                    ["quoteType"] = "OPTION", ["strike"] = strike, ["regularMarketPrice"] = value,
                    ["regularMarketPreviousClose"] = value, ["bid"] = value - 0.05m, ["ask"] = value + 0.05m
                };
            }
            var last = (decimal)quote["regularMarketPrice"];
            var previous = (decimal)quote["regularMarketPreviousClose"];
            quote["symbol"] = symbol;
            // Where the data gives no state, a quote reports REGULAR at any hour of any day.
            quote["marketState"] = quote["marketState"] ?? "REGULAR";
            quote["regularMarketChange"] = last - previous;
            quote["regularMarketChangePercent"] = Math.Round((last - previous) / previous * 100, 4);
            quote["regularMarketTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return quote;
        }

        /// <summary>
        /// The chain of an equity in the data at the given expiry, else the nearest of the next four Fridays;
        /// strikes step around the price.
        /// </summary>
        private static JObject Options(JObject data, string symbol, long? date)
        {
            if (!(data[symbol] is JObject figures) || (string)figures["quoteType"] != "EQUITY")
                return null;
            var today = DateTime.UtcNow.Date;
            var friday = today.AddDays((DayOfWeek.Friday - today.DayOfWeek + 6) % 7 + 1);
            var expirations = Enumerable.Range(0, 4).Select(w => new DateTimeOffset(friday.AddDays(7 * w)).ToUnixTimeSeconds()).ToArray();
            var expiry = DateTimeOffset.FromUnixTimeSeconds(date ?? expirations[0]).UtcDateTime;
            var price = (decimal)figures["regularMarketPrice"];
            var step = price < 100 ? 1m : 5m;
            var strikes = Enumerable.Range(-5, 11).Select(k => (Math.Round(price / step) + k) * step).ToArray();

            JArray Contracts(string type) => new JArray(strikes.Select(strike =>
            {
                var contractSymbol = $"{symbol}{expiry:yyMMdd}{type}{(long)(strike * 1000):D8}";
                var quote = Quote(data, contractSymbol);
                quote["contractSymbol"] = contractSymbol;
                quote["expiration"] = new DateTimeOffset(expiry).ToUnixTimeSeconds();
                return quote;
            }));

            return new JObject
            {
                ["underlyingSymbol"] = symbol, ["expirationDates"] = new JArray(expirations), ["strikes"] = new JArray(strikes),
                ["options"] = new JArray(new JObject
                {
                    ["expirationDate"] = new DateTimeOffset(expiry).ToUnixTimeSeconds(), ["calls"] = Contracts("C"), ["puts"] = Contracts("P")
                })
            };
        }

        /// <summary>
        /// A year of daily bars of a symbol in the data, ending today at its price.
        /// </summary>
        private static JObject Chart(JObject data, string symbol)
        {
            if (!(data[symbol] is JObject figures))
                return null;
            var price = (decimal)figures["regularMarketPrice"];
            var volume = (long?)figures["regularMarketVolume"] ?? 0;
            var days = Enumerable.Range(0, 366).Select(d => DateTime.UtcNow.Date.AddDays(d - 365))
                .Where(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday).ToList();
            // Closes are made up from a sine of each day's distance from today. The newest day
            // gets sin 0, so today's close equals the price, and older closes swing within 3% of
            // it.
            var closes = days.Select((d, i) => Math.Round(price * (1 + 0.03m * (decimal)Math.Sin(days.Count - 1 - i)), 2)).ToList();
            JArray Bars(decimal factor) => new JArray(closes.Select(c => Math.Round(c * factor, 2)));

            return new JObject
            {
                ["meta"] = new JObject { ["symbol"] = symbol },
                ["timestamp"] = new JArray(days.Select(d => new DateTimeOffset(d.AddHours(14.5)).ToUnixTimeSeconds())),
                ["indicators"] = new JObject
                {
                    ["quote"] = new JArray(new JObject
                    {
                        ["open"] = Bars(0.995m), ["high"] = Bars(1.01m), ["low"] = Bars(0.99m), ["close"] = Bars(1m),
                        ["volume"] = new JArray(days.Select((d, i) => volume + 1000 * (days.Count - 1 - i)))
                    }),
                    ["adjclose"] = new JArray(new JObject { ["adjclose"] = Bars(0.98m) })
                }
            };
        }
    }
}
