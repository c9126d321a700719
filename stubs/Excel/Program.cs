// Stand-in for Excel, the add-in's host: it loads the add-in as Excel-DNA does, takes each FORMULA as a cell
// (A1, A2, ...), recalculates every cell about every 100 ms and prints a cell each time its value changes.
// Usage: Excel.exe [--seconds N] FORMULA...
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using ExcelDna.Integration;

namespace Excel
{
    class Program
    {
        static int Main(string[] args)
        {
            var seconds = 10.0;
            var formulas = args.ToList();
            if (formulas.Count > 1 && formulas[0] == "--seconds")
            {
                seconds = double.Parse(formulas[1], CultureInfo.InvariantCulture);
                formulas.RemoveRange(0, 2);
            }

            // Under Mono, HTTP completions run on worker threads, which cells that wait on a first fetch hold;
            // on Windows they run on I/O completion threads. Enough workers keep a full sheet from starving.
            ThreadPool.SetMaxThreads(1000, 1000);
            ThreadPool.SetMinThreads(300, 300);
            var addIn = Assembly.Load("ExcelMarketFeedRTD");
            var addIns = addIn.GetTypes().Where(t => typeof(IExcelAddIn).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExcelAddIn)Activator.CreateInstance(t)).ToList();
            addIns.ForEach(a => a.AutoOpen());
            var functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var method in addIn.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                var function = method.GetCustomAttribute<ExcelFunctionAttribute>();
                if (function != null)
                    functions[function.Name ?? method.Name] = method;
            }

            var values = new string[formulas.Count];
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                for (var i = 0; i < formulas.Count; i++)
                {
                    var value = Evaluate(formulas[i], functions);
                    var text = value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (text != values[i])
                        Console.WriteLine($"A{i + 1} {formulas[i]} -> {values[i] = text}");
                }
                Thread.Sleep(100);
            }
            addIns.ForEach(a => a.AutoClose());
            return 0;
        }

        static object Evaluate(string formula, Dictionary<string, MethodInfo> functions)
        {
            var call = Regex.Match(formula, @"^=\s*([\w.]+)\((.*)\)\s*$");
            if (!call.Success || !functions.TryGetValue(call.Groups[1].Value, out var method))
                return "#NAME?";
            var texts = Regex.Matches(call.Groups[2].Value, @"""([^""]*)""|([^,\s][^,]*)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim()).ToList();
            var parameters = method.GetParameters();
            if (texts.Count != parameters.Length)
                return "#VALUE!";
            try
            {
                var arguments = parameters.Select((p, i) => Convert.ChangeType(texts[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                return method.Invoke(null, arguments);
            }
            catch (TargetInvocationException ex)
            {
                return ExcelIntegration.HandleUnhandledException(ex.InnerException);
            }
            catch (FormatException)
            {
                return "#VALUE!";
            }
        }
    }
}
