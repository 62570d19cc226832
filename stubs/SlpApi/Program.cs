// Starts the SLP API stand-in: SlpApi.exe <port> <data.json> [tokenHeader].
using System;
using System.Threading;

namespace SlpApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: SlpApi.exe <port> <data.json> [tokenHeader]");
                return;
            }
            var server = new ApiServer(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "SLP.AH", Console.Out);
            server.Start();
            Console.WriteLine($"SLP API stand-in on http://127.0.0.1:{args[0]}/, data from {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
