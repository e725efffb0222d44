/*
 * Declares what a local time source exposes: identity, addresses, accuracy, variance, a PTP flag,
 * reading and setting its time, and start, wait and stop control.
 */
using System;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Contract for a local time source.
	/// </summary>
	public interface IPtpLocalClock
	{
		String ClockIdentifier
		{
			get;
		}

		String IpAddress
		{
			get;
		}

		Boolean IsMaster
		{
			get;
		}

		String MacAddress
		{
			get;
		}

		PtpClockAccuracy Accuracy
		{
			get;
		}

		UInt16 Variance
		{
			get;
		}

		Boolean IsPtpClock
		{
			get;
		}

		PtpTime GetTime();

		void SetTime(PtpTime time);

		void Start();

		/// <summary>
		/// PtpLocalHighResolutionClock polls every 50 ms until its clock has a reference, and
		/// returns false on time-out.
		/// </summary>
		Boolean WaitForAccuracy(Int32 timeoutMilliseconds);

		void Stop();
	}

}
