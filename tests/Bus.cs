using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using EltaTo.SNEBS;
using Xunit;

// Every client of every test shares one bus, and a client answers any newcomer's join: tests
// that count the updates a client sends must not overlap with another test's clients.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaTo.SNEBS.Tests
{
    /// <summary>
    /// Clients for the tests: each with its own software serial number, on loopback only.
    /// </summary>
    internal static class Bus
    {
        public static SNEBSClient NewClient(string svcID, string swSerialNo = null)
        {
            var client = new SNEBSClient("Test", svcID, 0);
            client.SwSerialNo = swSerialNo ?? NewSwSerialNo();
            client.IPAddress = IPAddress.Loopback;
            return client;
        }

        public static string NewSwSerialNo()
        {
            return "T" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpper();
        }

        /// <summary>
        /// Waits until the condition holds; false when it still doesn't after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMsec = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMsec) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
