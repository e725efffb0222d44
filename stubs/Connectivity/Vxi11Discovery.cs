// Stand-in for the instrument-connectivity library's VXI-11 discovery, with only the
// members the PTP manager calls (PtpManager.GetInstrumentHostNames).

using System;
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
        private const UInt32 PortmapperProgram = 100000;
        private const UInt32 PortmapperVersion = 2;
        private const UInt32 PortmapperProcGetPort = 3;
        private const UInt32 Vxi11CoreProgram = 395183;
        private const UInt32 Vxi11CoreVersion = 1;
        private const UInt32 IpProtoTcp = 6;
        private const UInt32 RpcVersion = 2;
        private const UInt32 MsgTypeCall = 0;
        private const UInt32 MsgTypeReply = 1;
        private const UInt32 ReplyStatAccepted = 0;
        private const UInt32 AcceptStatSuccess = 0;
        private const UInt32 AuthNull = 0;

        /// <summary>
        /// Longest opaque body an RPC verifier may carry (RFC 5531).
        /// </summary>
        private const int MaxAuthBytes = 400;

        /// <summary>
        /// How long, in total, replies are collected after the calls are sent.
        /// </summary>
        private const int ReplyWindowMilliseconds = 1000;

        private static Random m_random = new Random();

        /// <summary>
        /// Broadcasts one portmapper GETPORT call for VXI-11 core (TCP) on the subnet of every
        /// up, non-loopback IPv4 interface address and collects the replies for about a second.
        /// </summary>
        /// <returns>One entry per distinct IPv4 address that answered with a non-zero port;
        /// an empty array when nobody answered.</returns>
        public IPAddressEX[] GetLocalServers()
        {
            List<IPAddress> broadcasts;
            List<IPAddress> servers;
            List<IPAddressEX> result;
            Socket socket;
            UInt32 xid;
            byte[] call;
            byte[] buffer;
            EndPoint from;
            IPAddress server;
            DateTime deadline;
            int remaining;
            int received;
            int i;

            broadcasts = GetBroadcastAddresses();
            servers = new List<IPAddress>();
            result = new List<IPAddressEX>();

            if (broadcasts.Count == 0)
            {
                return result.ToArray();
            }

            lock (m_random)
            {
                xid = (UInt32)m_random.Next();
            }

            call = BuildGetPortCall(xid);
            buffer = new byte[1500];

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.EnableBroadcast = true;
                socket.Bind(new IPEndPoint(IPAddress.Any, 0));

                for (i = 0; i < broadcasts.Count; i++)
                {
                    try
                    {
                        socket.SendTo(call, new IPEndPoint(broadcasts[i], PortmapperPort));
                    }
                    catch (SocketException)
                    {
                        // This subnet cannot be reached right now; the others still count.
                    }
                }

                deadline = DateTime.UtcNow.AddMilliseconds(ReplyWindowMilliseconds);

                while (true)
                {
                    remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remaining <= 0)
                    {
                        break;
                    }

                    if (!socket.Poll(remaining * 1000, SelectMode.SelectRead))
                    {
                        break;
                    }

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

                    if (!IsServerReply(buffer, received, xid))
                    {
                        continue;
                    }

                    server = ((IPEndPoint)from).Address;
                    if (server.IsIPv4MappedToIPv6)
                    {
                        server = server.MapToIPv4();
                    }

                    if (!servers.Contains(server))
                    {
                        servers.Add(server);
                        result.Add(new IPAddressEX(server));
                    }
                }
            }
            finally
            {
                socket.Close();
            }

            return result.ToArray();
        }

        /// <summary>
        /// Subnet broadcast addresses (address OR NOT mask) of the up, non-loopback IPv4
        /// interface addresses, without duplicates.
        /// </summary>
        private static List<IPAddress> GetBroadcastAddresses()
        {
            List<IPAddress> broadcasts;
            NetworkInterface[] interfaces;
            IPAddress broadcast;
            byte[] address;
            byte[] mask;
            byte[] bytes;
            int i;
            int k;

            broadcasts = new List<IPAddress>();

            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                return broadcasts;
            }

            foreach (NetworkInterface nic in interfaces)
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork ||
                        IPAddress.IsLoopback(info.Address) ||
                        info.IPv4Mask == null)
                    {
                        continue;
                    }

                    address = info.Address.GetAddressBytes();
                    mask = info.IPv4Mask.GetAddressBytes();
                    if (mask.Length != 4)
                    {
                        continue;
                    }

                    bytes = new byte[4];
                    for (k = 0; k < 4; k++)
                    {
                        bytes[k] = (byte)(address[k] | ~mask[k]);
                    }

                    broadcast = new IPAddress(bytes);

                    for (i = 0; i < broadcasts.Count; i++)
                    {
                        if (broadcasts[i].Equals(broadcast))
                        {
                            break;
                        }
                    }

                    if (i == broadcasts.Count)
                    {
                        broadcasts.Add(broadcast);
                    }
                }
            }

            return broadcasts;
        }

        /// <summary>
        /// Builds the RPC CALL: portmapper v2 GETPORT, AUTH_NULL credential and verifier,
        /// arguments VXI-11 core program, version 1, TCP, port 0.
        /// </summary>
        private static byte[] BuildGetPortCall(UInt32 xid)
        {
            byte[] call;
            int offset;

            call = new byte[56];
            offset = 0;

            offset = PutUInt32(call, offset, xid);
            offset = PutUInt32(call, offset, MsgTypeCall);
            offset = PutUInt32(call, offset, RpcVersion);
            offset = PutUInt32(call, offset, PortmapperProgram);
            offset = PutUInt32(call, offset, PortmapperVersion);
            offset = PutUInt32(call, offset, PortmapperProcGetPort);
            offset = PutUInt32(call, offset, AuthNull);   // credential flavor
            offset = PutUInt32(call, offset, 0);          // credential length
            offset = PutUInt32(call, offset, AuthNull);   // verifier flavor
            offset = PutUInt32(call, offset, 0);          // verifier length
            offset = PutUInt32(call, offset, Vxi11CoreProgram);
            offset = PutUInt32(call, offset, Vxi11CoreVersion);
            offset = PutUInt32(call, offset, IpProtoTcp);
            offset = PutUInt32(call, offset, 0);          // port (ignored by GETPORT)

            return call;
        }

        /// <summary>
        /// True when the datagram is an accepted, successful REPLY to our call (same xid)
        /// carrying a non-zero port.
        /// </summary>
        private static bool IsServerReply(byte[] data, int length, UInt32 xid)
        {
            UInt32 verifierLength;
            int offset;

            // xid, msg_type, reply_stat, verifier flavor and length.
            if (length < 20)
            {
                return false;
            }

            if (GetUInt32(data, 0) != xid ||
                GetUInt32(data, 4) != MsgTypeReply ||
                GetUInt32(data, 8) != ReplyStatAccepted)
            {
                return false;
            }

            verifierLength = GetUInt32(data, 16);
            if (verifierLength > MaxAuthBytes)
            {
                return false;
            }

            // The opaque verifier body is padded to a multiple of 4 bytes.
            offset = 20 + (int)((verifierLength + 3) & ~3u);

            // accept_stat and port.
            if (length < offset + 8)
            {
                return false;
            }

            if (GetUInt32(data, offset) != AcceptStatSuccess)
            {
                return false;
            }

            return GetUInt32(data, offset + 4) != 0;
        }

        /// <summary>
        /// Writes an XDR unsigned int (big-endian) and returns the offset after it.
        /// </summary>
        private static int PutUInt32(byte[] data, int offset, UInt32 value)
        {
            data[offset] = (byte)(value >> 24);
            data[offset + 1] = (byte)(value >> 16);
            data[offset + 2] = (byte)(value >> 8);
            data[offset + 3] = (byte)value;
            return offset + 4;
        }

        /// <summary>
        /// Reads an XDR unsigned int (big-endian).
        /// </summary>
        private static UInt32 GetUInt32(byte[] data, int offset)
        {
            return ((UInt32)data[offset] << 24) |
                   ((UInt32)data[offset + 1] << 16) |
                   ((UInt32)data[offset + 2] << 8) |
                   (UInt32)data[offset + 3];
        }
    }
}
