using System;
using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// A container class that stores both message 
	/// components received from the local clock. Provides
	/// accessor properties that synchronize access to 
	/// the components.
	/// </summary>
	public class PtpClockHistory : ICloneable
	{
		/// <summary>
		/// The Local PTP master's CurrentDataSet message component
		/// </summary>
		private PtpCurrentData m_currentDataSet;

		/// <summary>
		/// The local PTP master's hardware time stamp.
		/// </summary>
		private PtpTime m_timeStamp;

		/// <summary>
		/// History complete indicator.
		/// </summary>
		private bool m_timeStampComplete;

		/// <summary>
		/// History complete indicator.
		/// </summary>
		private bool m_currentDataSetComplete;

		/// <summary>
		/// Clone constructor. Used internaly by the PtpMessageQueue.
		/// </summary>
		/// <param name="history">Clock history being cloned.</param>
		internal PtpClockHistory(PtpClockHistory history)
		{
			// A clone starts incomplete even when the source history was complete, so the copy is
			// not handed out until both parts are set again.
			m_currentDataSetComplete = false;
			m_timeStampComplete = false;

			// Both parts are copied rather than shared, so later updates to the source history do
			// not show through the clone.
			m_currentDataSet = new PtpCurrentData(history.m_currentDataSet);
			m_timeStamp = new PtpTime(history.m_timeStamp);
		}

		/// <summary>
		/// Constructor. 
		/// </summary>
		internal PtpClockHistory()
		{
			// Init our containers.
			m_currentDataSetComplete = false;
			m_timeStampComplete = false;
		}

		/// <summary>
		/// History complete indicator.
		///	True if there is a history is available to return to the user.
		/// </summary>
		internal bool TimeStampComplete
		{
			// Read-only here; it only becomes true through the TimeStamp setter and false through
			// Reset.
			get { return m_timeStampComplete; }
		}

		/// <summary>
		/// History complete indicator.
		///	True if there is a history is available to return to the user.
		/// </summary>
		internal bool CurrentDataSetComplete
		{
			// Setting this true directly marks the data set complete without replacing it, so the
			// stored record is whatever was assigned last.
			get { return m_currentDataSetComplete; }
			set { m_currentDataSetComplete = value; }
		}

		/// <summary>
		/// Method that marks the tracker structures as invalid.
		/// </summary>
		///
		internal void Reset()
		{
			// Only the flags are cleared; the stored data set and time stamp stay in place and are
			// still returned by the accessors.
			m_currentDataSetComplete = false;
			m_timeStampComplete = false;
		}

		/// <summary>
		/// Method that returns true if both members of the history 
		/// structure are complete and is ready to provide to the user.
		/// </summary>
		internal bool IsComplete()
		{
			// The history is ready only once both a data set and a time stamp have arrived since
			// the last Reset.
			return (m_currentDataSetComplete == true) && (m_timeStampComplete == true);
		}

		/// <summary>
		/// Provides a deep copy operation.
		/// </summary>
		/// <returns>A deep copy.</returns>
		public virtual object Clone()
		{
			// MemberwiseClone copies the two completion flags as they stand, unlike the clone
			// constructor, which clears them.
			PtpClockHistory entry = (PtpClockHistory)MemberwiseClone();

			// deep copy
			entry.m_currentDataSet = (PtpCurrentData)m_currentDataSet.Clone();
			// Both members are replaced with copies so the clone shares no mutable state with this
			// history.
			entry.m_timeStamp = new PtpTime(m_timeStamp);
			return entry;
		}

		/// <summary>
		/// Converts an instance of our container class to a string.
		/// </summary>
		/// <returns>The string.</returns>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("", 300);

			// On a history built with the parameterless constructor, the time stamp and data set
			// are never assigned here, so this must not run before both setters have been called.
			sb.AppendFormat("Seconds: {0} NanoSeconds: {1}\r\n",
				m_timeStamp.Seconds,
				m_timeStamp.NanoSeconds);

			sb.AppendFormat("Offset-From Master:\r\n");
			sb.AppendFormat("{0} seconds\r\n", m_currentDataSet.OffsetFromMaster);

			sb.AppendFormat("MeanPathDelay:\r\n");
			sb.AppendFormat("{0} seconds\r\n", m_currentDataSet.MeanPathDelay);

			sb.AppendFormat("StepsRemoved: {0}\r\n", m_currentDataSet.StepsRemoved);

			sb.AppendFormat("\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// Provides access to the latest PTP Current Data Set record in the 
		/// CurrentDataQueue.
		/// </summary>
		public PtpCurrentData CurrentData
		{
			get { return m_currentDataSet; }
			// Assigning a record is what marks this half of the history complete; replacing the
			// field directly would leave the flag unset.
			internal set
			{
				m_currentDataSetComplete = true;
				m_currentDataSet = value;
			}
		}

		/// <summary>
		/// Provides access to the latest time stamp added to the TimeStampQueue.
		/// </summary>
		public PtpTime TimeStamp
		{
			get { return m_timeStamp; }
			internal set
			{
				// Assigning a stamp is what marks this half complete; IsComplete depends on going
				// through this setter.
				m_timeStampComplete = true;
				m_timeStamp = value;
			}
		}
	}
}
