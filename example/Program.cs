using System;
using System.Net;
using EltaTo.SNEBS;

namespace EltaTo.SNEBS.Example
{
    /// <summary>
    /// Announces one service on the bus (on this machine only), prints what it hears and sends each
    /// line typed on standard input as an event message, until the end of input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"<svc class>\" \"<svc id>\" <port>");
                return 2;
            }

            var client = new SNEBSClient(args[0], args[1], int.Parse(args[2]));
            client.IPAddress = IPAddress.Loopback;
            client.OnStateChange += state => Console.WriteLine("State: " + state);
            client.OnJoin += peer => Console.WriteLine("Join: " + peer);
            client.OnUpdate += peer => Console.WriteLine("Update: " + peer);
            client.OnLeave += peer => Console.WriteLine("Leave: " + peer);
            client.OnMessage += message => Console.WriteLine("Message from " + message.From + ": " + message.BodyAsString);

            client.Start();
            Console.WriteLine("Running as " + client.DNSRecord + "; type lines to send them.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                client.SendEventMsg("Text", line);
            }
            client.Dispose();
            return 0;
        }
    }
}
