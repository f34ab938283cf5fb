// Stands in for the ad network's server so that the SDK can run here.
using System;
using System.Threading;

namespace AdServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 && int.TryParse(args[0], out int p) ? p : 5080;
            var server = new Server(port);
            int i = Array.IndexOf(args, "--sleep");
            if (i >= 0 && i + 1 < args.Length)
            {
                server.Sleep = int.Parse(args[i + 1]);
            }
            server.Streaming = Array.IndexOf(args, "--streaming") >= 0;
            server.Received += Console.WriteLine;
            Console.WriteLine("listening on " + server.ApiEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
