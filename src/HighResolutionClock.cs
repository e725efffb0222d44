using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    ///  Thread affinity should be set when calling GetTimestamp()
    /// </summary>
    public class ThreadAffinity
    {
        /// <summary>
        /// Returns the pseudo-handle for the calling thread, so the value is only meaningful on the
        /// thread that obtained it.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetCurrentThread")]
        private static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Returns the previous affinity mask, which is what RestoreMyThreadAffinity puts back.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "SetThreadAffinityMask")]
        private static extern UIntPtr SetThreadAffinityMask(IntPtr hThread, UIntPtr dwThreadAffinityMask);

        /// <summary>
        /// Each thread keeps its own saved mask and thread value, so two threads pinning at once
        /// each restore their own mask.
        /// </summary>
        [ThreadStatic]
        private static UIntPtr m_oldAffinity;
        [ThreadStatic]
        private static IntPtr m_oldThread;

        /// <summary>
        /// Pins the calling thread to the first CPU so that successive counter reads come from the
        /// same processor's counter.
        /// </summary>
        internal static void SetMyThreadAffinity()
        {
            UIntPtr affinity = new UIntPtr(1);          //Run this thread on CPU 1 (first CPU)
            m_oldThread = ThreadAffinity.GetCurrentThread();
            m_oldAffinity = ThreadAffinity.SetThreadAffinityMask(m_oldThread, affinity);
        }

        internal static void RestoreMyThreadAffinity()
        {
            IntPtr thread = ThreadAffinity.GetCurrentThread();
            // Restores only when the handle matches the one this thread saved, that is, after this
            // thread has pinned itself; GetCurrentThread returns the same pseudo-handle on every thread.
            if (thread == m_oldThread)
            {
                ThreadAffinity.SetThreadAffinityMask(thread, m_oldAffinity);
            }
        }
    }

    /// <summary>
    /// HighResolutionClock 
    /// </summary>
    public class HighResolutionClock
    {
        /// <summary>
        /// The timer fires immediately and then every resync interval; each callback runs
        /// ReSynchronize on a thread-pool thread, and every later resync replaces the period with
        /// the interval it computes.
        /// </summary>
        static Timer s_resyncTimer = new Timer(new TimerCallback(ReSynchronize), null, 0, s_resyncIntervalMilliseconds);
        /// <summary>
        /// A relative error of 0.2 means 20 percent; any larger measured error is treated as a bad
        /// sample and the previous adjust is kept.
        /// </summary>
        static double c_maxFreqErrorForAdjust = 0.200;      // Max frequency error expected, reject adjust calcs above this limit
        /// <summary>
        /// Exponential smoothing: 30 percent of the new estimate plus 70 percent of the previous
        /// adjust.
        /// </summary>
        static double c_currentAdjustWeight = 0.300;        // Weighting for current adjust calc, (1.0 - this weight) is used for previous adjust
        static int c_minResyncIntervalMilliseconds = 500;   // 500 mSec
        static int c_defaultResyncIntervalMilliseconds = 500;   // 500 mSec
        static int c_maxResyncIntervalMilliseconds = 10000; // 10 sec
        static object s_syncLock = new Object();
        static bool s_resynchronizing = false;
        /// <summary>
        /// Starts at 20 microseconds. It grows by 5 microseconds per attempt after the fifth, and
        /// shrinks to 3.5 times the best read time observed.
        /// </summary>
        static double s_readLoopTimeLimit = 20E-6;       // Initial value for max time to call DateTime.UtcNow if re-sync is tried
        static DateTime s_refDateTime = new DateTime(1950, 01, 01, 00, 00, 00);    // Date for UTC time that everything is based on
        /// <summary>
        /// Zero means no resynchronization has completed; UtcNow falls back to DateTime.UtcNow
        /// while it stays zero.
        /// </summary>
        static long s_refDateTimeHighResCount = 0;       // Hi-Res Counter tick count corresponding to UTC time base
        static long s_refDateTimeHighResFrequency = 0;   // Hi-Res Performance Counter frequency corresponding to UTC time base
        static double s_refCountAccuracy = 0;            // Accuracy of s_refDateTimeHighResCount relative to s_refDateTime
        static long s_refDateTimeHighResFrequencyAdjust = 0; // Hi-Res Performance Counter adjust applied to s_refDateTimeHighResFrequency
        static DateTime s_prevRefDateTime = new DateTime(1950, 01, 01, 00, 00, 00);    // Previous date for UTC time that everything is based on
        static long s_prevRefDateTimeHighResCount = 0;      // Previous Hi-Res count related to UTC time base
        static long s_prevRefDateTimeHighResFrequency = 0;   // Hi-Res Performance Counter frequency corresponding to UTC time base
        static double s_prevRefCountAccuracy = 0;            // Accuracy of s_prevRefDateTimeHighResCount relative to s_prevRefDateTime
        static int s_resyncIntervalMilliseconds = c_defaultResyncIntervalMilliseconds;    // Interval for resyncronizing with DateTime.UtcNow
        static bool s_traceResynchronization = false;       // enable/disable measurement result tracing.

        /// <summary>
        /// Constructor is private to prevent creation - all members are static,
        /// and we do not want "HighResolutionClock" objects.
        /// </summary>
        private HighResolutionClock()
        {
        }

        private static void ReSynchronize(Object state)
        {
            DateTime utcNow1;
            DateTime utcNow2;
            long highResCount = 0;
            long hiResBefore1 = 0;
            long hiResBefore2 = 0;
            long hiResAfter = 0;
            int attempts = 0;
            double accuracyError = 0;
            long freq = 0;

            // Without a high-resolution counter nothing is synchronized, and UtcNow passes
            // DateTime.UtcNow through.
            if (Stopwatch.IsHighResolution == false)
            {
                return;
            }

            // Resynchronization is done in background using "Timer" to ensure that not 
            // too much time is spent on this task (increases CPU load)

            Monitor.Enter(s_syncLock);
            // The flag is tested and set under the lock, so only one resync runs at a time; an
            // overlapping timer callback simply returns.
            if (s_resynchronizing)
            {
                // Resynchronization already in progress, time to allow process only
                // a single resynchronization at a time.  Since this method is called
                // by the timer event handler, we are not too concerned about the 
                // time used exiting this function.  We could, however, just wait until
                // we can do our thing.
                Monitor.Exit(s_syncLock);
                return;
            }
            s_resynchronizing = true;
            Monitor.Exit(s_syncLock);

            ThreadAffinity.SetMyThreadAffinity();
            while (true)
            {
                attempts++;
                // After five failed attempts the limit is loosened, so a limit that has shrunk
                // below the present read times is met again by a later resync; an existing
                // reference is kept until then. Before the first reference exists, the limit is
                // loosened every attempt so that one is eventually accepted.
                if (attempts > 5)
                {
                    s_readLoopTimeLimit = s_readLoopTimeLimit + 5E-6;
                    // HighRes Count exist - try to use what exists so do not stop here
                    if (s_refDateTimeHighResCount > 0)
                    {
                        ThreadAffinity.RestoreMyThreadAffinity();
                        Monitor.Enter(s_syncLock);
                        s_resynchronizing = false;
                        Monitor.Exit(s_syncLock);
                        return;
                    }
                }
                // Perform cycles through constructing our new resynchronized clock entries
                // including the high resolution count and associated DateTime.UtcNow of the
                // highres count.  Need to take into account the UtcNow value might not be 
                // valid due to other processing occuring at the moment - try again if this
                // happens.

                // Note: I've seen 15ms delays for call to DateTime.UtcNow when processing 
                // is occuring in other threads - did not see a really long delay this way.
                // Typical values are around 10uS for a call to DateTime.UtcNow
                // Process: Estimate a start time for the read (hiResBefore2), trigger DateTime.UtcNow to execute starting from
                //   a new 100nS clock tick and going forward thereafter, trap the start of the new 100nS tick
                //   and check if high resolution time is equal to the start (i.e. exit if did something when restarting the clock).  
                //   Otherwise determine how long the clock read time took.
                hiResBefore1 = Stopwatch.GetTimestamp();
                // The start sample is taken just before the UtcNow call it brackets, so loop
                // overhead is excluded from the measured read time.
                hiResBefore2 = Stopwatch.GetTimestamp();   // Take into account delay due to loop processing, instead of using "hiResBefore1"
                utcNow2 = DateTime.UtcNow;
                // Spins until DateTime.UtcNow changes value, so utcNow1 is taken at the start of a
                // new tick. The span hiResBefore2 to highResCount then bounds when that tick
                // happened.
                while (true)
                {
                    hiResAfter = Stopwatch.GetTimestamp();
                    utcNow1 = DateTime.UtcNow;
                    highResCount = Stopwatch.GetTimestamp();
                    // Setting refDateTimeHighRes value must happen on a new 100 nanosecond clock tick - wait for tick to change
                    if (utcNow2.Ticks != utcNow1.Ticks)
                    {
                        // utcNow1 will now contain the DateTime.UtcNow value
                        // that has a deterministic value for 100 nanoseconds
                        break;
                    }
                    hiResBefore2 = hiResAfter;     // Keep start of time before call to DateTime.UtcNow
                }

                // Determine how long did it take to read the clock - i.e. how well did
                // the DateTime value match the high resolution clock value.
                freq = Stopwatch.Frequency;
                // Width in seconds of the window in which the tick edge fell. For example, 30
                // counts at 10,000,000 counts per second gives 3E-6 s.
                accuracyError = (double)(highResCount - hiResBefore2) / (double)freq;
                if (s_traceResynchronization == true)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("ReadTime\t{0}\t{1}\t{2}\t{3}\t{4}",
                        utcNow1.ToString("ss'.'FFFFFFF"), accuracyError, s_readLoopTimeLimit, highResCount - hiResBefore1, attempts));
                }
                // Is it worth the time spent to go for another attempt?
                if ((accuracyError <= s_readLoopTimeLimit) && (accuracyError > 0))
                {
                    break;
                }
                // Backs off before retrying so a busy system has a chance to settle.
                Thread.Sleep(10);
            }
            ThreadAffinity.RestoreMyThreadAffinity();

            // Adjust the high-res value to approximate midpoint of the loopTime
            highResCount = highResCount - (long)(((highResCount - hiResBefore2) / 2.0) + 0.5);

            // NOTE: We might get an "unlucky" case where the CPU temporarily disables our thread and we measure
            // a poor result. We might not decide to update our highResCount related to our calls to UtcNow - no worries,
            // we will update highResCount on our next time out.

            // Since we have a fairly durable result, determine the adjust for our high
            // resolution time clock so it matches the .Net time clock.
            int tempResyncInterval = CalculateResyncInterval(utcNow1, highResCount, accuracyError / 2.0);

            // Perform a "lock" since we do not want to expose reference clock
            // members that are in the middle of being updated.

            Monitor.Enter(s_syncLock);
            // Keep previous values prior to updating 
            s_prevRefDateTime = s_refDateTime;
            // The previous reference must be saved before the current one is overwritten, because
            // CalculateFrequencyAdjust compares the two.
            s_prevRefDateTimeHighResCount = s_refDateTimeHighResCount;
            s_prevRefDateTimeHighResFrequency = s_refDateTimeHighResFrequency;
            s_prevRefCountAccuracy = s_refCountAccuracy;
            // Update reference members
            s_refDateTime = utcNow1;
            s_refDateTimeHighResCount = highResCount;
            s_refDateTimeHighResFrequency = freq;
            s_refCountAccuracy = accuracyError / 2.0;
            // Arbitrary adjustment, if the accuracy error was better than expected, adjust our read loop time accordingly
            if ((accuracyError * 3.5) < s_readLoopTimeLimit)
            {
                s_readLoopTimeLimit = accuracyError * 3.5;
            }
            s_refDateTimeHighResFrequencyAdjust = CalculateFrequencyAdjust();
            // Update resync interval
            s_resyncIntervalMilliseconds = tempResyncInterval;
            // The timer period changes on every resync, and the first tick after the change comes
            // one full interval later.
            s_resyncTimer.Change(tempResyncInterval, tempResyncInterval);

            s_resynchronizing = false;
            Monitor.Exit(s_syncLock);
            if (s_traceResynchronization == true)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("Resync\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}",
                    s_refDateTime.ToString("ss'.'FFFFFFF"), s_refDateTimeHighResCount,
                    s_refDateTimeHighResFrequency, s_refDateTimeHighResFrequencyAdjust,
                    s_refCountAccuracy, s_readLoopTimeLimit, s_resyncIntervalMilliseconds));
            }
        }

        /// <summary>
        /// CalculateTicksSinceRef - Takes a number of high resolution counts, the reference count,
        /// the reference counter frequency, and reference counter frequency adjustment and calculates
        /// the time difference from reference time in DateTime.Ticks (100 nanosecond units).
        /// </summary>
        /// <remarks>
        /// This function is static, since all "parameters" are not instance based, i.e. they are not
        /// members of the HighResolutionClock class instance.
        /// </remarks>
        /// <param name="hiResCount"></param>
        /// <param name="refCount"></param>
        /// <param name="refFrequency"></param>
        /// <param name="refFrequencyAdjust"></param>
        /// <returns>
        /// Time in 100 nanosecond units from reference time.  A value of "-1" indicates that something
        /// is not configured properly and our clock is therefore misconfigured.
        /// </returns>
        static long CalculateTicksSinceRef(long hiResCount, long refCount, long refFrequency, long refFrequencyAdjust)
        {
            // Returns -1 when the counter reads earlier than the reference or the counter
            // frequency differs from the one the reference was taken with. Callers treat that as
            // "no valid time".
            long diffTicks;
            double diffSeconds;

            ThreadAffinity.SetMyThreadAffinity();
            long currentFreq = Stopwatch.Frequency;
            ThreadAffinity.RestoreMyThreadAffinity();

            diffSeconds = hiResCount - refCount;
            if (diffSeconds < 0.0)
            {
                // Backup in current time (older than reference) - we need to resync to cap this error.
                diffTicks = -1;
            }
            else if (refFrequency != currentFreq)
            {
                // Frequency is different - we need to resync to cap this error.
                diffTicks = -1;
            }
            else
            {
                // Apply adjust to frequency, then calculate exact time in seconds
                double adjustedFreq = (double)currentFreq + (double)refFrequencyAdjust;
                // For example, 15,000,000 counts at an adjusted frequency of 10,000,000 gives 1.5
                // s, which is 15,000,000 ticks.
                double inSeconds = diffSeconds / adjustedFreq;

                // Round to nearest time-value
                double valN = (inSeconds * 1.0E+7) + 0.5;  // 10,000,000 count/sec

                diffTicks = (long)valN;
            }

            return diffTicks;
        }

        /// <summary>
        /// CalculateFrequencyAdjust - Takes the current reference counter frequency, the previous value,
        /// the current DateTime.UtcNow, and the previous value and calculates the estimated frequency
        /// error.
        /// </summary>
        /// <returns>
        /// Returns frequency adjust value.  Value can be used "as is" to calculate the time difference
        /// from the reference time.
        /// </returns>
        static long CalculateFrequencyAdjust()
        {
            long freqAdjust;
            double actualSecs, refSecs;
            double percentError, adjust;
            long diffHighResCount;

            // On the first resync the previous reference is the zero-count 1950 date, so the error
            // falls far outside the limit and the adjust stays 0.
            diffHighResCount = s_refDateTimeHighResCount - s_prevRefDateTimeHighResCount;

            // Calculate actual seconds from the high resolution counter
            actualSecs = (double)diffHighResCount / (double)s_refDateTimeHighResFrequency;
            refSecs = (s_refDateTime.Ticks - s_prevRefDateTime.Ticks) * 1E-7;  //! Resolution of DateTime is 10,000,000 counts/sec

            // Calculate percent error
            percentError = (actualSecs - refSecs) / refSecs;

            if (Math.Abs(percentError) < c_maxFreqErrorForAdjust)
            {
                // Compute adjustment
                adjust = ((percentError * s_refDateTimeHighResFrequency) * c_currentAdjustWeight) +
                    (s_refDateTimeHighResFrequencyAdjust * (1.0 - c_currentAdjustWeight)) + 0.5;

                // Round to nearest adjust to nearest whole value
                freqAdjust = (long)adjust;
            }
            else
            {
                freqAdjust = s_refDateTimeHighResFrequencyAdjust;
            }
            return freqAdjust;
        }

        /// <summary>
        /// CalculateResyncInterval - Applies adjust factor to interval between resync event occurences in
        /// order to keep the amount of error in the counter and .Net clock measurably low.
        /// </summary>
        /// <param name="refUtcNow"> DateTime.UtcNow reference value </param>
        /// <param name="refCountNow"> High resolution counter value measured at refUtcNow </param>
        /// <param name="refErrorNow"> Estimated error in refCountNow </param>
        /// <returns>
        /// Number of milliseconds before the next resynchronization is a good idea based on the difference between
        /// the passed values refCountNow and refUtcNow and the internal reference values 
        /// s_refDateTime and s_refDateTimeHighResCount.
        /// </returns>
        static int CalculateResyncInterval(DateTime refUtcNow, long refCountNow, double refErrorNow)
        {
            // Result in milliseconds, always between 500 and 10000.
            long deltaHighResCount;
            double errorFraction;
            int result;
            long highResCount, highResFreq, highResFreqAdjust;
            double readLoopTimeLimit;
            DateTime refDateTime;

            // Get current reference values pertaing to time/counter
            Monitor.Enter(s_syncLock);
            readLoopTimeLimit = s_readLoopTimeLimit;
            refDateTime = s_refDateTime;
            highResCount = s_refDateTimeHighResCount;
            highResFreq = s_refDateTimeHighResFrequency;
            highResFreqAdjust = s_refDateTimeHighResFrequencyAdjust;
            Monitor.Exit(s_syncLock);

            // Calculate fraction of error - multiply by 3, alow for average of complement of phase shift as guideline
            deltaHighResCount = CalculateTicksSinceRef(refCountNow, highResCount, highResFreq, highResFreqAdjust);
            // An invalid elapsed value gives the default interval rather than a computed one.
            if (deltaHighResCount < 0)
            {
                // Use best possible worse case of default resynchronization interval
                // this would only be valid when using default resynchronization interval.
                return c_defaultResyncIntervalMilliseconds;
            }

            long deltaRefResecondsFromUTC = refUtcNow.Ticks - refDateTime.Ticks;  // DateTime Ticks are a unit of 100 Nanoseconds        //! Resoution of DateTime
            // Fraction of delta between utcNow1, and the expected value of highResNow.

            errorFraction = (readLoopTimeLimit * 3 - refErrorNow) / ((System.Math.Abs(deltaHighResCount - deltaRefResecondsFromUTC) * 1E-7) / (deltaRefResecondsFromUTC * 1E-7));
            // With a 1E-5 s budget and a relative drift of 1E-6, this gives 10 s, which is 10000
            // ms. A drift of zero divides by zero, and the infinity is held to int's range before
            // the cast, so the range limit below takes the maximum.
            result = (int)Math.Min(errorFraction * 1000, int.MaxValue);    // Just to be on safe side

            // Range limit the result to keep enough clock precision

            if (result < c_minResyncIntervalMilliseconds)
            {
                // Resync at a minimum interval of c_minResyncIntervalMilliseconds
                result = c_minResyncIntervalMilliseconds;
            }
            if (result > c_maxResyncIntervalMilliseconds)
            {
                // Resync at a maximum interval of c_maxResyncIntervalMilliseconds
                result = c_maxResyncIntervalMilliseconds;
            }
            return result;
        }

        /// <summary>
        /// Get the current reference DateTime.UtcNow value.  This is useful
        /// for obtaining accuracy of the current clock.
        /// </summary>
        /// <see cref="HighResolutionClock.ReferenceCountAccuracy"/>
        public static DateTime ReferenceDateTime { get { return s_refDateTime; } }

        /// <summary>
        /// Get the current reference high resolution counter value.  This is
        /// useful for obtaining accuracy of the current clock in the form
        /// of <see cref="HighResolutionClock.ReferenceCountAccuracy"/>.
        /// </summary>
        public static long ReferenceCount { get { return s_refDateTimeHighResCount; } }

        /// <summary>
        /// Estimated accuracy of the current clock reference. This is derived from
        /// the highest half-phase latency (assumed symmetric) in calls to the
        /// high resolution counters.
        /// </summary>
        public static double ReferenceCountAccuracy { get { return s_refCountAccuracy; } }

        /// <summary>
        /// Platform independent high resolution UTC time. This time is the
        /// equivalent of the System.DateTime.UtcNow.
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                // Matches ReSynchronize, which never sets a reference without a high-resolution
                // counter.
                if (Stopwatch.IsHighResolution == false)
                {
                    return DateTime.UtcNow;
                }

                DateTime refDateTime;
                long refDateTimeHighResCount;
                long refDateTimeHighResFrequency;
                long refDateTimeHighResFrequencyAdjust;
                long highResCount;
                DateTime currDT;
                DateTime utcNow;
                long ticks;

                utcNow = new DateTime();

                // Get current reference values pertaing to time/counter
                Monitor.Enter(s_syncLock);
                refDateTime = s_refDateTime;
                refDateTimeHighResCount = s_refDateTimeHighResCount;
                refDateTimeHighResFrequency = s_refDateTimeHighResFrequency;
                refDateTimeHighResFrequencyAdjust = s_refDateTimeHighResFrequencyAdjust;
                Monitor.Exit(s_syncLock);

                // Get current time/counter
                ThreadAffinity.SetMyThreadAffinity();
                currDT = DateTime.UtcNow; // Get a time-stamp to compare & check for issues using highres count

                // Get counter value closet to our time stamp and
                // release our thread quickly.
                highResCount = Stopwatch.GetTimestamp();
                ThreadAffinity.RestoreMyThreadAffinity();

                // No resync has finished yet, so the system clock is the only time available.
                if (refDateTimeHighResCount == 0)
                {
                    System.Diagnostics.Debug.WriteLine("No RefCount at " + currDT.ToString("ss'.'FFFFFFF"));
                    // No resynchronization has completed yet
                    return currDT;  // Use current DateTime value as best worse case approximation.
                }

                // Calculate time in ticks (100 nanosecond units) that has elapsed since reference time
                ticks = CalculateTicksSinceRef(highResCount, refDateTimeHighResCount,
                    refDateTimeHighResFrequency, refDateTimeHighResFrequencyAdjust);
                // A counter reading earlier than the reference, or a frequency change, falls back
                // to the system clock until the next resync.
                if (ticks < 0)
                {
                    // Could not get a valid time above, clock is "off"
                    // Using current DateTime for time base
                    return currDT;  // Use current DateTime value as best worse case approximation.
                }

                // Calculate the equivalent of UtcNow from the high resolution
                // time clock (elapsed time) relative to a known UtcNow reference.
                utcNow = refDateTime.AddTicks(ticks);
                return utcNow;
            }
        }

        /// <summary>
        /// The current platform independent accurate time in the local time zone.  This time is the
        /// equivalent of the System.DateTime.Now.
        /// </summary>
        public static DateTime Now
        {
            get
            {
                return UtcNow.ToLocalTime();
            }
        }

        /// <summary>
        /// StopResynchronization - stops the Clock's resynchronization with DateTime.UtcNow.  This should
        /// be done when you need to manually step or slew the DateTime.UtcNow, so the time does not
        /// get altered by the Clock's resynchronization.
        /// </summary>
        public static void StopResynchronization()
        {
            // Stops only the timer; the last reference stays in use and keeps being extrapolated.
            if (s_resyncTimer != null)
                s_resyncTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// StartResynchronization - Starts the Clock's resynchronization with DateTime.UtcNow at the
        /// given interval. 
        /// </summary>
        public static void StartResynchronization(int interval)
        {
            if (s_resyncTimer != null)
            {
                Monitor.Enter(s_syncLock);
                s_resyncIntervalMilliseconds = interval;
                // The first resync runs immediately, and later ones follow at the given interval
                // until a resync replaces it with its computed interval.
                s_resyncTimer.Change(0, interval);
                Monitor.Exit(s_syncLock);
            }
        }
    }
}
