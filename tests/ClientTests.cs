using System;
using System.Collections.Concurrent;
using System.Linq;
using EltaTo.SNEBS;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class ClientTests
    {
        [Fact]
        public void StartAndStop()
        {
            var states = new ConcurrentQueue<SNEBSClientState>();
            using (var client = Bus.NewClient("Job 1"))
            {
                client.OnStateChange += state => states.Enqueue(state);

                Assert.True(client.Start());
                Assert.Equal(SNEBSClientState.Running, client.State);
                Assert.True(client.Active);
                Assert.False(client.Start());

                client.Stop();
                Assert.Equal(SNEBSClientState.Stopped, client.State);
                Assert.False(client.Active);
            }
            Assert.Equal(new[] { SNEBSClientState.Running, SNEBSClientState.Stopped }, states);
        }

        [Fact]
        public void SendsEventMessagesToOneOrEveryClient()
        {
            using (var a = Bus.NewClient("Job 5 A"))
            using (var b = Bus.NewClient("Job 5 B"))
            using (var c = Bus.NewClient("Job 5 C"))
            {
                var atB = new ConcurrentQueue<SNEBSMessage>();
                var atC = new ConcurrentQueue<SNEBSMessage>();
                b.OnMessage += message => { if (message.From.IsSwSerialNoSameAs(a.SwSerialNo)) atB.Enqueue(message); };
                c.OnMessage += message => { if (message.From.IsSwSerialNoSameAs(a.SwSerialNo)) atC.Enqueue(message); };
                Assert.False(a.SendEventMsg("Text", "stopped"));
                a.Start();
                b.Start();
                c.Start();

                Assert.False(a.SendEventMsg("", "no uri"));
                Assert.True(a.SendEventMsg("Text", "to B", b.SwSerialNo));
                Assert.True(a.SendEventMsg("Text", new byte[] { 1, 2, 3 }, b.SwSerialNo));
                Assert.True(a.SendEventMsg("Text", "to all"));

                Assert.True(Bus.WaitFor(() => atB.Count >= 3 && atC.Count >= 1));
                Assert.Equal(new[] { "to B", "\u0001\u0002\u0003", "to all" }, atB.Select(m => m.BodyAsString));
                Assert.Equal(new[] { "to all" }, atC.Select(m => m.BodyAsString));
            }
        }

        [Fact]
        public void PingedClientAloneAnswers()
        {
            using (var a = Bus.NewClient("Job 6 A"))
            using (var b = Bus.NewClient("Job 6 B"))
            using (var c = Bus.NewClient("Job 6 C"))
            {
                var joins = new ConcurrentQueue<string>();
                var updates = new ConcurrentQueue<string>();
                a.OnJoin += peer => joins.Enqueue(peer.SwSerialNo);
                a.OnUpdate += peer => updates.Enqueue(peer.SwSerialNo);
                a.Start();
                b.Start();
                Assert.True(Bus.WaitFor(() => joins.Contains(b.SwSerialNo)));
                // C starts last, so it answers no join and stays silent until its periodic update;
                // B answers C's join once.
                c.Start();
                Assert.True(Bus.WaitFor(() => joins.Contains(c.SwSerialNo) && updates.Contains(b.SwSerialNo)));

                for (int ping = 1; ping <= 2; ping++)
                {
                    int answered = updates.Count(sw => sw == b.SwSerialNo);
                    a.SendPing(b.SwSerialNo);
                    Assert.True(Bus.WaitFor(() => updates.Count(sw => sw == b.SwSerialNo) > answered, 6000));
                }
                Assert.DoesNotContain(c.SwSerialNo, updates);
            }
        }
    }
}
