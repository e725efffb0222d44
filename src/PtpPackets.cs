using System;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Bits of the header flagField: octet 6 is the high byte, octet 7 the low byte.
	/// </summary>
	internal enum PtpFlagsType : ushort
	{
		PTP_ALTERNATE_MASTER = 0x0100,
		PTP_TWO_STEP = 0x0200,
		PTP_UNICAST = 0x0400,
		PTP_PROFILE_SPECIFIC_1 = 0x2000,
		PTP_PROFILE_SPECIFIC_2 = 0x4000,
		PTP_LI_61 = 0x0001,
		PTP_LI_59 = 0x0002,
		PTP_CURRENT_UTC_OFFSET_VALID = 0x0004,
		PTP_TIMESCALE = 0x0008,
		PTP_TIME_TRACEABLE = 0x0010,
		PTP_FREQUENCY_TRACEABLE = 0x0020,
	}

	/// <summary>
	/// Port identity as carried in a packet: the clock identity octets and the port number.
	/// </summary>
	internal unsafe struct PtpPortIdentityField
	{
		public fixed byte clockIdentity[8];
		public ushort portNumber;

		internal static void Decode(byte* wire, PtpPortIdentityField* field)
		{
			for (int i = 0; i < 8; i++)
			{
				field->clockIdentity[i] = wire[i];
			}
			field->portNumber = (ushort)PtpUtil.OctetToUInt64(wire + 8, 2);
		}
	}

	/// <summary>
	/// Time stamp as carried in a packet: 48-bit seconds and 32-bit nanoseconds.
	/// </summary>
	internal unsafe struct PtpTimestamp
	{
		public UInt64 seconds;
		public UInt32 nanoseconds;

		internal static void Decode(byte* wire, PtpTimestamp* timestamp)
		{
			timestamp->seconds = PtpUtil.OctetToUInt64(wire, 6);
			timestamp->nanoseconds = (UInt32)PtpUtil.OctetToUInt64(wire + 6, 4);
		}
	}

	internal struct PtpClockQualityField
	{
		public byte clockClass;
		public byte clockAccuracy;
		public ushort offsetScaledLogVariance;
	}

	/// <summary>
	/// The common PTP header, decoded from the big-endian wire format into host values.
	/// Every other packet structure starts with it, so a pointer to one can be read as a PtpPacket.
	/// </summary>
	internal unsafe struct PtpPacket
	{
		public byte transportSpecific;
		public byte messageType;
		public byte versionPTP;
		public ushort messageLength;
		public byte domainNumber;
		public ushort flagField;
		public double correctionField;
		public PtpPortIdentityField sourcePortId;
		public ushort sequenceId;
		public byte control;
		public sbyte logMeanMessageInterval;

		internal bool ptpFlagTest(PtpFlagsType flag)
		{
			return (flagField & (ushort)flag) != 0;
		}

		internal static void Decode(byte* wire, PtpPacket* packet)
		{
			packet->transportSpecific = (byte)(wire[0] >> 4);
			packet->messageType = (byte)(wire[0] & 0x0F);
			packet->versionPTP = (byte)(wire[1] & 0x0F);
			packet->messageLength = (ushort)PtpUtil.OctetToUInt64(wire + 2, 2);
			packet->domainNumber = wire[4];
			packet->flagField = (ushort)PtpUtil.OctetToUInt64(wire + 6, 2);
			packet->correctionField = PtpUtil.OctetToTimeInterval(wire + 8);
			PtpPortIdentityField.Decode(wire + 20, &packet->sourcePortId);
			packet->sequenceId = (ushort)PtpUtil.OctetToUInt64(wire + 30, 2);
			packet->control = wire[32];
			packet->logMeanMessageInterval = (sbyte)wire[33];
		}
	}

	/// <summary>
	/// Sync and Delay_Req: header and origin time stamp.
	/// </summary>
	internal unsafe struct PtpSync_DelayReqPacket
	{
		public PtpPacket header;
		public PtpTimestamp originTimestamp;

		internal static void Decode(byte* wire, PtpSync_DelayReqPacket* packet)
		{
			PtpPacket.Decode(wire, &packet->header);
			PtpTimestamp.Decode(wire + 34, &packet->originTimestamp);
		}
	}

	/// <summary>
	/// Follow_Up: header and precise origin time stamp.
	/// </summary>
	internal unsafe struct PtpFollowUpPacket
	{
		public PtpPacket header;
		public PtpTimestamp wallClockTimestamp;

		internal static void Decode(byte* wire, PtpFollowUpPacket* packet)
		{
			PtpPacket.Decode(wire, &packet->header);
			PtpTimestamp.Decode(wire + 34, &packet->wallClockTimestamp);
		}
	}

	internal unsafe struct PtpAnnouncePacket
	{
		public PtpPacket header;
		public PtpTimestamp originTimestamp;
		public Int16 currentUTCOffset;
		public byte grandmasterPriority1;
		public PtpClockQualityField grandmasterClockQuality;
		public byte grandmasterPriority2;
		public fixed byte grandmasterIdentity[8];
		public ushort stepsRemoved;
		public byte timeSource;

		internal static void Decode(byte* wire, PtpAnnouncePacket* packet)
		{
			PtpPacket.Decode(wire, &packet->header);
			PtpTimestamp.Decode(wire + 34, &packet->originTimestamp);
			packet->currentUTCOffset = (Int16)PtpUtil.OctetToUInt64(wire + 44, 2);
			packet->grandmasterPriority1 = wire[47];
			packet->grandmasterClockQuality.clockClass = wire[48];
			packet->grandmasterClockQuality.clockAccuracy = wire[49];
			packet->grandmasterClockQuality.offsetScaledLogVariance = (ushort)PtpUtil.OctetToUInt64(wire + 50, 2);
			packet->grandmasterPriority2 = wire[52];
			for (int i = 0; i < 8; i++)
			{
				packet->grandmasterIdentity[i] = wire[53 + i];
			}
			packet->stepsRemoved = (ushort)PtpUtil.OctetToUInt64(wire + 61, 2);
			packet->timeSource = wire[63];
		}
	}

	/// <summary>
	/// Management message with its first TLV. For a MANAGEMENT TLV dataField holds the data
	/// field; for a MANAGEMENT_ERROR_STATUS TLV it holds the display data (PTPText).
	/// </summary>
	internal unsafe struct PtpMgmtHeaderPacket
	{
		internal const int MaxDataLength = 1500;

		public PtpPacket header;
		public PtpPortIdentityField targetPortId;
		public byte startingBoundaryHops;
		public byte boundaryHops;
		public byte actionField;
		public ushort tlvType;
		public ushort lengthField;
		public ushort managementId;
		public ushort managementErrorId;
		public int dataLength;
		public fixed byte dataField[MaxDataLength];

		internal static void Decode(byte* wire, int length, PtpMgmtHeaderPacket* packet)
		{
			int dataOffset = 54;

			PtpPacket.Decode(wire, &packet->header);
			PtpPortIdentityField.Decode(wire + 34, &packet->targetPortId);
			packet->startingBoundaryHops = wire[44];
			packet->boundaryHops = wire[45];
			packet->actionField = (byte)(wire[46] & 0x0F);
			packet->tlvType = (ushort)PtpUtil.OctetToUInt64(wire + 48, 2);
			packet->lengthField = (ushort)PtpUtil.OctetToUInt64(wire + 50, 2);
			packet->managementId = (ushort)PtpUtil.OctetToUInt64(wire + 52, 2);
			packet->managementErrorId = 0;

			if (packet->tlvType == (ushort)PtpTlvType.ManagementErrorStatus)
			{
				packet->managementErrorId = packet->managementId;
				packet->managementId = (ushort)PtpUtil.OctetToUInt64(wire + 54, 2);
				dataOffset = 60;
			}

			packet->dataLength = Math.Max(0, Math.Min(Math.Min(length, 52 + packet->lengthField) - dataOffset, MaxDataLength));
			for (int i = 0; i < packet->dataLength; i++)
			{
				packet->dataField[i] = wire[dataOffset + i];
			}
		}
	}
}
