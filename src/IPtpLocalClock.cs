using System;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// Contract for a local time source. The Boolean members are marshalled as one byte.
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
			[return: MarshalAs(UnmanagedType.U1)]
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
			[return: MarshalAs(UnmanagedType.U1)]
			get;
		}

		PtpTime GetTime();

		void SetTime(PtpTime time);

		void Start();

		[return: MarshalAs(UnmanagedType.U1)]
		Boolean WaitForAccuracy(Int32 timeoutMilliseconds);

		void Stop();
	}

}
