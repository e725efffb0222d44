using System;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Bit flags, so a clock may combine several types.
	/// </summary>
	[Flags]
	public enum PtpClockType : int
	{
		None = (int)0x0,
		OrdinaryClock = (int)0x0001,
		BoundaryClock = (int)0x0002,
		P2PTransparent = (int)0x0004,
		E2ETransparent = (int)0x0008,
		ManagementNode = (int)0x0010,
	}

	/// <summary>
	/// Enumeration of delay mechanisms supported by ptp.
	/// </summary>
	public enum PtpDelayMechanism
	{
		/// <summary>
		/// Numeric values are fixed and are probably compared with protocol data, so they must not
		/// be renumbered.
		/// </summary>
		PeerToPeer = 2,
		EndToEnd = 1,
		DISABLED = 254,
	}

	/// <summary>
	/// Indicates the directionality of the ptp synchronization, as governed by the
	/// user's point-of-view.
	/// </summary>
	public enum ClockSyncStatus : int
	{
		/// <summary>
		/// Returned by PtpClock.IsSynchronized. WaitForSynchronization treats both non-zero values
		/// as not yet synchronized.
		/// </summary>
		Synchronized = 0,
		Unsynchronized = 1,
		/// <summary>
		/// Insufficient sync interval history to calculate time intervals.
		/// </summary>
		InsufficientInformation = 2,
	}

	/// <summary>
	/// PTP time source.
	/// </summary>
	public enum PtpTimeSource : int
	{
		AtomicClock = (int)16,
		GlobalPositioningSystem = (int)0x20,
		TerrestrialRadio = (int)0x30,
		PrecisionTimeProtocol = (int)0x40,
		NetworkTimeProtocol = (int)0x50,
		HandSet = (int)0x60,
		Other = (int)0x90,
		InternalOscillator = (int)0xA0,
	}

	/// <summary>
	/// Values match the PTPv2 message type field and must not be renumbered.
	/// </summary>
	public enum PtpMessageType
	{
		SyncMessage = 0x00,
		DelayRequestMessage = 0x01,
		PathDelayRequestMessage = 0x02,
		PathDelayResponseMessage = 0x03,
		FollowUpMessage = 0x08,
		DelayResponseMessage = 0x09,
		PathDelayFollowUpMessage = 0x0A,
		AnnounceMessage = 0x0B,
		SignalingMessage = 0x0C,
		ManagementMessage = 0x0D,
	}

	/// <summary>
	/// PTP control field values.
	/// </summary>
	public enum ControlField : int
	{
		SyncMessage = 0x00,
		DelayRequestMessage = 0x01,
		FollowUpMessage = 0x02,
		DelayResponseMessage = 0x03,
		ManagementMessage = 0x04,
		OtherMessage = 0x05,
	}

	/// <summary>
	/// Bit set recording which data sets have arrived for a clock. Values are single bits so they
	/// can be combined.
	/// </summary>
	[Flags]
	internal enum ReceivedClockData : short
	{
		NothingReceived = 0x0000,
		ClockDescriptionReceived = 0x0001,
		DefaultDataReceived = 0x0002,
		CurrentDataReceived = 0x0004,
		TimeDataReceived = 0x0008,
		ParentDataReceived = 0x0010,
		PortDataReceived = 0x0020,
	}

	/// <summary>
	/// Defines the set of network protocols supported by PTP.
	/// </summary>
	public enum PtpNetProtocol
	{
		/// <summary>
		/// Identifies PTP running on UDP/IPv4.
		/// </summary>
		PtpUdpIpv4 = 0x0001,
		/// <summary>
		/// Identifies PTP running on UDP/IPv6.
		/// </summary>
		PtpUdpIpv6 = 0x0002,
		/// <summary>
		/// Identifies PTP running on IEEE802.3.
		/// </summary>
		Ptp802_3 = 0x0003,
		/// <summary>
		/// Identifies PTP running on DeviceNet.
		/// </summary>
		PtpDeviceNet = 0x0004,
		/// <summary>
		/// Identifies PTP running on ControlNet.
		/// </summary>
		PtpControlNet = 0x0005,
		/// <summary>
		/// Identifies PTP running on ProfiNet.
		/// </summary>
		PtpProfiNet = 0x0006,
	}

	/// <summary>
	/// Enumeration of PTPv2 port state.
	/// </summary>
	public enum PtpPortState : int
	{
		Uninitialized = 0,
		Initializing = 1,
		Faulty = 2,
		Disabled = 3,
		Listening = 4,
		PreMaster = 5,
		Master = 6,
		Passive = 7,
		Uncalibrated = 8,
		Slave = 9,
	}

	/// <summary>
	/// Ptp management id.
	/// </summary>
	public enum PtpManagementId
	{
		/// <summary>
		/// Values match the PTPv2 management IDs. The 0x2000 range holds the data-set and
		/// clock-property IDs.
		/// </summary>
		NullManagement = 0x0000,
		ClockDescription = 0x0001,
		UserDescription = 0x0002,
		SaveInNonVolatileStorage = 0x0003,
		ResetNonVolatileStorage = 0x0004,
		Initialize = 0x0005,
		FaultLog = 0x0006,
		FaultLogReset = 0x0007,
		DefaultDataSet = (int)0x2000,
		CurrentDataSet = (int)0x2001,
		ParentDataSet = (int)0x2002,
		TimePropertiesDataSet = (int)0x2003,
		PortDataSet = (int)0x2004,
		Priority1 = (int)0x2005,
		Priority2 = (int)0x2006,
		Domain = (int)0x2007,
		SlaveOnly = (int)0x2008,
		LogMeanAnnounceInterval = (int)0x2009,
		AnnounceReceiptTimeout = (int)0x200A,
		LogMeanSyncInterval = (int)0x200B,
		VersionNumber = (int)0x200C,
		EnablePort = (int)0x200D,
		DisablePort = (int)0x200E,
		Time = (int)0x200F,
		ClockAccuracy = (int)0x2010,
		UtcProperties = (int)0x2011,
		TraceabilityProperties = (int)0x2012,
		TimeScaleProperties = (int)0x2013,
		UnicastNegotiationEnable = (int)0x2014,
		PathTraceList = (int)0x2015,
		PathTraceEnable = (int)0x2016,
		MasterClusterTable = (int)0x2017,
		UnicastMasterTable = (int)0x2018,
		UnicastMasterMaxTableSize = (int)0x2019,
		AcceptableMasterTable = (int)0x201A,
		AcceptableMasterTableEnabled = (int)0x201B,
		AcceptableMasterMaxTableSize = (int)0x201C,
		AlternateMaster = (int)0x201D,
		AlternateTimeOffsetEnable = (int)0x201E,
		AlternateTimeOffsetName = (int)0x201F,
		AlternateTimeOffsetMaxKey = (int)0x2020,
		AlternateTimeOffsetProperties = (int)0x2021,
		TransparentClockDefaultDataSet = (int)0x2022,
		TransparentClockCurrentDataSet = (int)0x2023,
		TransparentClockPortDataSet = (int)0x2024,
		PrimaryDomain = (int)0x2025,
	}

	/// <summary>
	/// Management ids of the SET requests a PtpClock sends.
	/// </summary>
	internal enum PtpMgmtTlvIdType
	{
		SetPriority1 = PtpManagementId.Priority1,
		SetPriority2 = PtpManagementId.Priority2,
	}

	/// <summary>
	/// Enumeration of error management id.
	/// </summary>
	public enum PtpManagementErrorId : int
	{
		/// <summary>
		/// GeneralError is 0xFFFE, the top of the 16-bit range. The others count up from 1.
		/// </summary>
		GeneralError = (int)0xFFFE,
		NotSupported = 6,
		NotSettable = 5,
		WrongValue = 4,
		WrongLength = 3,
		NoSuchId = 2,
		ResponseTooBig = 1,
	}

	/// <summary>
	/// Ptp message flags.
	/// </summary>
	[Flags]
	public enum MessageFlags : int
	{
		/// <summary>
		/// Bits of the 16-bit PTP flag field. Values combine with bitwise OR.
		/// </summary>
		AlternateMaster = (int)0x0001,
		TwoStep = (int)0x0002,
		Unicast = (int)0x0004,
		ProfileSpecific1 = (int)0x0020,
		ProfileSpecific2 = (int)0x0040,
		PtpLi61 = (int)0x0100,
		PtpLi59 = (int)0x0200,
		CurrentUtcOffsetValid = (int)0x0400,
		TimeTraceable = (int)0x1000,
		FrequencyTraceable = (int)0x2000,
		PtpTimescale = (int)0x0800,
	}

	/// <summary>
	/// Enumaration of accuracy associated with ptp clock resolution.
	/// </summary>
	public enum PtpClockAccuracy
	{
		/// <summary>
		/// Codes are ordered so that a larger value means a larger maximum error, up to 0x31, with
		/// 0xFE for unknown.
		/// </summary>
		Max25nsError = (int)0x20,
		Max100nsError = (int)0x21,
		Max250nsError = (int)0x22,
		Max1usError = (int)0x23,
		Max2_5usError = (int)0x24,
		Max10usError = (int)0x25,
		Max25usError = (int)0x26,
		Max100usError = (int)0x27,
		Max250usError = (int)0x28,
		Max1msError = (int)0x29,
		Max2_5msError = (int)0x2A,
		Max10msError = (int)0x2B,
		Max25msError = (int)0x2C,
		Max100msError = (int)0x2D,
		Max250msError = (int)0x2E,
		Max1sError = (int)0x2F,
		Max10sError = (int)0x30,
		MaxGreaterThan10sError = (int)0x31,
		Unknown = (int)0xFE,
	}

	/// <summary>
	/// PTP TLV types.
	/// </summary>
	public enum PtpTlvType
	{
		/// <summary>
		/// Values match the PTPv2 TLV type field. Types from 0x2000 lie in a separate range.
		/// </summary>
		NoTlv = 0x00,
		Management = 0x01,
		ManagementErrorStatus = 0x02,
		VendorExtension = 0x03,
		StandardsOrganizationExtension = 0x04,
		RequestUnicastTransmission = 0x05,
		GrantUnicastTransmission = 0x06,
		CancelUnicastTransmission = 0x07,
		AcknowledgeCancelUnicastTransmission = 0x08,
		PathTrace = 0x09,
		AlternateTimeOffsetIndicator = 0x0A,
		Authentication = (int)0x2000,
		AuthenticationChallange = (int)0x2001,
		SecurityAssociationUpdate = (int)0x2002,
		CumulativeFrequencyScaleFactorOffset = (int)0x2003,
	}
}
