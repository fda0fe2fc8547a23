using System;
using System.Collections.Generic;

namespace EltaTo.SNEBS.DNS
{
    /// <summary>
    /// Looks up the peers known on the bus.
    /// </summary>
    public interface ILookup
    {
        /// <summary>
        /// The first peer with this software serial number, or null.
        /// </summary>
        SNEBSPeer FindPeer(string swSerialNo);

        /// <summary>
        /// The peer with this software serial number and service ID, or null.
        /// </summary>
        SNEBSPeer FindPeer(string swSerialNo, string svcID);

        /// <summary>
        /// The peers with this service ID.
        /// </summary>
        List<SNEBSPeer> FindPeers(string svcID);

        /// <summary>
        /// Every known peer.
        /// </summary>
        List<SNEBSPeer> ListAllPeers();

        /// <summary>
        /// The latest nice name heard for this software serial number and service ID, or "".
        /// </summary>
        string FindNiceName(string swSerialNo, string svcID);
    }
}
