using System;
using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	///  Class that models a PTP message.
	/// </summary>
	public class PtpMessage
	{
		///// <summary>
		///// Field for TransportSpecific
		///// </summary>
		private byte m_transportSpecific;

		///// <summary>
		///// Field for MessageType
		///// </summary>
		private PtpMessageType m_messageType;

		///// <summary>
		///// Field for VersionPTP
		///// </summary>
		private byte m_versionPTP;

		///// <summary>
		///// Field for MessageLength
		///// </summary>
		private ushort m_messageLength;

		///// <summary>
		///// Field for DomainNumber
		///// </summary>
		private byte m_domainNumber;

		///// <summary>
		///// Field for Flags
		///// </summary>
		private MessageFlags m_flags;

		///// <summary>
		///// Field for m_correctionField
		///// </summary>
		private double m_correctionField;

		///// <summary>
		///// Field for SourcePortId
		///// </summary>
		private PtpPortIdentity m_sourcePortId;

		///// <summary>
		///// Field for SequenceId
		///// </summary>
		private ushort m_sequenceId;

		///// <summary>
		///// Field for Control
		///// </summary>
		private byte m_control;

		///// <summary>
		///// Field for LogMeanMessageInterval
		///// </summary>
		private sbyte m_logMeanMessageInterval;

		/// <summary>
		/// TLV type identifier.
		/// </summary>
		private PtpTlvType m_tlvType;

		/// <summary>
		/// Constructor, initializes the class to default state.
		/// </summary>
		///
		internal PtpMessage()
		{
			// The port identity is created here because Initialize writes into its members rather
			// than replacing it.
			m_sourcePortId = new PtpPortIdentity();
		}

		/// <summary>
		/// Initializes the m_ptpMessage stucture with all the details from the received coded packet.
		/// </summary>
		/// <param name="packet">The ptp packet received.</param>
		unsafe internal void Initialize(PtpPacket* packet)
		{
			// Get all the byte like data.
			m_transportSpecific = 0;
			// Every field is read straight from the packet structure, so the pointer must point to
			// a full header for the whole call.
			m_messageType = (PtpMessageType)packet->messageType;
			m_versionPTP = packet->versionPTP;
			m_messageLength = packet->messageLength;
			m_domainNumber = packet->domainNumber;
			m_correctionField = packet->correctionField;
			// The clock identity is kept as a string, converted once here, so consumers never
			// touch the raw packet memory.
			m_sourcePortId.ClockIdentity = PtpUtil.PtpUuidToString(packet->sourcePortId.clockIdentity);
			m_sourcePortId.PortNumber = packet->sourcePortId.portNumber;
			m_sequenceId = packet->sequenceId;
			m_control = packet->control;
			m_logMeanMessageInterval = packet->logMeanMessageInterval;

			//Process the Flags.
			if (packet->ptpFlagTest(PtpFlagsType.PTP_ALTERNATE_MASTER))
				m_flags |= MessageFlags.AlternateMaster;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_TWO_STEP))
				m_flags |= MessageFlags.TwoStep;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_UNICAST))
				m_flags |= MessageFlags.Unicast;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_PROFILE_SPECIFIC_1))
				m_flags |= MessageFlags.ProfileSpecific1;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_PROFILE_SPECIFIC_2))
				m_flags |= MessageFlags.ProfileSpecific2;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_LI_61))
				m_flags |= MessageFlags.PtpLi61;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_LI_59))
				m_flags |= MessageFlags.PtpLi59;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_CURRENT_UTC_OFFSET_VALID))
				m_flags |= MessageFlags.CurrentUtcOffsetValid;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_TIMESCALE))
				m_flags |= MessageFlags.PtpTimescale;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_TIME_TRACEABLE))
				m_flags |= MessageFlags.TimeTraceable;

			if (packet->ptpFlagTest(PtpFlagsType.PTP_FREQUENCY_TRACEABLE))
				m_flags |= MessageFlags.FrequencyTraceable;
		}
		/// <summary>
		/// Provides access to the message transport Specific.
		/// </summary>
		public byte TransportSpecific
		{
			// Always zero, because Initialize sets it to zero instead of reading it from the
			// packet.
			get { return m_transportSpecific; }
		}

		/// <summary>
		/// Provides access to the message MessageType.
		/// </summary>
		public PtpMessageType MessageType
		{
			get { return m_messageType; }
		}

		/// <summary>
		/// Provides access to the message PTP version.
		/// </summary>
		public byte VersionPTP
		{
			get { return m_versionPTP; }
		}

		/// <summary>
		/// Provides access to the message Length.
		/// </summary>
		public ushort MessageLength
		{
			get { return m_messageLength; }
		}
		/// <summary>
		/// Provides access to the message Domain Number.
		/// </summary>
		public byte DomainNumber
		{
			get { return m_domainNumber; }
		}

		/// <summary>
		/// Provides access to the message Flags.
		/// </summary>
		public MessageFlags Flags
		{
			get { return m_flags; }
		}

		/// <summary>
		/// Provides access to the message Correction field.
		/// </summary>
		public double CorrectionField
		{
			// Held as a double exactly as the packet structure provides it; no scaling is applied
			// here.
			get { return m_correctionField; }
		}

		/// <summary>
		/// Provides access to the message Source Port Identity. (Note this is the PTP universally unique identifier (UUID).)
		/// </summary>
		public PtpPortIdentity SourcePortId
		{
			get { return m_sourcePortId; }
		}

		/// <summary>
		/// Provides access to the message Sequence Id.
		/// </summary>
		public ushort SequenceId
		{
			get { return m_sequenceId; }
		}

		/// <summary>
		/// Provides access to the message Control Field.
		/// </summary>
		public byte Control
		{
			get { return m_control; }
		}

		/// <summary>
		/// Provides access to the message log interval.
		/// </summary>
		public sbyte LogMeanMessageInterval
		{
			get { return m_logMeanMessageInterval; }
		}

		/// <summary>
		/// Message TLV type identifier
		/// </summary>
		public PtpTlvType TlvType
		{
			get { return m_tlvType; }
			// Set by subclass constructors to mark which TLV the message carries; the base
			// constructor leaves it at its default value.
			internal set { m_tlvType = value; }
		}

		/// <summary>
		/// Produces a string.
		/// </summary>
		/// <returns>The string.</returns>
		///
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("", 300);

			// Only header fields are listed; subclasses append their own fields after this text.
			sb.AppendFormat("MessageType: {0}\r\n", m_messageType);
			sb.AppendFormat("PTP Version: {0}\r\n", m_versionPTP);
			sb.AppendFormat("Domain Number: {0}\r\n", m_domainNumber);
			sb.AppendFormat("Flags: {0}\r\n", m_flags);
			sb.AppendFormat("Correction Field: {0}\r\n", m_correctionField);

			sb.AppendFormat("ClockIdentity: {0}\r\n", m_sourcePortId.ClockIdentity);
			sb.AppendFormat("Port Number: {0}\r\n", m_sourcePortId.PortNumber);
			sb.AppendFormat("Sequence Id: {0}\r\n", m_sequenceId);
			sb.AppendFormat("Log Message Interval: {0}\r\n", m_logMeanMessageInterval);

			return sb.ToString();
		}
	}
}
