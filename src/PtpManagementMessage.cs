using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Class model for a PTP Management message.
	/// </summary>
	///
	public class PtpManagementMessage : PtpMessage
	{

		/// <summary>
		/// External inferface. Target PTP port identity.
		/// </summary>
		///
		private PtpPortIdentity m_targetPortId;

		/// <summary>
		/// External inferface. Specifies number of network hops that this message is allowed to go through.
		/// </summary>
		///
		private byte m_startingBoundaryHops;

		/// <summary>
		/// External inferface. Specifies number of network hops that this message has gone through.
		/// </summary>
		///
		private byte m_boundaryHops;

		/// <summary>
		/// External interface. Idicates the PTP command type of this management messge.
		/// </summary>
		///
		private PtpManagementId m_managementId;

		/// <summary>
		/// Constructor, initializes PtpManagementMessage struct to default state.
		/// </summary>
		///
		internal PtpManagementMessage()
		{
			// Initialize replaces the target port, hop counts and management id with the values
			// of a received packet.
			m_targetPortId = new PtpPortIdentity();
			m_startingBoundaryHops = 0;
			m_boundaryHops = 0;
			// NullManagement is the value reported until something else assigns the id.
			m_managementId = PtpManagementId.NullManagement;
			// Set here so every management message reports the Management TLV type; the
			// error-status subclass then overwrites it.
			TlvType = PtpTlvType.Management;
		}

		/// <summary>
		/// Initializes the message from the received management packet.
		/// </summary>
		/// <param name="packet">The ptp packet received.</param>
		unsafe internal void Initialize(PtpMgmtHeaderPacket* packet)
		{
			base.Initialize((PtpPacket*)packet);

			m_targetPortId.ClockIdentity = PtpUtil.PtpUuidToString(packet->targetPortId.clockIdentity);
			m_targetPortId.PortNumber = packet->targetPortId.portNumber;
			m_startingBoundaryHops = packet->startingBoundaryHops;
			m_boundaryHops = packet->boundaryHops;
			m_managementId = (PtpManagementId)packet->managementId;
		}

		/// <summary>
		/// StartingBoundaryHops.
		/// </summary>
		/// <returns> The StartBoundaryHops.</returns>
		///
		public byte StartingBoundaryHops
		{
			get { return m_startingBoundaryHops; }
		}

		/// <summary>
		/// BoundaryHops.
		/// </summary>
		/// <returns> The BoundaryHops.</returns>
		///
		public byte BoundaryHops
		{
			get { return m_boundaryHops; }
		}

		/// <summary>
		/// Provides access to the management type of this message.
		/// </summary>
		///
		public PtpManagementId ManagementId
		{
			get { return m_managementId; }
		}

		/// <summary>
		/// Produces a string.
		/// </summary>
		/// <returns>The string.</returns>
		///
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("", 300);

			// The base header text comes first, followed by the management-specific fields.
			sb.Append(base.ToString());

			sb.AppendFormat("Management Id: {0}\r\n", m_managementId);

			sb.AppendFormat("Target ClockIdentity: {0}\r\n", m_targetPortId.ClockIdentity);
			sb.AppendFormat("Target Port Number: {0}\r\n", m_targetPortId.PortNumber);
			sb.AppendFormat("Starting Boundary Hops: {0}\r\n", m_startingBoundaryHops);
			sb.AppendFormat("Boundary Hops: {0}\r\n", m_boundaryHops);

			return sb.ToString();
		}
	}
}
