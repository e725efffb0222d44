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
			// These defaults hold until something assigns them, so an unfilled message reports
			// NotSupported with "Uninitialized" as its text.
			m_managementErrorId = PtpManagementErrorId.NotSupported;
			m_displayData = "Uninitialized";
			// Runs after the base constructor has set Management, so the error-status type
			// replaces it.
			TlvType = PtpTlvType.ManagementErrorStatus;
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
			StringBuilder sb = null;

			sb = new StringBuilder("", 300);

			// The base text already includes the header and management fields; only the error
			// fields are appended here.
			sb.Append(base.ToString());

			sb.AppendFormat("Management Error Id: {0}\r\n", m_managementErrorId);
			sb.AppendFormat("Display Data: {0}\r\n", m_displayData);

			string strrc = sb.ToString();
			return strrc;
		}
	}
}
