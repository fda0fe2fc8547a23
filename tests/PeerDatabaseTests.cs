using System;
using System.Collections.Concurrent;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class PeerDatabaseTests
    {
        private static readonly DateTime Started = new DateTime(2026, 1, 2, 3, 4, 5);

        private static SNEBSPeer NewPeer(string ipAddress = "127.0.0.1", string niceName = "Nice")
        {
            return new SNEBSPeer("sw1", "hw1", "Class", "Svc", 80, ipAddress, "", niceName, 0, Started);
        }

        [Fact]
        public void AppliesAnIPOnlyChangeOnlyAfterTheUpdateWindow()
        {
            var database = new SNEBSPeerDatabase();
            var stored = NewPeer();
            database.AddUpdate(stored);

            Assert.False(database.AddUpdate(NewPeer("127.0.0.2")));
            Assert.Equal("127.0.0.1", database.FindPeer("sw1", "Svc").IPAddress);

            stored.LastActivity = DateTime.Now.AddSeconds(-10);
            Assert.True(database.AddUpdate(NewPeer("127.0.0.2")));
            Assert.Equal("127.0.0.2", database.FindPeer("sw1", "Svc").IPAddress);
        }
    }
}
