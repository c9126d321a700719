// Stand-in for the Excel-DNA integration API (ExcelDna.Integration), which no registry here serves and
// which runs only inside Excel. It holds only the members that the add-in and the Excel stand-in call.
using System.Collections.Concurrent;

namespace ExcelDna.Integration
{
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public ExcelFunctionAttribute(string description) { }
        public string Name { get; set; }
    }

    public delegate object ExcelUnhandledExceptionHandler(object exceptionObject);

    public static class ExcelIntegration
    {
        private static ExcelUnhandledExceptionHandler handler = ex => "#VALUE!";

        public static void RegisterUnhandledExceptionHandler(ExcelUnhandledExceptionHandler exceptionHandler)
        {
            handler = exceptionHandler;
        }

        /// <summary>What a cell shows when its function throws.</summary>
        public static object HandleUnhandledException(object exceptionObject) => handler(exceptionObject);
    }

    public delegate IExcelObservable ExcelObservableSource();

    public interface IExcelObservable
    {
        IDisposable Subscribe(IExcelObserver observer);
    }

    public interface IExcelObserver
    {
        void OnNext(object value);
    }

    public static class ExcelAsyncUtil
    {
        private static readonly ConcurrentDictionary<string, Lazy<Observer>> observers = new ConcurrentDictionary<string, Lazy<Observer>>();

        /// <summary>
        /// One observable per function name and parameters; every call returns the last value that it pushed,
        /// #N/A until the first.
        /// </summary>
        public static object Observe(string functionName, object parameters, ExcelObservableSource source)
        {
            var items = parameters as object[] ?? new[] { parameters };
            var key = functionName + "(" + string.Join(",", items.Select(i => Convert.ToString(i, System.Globalization.CultureInfo.InvariantCulture))) + ")";
            return observers.GetOrAdd(key, _ => new Lazy<Observer>(() => Observer.Subscribe(source()))).Value.Value;
        }

        private class Observer : IExcelObserver
        {
            public volatile object Value = "#N/A";

            public static Observer Subscribe(IExcelObservable observable)
            {
                var observer = new Observer();
                observable.Subscribe(observer);
                return observer;
            }

            public void OnNext(object value) { Value = value; }
        }
    }
}
