// Stand-in for the CyveTor client's shared helpers (Oblatix.CyveTor.Shared.*): file access with
// retries and the application log (written to standard error).
using System;
using System.IO;
using System.Threading;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static class IOHelper
    {
        private const int Attempts = 5;

        /// <summary>Runs the action, again after a short pause while it fails with an I/O error.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException)
                {
                    if (attempt == Attempts)
                    {
                        throw;
                    }
                    Thread.Sleep(50 * attempt);
                }
            }
        }
    }
}

namespace Oblatix.CyveTor.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception)
        {
            Console.Error.WriteLine("ERROR " + exception);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Console.Error.WriteLine("INFO " + string.Format(format, args));
        }
    }
}
