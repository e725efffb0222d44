using System;

namespace Agilent.TMFramework.Lxi.Timing {
	/// <summary>
	/// Lxi PTP Port Data class.
	/// All Port objects for LXI appliances must use this class to implement the
	/// IPortData interface.
	/// </summary>
	public class PtpPortData : PtpData, ICloneable {

		#region Internal Methods

		internal PtpPortData() {
			// The identity starts with a placeholder clock identity so it is never null before the
			// data is filled in.
			m_portIdentity = new PtpPortIdentity();
			m_portIdentity.ClockIdentity = "Uninitialized";
		}

		/// <summary>
		/// Decodes the PORT_DATA_SET data field; the peer mean path delay becomes seconds.
		/// </summary>
		unsafe internal override void InitializeData(PtpMgmtHeaderPacket* packet) {
			byte* data = packet->dataField;

			m_portIdentity.ClockIdentity = PtpUtil.PtpUuidToString(data);
			m_portIdentity.PortNumber = (ushort)PtpUtil.OctetToUInt64(data + 8, 2);
			m_portState = (PtpPortState)data[10];
			m_logMeanDelayRequestInterval = (SByte)data[11];
			m_peerMeanPathDelay = PtpUtil.OctetToTimeInterval(data + 12);
			m_logMeanAnnounceInterval = (SByte)data[20];
			m_announceReceiptTimeout = data[21];
			m_logMeanSyncInterval = (SByte)data[22];
			m_delayMechanism = (PtpDelayMechanism)data[23];
			m_logMeanPdelayReqInterval = (SByte)data[24];
			m_versionNumber = (byte)(data[25] & 0x0F);
		}

		#endregion

		#region Interface Implementations

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone() {
			PtpPortData clone = (PtpPortData)this.MemberwiseClone();

			// Clone gives the port identity a new object, so the clone does not share the
			// original's identity object.
			clone.m_portIdentity = new PtpPortIdentity();
			clone.m_portIdentity.ClockIdentity = this.m_portIdentity.ClockIdentity;
			clone.m_portIdentity.PortNumber = this.m_portIdentity.PortNumber;

			return (clone);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Read only property indicating PTP identity of the local PTP port to this
		/// active PTP clock. (must be unique for each PTP port).
		/// </summary>
		public PtpPortIdentity PortIdentity {
			get {
				return (m_portIdentity);
			}
		}

		/// <summary>
		/// Read only property indicating the state of this PTP port.
		/// </summary>
		public PtpPortState PortState {
			get {
				return (m_portState);
			}
		}

		/// <summary>
		/// Read only property indicating the logarithm of the minimum permitted mean time 
		/// interval between successive PTP Delay_Req messages for this PTP port when it is 
		/// in the uncalibrated, master, or slave state.  For PTP ports operating with 
		/// peer path delay measurements, this interval applies only when the port is in the
		/// slave state and the value reports does not have significance when the delay 
		/// mechanism is set to peer.
		/// </summary>
		public SByte LogMeanDelayRequestInterval {
			get {
				return (m_logMeanDelayRequestInterval);
			}
		}

		/// <summary>
		/// Read only property indicating the current estimate of the one-way propagation 
		/// delay on the communication path attached to this PTP port, assuming a symmetric 
		/// communication path.  This value is valid only in the peer-to-peer delay mechanisms,
		/// and otherwise shall have the value 0.
		/// </summary>
		public double PeerMeanPathDelay {
			get {
				return (m_peerMeanPathDelay);
			}
		}

		/// <summary>
		/// Read only property indicating the logarithm of the mean time interval between 
		/// successive PTP Announce messages for this PTP port.
		/// </summary>
		public SByte LogMeanAnnounceInterval {
			get {
				return (m_logMeanAnnounceInterval);
			}
		}

		/// <summary>
		/// Read only property indicateing the number of announceInterval that shall 
		/// elapse without receipt of valid Announce messages before the receiving node 
		/// can timeout.
		/// </summary>
		public byte AnnounceReceiptTimeout {
			get {
				return (m_announceReceiptTimeout);
			}
		}

		/// <summary>
		/// Read only property indicating the logarithm of the mean time interval between 
		/// successive PTP Sync messages for this PTP port when it is in the master state.
		/// </summary>
		public SByte LogMeanSyncInterval {
			get {
				return (m_logMeanSyncInterval);
			}
		}

		/// <summary>
		/// Read only property indicating the propagation time measurement protocol in use
		/// on this PTP port.
		/// </summary>
		public PtpDelayMechanism DelayMechanism {
			get {
				return (m_delayMechanism);
			}
		}

		/// <summary>
		/// Read only property indicating the minimum permitted mean time interval between 
		/// successive PTP Pdelay_Req messages for this PTP port.
		/// </summary>
		public SByte LogMeanPdelayReqInterval {
			get {
				return (m_logMeanPdelayReqInterval);
			}
		}

		/// <summary>
		/// Read only property indicating the PTP version number this port is configured for.
		/// </summary>
		public byte VersionNumber {
			get {
				return (m_versionNumber);
			}
		}

		#endregion

		#region Private Attributes

		private PtpPortIdentity m_portIdentity;
		private PtpPortState m_portState;
		private SByte m_logMeanDelayRequestInterval;
		private double m_peerMeanPathDelay;
		private SByte m_logMeanAnnounceInterval;
		private byte m_announceReceiptTimeout;
		private SByte m_logMeanSyncInterval;
		private PtpDelayMechanism m_delayMechanism;
		private SByte m_logMeanPdelayReqInterval;		
		private byte m_versionNumber;

		#endregion
	}
}
