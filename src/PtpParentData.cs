using System;

namespace Agilent.TMFramework.Lxi.Timing {

	/// <summary>
	/// Lxi PTP Parent Data class.
	/// All Parent Data objects for LXI appliances must use this class to implement the
	/// IParentData interface.
	/// </summary>
	public class PtpParentData : PtpData, ICloneable {

		#region Internal Methods

		internal PtpParentData() {
			// The port identity starts with a placeholder clock identity so it is never null
			// before the data is filled in.
			m_parentPortIdentity = new PtpPortIdentity();
			m_parentPortIdentity.ClockIdentity = "Uninitialized";

			m_grandmasterClockQuality = new PtpClockQuality();

			m_grandmasterIdentity = "Uninitialized"; 
		}

		/// <summary>
		/// Decodes the PARENT_DATA_SET data field.
		/// </summary>
		unsafe internal override void InitializeData(PtpMgmtHeaderPacket* packet) {
			byte* data = packet->dataField;

			m_parentPortIdentity.ClockIdentity = PtpUtil.PtpUuidToString(data);
			m_parentPortIdentity.PortNumber = (ushort)PtpUtil.OctetToUInt64(data + 8, 2);
			m_parentStats = (data[10] & 0x01) != 0;
			m_observedParentScaledLogVariance = (Int16)PtpUtil.OctetToUInt64(data + 12, 2);
			m_observedParentClockPhaseChangeRate = (Int32)PtpUtil.OctetToUInt64(data + 14, 4);
			m_grandmasterPriority1 = data[18];
			m_grandmasterClockQuality.InitializeData(data + 19);
			m_grandmasterPriority2 = data[23];
			m_grandmasterIdentity = PtpUtil.PtpUuidToString(data + 24);
		}

		#endregion

		#region Interface Implementations

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone() {
			PtpParentData clone = (PtpParentData)this.MemberwiseClone();
			// Clone gives the parent port identity a new object with the same clock identity and
			// port number.
			clone.m_parentPortIdentity = new PtpPortIdentity();
			clone.m_parentPortIdentity.ClockIdentity = this.m_parentPortIdentity.ClockIdentity;
			clone.m_parentPortIdentity.PortNumber = this.m_parentPortIdentity.PortNumber;

			return (clone);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Read only property indicating PTP identity of the grandmaster clock.
		/// </summary>
		public PtpPortIdentity ParentPortIdentity {
			get {
				return (m_parentPortIdentity);
			}
		}

		/// <summary>
		/// Read only property indicating another instruments PTP statistics are
		/// being used.
		/// A value of True means another active PTP clock's statistics are being used.
		/// A value of False means local statistics are being used.
		/// </summary>
		public bool UsableParentStats {
			get {
				return (m_parentStats);
			}
			internal set {
				m_parentStats = value;
			}
		}

		/// <summary>
		/// Read only property indicating the scaled Allan deviation estimates
		/// of frequency of local clock relative to master clock.
		/// </summary>
		public Int16 ObservedParentScaledLogVariance {
			get {
				return (m_observedParentScaledLogVariance);
			}
		}

		/// <summary>
		/// Read only property indicating an estimate value.
		/// if observedParentStats is false this value is equal to 0.
		/// </summary>
		public Int32 ObservedParentClockPhaseChangeRate {
			get {
				return (m_observedParentClockPhaseChangeRate);
			}
		}

		/// <summary>
		/// Read only property indicating the clock identity of the Grandmaster
		/// clock associated with this instrument.
		/// </summary>
		public string GrandmasterIdentity {
			get {
				return (m_grandmasterIdentity);
			}
			internal set {
				 m_grandmasterIdentity = value;
			}
		}

		/// <summary>
		/// Read only property indicating the PTP ClockQuality object of the
		/// grandmaster clock associated with this instrument.
		/// </summary>
		public PtpClockQuality GrandmasterClockQuality {
			get {
				return (m_grandmasterClockQuality);
			}
		}

		/// <summary>
		/// Read only property indicating the priority1 of the grandmaster
		/// clock associated with this instrument.
		/// </summary>
		public byte GrandmasterPriority1 {
			get {
				return (m_grandmasterPriority1);
			}
		}

		/// <summary>
		/// Read only property indicating the priority2 of the grandmaster
		/// clock associated with this instrument.
		/// </summary>
		public byte GrandmasterPriority2 {
			get {
				return (m_grandmasterPriority2);
			}
		}

		#endregion

		#region Private Attributes

		private PtpPortIdentity m_parentPortIdentity;
		private bool m_parentStats;
		private Int16 m_observedParentScaledLogVariance;
		private Int32 m_observedParentClockPhaseChangeRate;
		private string m_grandmasterIdentity;
		private PtpClockQuality m_grandmasterClockQuality;
		private byte m_grandmasterPriority1;
		private byte m_grandmasterPriority2;

		#endregion
	}
}
