/*
 * Feeds Excel observers with values computed from the Yahoo Finance service. Each
 * YFServiceObservable holds a symbol, a value function and the event it listens to. Subscribe
 * attaches the first observer, hooks that event and starts a short one-shot timer, and each event
 * or timer tick recomputes the value and pushes it on. Dispose unhooks the event, frees the
 * symbol's quota slot and lowers the shared FormulaStats counter that Stats reports.
 */
namespace ExcelMarketFeedRTD
{
    using ExcelMarketFeedLib.Yahoo;
    using ExcelDna.Integration;
    using ExcelMarketFeedLib.Yahoo.Entities;
    using System;
    using System.Threading;
    using System.Timers;
    using Timer = System.Timers.Timer;
    using Serilog;

    public static class FormulaStats
    {
        /// <summary>
        /// Changed only through Interlocked in this file, so concurrent subscribe and dispose calls
        /// keep the count consistent.
        /// </summary>
        public static int ActiveInstances = 0;
    }

    class YFServiceObservable<T> : IExcelObservable, IDisposable
    {
        private readonly Func<T> _valueFunc;
        private IExcelObserver _observer;
        private readonly YahooFinanceService _service;
        private readonly ILogger Logger;
        private Timer initTimer;
        private bool _log;
        private readonly EventToMonitor _eventToMonitor;
        private SymbolsLimits _limits;
        private readonly object _locker = new object();
        private string _symbol;

        public YFServiceObservable(string symbol, SymbolsLimits limits, Func<T> valueFunc, YahooFinanceService service, bool log = false, EventToMonitor eventToMonitor = EventToMonitor.QuotesUpdated)
        {
            _symbol = symbol;
            _limits = limits;
            Logger = Log.Logger;
            _valueFunc = valueFunc;
            _service = service;
            // The 100 ms one-shot timer yields a first value soon after subscribing, without
            // waiting for the next service event.
            initTimer = new System.Timers.Timer(100);
            initTimer.AutoReset = false;
            initTimer.Elapsed += OnValueUpdated;
            _log = log;
            _eventToMonitor = eventToMonitor;
        }

        private void OnValueUpdated(object? sender, EventArgs e)
        {
            try
            {
                object val = ExcelValues.ValueLoading;
                // Only quote formulas use a quota slot; once the limit is reached, a new symbol
                // shows ValueLimit instead of data. A special value passed as the symbol is shown
                // as it is.
                if (_eventToMonitor == EventToMonitor.QuotesUpdated && !_limits.IsWithinLimit(_symbol))
                    val = ExcelValues.ValueLimit;
                else if (ExcelValues.IsSpecialValue(_symbol))
                    val = _symbol;
                else
                    val = _valueFunc.Invoke();

                lock (_locker)
                {
                    _observer?.OnNext(val);
                    // While the function still yields ValueLoading, the timer is re-armed, so the
                    // value is retried every 100 ms until real data arrives.
                    if (val?.ToString() == ExcelValues.ValueLoading)
                        initTimer.Start();
                }
                if (_log)
                    Logger.Information(">> updated!!! {val} {_observer}", val, _observer);
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception on update: {ex}", ex);
                lock (_locker)
                {
                    _observer?.OnNext(ExcelValues.ValueError);
                }
            }
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref FormulaStats.ActiveInstances);
            // Runs whether or not an observer was ever attached, so the counter and the quota slot
            // are released on every Dispose.
            _limits.Remove(_symbol);
            lock (_locker)
            {
                if (_observer != null)
                {
                    _observer = null;
                    if (_eventToMonitor == EventToMonitor.QuotesUpdated)
                        _service.Facade.QuotesUpdater.Updated -= OnValueUpdated;
                    else if (_eventToMonitor == EventToMonitor.MarketStateChanged)
                        _service.Facade.Monitor.MarketStateChanged -= OnValueUpdated;
                    initTimer.Dispose();
                    if (_log)
                        Logger.Information(">> disposed!!!");
                }
            }
        }

        public IDisposable Subscribe(IExcelObserver observer)
        {
            lock (_locker)
            {
                if (_observer == null)
                {
                    _observer = observer;
                    if (_eventToMonitor == EventToMonitor.QuotesUpdated)
                        _service.Facade.QuotesUpdater.Updated += OnValueUpdated;
                    else if (_eventToMonitor == EventToMonitor.MarketStateChanged)
                        _service.Facade.Monitor.MarketStateChanged += OnValueUpdated;
                    initTimer.Start();
                    if (_log)
                        Logger.Information(">> subscribed!!!");
                }
            }
            // Incremented on every Subscribe call, even when an observer was already set and
            // nothing else changed.
            Interlocked.Increment(ref FormulaStats.ActiveInstances);
            return this;
        }
    }

    public enum EventToMonitor { QuotesUpdated, MarketStateChanged }
}
