using System;
using System.Threading;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// This class provides a high-resolution clock based on the Win32 QueryPerformanceCounter
	/// API and related facilities. The clock is NOT affected by system-clock changes such
	/// as if the user changes the time of day, or if an application changes the system time.
	/// The high-resolution clock uses the system clock initially and then uses the QueryPerformanceCounter
	/// thread to create smoothly rising time values.
	/// </summary>
	/// <remarks>
	/// Note: The Ptp implementation does NOT assume this class represents a Ptp clock.
	/// </remarks>
	public class PtpLocalHighResolutionClock : IPtpLocalClock, IDisposable
	{
		private String m_clockIdentifier;
		private String m_ipAddress;
		private String m_macAddress;

		private PtpClockAccuracy m_accuracy;
		private UInt16 m_variance;

		private Boolean m_isRunning;

		/// <summary>
		/// Also starts background resynchronization, so creating an instance begins the 500 ms
		/// resync cycle immediately.
		/// </summary>
		internal void InitializeFields()
		{
			m_clockIdentifier = "HAND";
			m_ipAddress = String.Empty;
			m_macAddress = String.Empty;
			m_accuracy = PtpClockAccuracy.Max10msError;
			m_variance = UInt16.MaxValue;
			m_isRunning = false;

            Start();
		}

		public PtpLocalHighResolutionClock()
		{
			InitializeFields();
		}

		/// <summary>
		/// The finalizer passes false, and Dispose(false) does nothing; Dispose stops the
		/// resynchronization that the constructor started.
		/// </summary>
		~PtpLocalHighResolutionClock()
		{
			Dispose(false);
		}

		private void ReleaseResources()
		{
			Stop();
		}

		/// <summary>
		/// Identifies this clock with a PTP ClockIdentifier formatted string.
		/// </summary>
		public virtual String ClockIdentifier
		{
			get
			{
				return m_clockIdentifier;
			}
		}

		/// <summary>
		/// Associates this clock with an adapter IP-address.
		/// </summary>
		public virtual String IpAddress
		{
			get
			{
				return m_ipAddress;
			}
		}

		/// <summary>
		/// Identifies the local time clock as a ptp master.
		/// </summary>
		public virtual Boolean IsMaster
		{
			get
			{
				return false;
			}
			
		}

		/// <summary>
		/// Associates this clock with an adapter MAC-address.
		/// </summary>
		public virtual String MacAddress
		{
			get
			{
				return m_macAddress;
			}
		}

		/// <summary>
		/// The accuracy associated with the local high-resolution PTP time clock.
		/// </summary>
		public virtual PtpClockAccuracy Accuracy
		{
			get
			{
				return m_accuracy;
			}
		}

		/// <summary>
		/// The variance associated with the local high-resolution PTP clock.
		/// </summary>
		public virtual UInt16 Variance
		{
			get
			{
				return m_variance;
			}
		}
		
		/// <summary>
		/// IsPtpClock
		/// </summary>
		public virtual Boolean IsPtpClock
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// <b>NOT SUPPORTED</b><br/><br/>
		/// 
		/// Has no effect. This functionality is not supported by the local
		/// clocks.
		/// </summary>
		/// <param name="time">Ignored.</param>
		public virtual void SetTime(PtpTime time)
		{
		}

		/// <summary>
		/// Returns the PTP time based on the system UTC time at the time the
		/// PtpHighResolutionClock was synchronized (or been loaded into memory)
		/// PtpHighResolutionClock class is initialized upon
		/// construction.
		/// </summary>
		/// <returns>A reference of type PtpTime</returns>
		public virtual PtpTime GetTime()
		{
			// Time comes from HighResolutionClock, which is a process-wide clock and not per
			// instance.
			return PtpTime.FromUtcTime(HighResolutionClock.UtcNow);
		}

		/// <summary>
		/// Start the local clock monitor.
		/// </summary>
		public virtual void Start()
		{
			// m_isRunning prevents a second start from this instance. Other instances start and
			// stop the shared clock independently.
			if (!m_isRunning)
			{
				HighResolutionClock.StartResynchronization(500);
				m_isRunning = true;
			}
		}

		/// <summary>
		/// Wait up to the indicated time for the system clock
		/// to achieve some level of accuracy.
		/// </summary>
		/// <param name="timeoutMilliseconds">e.g. 5 seconds</param>
		/// <returns>Boolean value indicating success.</returns>
		public virtual Boolean WaitForAccuracy(Int32 timeoutMilliseconds)
		{
			// Polls in 50 ms steps, so the real wait is rounded up to a multiple of 50 ms. A
			// timeout of 0 or less skips the wait entirely.
			Int32 count = 0;

			while (HighResolutionClock.ReferenceCount == 0 && count < timeoutMilliseconds)
			{
				Thread.Sleep(50);
				count += 50;
			}

			// Success means the clock has a reference; a time-out returns false.
			return HighResolutionClock.ReferenceCount != 0;

		}

		/// <summary>
		/// Stop the local clock monitor.
		/// </summary>
		public virtual void Stop()
		{
			if (m_isRunning)
			{
				HighResolutionClock.StopResynchronization();
				m_isRunning = false;
			}
		}

		/// <summary>
		/// Clean-up.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);

			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.

			GC.SuppressFinalize(this);
		}
	}

}
