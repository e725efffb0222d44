// Stand-in for the instrument-connectivity library's VXI-11 discovery, with only the
// members the PTP manager calls (PtpManager.GetInstrumentHostNames).

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// Finds VXI-11 instruments on the local subnets by broadcasting an ONC RPC portmapper
    /// GETPORT call for the VXI-11 core program and collecting the answers.
    /// </summary>
    public class Vxi11Discovery
    {
        private const int PortmapperPort = 111;

        /// <summary>
        /// How long, in total, replies are collected after the calls are sent.
        /// </summary>
        private const int ReplyWindowMilliseconds = 1000;

        private static Random m_random = new Random();

        /// <summary>
        /// Broadcasts one portmapper GETPORT call for VXI-11 core (TCP) on the subnet of every
        /// up, non-loopback IPv4 interface address and collects the replies for about a second.
        /// </summary>
        /// <returns>One entry per IPv4 address that answered with a non-zero port; an empty
        /// array when nobody answered.</returns>
        public IPAddressEX[] GetLocalServers()
        {
            List<IPAddress> servers = new List<IPAddress>();
            List<IPAddressEX> result = new List<IPAddressEX>();
            byte[] buffer = new byte[1500];
            UInt32 xid;
            byte[] call;
            EndPoint from;
            DateTime deadline;
            int remaining;
            int received;

            lock (m_random)
            {
                xid = (UInt32)m_random.Next();
            }
            call = BuildGetPortCall(xid);

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.EnableBroadcast = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                foreach (IPAddress broadcast in GetBroadcastAddresses())
                {
                    socket.SendTo(call, new IPEndPoint(broadcast, PortmapperPort));
                }

                deadline = DateTime.UtcNow.AddMilliseconds(ReplyWindowMilliseconds);
                while ((remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0 &&
                    socket.Poll(remaining * 1000, SelectMode.SelectRead))
                {
                    from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        received = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException)
                    {
                        // For example an ICMP error reported on the socket; keep listening.
                        continue;
                    }

                    IPAddress server = ((IPEndPoint)from).Address;
                    if (IsServerReply(buffer, received, xid) && !servers.Contains(server))
                    {
                        servers.Add(server);
                        result.Add(new IPAddressEX(server));
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Subnet broadcast addresses (address OR NOT mask) of the up, non-loopback IPv4
        /// interface addresses, without duplicates.
        /// </summary>
        private static List<IPAddress> GetBroadcastAddresses()
        {
            List<IPAddress> broadcasts = new List<IPAddress>();

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork || info.IPv4Mask == null)
                    {
                        continue;
                    }

                    byte[] bytes = info.Address.GetAddressBytes();
                    byte[] mask = info.IPv4Mask.GetAddressBytes();
                    for (int k = 0; k < 4; k++)
                    {
                        bytes[k] = (byte)(bytes[k] | ~mask[k]);
                    }

                    IPAddress broadcast = new IPAddress(bytes);
                    if (!broadcasts.Contains(broadcast))
                    {
                        broadcasts.Add(broadcast);
                    }
                }
            }

            return broadcasts;
        }

        /// <summary>
        /// Builds the RPC CALL, all XDR words: xid, CALL 0, rpcvers 2, portmapper 100000 v2,
        /// GETPORT 3, AUTH_NULL credential and verifier, then VXI-11 core 395183 v1, TCP 6, port 0.
        /// </summary>
        private static byte[] BuildGetPortCall(UInt32 xid)
        {
            UInt32[] words = new UInt32[] { xid, 0, 2, 100000, 2, 3, 0, 0, 0, 0, 395183, 1, 6, 0 };
            byte[] call = new byte[words.Length * 4];

            for (int i = 0; i < words.Length; i++)
            {
                BinaryPrimitives.WriteUInt32BigEndian(call.AsSpan(i * 4), words[i]);
            }

            return call;
        }

        /// <summary>
        /// True when the datagram is an accepted, successful REPLY to our call (same xid)
        /// carrying a non-zero port: xid, REPLY 1, MSG_ACCEPTED 0, verifier (flavor, length,
        /// body padded to 4 bytes), SUCCESS 0, port.
        /// </summary>
        private static bool IsServerReply(byte[] data, int length, UInt32 xid)
        {
            if (length < 28 || GetUInt32(data, 0) != xid || GetUInt32(data, 4) != 1 || GetUInt32(data, 8) != 0)
            {
                return false;
            }

            UInt32 verifierLength = GetUInt32(data, 16);
            if (verifierLength > 400 || length < 28 + ((verifierLength + 3) & ~3u))
            {
                return false;
            }

            int offset = 20 + (int)((verifierLength + 3) & ~3u);
            return GetUInt32(data, offset) == 0 && GetUInt32(data, offset + 4) != 0;
        }

        private static UInt32 GetUInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset));
        }
    }
}
