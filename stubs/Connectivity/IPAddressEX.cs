// Stand-in for the instrument-connectivity library's VXI-11 discovery, with only the
// members the PTP manager calls (PtpManager.GetInstrumentHostNames).

using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// An IPv4 address found by VXI-11 discovery, with lookups of its MAC address
    /// (kernel ARP table) and host name (reverse DNS).
    /// </summary>
    public class IPAddressEX
    {
        private const string ArpTablePath = "/proc/net/arp";

        /// <summary>
        /// ATF_COM: the ARP entry is complete.
        /// </summary>
        private const int ArpFlagComplete = 0x2;

        private IPAddress m_address;
        private byte[] m_macAddress;
        private string m_hostname;

        /// <summary>
        /// Wraps the address of an answering server.
        /// </summary>
        /// <param name="address">The server's IPv4 address.</param>
        internal IPAddressEX(IPAddress address)
        {
            this.m_address = address;
        }

        /// <summary>
        /// The 6-byte MAC address set by a successful LookupMacAddress; null before.
        /// </summary>
        public byte[] MacAddress
        {
            get { return this.m_macAddress; }
        }

        /// <summary>
        /// The host name set by a successful LookupHostname, as the resolver returns it; null before.
        /// </summary>
        public string Hostname
        {
            get { return this.m_hostname; }
        }

        /// <summary>
        /// Looks the address up in the kernel ARP table (/proc/net/arp) and sets MacAddress.
        /// </summary>
        /// <returns>True when a complete entry with a non-zero MAC address was found.</returns>
        public bool LookupMacAddress()
        {
            string[] lines = File.ReadAllLines(ArpTablePath);
            string[] columns;
            byte[] mac;

            // Columns: IP address, HW type, Flags (0x.. hex), HW address, Mask, Device; line 0 is
            // the header.
            for (int i = 1; i < lines.Length; i++)
            {
                columns = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length < 4 || columns[0] != this.m_address.ToString() ||
                    (Convert.ToInt32(columns[2], 16) & ArpFlagComplete) == 0)
                {
                    continue;
                }

                mac = ParseMacAddress(columns[3]);
                if (mac != null)
                {
                    this.m_macAddress = mac;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reverse DNS lookup of the address; sets Hostname to the name the resolver returns.
        /// </summary>
        /// <returns>True when a name other than the address itself was found.</returns>
        public bool LookupHostname()
        {
            IPHostEntry entry;

            try
            {
                entry = Dns.GetHostEntry(this.m_address);
            }
            catch (SocketException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            if (entry == null || String.IsNullOrEmpty(entry.HostName) ||
                entry.HostName == this.m_address.ToString())
            {
                return false;
            }

            this.m_hostname = entry.HostName;
            return true;
        }

        /// <summary>
        /// Parses "aa:bb:cc:dd:ee:ff"; null when malformed or all zero (incomplete entry).
        /// </summary>
        private static byte[] ParseMacAddress(string text)
        {
            PhysicalAddress address;

            if (!PhysicalAddress.TryParse(text, out address) || address.GetAddressBytes().Length != 6 ||
                Array.TrueForAll(address.GetAddressBytes(), b => b == 0))
            {
                return null;
            }

            return address.GetAddressBytes();
        }
    }
}
