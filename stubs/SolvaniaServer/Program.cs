// Starts the replacement of the loyalty web service: SolvaniaServer.exe [port] (default 5080).
using System;
using System.IO;
using System.Threading;

namespace SolvaniaServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            var server = new LoyaltyServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), port, Console.Out);
            server.Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
