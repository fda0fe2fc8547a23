/*
 * Checks that a running client drops a peer it stops hearing from. B sends a snebsJoin in the name
 * of a peer that exists only as a sender, and A records the join. Nothing more comes from that
 * peer, so A must raise OnLeave for it within the timing window. B itself, still running, must
 * stay in A's list.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using EltaTo.SNEBS;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class PruneTests
    {
        /// <summary>
        /// The suite's one slow test: it waits past the 97 s a silent peer is kept.
        /// </summary>
        [Fact]
        public void RemovesAPeerNotHeardFor97Seconds()
        {
            using (var a = Bus.NewClient("Job 8 A"))
            using (var b = Bus.NewClient("Job 8 B"))
            {
                var silent = new SNEBSPeer(Bus.NewSwSerialNo(), "", "Test", "Job 8 silent", 0, "", "", "", 0, DateTime.Now);
                var joined = new ConcurrentQueue<string>();
                var left = new ConcurrentQueue<string>();
                a.OnJoin += peer => joined.Enqueue(peer.Key);
                a.OnLeave += peer => left.Enqueue(peer.Key);
                a.Start();
                b.Start();

                var watch = Stopwatch.StartNew();
                // The message names the made-up peer as its sender, so A adds that peer even
                // though B sent it.
                Assert.True(b.SendEventMsg(new SNEBSMessage("snebsJoin", silent)));
                Assert.True(Bus.WaitFor(() => joined.Contains(silent.Key)));

                Assert.True(Bus.WaitFor(() => left.Contains(silent.Key), 115000));
                // The leave must come no sooner than 97 s after the join was sent, and within 110
                // s.
                Assert.InRange(watch.Elapsed.TotalSeconds, 97, 110);
                // Only the silent peer is removed.
                Assert.NotNull(a.FindPeer(b.SwSerialNo));
            }
        }
    }
}
