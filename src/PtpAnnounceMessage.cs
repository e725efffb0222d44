using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Class model for a PTP Announce message.
	/// </summary>
	/// 
	public class PtpAnnounceMessage : PtpMessage
	{

		/// <summary>
		/// Announce time stamp.
		/// </summary>
		private PtpTime m_originTimeStamp;

		/// <summary>
		/// Timesource of the device transmitting the announce message.
		/// </summary>
		///
		private PtpTimeSource m_timeSource;

		/// <summary>
		/// Network hops between source and device.
		/// </summary>
		///
		private ushort m_stepsRemoved;

		/// <summary>
		/// PTP identifier of the device transmitting the announce message.
		/// </summary>
		///
		private string m_grandmasterIdentity;

		/// <summary>
		/// Clock class of the device transmitting the announce message.
		/// </summary>
		///
		private PtpClockQuality m_grandmasterClockQuality;

		/// <summary>
		/// Priority1 of the device transmitting the announce message.
		/// </summary>
		///
		private byte m_grandmasterPriority1;

		/// <summary>
		/// Priority2 of the device transmitting the announce message.
		/// </summary>
		///
		private byte m_grandmasterPriority2;

		/// <summary>
		/// Constructor, initializes the struct to default state.
		/// </summary>
		///
		internal PtpAnnounceMessage()
		{
			// These defaults stand until Initialize runs, so an announce that was never
			// initialized reports the identity as "Uninitialized".
			m_grandmasterClockQuality = new PtpClockQuality();
			m_originTimeStamp = new PtpTime();
			m_grandmasterIdentity = "Uninitialized";
		}

		/// <summary>
		/// Initializes the m_PtpAnnounceMessage stucture with all the details from the received coded packet.
		/// </summary>		
		/// <param name="packet">The ptp packet received.</param>
		///
		unsafe internal void Initialize(PtpAnnouncePacket* packet)
		{
			// The shared header is decoded through the base view first, which relies on the
			// announce packet beginning with the common header.
			base.Initialize((PtpPacket*)packet);

			m_originTimeStamp.Seconds = PtpUtil.TimeBaseSeconds(&packet->originTimestamp);
			m_originTimeStamp.NanoSeconds = PtpUtil.TimeBaseNanoSeconds(&packet->originTimestamp);
			// The UTC offset is kept on the origin time stamp itself, and CurrentUTCOffset reads
			// it back from there.
			m_originTimeStamp.UtcOffset = packet->currentUTCOffset;
			// The raw byte is cast to the enum without checking, so unknown values pass through as
			// plain numbers.
			m_timeSource = (PtpTimeSource)packet->timeSource;

			m_stepsRemoved = packet->stepsRemoved;
			m_grandmasterIdentity = PtpUtil.PtpUuidToString(packet->grandmasterIdentity);

			m_grandmasterClockQuality.ClockClass = packet->grandmasterClockQuality.clockClass;
			// Clock accuracy is cast unchecked in the same way, while clock class and log variance
			// stay raw numbers.
			m_grandmasterClockQuality.ClockAccuracy = (PtpClockAccuracy)packet->grandmasterClockQuality.clockAccuracy;
			m_grandmasterClockQuality.OffsetScaledLogVariance = packet->grandmasterClockQuality.offsetScaledLogVariance;

			m_grandmasterPriority1 = packet->grandmasterPriority1;
			m_grandmasterPriority2 = packet->grandmasterPriority2;
		}

		/// <summary>
		/// External interface. Provides access to the message Origin Time Stamp.
		/// </summary>
		/// <returns> The origin time stamp.</returns>
		///
		public PtpTime OriginTimeStamp
		{
			get { return m_originTimeStamp; }
		}

		/// <summary>
		/// External interface. Provides access to the message CurrentUTCOffset.
		/// </summary>
		/// <returns> The CurrentUTCOffset.</returns>
		///
		public int CurrentUTCOffset
		{
			// This is not stored separately; it reflects whatever UtcOffset the origin time stamp
			// holds.
			get { return m_originTimeStamp.UtcOffset; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message TimeScale.
		/// </summary>
		public PtpTimeSource TimeSource
		{
			get { return m_timeSource; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message StepsRemoved.
		/// </summary>
		///
		public ushort StepsRemoved
		{
			get { return m_stepsRemoved; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message GrandmasterIdentity.
		/// </summary>
		public string GrandmasterIdentity
		{
			get { return m_grandmasterIdentity; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message GrandmasterClockQuality.
		/// </summary>
		public PtpClockQuality GrandmasterClockQuality
		{
			get { return m_grandmasterClockQuality; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message GrandmasterPriority1.
		/// </summary>
		///
		public byte GrandmasterPriority1
		{
			get { return m_grandmasterPriority1; }
		}

		/// <summary>
		/// External inferface. Provides access to the Message GrandmasterPriority2.
		/// </summary>
		///
		public byte GrandmasterPriority2
		{
			get { return m_grandmasterPriority2; }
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
			sb.AppendFormat("Current UTC Offset: {0}\r\n", m_originTimeStamp.UtcOffset);
			sb.AppendFormat("TimeSource: {0}\r\n", m_timeSource);
			sb.AppendFormat("StepsRemoved: {0}\r\n", m_stepsRemoved);

			sb.AppendFormat("GM Identity: {0}\r\n", m_grandmasterIdentity);
			sb.AppendFormat("GM ClockClass: {0}\r\n", m_grandmasterClockQuality.ClockClass);
			sb.AppendFormat("GM ClockAccuracy: {0}\r\n", m_grandmasterClockQuality.ClockAccuracy);
			sb.AppendFormat("GM Log Variance: {0}\r\n", m_grandmasterClockQuality.OffsetScaledLogVariance);

			sb.AppendFormat("GM Priority1: {0}\r\n", m_grandmasterPriority1);
			sb.AppendFormat("GM Priority2: {0}\r\n", m_grandmasterPriority2);

			return sb.ToString();

		}
	}
}
