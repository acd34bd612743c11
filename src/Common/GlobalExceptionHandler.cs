using System;
using System.Threading;
using System.Threading.Tasks;

namespace LantaNex.Common
{
    /// <summary>Logs unhandled AppDomain exceptions and unobserved task exceptions.</summary>
    internal static class GlobalExceptionHandler
    {
        private static int installed;

        public static void Install()
        {
            // Once per process, however many times the host executes the plug-in.
            if (Interlocked.Exchange(ref installed, 1) == 1) return;
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
                DiagnosticLog.Error("Unhandled exception", e.ExceptionObject as Exception, new { e.IsTerminating });
            TaskScheduler.UnobservedTaskException += (sender, e) =>
                DiagnosticLog.Error("Unobserved task exception", e.Exception);
        }
    }
}
