// Stand-in for the sign-in server and the TachoShare service, used for development and tests.
using System;
using System.Threading;

namespace TachoShareServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: TachoShareServer <data folder> [port, default 47600] [access token seconds, default 300]");
                return 2;
            }
            int port = args.Length > 1 ? int.Parse(args[1]) : 47600, seconds = args.Length > 2 ? int.Parse(args[2]) : 300;
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (var server = new StubServer(args[0], port, seconds) { Log = Console.WriteLine })
            {
                server.Start();
                Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ (Enter or Ctrl+C stops)");
                // Enter stops; end of input (no console) keeps running until Ctrl+C.
                new Thread(() => { if (Console.ReadLine() != null) stop.Set(); }) { IsBackground = true }.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
