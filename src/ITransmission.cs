using System;

namespace EltaTo.SNEBS
{
    /// <summary>
    /// Starts a bus client and sends event messages through it.
    /// </summary>
    public interface ITransmission
    {
        /// <summary>
        /// Sends an event message with a binary body; an empty destination reaches every client.
        /// </summary>
        bool SendEventMsg(string uri, byte[] body, string destination = "");

        /// <summary>
        /// Sends an event message with a text body; an empty destination reaches every client.
        /// </summary>
        bool SendEventMsg(string uri, string body, string destination = "");

        /// <summary>
        /// Starts at once; false when already started.
        /// </summary>
        bool Start();

        /// <summary>
        /// Starts, retrying every second until it runs or retryLimit attempts have failed.
        /// </summary>
        bool AlwaysStart(int retryLimit = 30);
    }
}
