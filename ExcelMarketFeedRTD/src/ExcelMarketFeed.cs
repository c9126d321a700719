/*
 * Exposes Yahoo Finance quotes, option attributes, option lookups, server statistics and historic
 * prices as live Excel worksheet functions through Excel-DNA. The static constructor sets up
 * logging from default settings. AutoOpen then builds the shared service, gateway and symbol
 * limits in static fields that every worksheet function reads, so no function can work before it
 * has run. Each function wraps a small value reader in a YFServiceObservable and hands it to
 * ExcelAsyncUtil.Observe, choosing whether the observable follows the QuotesUpdated or the
 * MarketStateChanged event. ExcelValues holds the text markers returned in place of data.
 */
using Yahoo = ExcelMarketFeedLib.Yahoo;

using ExcelDna.Integration;
using ExcelMarketFeedLib.Utils;
using ExcelMarketFeedLib.Yahoo.Entities;
using Serilog;

using Process = System.Diagnostics.Process;
using System.Windows.Forms;

namespace ExcelMarketFeedRTD;

public class ExcelMarketFeedAddIn : IExcelAddIn
{
    /// <summary>
    /// Null until AutoOpen assigns it, which happens before CheckForUpdates logs through it.
    /// </summary>
    static ILogger Logger;
    /// <summary>
    /// Holds the CreateDefault values until AutoOpen replaces it with the configuration loaded by
    /// the gateway. The static constructor only ever sees the defaults, so the log file path always
    /// comes from the default LogsDir.
    /// </summary>
    static AddInConfig Config;

    /// <summary>
    /// Created in AutoOpen; it supplies the loaded configuration and the update check, and it
    /// starts the statistics that AutoClose stops.
    /// </summary>
    static ExcelMarketDataGateway gateway;

    /// <summary>
    /// Shared by every worksheet function and every observable. It is null until AutoOpen, and each
    /// run of AutoOpen creates a fresh instance.
    /// </summary>
    static Yahoo.YahooFinanceService YahooService { get; set; }
    /// <summary>
    /// Passed to every observable; it is built from the service and the loaded Config, not the
    /// defaults.
    /// </summary>
    static SymbolsLimits Limits;

