using System;

namespace Agilent.TMFramework.Lxi.Timing {
	/// <summary>
	/// Lxi Ptp Time Properties Data class.
	/// All Time Properties Data objects for LXI appliances
	/// must use this class to implement the ITimeProperties interface.
	/// </summary>
	public class PtpTimePropertiesData : PtpData, ICloneable {

		#region Internal Methods

		internal PtpTimePropertiesData() {
			// -1 marks the offset as not reported, and it stays that way until the data is filled
			// in.
			m_currentUtcOffset = -1;
		}

		/// <summary>
		/// Decodes the TIME_PROPERTIES_DATA_SET data field.
		/// </summary>
		unsafe internal override void InitializeData(PtpMgmtHeaderPacket* packet) {
			byte* data = packet->dataField;

			m_currentUtcOffset = (Int16)PtpUtil.OctetToUInt64(data, 2);
			m_leap61 = (data[2] & 0x01) != 0;
			m_leap59 = (data[2] & 0x02) != 0;
			m_currentUtcOffsetValid = (data[2] & 0x04) != 0;
			m_ptpTimeScale = (data[2] & 0x08) != 0;
			m_timeTraceable = (data[2] & 0x10) != 0;
			m_frequencyTraceable = (data[2] & 0x20) != 0;
			m_timeSource = (PtpTimeSource)data[3];
		}

		#endregion

		#region Interface Implementations

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone() {
			// All fields here are values or enums, so a shallow copy is independent of the
			// original.
			PtpTimePropertiesData clone = (PtpTimePropertiesData)this.MemberwiseClone();

			return (clone);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Read only property indicating the current time scale difference
		/// between PTP time and UTC.
		/// </summary>
		/// <remarks>
		/// Returns a value of -1 if this value is not being reported.
		/// </remarks>
		public Int16 CurrentUtcOffset {
			get {
				return (m_currentUtcOffset);
			}
			internal set {
				m_currentUtcOffset = value;
			}
		}

		/// <summary>
		/// Read only property indicating the validity of the field,
		/// CurrentUtcOffset.
		/// A value of False means the field CurrentUtcOffset is invalid.
		/// A value of True means the field CurrentUtcOffset is valid.
		/// </summary>
		public bool CurrentUtcOffsetValid {
			get {
				return (m_currentUtcOffsetValid);
			}
		}

		/// <summary>
		/// Read only property indicating the Leap59 field.
		/// A value of True means the last minute of the current
		/// UTC day contains 59 seconds.  Default is False.
		/// </summary>
		public bool Leap59 {
			get {
				return (m_leap59);
			}
		}

		/// <summary>
		/// Read only property indicating the Leap61 field.
		/// A value of True means the last minute of the current
		/// UTC day contains 61 seconds.  Default is False.
		/// </summary>
		public bool Leap61 {
			get {
				return (m_leap61);
			}
		}

		/// <summary>
		/// Read only property indicating the TimeTraceable field.
		/// A value of True means the timescale and its current UTC offset
		/// (if CurrentUtcOffset is valid) are traceable to a primary
		/// reference.
		/// </summary>
		public bool TimeTraceable {
			get {
				return m_timeTraceable;
			}
		}

		/// <summary>
		/// Read only property indicating the FrequencyTraceable field.
		/// A value of True means the frequency determining the timescale is
		/// traceable to a primary reference.
		/// </summary>
		public bool FrequencyTraceable {
			get {
				return (m_frequencyTraceable);
			}
		}

		/// <summary>
		/// Read only property indicating the value of the field PtpTimeScale.
		/// A value of True means the values of Time and ClockOffset are computed
		/// from a PTP epoch).  A value of False means the values of Time and
		/// ClockOffset are computed from an arbitrary epoch.
		/// </summary>
		public bool PtpTimeScale {
			get {
				return (m_ptpTimeScale);
			}
		}

		/// <summary>
		/// Read only property indicating an indication of the source of the
		/// timescale being used by the local PTP clock.
		/// </summary>
		public PtpTimeSource TimeSource {
			get {
				return (m_timeSource);
			}
		}

		#endregion

		#region Private Attributes

		private Int16 m_currentUtcOffset;
		private bool m_currentUtcOffsetValid;
		private bool m_leap59;
		private bool m_leap61;
		private bool m_timeTraceable;
		private bool m_frequencyTraceable;
		private bool m_ptpTimeScale;
		private PtpTimeSource m_timeSource;

		#endregion
	}
}
