/*
 * Reports usage to a configured URL on a repeating timer. The constructor arms the timer and draws
 * a session id, and Start and Stop switch the timer on and off. Each tick posts a JSON body
 * holding the installed version, the shared FormulaStats.ActiveInstances count, the session id,
 * and the user and machine names. A failed post is logged, and the next tick tries again.
 */
namespace ExcelMarketFeedRTD
{
    using System;
    using System.Timers;
    using ExcelMarketFeedLib.Utils;
    using Newtonsoft.Json.Linq;
    using Serilog;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Posts usage figures every StatsUpdateInterval once Start is called; one random session id tags every
    /// report from this instance.
    /// </summary>
    internal class Stats
    {
        private Timer updateTimer;
        private AddInConfig config;
        private System.Net.Http.HttpClient httpClient;
        private Guid session;
        private readonly ILogger Logger = Log.ForContext<Stats>();

        public Stats(AddInConfig config, System.Net.Http.HttpClient httpClient)
        {
            // AutoReset keeps the timer firing every StatsUpdateInterval until Stop is called.
            this.updateTimer = new Timer(config.StatsUpdateInterval.TotalMilliseconds);
            this.updateTimer.AutoReset = true;
            this.updateTimer.Elapsed += UpdateTimer_Elapsed;
            this.config = config;
            this.httpClient = httpClient;
            this.session = Guid.NewGuid();
            Logger.Information("Session {session}.", this.session);
        }

        /// <summary>
        /// Runs on a timer thread; the catch keeps one failed report from escaping the Elapsed
        /// handler, so later ticks still post.
        /// </summary>
        private void UpdateTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                var body = new JObject();

                body["version"] = config.InstalledVersion.VersionNumber;
                // Read without a lock, so the count may be caught while formulas are subscribing
                // or disposing.
                body["activeFormulas"] = FormulaStats.ActiveInstances;
                body["session"] = session.ToString();
                body["userName"] = Environment.UserName;
                body["machineName"] = Environment.MachineName;
                HttpUtils.PostJson(httpClient, config.StatsUpdateUrl, body);
                Logger.Information("Stats submitted, {formula} active formulas, version {version}.", FormulaStats.ActiveInstances, config.InstalledVersion.VersionNumber);
            }
            catch (Exception ex)
            {
                Logger.Error("Got exception while submitting stats: {ex}", ex);
            }
        }

        public void Start()
        {
            this.updateTimer.Start();
        }

        public void Stop()
        {
            this.updateTimer.Stop();
        }
    }
}
