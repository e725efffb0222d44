using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Class model for a PTP Management Error Status message.
	/// </summary>
	/// 
	public class PtpManagementErrorStatusMessage : PtpManagementMessage
	{
		/// <summary>
		/// External interface. Provides access to the PtpManagementErrorId.
		/// </summary>
		///
		private PtpManagementErrorId m_managementErrorId;

		/// <summary>
		/// External interface. Provides access to the management error data.
		/// </summary>
		///
		private string m_displayData;

		/// <summary>
		/// Constructor, initializes the PtpManagementErrorStatus to default state.
		/// </summary>
		///
		internal PtpManagementErrorStatusMessage()
		{
			// These defaults hold until Initialize reads a received packet.
			m_managementErrorId = PtpManagementErrorId.NotSupported;
			m_displayData = "Uninitialized";
			// Runs after the base constructor has set Management, so the error-status type
			// replaces it.
			TlvType = PtpTlvType.ManagementErrorStatus;
		}

		/// <summary>
		/// Initializes the message from the received MANAGEMENT_ERROR_STATUS packet; the display
		/// data (PTPText) may be missing.
		/// </summary>
		/// <param name="packet">The ptp packet received.</param>
		unsafe internal new void Initialize(PtpMgmtHeaderPacket* packet)
		{
			base.Initialize(packet);

			m_managementErrorId = (PtpManagementErrorId)packet->managementErrorId;
			m_displayData = "";
			if (packet->dataLength > 0)
			{
				m_displayData = PtpUtil.OctetToString(packet->dataField + 1, System.Math.Min(packet->dataField[0], packet->dataLength - 1));
			}
		}

		/// <summary>
		/// Provides access to the ManagementErrorId.
		/// </summary>
		///
		public PtpManagementErrorId ManagementErrorId
		{
			get { return m_managementErrorId; }
		}

		/// <summary>
		/// Provides access to the DisplayData field in the management error message.
		/// It is a text message describing the reason for the error.
		/// </summary>
		///
		public string DisplayData
		{
			get { return m_displayData; }
		}

		/// <summary>
		/// Produces a string.
		/// </summary>
		/// <returns>The string.</returns>
		///
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("", 300);

			// The base text already includes the header and management fields; only the error
			// fields are appended here.
			sb.Append(base.ToString());

			sb.AppendFormat("Management Error Id: {0}\r\n", m_managementErrorId);
			sb.AppendFormat("Display Data: {0}\r\n", m_displayData);

			return sb.ToString();
		}
	}
}
