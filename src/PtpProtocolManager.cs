using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Native protocol manager. It owns the PTP event (UDP 319) and general (UDP 320) sockets,
	/// joined to the PTP multicast group on one adapter, sends management messages and hands
	/// the sockets to the read thread. It lives in unmanaged memory, so the sockets are held
	/// through GCHandles; NativeHelpers.DeleteProtocolManager closes them and frees it.
	/// </summary>
	internal unsafe struct PtpProtocolManager
	{
		internal const byte ActionGet = 0;
		internal const byte ActionSet = 1;
		internal const byte ActionResponse = 2;

		private static readonly IPAddress s_ptpMulticastAddress = IPAddress.Parse("224.0.1.129");
		private static readonly IPEndPoint s_ptpGeneralEndPoint = new IPEndPoint(s_ptpMulticastAddress, 320);

		private IntPtr m_eventSocket;
		private IntPtr m_generalSocket;
		private ushort m_sequenceId;

		/// <summary>
		/// Allocates a protocol manager with no sockets; initializeNetProtocol opens them.
		/// </summary>
		internal static PtpProtocolManager* Create()
		{
			PtpProtocolManager* protocolManager = (PtpProtocolManager*)Marshal.AllocHGlobal(sizeof(PtpProtocolManager));
			*protocolManager = new PtpProtocolManager();
			return protocolManager;
		}

		/// <summary>
		/// Opens the event and general sockets on the adapter given by name, IPv4 address or MAC
		/// address; an empty string takes the first adapter that is up, not loopback, and has IPv4.
		/// </summary>
		internal void initializeNetProtocol(String adapterAddress)
		{
			IPAddress localAddress = FindAdapterAddress(adapterAddress);

			m_eventSocket = GCHandle.ToIntPtr(GCHandle.Alloc(OpenSocket(localAddress, 319)));
			m_generalSocket = GCHandle.ToIntPtr(GCHandle.Alloc(OpenSocket(localAddress, 320)));
		}

		internal Socket EventSocket
		{
			get { return (Socket)GCHandle.FromIntPtr(m_eventSocket).Target; }
		}

		internal Socket GeneralSocket
		{
			get { return (Socket)GCHandle.FromIntPtr(m_generalSocket).Target; }
		}

		/// <summary>
		/// Sends a management message with one MANAGEMENT TLV to the PTP general port.
		/// </summary>
		internal void SendManagementMessage(byte domain, byte[] targetClockId, ushort targetPortNumber,
			byte action, PtpManagementId managementId, byte[] dataField)
		{
			int dataLength = (dataField == null) ? 0 : dataField.Length;
			byte[] message = new byte[54 + dataLength];

			message[0] = (byte)PtpMessageType.ManagementMessage;
			message[1] = 2;
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), (ushort)message.Length);
			message[4] = domain;
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(30), m_sequenceId++);
			message[32] = (byte)ControlField.ManagementMessage;
			message[33] = 0x7F;
			Array.Copy(targetClockId, 0, message, 34, 8);
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(42), targetPortNumber);
			message[46] = action;
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(48), (ushort)PtpTlvType.Management);
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(50), (ushort)(2 + dataLength));
			BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(52), (ushort)managementId);
			if (dataLength > 0)
			{
				Array.Copy(dataField, 0, message, 54, dataLength);
			}

			GeneralSocket.SendTo(message, s_ptpGeneralEndPoint);
		}

		/// <summary>
		/// Closes both sockets, which ends a read thread waiting on them. Safe to call twice.
		/// </summary>
		internal void Close()
		{
			CloseSocket(ref m_eventSocket);
			CloseSocket(ref m_generalSocket);
		}

		private static void CloseSocket(ref IntPtr socketHandle)
		{
			if (socketHandle != IntPtr.Zero)
			{
				GCHandle handle = GCHandle.FromIntPtr(socketHandle);
				((Socket)handle.Target).Close();
				handle.Free();
				socketHandle = IntPtr.Zero;
			}
		}

		private static Socket OpenSocket(IPAddress localAddress, int port)
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			socket.Bind(new IPEndPoint(IPAddress.Any, port));
			socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
				new MulticastOption(s_ptpMulticastAddress, localAddress));
			socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, localAddress.GetAddressBytes());
			socket.MulticastLoopback = false;

			return socket;
		}

		private static IPAddress FindAdapterAddress(String adapterAddress)
		{
			String macAddress = adapterAddress.Replace("-", "").Replace(":", "").ToUpperInvariant();

			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
				{
					if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
					{
						continue;
					}

					if (adapterAddress == String.Empty)
					{
						if (adapter.OperationalStatus == OperationalStatus.Up &&
							adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						{
							return unicast.Address;
						}
					}
					else if (adapter.Name == adapterAddress || adapter.Description == adapterAddress ||
						unicast.Address.ToString() == adapterAddress ||
						adapter.GetPhysicalAddress().ToString() == macAddress)
					{
						return unicast.Address;
					}
				}
			}

			throw new ApplicationException(String.Format("Network adapter '{0}' not found.", adapterAddress));
		}
	}
}
