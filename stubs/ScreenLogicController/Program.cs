// Stand-in for a Pentair ScreenLogic pool controller: dotnet run -- SETUP.json PORT [ADDRESS]
using System;
using System.Threading;

namespace ScreenLogicController
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ScreenLogicController SETUP.json PORT [ADDRESS, 127.0.0.1 unless given]");
                return 2;
            }
            var address = args.Length > 2 ? args[2] : "127.0.0.1";
            using (var server = new ScreenLogicServer(args[0], int.Parse(args[1]), address))
            {
                Console.WriteLine("ScreenLogic stand-in listening on {0}:{1}", address, server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
