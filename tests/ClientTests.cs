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
    }
}
