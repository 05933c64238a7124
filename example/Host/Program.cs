using System;

namespace CyveTor.ExampleHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: CyveTor.ExampleHost DATA_FOLDER, then one command a line on standard input");
                return 2;
            }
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
