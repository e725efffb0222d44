using System;

namespace Agilent.TMFramework.Lxi.Timing {

	/// <summary>
	/// Lxi PTP Default Data class.
	/// All Default Data objects for LXI appliances must use this class to implement the
	/// IDefaultData interface.
	/// </summary>
	public class PtpDefaultData : PtpData, ICloneable {

		#region Internal Methods

		internal PtpDefaultData() {
			// Each instance gets its own quality object. Clone copies it by reference, so a clone
			// shares it with the original.
			m_clockQuality = new PtpClockQuality();
 			m_clockIdentity = "Uninitialized";
		}

		/// <summary>
		/// Decodes the DEFAULT_DATA_SET data field.
		/// </summary>
		unsafe internal override void InitializeData(PtpMgmtHeaderPacket* packet) {
			byte* data = packet->dataField;

			m_twoStepClock = (data[0] & 0x01) != 0;
			m_slaveOnly = (data[0] & 0x02) != 0;
			m_numberPorts = (Int16)PtpUtil.OctetToUInt64(data + 2, 2);
			m_priority1 = data[4];
			m_clockQuality.InitializeData(data + 5);
			m_priority2 = data[9];
			m_clockIdentity = PtpUtil.PtpUuidToString(data + 10);
			m_domainNumber = data[18];
		}

		#endregion

		#region Interface Implementations

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone() {
			PtpDefaultData clone = (PtpDefaultData)this.MemberwiseClone();

			return (clone);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Read only property indicating 2 step PTP clock support.
		/// </summary>
		public bool TwoStepClock {
			get {
				return (m_twoStepClock);
			}
		}

		/// <summary>
		/// Read only property indicating this instruments clock identity.
		/// </summary>
		public string ClockIdentity {
			get {
				return (m_clockIdentity);
			}
			internal set {
				 m_clockIdentity = value;
			}
		}

		/// <summary>
		/// Read only property indicating the number of communication ports
		/// on this device.
		/// </summary>
		public Int16 NumberPorts {
			get {
				return (m_numberPorts);
			}
		}

		/// <summary>
		/// Read only property indicating Ptp ClockQuality object of this
		/// active PTP clock.
		/// </summary>
		public PtpClockQuality ClockQuality {
			get {
				return (m_clockQuality);
			}
		}

		/// <summary>
		/// Read only property indicating this active PTP clock's priority1.
		/// </summary>
		public byte Priority1 {
			get {
				return (m_priority1);
			}
		}

		/// <summary>
		/// Read only property indicating this active PTP clock's priority2.
		/// </summary>
		public byte Priority2 {
			get {
				return (m_priority2);
			}
		}

		/// <summary>
		/// Read only property indicating this active PTP clock's domain number.
		/// </summary>
		public byte DomainNumber {
			get {
				return (m_domainNumber);
			}
			internal set {
				m_domainNumber = value;
			}
		}

		/// <summary>
		/// Read only property indicating a value of True means this device can
		/// only be a slave and a value of False means this device can be master.
		/// </summary>
		public bool SlaveOnly {
			get {
				return (m_slaveOnly);
			}
		}

		#endregion

		#region Private Attributes

		private bool m_twoStepClock;
		private string m_clockIdentity;
		private Int16 m_numberPorts;
		private PtpClockQuality m_clockQuality;
		private byte m_priority1;
		private byte m_priority2;
		private byte m_domainNumber;
		private bool m_slaveOnly;

		#endregion
	}
}
