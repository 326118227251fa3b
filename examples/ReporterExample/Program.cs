using System;
using CrashReporter;

namespace ReporterExample
{
    /// <summary>
    /// What an application using the library does: saves its unhandled exceptions and, at start,
    /// offers to send them. Arguments: the service address, then "crash" to throw an exception.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var reporter = new ReporterClient("ReporterExample", "1.0");
            reporter.ServerAddress = args[0];
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => reporter.SaveToFile((Exception)e.ExceptionObject);
            reporter.LoadAndPrompt();
            if (args.Length > 1 && args[1] == "crash")
            {
                throw new InvalidOperationException("ReporterExample crashed on purpose.");
            }
        }
    }
}
