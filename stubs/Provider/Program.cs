// Stand-in for the conversation services: starts ProviderServer from the command line.
// Usage: Provider.exe [--port 11434] [--key K]
using System;
using System.Threading;

namespace StubProvider
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 11434;
            string key = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--key") key = args[++i];
            }
            var server = new ProviderServer(port, key);
            server.Start();
            Console.WriteLine("Provider stand-in listening on http://127.0.0.1:" + port + (string.IsNullOrEmpty(key) ? " (any key)" : " (key required)"));
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