    /// <summary>
    /// Runs once, before the first use of the type and so ahead of AutoOpen. It writes to the
    /// console and to a daily rolling file in the default LogsDir; Serilog puts each day's date
    /// stamp between "log-" and ".log".
    /// </summary>
    static ExcelMarketFeedAddIn()
    {
        Config = AddInConfig.CreateDefault();

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{ThreadId}] [{Level:u3}] ({SourceContext}) {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(Path.Combine(Config.LogsDir, "log-.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{ThreadId}] [{Level:u3}] ({SourceContext}) {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day)
            .CreateLogger();
    }

    /// <summary>
    /// Excel-DNA calls this when the add-in loads; it fills the static fields in a fixed order,
    /// since later steps read what earlier ones set.
    /// </summary>
    public void AutoOpen()
    {
        // Any exception that escapes a worksheet function becomes this text with the full
        // exception, and the cell shows that text.
        ExcelIntegration.RegisterUnhandledExceptionHandler(ex => "!!! EXCEPTION: " + ex.ToString());
        Logger = Log.ForContext<ExcelMarketFeedAddIn>();

        // Built from the default facade; its update interval is overwritten further down, after
        // the configuration is loaded.
        YahooService = new Yahoo.YahooFinanceService(Yahoo.YahooFacade.CreateDefault());
        gateway = new ExcelMarketDataGateway();

        // These directories come from the default Config still in place here; creating a directory
        // that already exists does nothing.
        Directory.CreateDirectory(Config.ApplicationDataDir);
        Directory.CreateDirectory(Config.LogsDir);

        // Config is replaced only after the directories exist. The limits, the update check and the
        // update interval below must use the loaded values, so keep this line ahead of them.
        Config = gateway.LoadAddInConfig();
        Limits = new SymbolsLimits(YahooService, Config);
        // Runs synchronously during load and may show a modal dialog, so add-in start-up waits for
        // the user's answer.
        CheckForUpdates();

        // update frequency
        YahooService.Facade.Config.UpdateInterval = Config.UpdatesInterval;

        // statistics
        gateway.StartStats(Config);
    }

    /// <summary>
    /// Asks the gateway whether a newer version exists and, if so, shows a Yes/No box; Yes opens
    /// the returned URL. Any exception, from the gateway or from launching, is logged and swallowed
    /// so that loading continues.
    /// </summary>
    private void CheckForUpdates()
    {
        try
        {
            if (gateway.TryGetLatestAvailableVersion(Config, out string url))
            {
                string? caption = "Update Available";
                string? message = $"Newer version of Excel Market Feed Add-in is available. Do you want to update?";
                var result = MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    Logger.Information("Newer version is available, openning download URL {url}.", url);

                    using Process p = new Process();
                    // Shell execute hands the URL to its registered handler, usually the default
                    // browser; without it Process.Start would try to run the URL as an executable.
                    // The using statement disposes only this Process object, not the program it
                    // launched.
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.FileName = url;
                    p.Start();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Failed to check for updates: {ex}", ex);
        }
    }

    /// <summary>
    /// Excel-DNA calls this when the add-in unloads; it logs through a fresh context logger rather
    /// than the Logger field.
    /// </summary>
    public void AutoClose()
    {
        Log.ForContext<ExcelMarketFeedAddIn>().Information("AutoClose()");
        // AutoOpen starts both again with a new service and new statistics.
        YahooService.Facade.QuotesUpdater.Stop();
        gateway.StopStats();
    }

    #region Yahoo

    /// <summary>
    /// Every quote function follows this pattern. The source is only a factory:
    /// ExcelAsyncUtil.Observe keys the topic by function name and symbol, so cells calling the same
    /// function with the same symbol share one observable, and the factory runs once per topic. The
    /// reader calls GetQuote each time it runs, so it sees the service's current quote.
    /// </summary>
    [ExcelFunction("Current mid price.", Name = "EMF.YF.Price")]
    public static object YahooPrice(string symbol)
    {
        // Reads RegularMarketPrice as a decimal; the false flag and QuotesUpdated are the same for
        // every quote-field function in this region.
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketPrice), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Price", symbol, source);
    }

    [ExcelFunction("Change in price today.", Name = "EMF.YF.Change")]
    public static object YahooChange(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketChange), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Change", symbol, source);
    }

    [ExcelFunction("Percentage change in price today.", Name = "EMF.YF.ChangePercent")]
    public static object YahooChangePercent(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketChangePercent), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.ChangePercent", symbol, source);
    }

