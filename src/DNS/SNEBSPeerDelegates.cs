using System;

namespace EltaTo.SNEBS.DNS
{
    /// <summary>
    /// A peer was heard for the first time.
    /// </summary>
    /// <param name="record">The peer.</param>
    public delegate void JoinDelegate(SNEBSPeer record);

    /// <summary>
    /// A known peer was heard again.
    /// </summary>
    /// <param name="record">The peer as now known.</param>
    public delegate void UpdateDelegate(SNEBSPeer record);

    /// <summary>
    /// A peer left or was removed.
    /// </summary>
    /// <param name="record">The peer as last known.</param>
    public delegate void LeaveDelegate(SNEBSPeer record);
}
