using System;
using Oblatix.CyveTor.Client;

namespace CyveTor.ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0].StartsWith("http://", StringComparison.Ordinal))
            {
                // The browser that the Google sign-in opens its page in (see PluginHost).
                GoogleSignInService.Browse(args[0]);
                return 0;
            }
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CyveTor.ExampleHost DATA_FOLDER, then one command a line on standard input");
                // Exit code 2 reports wrong usage; 0 is a normal end.
                return 2;
            }
            // The using block disposes the host, and with it the sign-in service and the
            // disposable plug-ins, once input ends.
            using (var host = new PluginHost(args[0]))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    Console.Write(host.Execute(line));
                }
            }
            return 0;
        }
    }
}
