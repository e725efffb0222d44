using System;
using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// The clock quality attributes for the local clock or its grandmaster.
    /// </summary>
    public class PtpClockQuality
    {
        /// <summary>
        /// DEFAULT_ACCURACY is the default clock accuracy value.
        /// </summary>
        public static byte DEFAULT_ACCURACY = 0x31;

        /// <summary>
        /// Setters are internal, so these values are only filled from within this assembly.
        /// </summary>
        private byte m_clockClass;
        private PtpClockAccuracy m_clockAccuracy;
        private ushort m_offsetScaledLogVariance;

        /// <summary>
        /// Clock Class assignments for PTP.
        /// <para/>
        /// Explanation of the values picked could be found in the PTP spec.
        /// Definitions of the Clock Class can be found in N.3.3.
        /// </summary>
        /// <remarks>
        /// <para/>
        /// Values
        /// <para/>
        /// 0    	Reserved.
        /// <para/>
        /// 1-5    	Reserved.
        /// <para/>
        /// 6    	This clock is synchronized to a primary reference time standard (e.g. UTC(NIST)). It may not be re- configured while in use.
        /// <para/>
        /// 7    	This clock is synchronized to a primary reference time standard (e.g. UTC(NIST)). It may not be re- configured while in use. Switchover from the GPS primary reference time standard has occurred (See Note 1):
        /// <para/>
        /// •	Time may still be distributed based on the local clock, or
        /// <para/>
        /// •	Time may no longer be distributable.
        /// <para/>
        /// Intended to provide a warning to End Applications that the Grandmaster PTP Clock is no longer sync- hronized to the primary reference time standard, and end to end accuracy is no longer guaranteed. Switchover is likely to take less than 24 hours after loss of GPS.
        /// <para/>
        /// 8-12    Reserved.
        /// <para/>
        /// 13    	This clock is synchronized to an application specific source (e.g. PTP Version 1). It may not be re-configured while in use.
        /// <para/>
        /// 14    	This clock is synchronized to an application specific source (e.g. PTP Version 1). It may not be re-configured while in use. 
        /// <para/>
        /// Switchover from applicationspecific1 has occurred (See Note 1):
        /// <para/>
        /// •	Time may still be distributed based on the local clock, or
        /// <para/>
        /// •	Time may no longer be distributable.                  	
        /// <para/>
        /// Intended to provide a warning to End Applications that the Grandmaster PTP Clock is no longer sync- hronized to the applicationspecific1 source, and end to end accuracy is no longer guaranteed. Switchover is likely to take less than 24 hours after loss of applicationspecific1.
        /// <para/>
        /// 15-122    Reserved.
        /// <para/>
        /// 123    	Degradation alternative A of default PTP operation. Shall only be used if a higher clock requirement in clock class is not met (see N.3.3.2).
        /// <para/>
        /// 124    	Reserved.
        /// <para/>
        /// 125    	Reserved.
        /// <para/>
        /// 126-127    Reserved.
        /// <para/>
        /// 128-232    Reserved:
        /// <para/>
        /// •	128-170 - Reserved. Value should never be used and should be replaced by 171.
        /// <para/>
        /// •	171-186 - Default PTP operation.
        /// <para/>
        /// •	187 - Reserved. Value should never be used and should be replaced by 171.
        /// <para/>
        /// •	188-193 - Default PTP operation.
        /// <para/>
        /// •	194 - Reserved. Value should never be used and should be replaced by 195.
        /// <para/>
        /// •	195-210 - Default PTP operation.
        /// <para/>
        /// •	211 - Reserved. Value should never be used and should be replaced by 210.
        /// <para/>
        /// •	212-232 - Default PTP operation.
        /// <para/>
        /// 233-245    	Reserved. 
        /// <para/>
        /// Note: Assigned to CDMA and other time protocols (see Section 5.1).
        /// <para/>
        /// 246    	Reserved.
        /// <para/>
        /// Assigned to PRC.
        /// <para/>
        /// 247-250    Reserved.
        /// <para/>
        /// 251    	PTP Primary with Local Oscillator capable of holdover for over 24 hours. End Application valid if traceable to a Primary Reference (e.g. GPS).
        /// <para/>
        /// 252-254    Reserved.
        /// <para/>
        /// Note: Allocated via the SISRG process.
        /// <para/>
        /// 255    	Slave Only Clock
        /// </remarks>
        public byte ClockClass
        {
            // Stored as a raw byte; no range or reserved-value check is applied here.
            get { return this.m_clockClass; }
            internal set { this.m_clockClass = value; }
        }

        /// <summary>
        /// Clock Accuracy enumeration of the local clock or its grandmaster.
        /// </summary>
        public PtpClockAccuracy ClockAccuracy
        {
            get { return this.m_clockAccuracy; }
            internal set { this.m_clockAccuracy = value; }
        }

        /// <summary>
        /// The Offset Scaled Log Variance indicates the stability of oscillator of the clock.
        /// </summary>
        public ushort OffsetScaledLogVariance
        {
            get { return this.m_offsetScaledLogVariance; }
            internal set { this.m_offsetScaledLogVariance = value; }
        }

        /// <summary>
        /// Decodes a ClockQuality field: clockClass, clockAccuracy, offsetScaledLogVariance.
        /// </summary>
        internal unsafe void InitializeData(byte* data)
        {
            m_clockClass = data[0];
            m_clockAccuracy = (PtpClockAccuracy)data[1];
            m_offsetScaledLogVariance = (ushort)PtpUtil.OctetToUInt64(data + 2, 2);
        }

        /// <summary>
        /// Gets string representation of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The 300 is only initial capacity; longer text still grows the buffer.
            StringBuilder str = new StringBuilder("", 300);
            // Each field ends with CRLF, so the output is meant to be shown as multiple lines.
            str.AppendFormat("Clock Class: {0}\r\n", this.m_clockClass);
            str.AppendFormat("Clock Accuracy:   {0}\r\n", this.m_clockAccuracy);
            str.AppendFormat("Offset Scaled Log Variance:   {0}\r\n", this.m_offsetScaledLogVariance);
            return str.ToString();
        }
    }
}
