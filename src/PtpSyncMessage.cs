using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Class modeling a PTP Sync message.
	/// </summary>
	///
	public class PtpSyncMessage : PtpMessage
	{
		/// <summary>
		/// Sync time stamp.
		/// </summary>
		///
		private PtpTime m_originTimeStamp;


		/// <summary>
		/// Constructor, initializes the class to default state.
		/// </summary>
		///
		internal PtpSyncMessage()
		{
			// The time stamp is created once and filled in place by Initialize, so OriginTimeStamp
			// returns the same object for the whole life of the message.
			m_originTimeStamp = new PtpTime();
		}

		/// <summary>
		/// Initializes the m_PtpSyncMessage stucture with all the details from the received coded packet.
		/// </summary> 
		/// <param name="packet">The ptp packet received.</param>
		///
		unsafe internal void Initialize(PtpSync_DelayReqPacket* packet)
		{
			// The common header is decoded first through the base view of the same packet, which
			// relies on the sync packet starting with that header layout.
			base.Initialize((PtpPacket*)packet);

			// Seconds and nanoseconds come from the packet's origin time stamp; the UTC offset of
			// this time stamp is left untouched.
			m_originTimeStamp.Seconds = PtpUtil.TimeBaseSeconds(&packet->originTimestamp);
			m_originTimeStamp.NanoSeconds = PtpUtil.TimeBaseNanoSeconds(&packet->originTimestamp);
		}

		/// <summary>
		/// Provides access to the Sync time stamp.
		/// </summary>
		///
		public PtpTime OriginTimeStamp
		{
			get { return m_originTimeStamp; }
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
			sb.AppendFormat("Seconds: {0}\r\n", m_originTimeStamp.Seconds);
			sb.AppendFormat("NanoSeconds: {0}\r\n", m_originTimeStamp.NanoSeconds);

			return sb.ToString();
		}
	}
}
