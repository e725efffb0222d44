using System;

namespace Agilent.TMFramework.Lxi.Timing {
	/// <summary>
	/// Lxi PTP Current Data class.
	/// All Current Data objects for LXI appliances must use this class to implement the
	/// ICurrentData interface.
	/// </summary>
	public class PtpCurrentData : PtpData, ICloneable {
		/// <summary>
		/// This copy takes only the three public values, leaving m_protocolManager null.
		/// </summary>
		unsafe internal PtpCurrentData(PtpCurrentData dataset) {
			m_stepsRemoved = dataset.m_stepsRemoved;
			m_offsetFromMaster = dataset.m_offsetFromMaster;
			m_meanPathDelay = dataset.m_meanPathDelay;
		}

		/// <summary>
		/// Uses a reference to the PtpProtocolManager.
		/// </summary>
		/// <param name="protocolManager"></param>
		unsafe internal PtpCurrentData(PtpProtocolManager *protocolManager) {
			// The protocol manager pointer is not owned here. It must outlive this object, and
			// clones share it.
			m_protocolManager = protocolManager;
			// -1 marks steps removed as unknown until the data is filled in.
			m_stepsRemoved = -1;
		}

		/// <summary>
		/// Decodes the CURRENT_DATA_SET data field; the time intervals become seconds.
		/// </summary>
		unsafe internal override void InitializeData(PtpMgmtHeaderPacket* packet) {
			byte* data = packet->dataField;

			m_stepsRemoved = (Int16)PtpUtil.OctetToUInt64(data, 2);
			m_offsetFromMaster = PtpUtil.OctetToTimeInterval(data + 2);
			m_meanPathDelay = PtpUtil.OctetToTimeInterval(data + 10);
		}

		/// <summary>
		/// Returns a copy of this object.
		/// </summary>
		/// <returns>The copy.</returns>
		public virtual object Clone() {
			// A shallow copy, so it shares the protocol manager pointer.
			PtpCurrentData clone = (PtpCurrentData)this.MemberwiseClone();

			return clone;
		}

		/// <summary>
		/// Read only property indicating the number of communications paths from this
		/// active PTP clock to the Grandmaster. If this instrument is the Grandmaster
		/// this value will be 0. A value of -1 means this instrument does not know
		/// how many steps are removed.
		/// </summary>
		public Int16 StepsRemoved {
			get {
				return (m_stepsRemoved);
			}
			internal set {
				m_stepsRemoved = value;
			}
		}

		/// <summary>
		/// Read only property indicating the offset of the ptp real time clock
		/// to the master clock.
		/// </summary>
		public double OffsetFromMaster {
			get {
				return (m_offsetFromMaster);
			}
		}

		/// <summary>
		/// Read only property indicating the average synchronization message
		/// travel time between master clock to slave clock.
		/// </summary>
		public double MeanPathDelay {
			get {
				return (m_meanPathDelay);
			}
		}

		#region Private Attributes

		private Int16			m_stepsRemoved;
		private double			m_offsetFromMaster;
		private double			m_meanPathDelay;
		unsafe private PtpProtocolManager* m_protocolManager;

		#endregion
	}
}
