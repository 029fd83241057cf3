// Starts the LinkXenter back-office stand-in: LinkXenterServer.exe URL USERNAME PASSWORD (URL on this machine, e.g. http://127.0.0.1:8085/).
using System;
using System.Threading;

namespace LinkXenterServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: LinkXenterServer.exe URL USERNAME PASSWORD");
                return;
            }

            using (new BackOfficeServer(args[0], args[1], args[2]))
            {
                Console.WriteLine($"LinkXenter stand-in listening on {args[0]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
