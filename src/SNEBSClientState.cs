using System;

namespace EltaTo.SNEBS
{
    /// <summary>
    /// The life cycle of an SNEBSClient.
    /// </summary>
    public enum SNEBSClientState
    {
        /// <summary>
        /// Not on the bus.
        /// </summary>
        Stopped,
        /// <summary>
        /// A guaranteed start is retrying until the client runs.
        /// </summary>
        Starting,
        /// <summary>
        /// On the bus: announcing, listening and sending.
        /// </summary>
        Running,
        /// <summary>
        /// A guaranteed start was cancelled and is winding down.
        /// </summary>
        Stopping
    }
}
