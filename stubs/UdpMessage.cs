// Stand-in for the Alvotor sockets library's datagram (Alvotor.Sockets.UdpMessage), written from
// the calls in src/. It is not that library.
using System;
using System.Net;

namespace Alvotor.Sockets
{
    /// <summary>
    /// One datagram and the address it came from or goes to.
    /// </summary>
    public class UdpMessage
    {
        public UdpMessage(IPEndPoint address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        public IPEndPoint Address { get; private set; }
        public byte[] Data { get; private set; }
    }
}
