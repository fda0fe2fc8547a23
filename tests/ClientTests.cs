/*
 * Runs real clients against each other on the shared loopback bus and checks what one client sees
 * of the others. Each test builds clients with Bus.NewClient and hooks their events to concurrent
 * queues, which the handlers fill while the test polls them. It starts the clients and then waits
 * with Bus.WaitFor until the expected entries arrive or the timeout ends the wait. Handlers that
 * collect messages keep only those whose sender has the expected software serial number, so
 * traffic from other clients on the bus doesn't count.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Alvotor.Logging;
using EltaTo.SNEBS;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class ClientTests
    {
        /// <summary>
        /// A documentation address (RFC 5737) that this machine doesn't have: joining the group on
        /// it fails here, so a client set to it never starts and sends nothing.
        /// </summary>
        private static readonly IPAddress NotOnThisMachine = IPAddress.Parse("203.0.113.1");

        [Fact]
        public void StartAndStop()
        {
            // Records every state change in order, so the last assertion can check the exact
            // sequence.
            var states = new ConcurrentQueue<SNEBSClientState>();
            using (var client = Bus.NewClient("Job 1"))
            {
                client.OnStateChange += state => states.Enqueue(state);

                Assert.True(client.Start());
                Assert.Equal(SNEBSClientState.Running, client.State);
                Assert.True(client.Active);
                // A second Start on a running client returns false and adds no state change.
                Assert.False(client.Start());

                client.Stop();
                Assert.Equal(SNEBSClientState.Stopped, client.State);
                Assert.False(client.Active);
            }
            // A plain Start and Stop report just Running and Stopped, with nothing in between.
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
                // Sending fails while the client isn't started.
                Assert.False(a.SendEventMsg("Text", "stopped"));
                a.Start();
                b.Start();
                c.Start();

                // An empty URI is refused even on a running client.
                Assert.False(a.SendEventMsg("", "no uri"));
                // The last argument addresses one client by its software serial number, so C must
                // not receive this message or the next one.
                Assert.True(a.SendEventMsg("Text", "to B", b.SwSerialNo));
                Assert.True(a.SendEventMsg("Text", new byte[] { 1, 2, 3 }, b.SwSerialNo));
                Assert.True(a.SendEventMsg("Text", "to all"));

                Assert.True(Bus.WaitFor(() => atB.Count >= 3 && atC.Count >= 1));
                // The byte body arrives as a string whose characters have the same codes, and B
                // sees the three messages in the order they were sent.
                Assert.Equal(new[] { "to B", "\u0001\u0002\u0003", "to all" }, atB.Select(m => m.BodyAsString));
                // C receives only the message sent without a destination.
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
                // Joins and updates as A sees them, keyed by the peer's software serial number.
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
                    // Counts B's updates before each ping, so an update that arrived earlier can't
                    // satisfy the wait for the answer.
                    int answered = updates.Count(sw => sw == b.SwSerialNo);
                    a.SendPing(b.SwSerialNo);
                    Assert.True(Bus.WaitFor(() => updates.Count(sw => sw == b.SwSerialNo) > answered, 6000));
                }
                // C was never pinged and sent no update during the test.
                Assert.DoesNotContain(c.SwSerialNo, updates);
            }
        }

        [Fact]
        public void AlwaysStartRetriesUntilRunningOrTheLimit()
        {
            using (var healthy = Bus.NewClient("Job 2 healthy"))
            using (var unreachable = Bus.NewClient("Job 2 unreachable"))
            {
                unreachable.IPAddress = NotOnThisMachine;
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // AlwaysStart returns true at once even though this client can't start, and leaves
                // it in Starting while it keeps trying.
                Assert.True(unreachable.AlwaysStart(2));
                Assert.Equal(SNEBSClientState.Starting, unreachable.State);
                // A second guaranteed start is refused while the first is still trying.
                Assert.False(unreachable.AlwaysStart(2));

                Assert.True(healthy.AlwaysStart());
                Assert.True(Bus.WaitFor(() => healthy.State == SNEBSClientState.Running));
                Assert.True(healthy.Active);

                // With a limit of 2 the client gives up and reports Stopped; the elapsed-time
                // assertion requires at least 2000 ms for this.
                Assert.True(Bus.WaitFor(() => unreachable.State == SNEBSClientState.Stopped));
                Assert.True(watch.ElapsedMilliseconds >= 2000, "three attempts a second apart");
                Assert.False(unreachable.Active);
            }
        }

        [Fact]
        public void StopCancelsAGuaranteedStart()
        {
            var states = new ConcurrentQueue<SNEBSClientState>();
            using (var client = Bus.NewClient("Cancelled"))
            {
                client.IPAddress = NotOnThisMachine;
                client.OnStateChange += state => states.Enqueue(state);
                Assert.True(client.AlwaysStart(0)); // no limit: only Stop() ends it
                client.Stop();
                Assert.True(Bus.WaitFor(() => client.State == SNEBSClientState.Stopped));
            }
            // A cancelled guaranteed start never reaches Running.
            Assert.Equal(new[] { SNEBSClientState.Starting, SNEBSClientState.Stopping, SNEBSClientState.Stopped }, states);
        }

        [Fact]
        public void ClientsDiscoverEachOther()
        {
            using (var a = Bus.NewClient("Job 3 A"))
            using (var b = Bus.NewClient("Job 3 B"))
            {
                var joinedA = new ConcurrentQueue<string>();
                var joinedB = new ConcurrentQueue<string>();
                var updatedA = new ConcurrentQueue<SNEBSPeer>();
                var leftA = new ConcurrentQueue<string>();
                a.OnJoin += peer => joinedA.Enqueue(peer.Key);
                b.OnJoin += peer => joinedB.Enqueue(peer.Key);
                a.OnUpdate += peer => updatedA.Enqueue(peer);
                a.OnLeave += peer => leftA.Enqueue(peer.Key);
                a.Start();
                b.Start();
                // DNSRecord.Key is the key under which the other client reports this one.
                Assert.True(Bus.WaitFor(() => joinedA.Contains(b.DNSRecord.Key) && joinedB.Contains(a.DNSRecord.Key)));

                // Renaming a running client reaches A as an update that carries the new name.
                b.NiceName = "Kitchen";
                Assert.True(Bus.WaitFor(() => updatedA.Any(peer => peer.Key == b.DNSRecord.Key && peer.NiceName == "Kitchen")));

                string oldKey = b.DNSRecord.Key;
                // A new software serial number gives B a new key, so A sees the old key leave and
                // the new key join.
                b.SwSerialNo = Bus.NewSwSerialNo();
                Assert.True(Bus.WaitFor(() => leftA.Contains(oldKey) && joinedA.Contains(b.DNSRecord.Key)));

                // After Stop, A sees B's current key leave.
                b.Stop();
                Assert.True(Bus.WaitFor(() => leftA.Contains(b.DNSRecord.Key)));
            }
        }

        [Fact]
        public void LooksPeersUp()
        {
            using (var a = Bus.NewClient("Job 4 A"))
            using (var b = Bus.NewClient("Job 4 B"))
            {
                a.Start();
                b.Start();
                Assert.True(Bus.WaitFor(() => a.FindPeer(b.SwSerialNo) != null));

                Assert.Equal(b.DNSRecord.Key, a.FindPeer(b.SwSerialNo).Key);
                // The serial number matches regardless of case when the service ID is given as
                // well.
                Assert.Equal(b.DNSRecord.Key, a.FindPeer(b.SwSerialNo.ToLower(), b.SvcID).Key);
                // Exactly one peer has B's service ID, because each test gives its clients their
                // own service IDs.
                Assert.Equal(b.DNSRecord.Key, Assert.Single(a.FindPeers(b.SvcID)).Key);
                Assert.Contains(a.ListAllPeers(), peer => peer.Key == b.DNSRecord.Key);
                Assert.Equal(b.NiceName, a.FindNiceName(b.SwSerialNo, b.SvcID));

                // An unknown or empty serial number, or an empty service ID, finds no peer.
                Assert.Null(a.FindPeer("unknown"));
                Assert.Null(a.FindPeer(""));
                Assert.Null(a.FindPeer(b.SwSerialNo, ""));
                Assert.Empty(a.FindPeers("unknown"));
                // An unknown service ID gives an empty list, but an empty one gives null.
                Assert.Null(a.FindPeers(""));
                // FindNiceName returns an empty string instead of null when nothing is found.
                Assert.Equal("", a.FindNiceName("unknown", b.SvcID));
                Assert.Equal("", a.FindNiceName("", b.SvcID));
            }
        }

        [Fact]
        public void IgnoresARepeatedSequenceNumber()
        {
            using (var a = Bus.NewClient("Duplicates A"))
            using (var b = Bus.NewClient("Duplicates B"))
            {
                // A peer that exists only as a sender: A sends messages in its name, and B keeps
                // just those.
                var from = new SNEBSPeer(Bus.NewSwSerialNo(), "", "Test", "Duplicates", 0, "", "", "", 0, DateTime.Now);
                var bodies = new ConcurrentQueue<string>();
                b.OnMessage += message => { if (message.From.IsSwSerialNoSameAs(from.SwSerialNo)) bodies.Enqueue(message.BodyAsString); };
                a.Start();
                b.Start();

                // Both sends carry sequence number 7, so B must drop the second; number 8 is new
                // and goes through.
                from.MsgSeqNo = 7;
                var message = new SNEBSMessage("Text", from, "once");
                Assert.True(a.SendEventMsg(message));
                Assert.True(a.SendEventMsg(message));
                from.MsgSeqNo = 8;
                message.BodyAsString = "next";
                Assert.True(a.SendEventMsg(message));

                Assert.True(Bus.WaitFor(() => bodies.Contains("next")));
                // Once "next" has arrived, the queue holds a single "once", which shows that the
                // repeat was dropped.
                Assert.Equal(new[] { "once", "next" }, bodies);
            }
        }

        [Fact]
        public void SynchronizesTheNiceNameOfItsOwnSoftware()
        {
            // Both clients share one software serial number and differ only in service ID.
            string swSerialNo = Bus.NewSwSerialNo();
            using (var a = Bus.NewClient("Job 7 A", swSerialNo))
            using (var b = Bus.NewClient("Job 7 B", swSerialNo))
            {
                var synchronized = new ConcurrentQueue<string>();
                // With SynchronizeNiceName set, A adopts the nice name that B announces and raises
                // OnNiceNameSynchronized with it.
                a.SynchronizeNiceName = true;
                a.OnNiceNameSynchronized += niceName => synchronized.Enqueue(niceName);
                a.Start();
                b.Start();

                b.NiceName = "Kitchen";
                Assert.True(Bus.WaitFor(() => synchronized.Contains("Kitchen")));
                Assert.Equal("Kitchen", a.NiceName);
            }
        }

        [Fact]
        public void ListsTheListenableAddresses()
        {
            string[] addresses = SNEBSClient.GetListenableIPAddresses();
            // The any-address comes first, and loopback is always among the entries.
            Assert.Equal("0.0.0.0", addresses[0]);
            Assert.Contains("127.0.0.1", addresses);
        }

        [Fact]
        public void LogsLinesAtOrAboveTheFilter()
        {
            var log = new StringWriter();
            var standardError = Console.Error;
            // Log lines are written to Console.Error, so the test captures it here and restores it
            // in finally, keeping later tests' output unaffected even if an assertion throws.
            Console.SetError(log);
            try
            {
                using (var loud = Bus.NewClient("Job 13 loud"))
                using (var quiet = Bus.NewClient("Job 13 quiet"))
                {
                    loud.LogSource = new LogMessageSource("SNEBS", "Job 13 loud");
                    loud.LogFilter = LogLevel.INFO;
                    loud.LogFilterDatabase = LogLevel.Status3;
                    quiet.LogSource = new LogMessageSource("SNEBS", "Job 13 quiet");
                    // At FAULT the quiet client logs nothing from a normal start and stop, while
                    // the loud client logs at INFO.
                    quiet.LogFilter = LogLevel.FAULT;
                    quiet.LogFilterDatabase = LogLevel.FAULT;
                    loud.Start();
                    quiet.Start();
                    loud.Stop();
                    quiet.Stop();
                }
            }
            finally
            {
                Console.SetError(standardError);
            }
            string[] lines = log.ToString().Split('\n');
            Assert.Contains(lines, line => line.Contains("Job 13 loud") && line.Contains("Started."));
            Assert.DoesNotContain(lines, line => line.Contains("Job 13 quiet"));
            // The line that reports removing all records appears exactly once, so the quiet
            // client's copy is filtered out.
            Assert.Single(lines, line => line.Contains("Removed all records"));
        }
    }
}