    [ExcelFunction("Previous market close price.", Name = "EMF.YF.PrevClose")]
    public static object YahooPrevClose(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketPreviousClose), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.PrevClose", symbol, source);
    }

    [ExcelFunction("Market open price.", Name = "EMF.YF.Open")]
    public static object YahooOpen(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketOpen), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Open", symbol, source);
    }

    [ExcelFunction("Current bid price.", Name = "EMF.YF.Bid")]
    public static object YahooBid(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.Bid), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Bid", symbol, source);
    }

    [ExcelFunction("Current bid size.", Name = "EMF.YF.BidSize")]
    public static object YahooBidSize(string symbol)
    {
        // Sizes, volumes and average volumes use int both for AccessField and for the observable
        // type, instead of decimal.
        ExcelObservableSource source = () => new YFServiceObservable<int>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<int>(QuoteFields.BidSize), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.BidSize", symbol, source);
    }

    [ExcelFunction("Current ask price.", Name = "EMF.YF.Ask")]
    public static object YahooAsk(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.Ask), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Ask", symbol, source);
    }

    [ExcelFunction("Current ask size.", Name = "EMF.YF.AskSize")]
    public static object YahooAskSize(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<int>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<int>(QuoteFields.AskSize), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.AskSize", symbol, source);
    }

    [ExcelFunction("Volume of shares traded today.", Name = "EMF.YF.Volume")]
    public static object YahooVolume(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<int>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<int>(QuoteFields.RegularMarketVolume), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Volume", symbol, source);
    }

    [ExcelFunction("Day low.", Name = "EMF.YF.Low")]
    public static object YahooLow(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketDayLow), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.Low", symbol, source);
    }

    [ExcelFunction("Day high.", Name = "EMF.YF.High")]
    public static object YahooHigh(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.RegularMarketDayHigh), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.High", symbol, source);
    }

    [ExcelFunction("Average daily volume over past 10 trading days.", Name = "EMF.YF.AverageDailyVolume10Day")]
    public static object YahooAverageDailyVolume10Day(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<int>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<int>(QuoteFields.AverageDailyVolume10Day), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.AverageDailyVolume10Day", symbol, source);
    }

    [ExcelFunction("Average daily volume over past 3 months.", Name = "EMF.YF.AverageDailyVolume3Month")]
    public static object YahooAverageDailyVolume3Month(string symbol)
    {
        ExcelObservableSource source = () => new YFServiceObservable<int>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<int>(QuoteFields.AverageDailyVolume3Month), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.AverageDailyVolume3Month", symbol, source);
    }

    [ExcelFunction("Current market capitalization.", Name = "EMF.YF.MarketCap")]
    public static object YahooMarketCap(string symbol)
    {
        // Market capitalization is read as a decimal, unlike the int volume fields.
        ExcelObservableSource source = () => new YFServiceObservable<decimal>(symbol, Limits, () => YahooService.GetQuote(symbol).AccessField<decimal>(QuoteFields.MarketCap), YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.MarketCap", symbol, source);
    }

    [ExcelFunction("Ex Dividend Date.", Name = "EMF.YF.ExDividendDate")]
    public static object YahooExDividendDate(string symbol)
    {
        // DividendDate is read as an int epoch timestamp and converted with FromEpochTime; like
        // the price fields, it follows QuotesUpdated.
        DateTime GetValue()
        {
            return DateTimeUtils.FromEpochTime(YahooService
                .GetQuote(symbol)
                .AccessField<int>(QuoteFields.DividendDate));
        }

        ExcelObservableSource source = () => new YFServiceObservable<DateTime>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.ExDividendDate", symbol, source);
    }

    /// <summary>
    /// The option attribute functions follow MarketStateChanged rather than QuotesUpdated.
    /// </summary>
    [ExcelFunction("Option contract expiration date.", Name = "EMF.YF.Expiry")]
    public static object YahooExpiry(string option)
    {
        // A blank or special input, or an option the service does not know, gives
        // DateTime.MinValue instead of an error marker.
        DateTime GetValue()
        {
            if (!TryGetSymbol(option, out var symbol))
                return DateTime.MinValue;

            var security = YahooService.GetSecuritySymbol<OptionSecuritySymbol>(symbol);
            if (security == null)
                return DateTime.MinValue;
            else
                return security.Expiry;
        }

        ExcelObservableSource source = () => new YFServiceObservable<DateTime>(option, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Expiry", option, source);
    }

    [ExcelFunction("Option contract root.", Name = "EMF.YF.Root")]
    public static object YahooRoot(string option)
    {
        // When TryGetSymbol fails, the reader returns its out value. A blank cell gives "#N/A",
        // and any other marker such as "#LOADING..." passes through unchanged. A symbol that is
        // not found as an option gives "#N/A".
        string GetValue()
        {
            if (!TryGetSymbol(option, out var symbol))
                return symbol;

            var security = YahooService.GetSecuritySymbol<OptionSecuritySymbol>(symbol);
            if (security == null)
                return ExcelValues.ValueNotAvailable;
            else
                return security.Root;
        }

        ExcelObservableSource source = () => new YFServiceObservable<string>(option, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Root", option, source);
    }

    [ExcelFunction("Option contract strike price.", Name = "EMF.YF.Strike")]
    public static object YahooStrike(string option)
    {
        // Both failure paths return default, so a blank or unknown option shows a strike of 0
        // rather than an error.
        decimal GetValue()
        {
            if (!TryGetSymbol(option, out var symbol))
                return default;

            var security = YahooService.GetSecuritySymbol<OptionSecuritySymbol>(symbol);
            if (security == null)
                return default;
            else
                return security.Strike;
        }

        ExcelObservableSource source = () => new YFServiceObservable<decimal>(option, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Strike", option, source);
    }

    [ExcelFunction("Option contract type (Call or Put).", Name = "EMF.YF.OptionType")]
    public static object YahooOptionType(string option)
    {
        // Handles failure the same way as Root; on success, the Type value is turned into text
        // with ToString.
        string GetValue()
        {
            if (!TryGetSymbol(option, out var symbol))
                return symbol;

            var security = YahooService.GetSecuritySymbol<OptionSecuritySymbol>(symbol);
            if (security == null)
                return ExcelValues.ValueNotAvailable;
            else
                return security.Type.ToString();
        }

        ExcelObservableSource source = () => new YFServiceObservable<string>(option, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.OptionType", option, source);
    }

    /// <summary>
    /// Finds an option symbol on the underlying by expiry index, spot price, price index and
    /// Call/Put type. The topic is keyed by all five arguments, but the observable itself is given
    /// only the underlying ticker.
    /// </summary>
    [ExcelFunction("Option lookup.", Name = "EMF.YF.OptionLookup")]
    public static object YahooOptionLookup(string underlyingTicker, int expiryIndex, decimal priceSpot, int priceIndex, string optionType)
    {
        string GetValue()
        {
            // Resolve the option
            if (TryParseOptionType(optionType, out var type))
            {
                var underlying = YahooService.FindEquity(underlyingTicker);
                if (underlying != null)
                {
                    // A false return is shown as "#LOADING...". A true return with a null option
                    // falls through to "#N/A" below.
                    if (!underlying.TryFindOption(out var option, expiryIndex, priceSpot, priceIndex, type))
                        return ExcelValues.ValueLoading;

                    if (option != null)
                    {
                        Log.ForContext<ExcelMarketFeedAddIn>().Debug(
                            "OptionLookup {underlyingTicker} {expiryIndex} {priceSpot} {priceIndex} {optionType} = {value}",
                            underlyingTicker, expiryIndex, priceSpot, priceIndex, optionType, option.SecuritySymbol.RawValue);

                        return option.SecuritySymbol.RawValue;
                    }
                }
            }

            // Reached for an unparsable option type, an underlying the service cannot find, or a
            // null option from a successful lookup.
            return ExcelValues.ValueNotAvailable;
        }

        ExcelObservableSource source = () => new YFServiceObservable<string>(underlyingTicker, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.OptionLookup", new object[] { underlyingTicker, expiryIndex, priceSpot, priceIndex, optionType }, source);
    }

    [ExcelFunction("Gets realtime values from server", Name = "EMF.YF.ServerStats")]
    public static object YahooStats(string field)
    {
        // Field names are matched after lowering, so "MarketState" and "marketstate" give the same
        // result, and an unknown name gives "#N/A". Reassigning the captured parameter keeps later
        // reads consistent, since lowering a lowered string changes nothing.
        object GetValue()
        {
            field = field.ToLower();
            if (field == "lastupdatetime")
                return YahooService.Facade.Stats.LastUpdateTime;
            else if (field == "servertime")
                return DateTime.Now;
            else if (field == "marketdate")
                return YahooService.Facade.Monitor.MarketDate;
            else if (field == "marketstate")
                return YahooService.Facade.Monitor.MarketState;
            else if (field == "sessionid")
                return YahooService.Facade.SessionId;
            else if (field == "version")
                return YahooService.Facade.AppVersion.ToString();
            else
                return ExcelValues.ValueNotAvailable;
        }

        // The observable is given a fixed string in the symbol position, while the topic is keyed
        // by the field name.
        ExcelObservableSource source = () => new YFServiceObservable<object>("NOT_SO_SPECIAL_EXCEL_VALUE", Limits, GetValue, YahooService, false, EventToMonitor.QuotesUpdated);
        return ExcelAsyncUtil.Observe("EMF.YF.ServerStats", field, source);
    }

    [ExcelFunction("Specific tading date by index.", Name = "EMF.YF.Historic.TradingDate")]
    public static object YahooHistoricTradingDate(string symbol, int index)
    {
        // Has three outcomes. A quote at the index returns its date. A known equity whose historic
        // quotes are not loaded yet gives "#LOADING...". An unknown equity, or a loaded history
        // without that index, gives "#N/A". loaded starts true so that an equity the service
        // cannot find counts as finished, not loading.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.QuoteDate;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        // Keyed by symbol and index, so the same symbol at different indices gets separate
        // observables.
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.TradingDate", new object[] { symbol, index }, source);
    }

    [ExcelFunction("Open price on specified date.", Name = "EMF.YF.Historic.Open")]
    public static object YahooHistoricOpen(string symbol, int index)
    {
        // Uses the same lookup and the same loading and not-available markers as TradingDate; only
        // the returned quote field differs.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.Open;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.Open", new object[] { symbol, index }, source);
    }

    [ExcelFunction("Close price on specified date.", Name = "EMF.YF.Historic.Close")]
    public static object YahooHistoricClose(string symbol, int index)
    {
        // Returns the Close field, with the same missing and loading handling as the other
        // historic readers.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.Close;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.Close", new object[] { symbol, index }, source);
    }

    [ExcelFunction("Adjusted Close price on specified date.", Name = "EMF.YF.Historic.AdjustedClose")]
    public static object YahooHistoricAdjustedClose(string symbol, int index)
    {
        // Returns AdjustedClose; "#LOADING..." shows only while the equity is known but its
        // history has not loaded.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.AdjustedClose;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.AdjustedClose", new object[] { symbol, index }, source);
    }

    [ExcelFunction("High price on specified date.", Name = "EMF.YF.Historic.High")]
    public static object YahooHistoricHigh(string symbol, int index)
    {
        // Returns High; an index with no quote in a loaded history gives "#N/A".
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.High;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.High", new object[] { symbol, index }, source);
    }

    [ExcelFunction("Low price on specified date.", Name = "EMF.YF.Historic.Low")]
    public static object YahooHistoricLow(string symbol, int index)
    {
        // Returns Low, following the same three outcomes as TradingDate.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.Low;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.Low", new object[] { symbol, index }, source);
    }

    [ExcelFunction("Volume on specified date.", Name = "EMF.YF.Historic.Volume")]
    public static object YahooHistoricVolume(string symbol, int index)
    {
        // Returns Volume, boxed as object like the other historic values, so a marker string can
        // share the return type.
        object GetValue()
        {
            var equity = YahooService.FindEquity(symbol);
            var loaded = true;

            if (equity != null)
            {
                loaded = equity.HistoricQuotesLoaded;

                if (equity.TryFindHistoricQuote(out var quote, index))
                    return quote.Volume;
            }

            return loaded ? ExcelValues.ValueNotAvailable : ExcelValues.ValueLoading;
        }

        ExcelObservableSource source = () => new YFServiceObservable<object>(symbol, Limits, GetValue, YahooService, false, EventToMonitor.MarketStateChanged);
        return ExcelAsyncUtil.Observe("EMF.YF.Historic.Volume", new object[] { symbol, index }, source);
    }

    #endregion Yahoo

    /// <summary>
    /// Returns false for any special marker, including blank. Blank is remapped to "#N/A" so that
    /// callers returning the out value show N/A; other markers are copied unchanged. For example,
    /// "" gives false and "#N/A", "#VALUE!" gives false and "#VALUE!", and an ordinary symbol gives
    /// true and itself.
    /// </summary>
    private static bool TryGetSymbol(string symbolVal, out string symbol)
    {
        symbol = symbolVal;

        if (symbolVal == ExcelValues.ValueBlank)
            symbol = ExcelValues.ValueNotAvailable;

        // The check uses the original input, so a blank still returns false after the remap above.
        return !ExcelValues.IsSpecialValue(symbolVal);
    }

    /// <summary>
    /// Accepts "call", "c", "put" or "p" in any letter case, and treats null as empty, which fails.
    /// On failure, type is left as Call, so callers must check the return value before using it.
    /// </summary>
    private static bool TryParseOptionType(string str, out OptionType type)
    {
        type = OptionType.Call;
        str = (str ?? String.Empty).ToLower();
        // The non-short-circuit | evaluates both comparisons; the result is the same as with ||.
        if (str == "call" | str == "c")
            type = OptionType.Call;
        else if (str == "put" | str == "p")
            type = OptionType.Put;
        else
            return false;

        return true;
    }
}

/// <summary>
/// Holds the marker strings that worksheet functions return in place of data. They are plain
/// strings, so cells show them as text rather than as real Excel error values.
/// </summary>
static class ExcelValues
{
    /// <summary>
    /// Compares exactly and case-sensitively; the blank string counts as special, and null matches
    /// nothing.
    /// </summary>
    public static bool IsSpecialValue(string value) => SpecialValues.Contains(value);

    public static string ValueNotAvailable = "#N/A";
    public static string ValueError = "#VALUE!";
    public static string ValueLoading = "#LOADING...";
    public static string ValueLimit = "#LIMIT!";
    public static string ValueBlank = "";

    /// <summary>
    /// Field initializers run in textual order, so the markers above are already set when this
    /// array is built. The array holds those references, so reassigning one of the public fields
    /// later would not change it.
    /// </summary>
    public static string[] SpecialValues = new string[]
    {
        ValueNotAvailable, ValueLoading, ValueBlank, ValueError, ValueLimit
    };
}
