// Stand-in for the instrument-connectivity library's VXI-11 discovery, with only the
// members the PTP manager calls (PtpManager.GetInstrumentHostNames).

using System;
using System.Globalization;
using System.IO;
using System.Net;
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
            string[] lines;
            string[] columns;
            IPAddress rowAddress;
            string flagsText;
            int flags;
            byte[] mac;
            int i;

            try
            {
                lines = File.ReadAllLines(ArpTablePath);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            // Columns: IP address, HW type, Flags, HW address, Mask, Device; line 0 is the header.
            for (i = 1; i < lines.Length; i++)
            {
                columns = lines[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length < 4)
                {
                    continue;
                }

                if (!IPAddress.TryParse(columns[0], out rowAddress) || !rowAddress.Equals(this.m_address))
                {
                    continue;
                }

                flagsText = columns[2];
                if (flagsText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    flagsText = flagsText.Substring(2);
                }

                if (!Int32.TryParse(flagsText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out flags) ||
                    (flags & ArpFlagComplete) == 0)
                {
                    continue;
                }

                mac = ParseMacAddress(columns[3]);
                if (mac == null)
                {
                    continue;
                }

                this.m_macAddress = mac;
                return true;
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
            string[] parts;
            byte[] mac;
            bool nonZero;
            int i;

            parts = text.Split(':');
            if (parts.Length != 6)
            {
                return null;
            }

            mac = new byte[6];
            nonZero = false;

            for (i = 0; i < 6; i++)
            {
                if (parts[i].Length != 2 ||
                    !Byte.TryParse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mac[i]))
                {
                    return null;
                }

                if (mac[i] != 0)
                {
                    nonZero = true;
                }
            }

            return nonZero ? mac : null;
        }
    }
}
