// Stand-in for the Alvotor sockets library's multicast server (Alvotor.Sockets.UDP), written from
// the calls in src/. It is not that library: it joins a UDP multicast group with .NET sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Alvotor.Logging;

namespace Alvotor.Sockets.UDP
{
    public delegate void PacketReceivedDelegate(UdpMessage message);

    /// <summary>
    /// Listens to a multicast group on one port, shared with the other listeners of this machine,
    /// and sends to it through the interface that IPAddress names.
    /// </summary>
    public class UdpServerMulticast
    {
        private readonly LogMessageSource _logSource = new LogMessageSource("Alvotor", "UDP Multicast");
        private Socket _socket;

        public string Group { get; set; }
        public IPAddress GroupIP { get { return IPAddress.Parse(Group); } }
        public int Port { get; set; }
        public IPAddress IPAddress { get; set; } = IPAddress.Any;
        public bool Active { get { return _socket != null; } }
        public LogLevel LogFilter { get; set; } = LogLevel.WARNING;

        public event PacketReceivedDelegate OnPacketReceived;

        /// <summary>
        /// Joins the group and starts receiving; throws when it can't.
        /// </summary>
        public void Listen()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, Port));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(GroupIP, IPAddress));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.GetAddressBytes());
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            }
            catch
            {
                socket.Close();
                throw;
            }
            _socket = socket;
            new Thread(() => Receive(socket)) { IsBackground = true, Name = "UdpServerMulticast" }.Start();
        }

        public void Stop()
        {
            var socket = _socket;
            _socket = null;
            if (socket != null) socket.Close();
        }

        /// <summary>
        /// Sends the datagram; returns the number of bytes sent.
        /// </summary>
        public int Send(UdpMessage message)
        {
            return _socket.SendTo(message.Data, message.Address);
        }

        private void Receive(Socket socket)
        {
            var buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (Exception)
                {
                    return; // closed by Stop()
                }
                var data = new byte[length];
                Array.Copy(buffer, data, length);
                try
                {
                    OnPacketReceived?.Invoke(new UdpMessage((IPEndPoint)from, data));
                }
                catch (Exception e)
                {
                    if (LogLevel.ERROR >= LogFilter)
                    {
                        Logger.GetInstance().Log(new LogMessage(_logSource, "Packet handler failed (" + e.Message + ")", LogLevel.ERROR));
                    }
                }
            }
        }
    }
}
