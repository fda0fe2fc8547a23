/*
 * Tests the peer database and the peer comparison on their own, with no bus. AddUpdate must tell a
 * new peer from a changed one and an unchanged one, and must hold back an IP-only change while the
 * stored peer is recent. The database must raise join, update and leave events and remember a nice
 * name after deletion. FindOldPeers must choose peers by how long they have been silent, and the
 * peer comparison and sequence-number rules are checked as well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EltaTo.SNEBS.DNS;
using Xunit;

namespace EltaTo.SNEBS.Tests
{
    public class PeerDatabaseTests
    {
        /// <summary>
        /// A fixed start time, so that peers built separately compare equal.
        /// </summary>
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

            // A peer that differs only in IP address is refused while the stored one was just
            // active; once its last activity lies 10 s back, the same change is accepted.
            Assert.False(database.AddUpdate(NewPeer("127.0.0.2")));
            Assert.Equal("127.0.0.1", database.FindPeer("sw1", "Svc").IPAddress);

            stored.LastActivity = DateTime.Now.AddSeconds(-10);
            Assert.True(database.AddUpdate(NewPeer("127.0.0.2")));
            Assert.Equal("127.0.0.2", database.FindPeer("sw1", "Svc").IPAddress);
        }

        [Fact]
        public void AddsUpdatesAndRemovesPeers()
        {
            var database = new SNEBSPeerDatabase();
            var events = new List<string>();
            database.OnJoin += peer => events.Add("join " + peer.NiceName);
            database.OnUpdate += peer => events.Add("update " + peer.NiceName);
            database.OnLeave += peer => events.Add("leave " + peer.NiceName);

            // A null peer and an empty peer are both refused.
            Assert.False(database.AddUpdate(null));
            Assert.False(database.AddUpdate(new SNEBSPeer()));
            Assert.True(database.AddUpdate(NewPeer()));
            // An identical peer returns false, yet the event list shows that it still raises an
            // update.
            Assert.False(database.AddUpdate(NewPeer()));
            Assert.True(database.AddUpdate(NewPeer(niceName: "Kitchen")));
            // The serial-number lookup ignores case.
            Assert.Equal("Kitchen", database.FindPeer("SW1").NiceName);

            database.Delete(NewPeer());
            Assert.Null(database.FindPeer("sw1"));
            // The nice name is still found after the peer is deleted.
            Assert.Equal("Kitchen", database.FindNiceName("sw1", "Svc"));

            database.AddUpdate(NewPeer());
            // Clear raises a leave for the peer that was still stored.
            database.Clear();
            Assert.Empty(database.ListAllPeers());
            Assert.Equal(new[] { "join Nice", "update Nice", "update Kitchen", "leave Kitchen", "join Nice", "leave Nice" }, events);
        }

        [Fact]
        public void FindsPeersNotHeardForLongerThanTheSpan()
        {
            var database = new SNEBSPeerDatabase();
            var silent = NewPeer();
            database.AddUpdate(silent);
            database.AddUpdate(new SNEBSPeer("sw2", "", "Class", "Svc", 80, "127.0.0.1", "", "", 0, Started));
            silent.LastActivity = DateTime.Now.AddSeconds(-62);

            // Silent for 62 s, the peer counts as old for a 61 s span but not for 97 s, and the
            // other peer, just added, counts for neither.
            Assert.Equal(new[] { silent.Key }, database.FindOldPeers(TimeSpan.FromSeconds(61)).Select(peer => peer.Key));
            Assert.Empty(database.FindOldPeers(TimeSpan.FromSeconds(97)));

            // Adding the same peer again refreshes its last activity, so it is no longer old.
            database.AddUpdate(NewPeer());
            Assert.Empty(database.FindOldPeers(TimeSpan.FromSeconds(61)));
        }

        [Fact]
        public void ComparesPeers()
        {
            var peer = NewPeer();
            var sameButOlder = NewPeer();
            sameButOlder.LastActivity = DateTime.Now.AddHours(-1);
            sameButOlder.MsgSeqNo = 5;
            // Last activity and sequence number take no part in either comparison.
            Assert.False(SNEBSPeer.IsDifferent(peer, sameButOlder));
            Assert.False(SNEBSPeer.IsDifferent_OnlyIPAddress(peer, sameButOlder));

            var moved = NewPeer("127.0.0.2");
            Assert.True(SNEBSPeer.IsDifferent(peer, moved));
            Assert.True(SNEBSPeer.IsDifferent_OnlyIPAddress(peer, moved));
            // A change of IP address together with the name is not an IP-only change.
            Assert.False(SNEBSPeer.IsDifferent_OnlyIPAddress(peer, NewPeer("127.0.0.2", "Kitchen")));
            Assert.Throws<ArgumentNullException>(() => SNEBSPeer.IsDifferent(peer, null));

            // Going from 5 back to 3 counts as one message out of sequence, and a negative
            // sequence number is stored as -1.
            sameButOlder.MsgSeqNo = 3;
            Assert.Equal(1, sameButOlder.CountMessagesOutOfSequence);
            sameButOlder.MsgSeqNo = -5;
            Assert.Equal(-1, sameButOlder.MsgSeqNo);
        }
    }
}
