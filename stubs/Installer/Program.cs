// Stand-in for the add-in's installer, ExcelMarketFeed.exe, as the updater runs it: it installs nothing.
namespace Installer
{
    class Program
    {
        static int Main(string[] args)
        {
            if (!args.Contains("/S"))
            {
                Console.Error.WriteLine("Only the silent install (/S) is supported.");
                return 1;
            }
            Console.WriteLine("Excel Market Feed installed silently.");
            return 0;
        }
    }
}
