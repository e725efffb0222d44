using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Class model for a PTP Follow Up message.
	/// </summary>
	///
	public class PtpFollowUpMessage : PtpMessage
	{

		/// <summary>
		/// External inferface. OriginTimeStamp.
		/// </summary>
		///
		private PtpTime m_preciseOriginTimeStamp;

		/// <summary>
		/// Constructor, initializes the struct to default state.
		/// </summary>
		///
		internal PtpFollowUpMessage()
		{
			// Filled in place by Initialize, so the property returns the same time stamp object
			// throughout.
			m_preciseOriginTimeStamp = new PtpTime();
		}

		/// <summary>
		/// Initializes the m_PtpFollowUpMessage stucture with all the details from the received coded packet.
		/// </summary>
		/// <param name="packet">The ptp packet received.</param>
		///
		unsafe internal void Initialize(PtpFollowUpPacket* packet)
		{
			// The header is read through the base view first, which relies on the follow-up packet
			// beginning with the common header.
			base.Initialize((PtpPacket*)packet);

			// The precise origin time is taken from the packet's wallClockTimestamp field.
			m_preciseOriginTimeStamp.Seconds = PtpUtil.TimeBaseSeconds(&packet->wallClockTimestamp);
			m_preciseOriginTimeStamp.NanoSeconds = PtpUtil.TimeBaseNanoSeconds(&packet->wallClockTimestamp);
		}

		/// <summary>
		/// External interface. Provides access to the Origin Time Stamp.
		/// </summary>
		///
		public PtpTime PreciseOriginTimeStamp
		{
			get { return m_preciseOriginTimeStamp; }
		}
		/// <summary>
		/// Produces a string.
		/// </summary>
		/// <returns>The string.</returns>
		///
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("", 300);

			sb.Append(base.ToString());
			sb.AppendFormat("Seconds: {0}\r\n", m_preciseOriginTimeStamp.Seconds);
			sb.AppendFormat("NanoSeconds: {0}\r\n", m_preciseOriginTimeStamp.NanoSeconds);

			return sb.ToString();
		}
	}
}
