using System;

namespace EltaTo.SNEBS
{
    /// <summary>
    /// Receives an event message from another client on the bus.
    /// </summary>
    /// <param name="message">The message received.</param>
    public delegate void SNEBSMessageDelegate(SNEBSMessage message);
}
