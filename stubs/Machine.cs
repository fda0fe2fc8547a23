// Stand-in for the Alvotor machine utilities (Alvotor.Utilities.Machine), written from the calls
// in src/. It is not that library: it reads the operating system and the network interfaces
// through .NET.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Alvotor.Utilities.Machine
{
    public static class Platform
    {
        public enum OS
        {
            Windows,
            Unix,
            Mac,
            Unknown
        }

        public static OS GetOS()
        {
            if (OperatingSystem.IsWindows()) return OS.Windows;
            if (OperatingSystem.IsMacOS()) return OS.Mac;
            if (OperatingSystem.IsLinux() || OperatingSystem.IsFreeBSD()) return OS.Unix;
            return OS.Unknown;
        }
    }

    public static class NicTool
    {
        /// <summary>
        /// The IPv4 unicast addresses of the interfaces that are up (loopback counts as up).
        /// </summary>
        public static IPAddress[] GetAllUnicastIPAddressesIPv4(bool includePrivate, bool includeLoopback)
        {
            var addresses = new List<IPAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var address in IPv4Addresses(nic))
                {
                    if ((includeLoopback || !IPAddress.IsLoopback(address)) && (includePrivate || !IsPrivate(address)))
                    {
                        addresses.Add(address);
                    }
                }
            }
            return addresses.ToArray();
        }

        /// <summary>
        /// Takes a new snapshot of the interfaces, keyed by id, and compares it with the old one:
        /// true when an interface appeared, went away, or changed its status or IPv4 addresses.
        /// A null old state is the first scan, and gives false.
        /// </summary>
        public static bool HasNetworkChanged(IDictionary<string, NetworkInterface> oldState, out IDictionary<string, NetworkInterface> newState, out string message)
        {
            newState = new Dictionary<string, NetworkInterface>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                newState[nic.Id] = nic;
            }
            message = "";
            if (oldState == null)
            {
                return false;
            }

            var changes = new List<string>();
            foreach (var nic in newState.Values)
            {
                NetworkInterface old;
                if (!oldState.TryGetValue(nic.Id, out old))
                {
                    changes.Add(nic.Name + " appeared");
                }
                else if (old.OperationalStatus != nic.OperationalStatus)
                {
                    changes.Add(nic.Name + " is now " + nic.OperationalStatus);
                }
                else if (!IPv4Addresses(old).SequenceEqual(IPv4Addresses(nic)))
                {
                    changes.Add(nic.Name + " changed its IPv4 addresses");
                }
            }
            foreach (var old in oldState.Values)
            {
                if (!newState.ContainsKey(old.Id))
                {
                    changes.Add(old.Name + " went away");
                }
            }
            message = "Network changed: " + string.Join(", ", changes);
            return changes.Count > 0;
        }

        private static IEnumerable<IPAddress> IPv4Addresses(NetworkInterface nic)
        {
            return nic.GetIPProperties().UnicastAddresses
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .OrderBy(a => a.ToString());
        }

        private static bool IsPrivate(IPAddress address)
        {
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }
    }
}
