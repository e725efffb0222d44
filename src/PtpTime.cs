using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Configuration;
using Microsoft.Win32;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// Class to represent PTP time data and helper methods to perform common operations on PTP
    /// time data.
    /// 
    /// This class enables the convenient manipulation of PTP times. It allows extraction of PTP time
    /// data from common time representations. It provides time stamping services used by the LXI
    /// timing manager.
    /// </summary>
    public class PtpTime
    {
        /// <summary>
        /// Static constructor to set time epoch.
        /// </summary>
        static PtpTime()
        {
            // Protocol seconds count from this instant; the UTC conversions subtract it before
            // leap seconds are added.
            s_ptpEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Before this date the leap-second offset is taken from a linear fit rather than the
            // table, because the offset was not a whole number of seconds then.
            s_jan1_1972_utc = new DateTime(1972, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        #region Internal Methods

        /// <summary>
        /// This is the constructor for the PtpTime class.
        /// </summary>
        /// <param name="seconds">The seconds part of the Time since the IEEE 1588 epoch.</param>
        /// <param name="nanoSeconds">The nanoseconds past the seconds part.</param>
        /// <param name="utcOffset">The offset in total seconds between PTP seconds and UTC</param>
        public PtpTime(UInt64 seconds, UInt32 nanoSeconds, Int16 utcOffset)
        {
            m_seconds = seconds;
            m_nanoSeconds = nanoSeconds;
            m_fractionalNanoSeconds = 0;
            m_utcOffset = utcOffset;
            m_leap59 = false;
            m_leap61 = false;

            // Touching LocalClock forces the local clock and the leap-second tables to load on the
            // first construction, so a later conversion does not pay that cost. A clock that
            // cannot be created makes this constructor throw.
            LocalClock.Start();
        }

        /// <summary>
        /// This is the constructor for the PtpTime class.
        /// </summary>
        /// <param name="seconds">The Seconds part of the time since the IEEE 1588 epoch.</param>
        /// <param name="nanoSeconds">The nanoseconds past the seconds part.</param>
        public PtpTime(UInt64 seconds, UInt32 nanoSeconds)
        {
            m_seconds = seconds;
            m_nanoSeconds = nanoSeconds;
            m_fractionalNanoSeconds = 0;
            // The offset is looked up from the table by this instance's seconds, so m_seconds must
            // already be assigned when this line runs.
            m_utcOffset = (short)TotalLeapSeconds(this);
            m_leap59 = false;
            m_leap61 = false;

            LocalClock.Start();
        }

        /// <summary>
        /// This is the default constructor setting all private member data 
        /// to a known value.
        /// </summary>
        public PtpTime()
        {
            m_seconds = 0;
            m_nanoSeconds = 0;
            m_fractionalNanoSeconds = 0;
            m_utcOffset = 0;
            m_leap59 = false;
            m_leap61 = false;

            LocalClock.Start();
        }

        /// <summary>
        /// This is an internal copy constructor.
        /// </summary>
        /// <param name="time">The PtpTime to copy.</param>
        internal PtpTime(PtpTime time)
        {
            m_seconds = time.m_seconds;
            m_nanoSeconds = time.m_nanoSeconds;
            m_fractionalNanoSeconds = time.m_fractionalNanoSeconds;
            m_utcOffset = time.m_utcOffset;
            m_leap59 = time.m_leap59;
            m_leap61 = time.m_leap61;
        }

        #region Private Methods

        /// <summary>
        /// This method converts a <see cref="DateTime"/> object to a PTP seconds value.
        /// </summary>
        /// <param name="time">The <see cref="DateTime"/> to convert.</param>
        /// <returns>A number of seconds since the PTP epoch.</returns>
        private static UInt64 LxiSecondsFromDateTime(DateTime time)
        {
            DateTime utc = time.ToUniversalTime();
            TimeSpan span = utc - s_ptpEpoch;
            // Protocol seconds run ahead of UTC by the leap-second total. For example, 1 Jan 2000
            // is 946684800 UTC seconds, plus 32 gives 946684832.
            double utcSeconds = span.TotalSeconds + TotalLeapSeconds(utc);
            // The cast truncates. Before 1972 the fractional part of the leap total is lost here,
            // and the nanosecond method puts it back.
            return (UInt64)utcSeconds;
        }

        /// <summary>
        /// This method supports time stamping accuracy better than 1 nanosecond and 
        /// precision of 0.1 nanosecond.
        /// </summary>
        /// <param name="time">A <see cref="DateTime"/> to convert.</param>
        /// <returns>The number of nanoseconds past the last truncated second.</returns>
        private static Int32 LxiNanoSecondsFromDateTime(DateTime time)
        {
            DateTime utc = time.ToUniversalTime();
            double extraNanoSeconds = 0;

            DateTime dateTimeTruncatedSeconds = new DateTime(utc.Year, utc.Month, utc.Day,
                utc.Hour, utc.Minute, utc.Second, utc.Kind);

            // A tick is 100 ns, so this span can carry at most 7 digits of sub-second value.
            TimeSpan nanoSpan = utc - dateTimeTruncatedSeconds;

            if (utc < s_jan1_1972_utc)
            {
                double leapSeconds = TotalLeapSeconds(utc);

                // Before 1972 the fitted leap total is fractional, so its fraction is added to the
                // nanoseconds. The sum can reach or pass 1e9; that whole second is already in the
                // seconds method's result, so only the rest is kept.
                extraNanoSeconds = leapSeconds - Math.Floor(leapSeconds);
            }

            return ((Int32)(nanoSpan.Ticks * 100) + (Int32)(extraNanoSeconds * 1.0E+9)) % (Int32)s_nanoSecondsPerSecond;
        }

        /// <summary>
        /// This method calculates the total number of leap seconds represented by a
        /// PtpTime.
        /// </summary>
        /// <param name="lxiPtpTime">The PtpTime to get total leap seconds for.</param>
        /// <returns>The total number of leap seconds.</returns>
        private static double TotalLeapSeconds(PtpTime lxiPtpTime)
        {
            if (s_ptpLeapSecondBoundaries == null)
            {
                InitializeSettings();
            }
            UInt64 seconds = lxiPtpTime.Seconds;

            // Below the first boundary, or when the table is empty, the linear fit is used
            // instead. An empty table makes this index throw.
            if (seconds >= s_ptpLeapSecondBoundaries[0])
            {
                // The scan runs from the newest entry down, so the tables must be in ascending
                // order for the first match to be the right total.
                for (int i = s_ptpLeapSecondBoundaries.Length - 1; i >= 0; i--)
                {
                    if (s_ptpLeapSecondBoundaries[i] <= seconds)
                    {
                        return s_leapSecondTotals[i];
                    }
                }
            }

            // This is the linear fit used for early protocol seconds. For example, at 0 seconds it
            // gives 8.000082.
            return s_ptpScale * seconds + s_ptpOffset;
        }

        /// <summary>
        /// This method calculates the total number of leap seconds represented by 
        /// a UTC DateTime.
        /// </summary>
        /// <param name="utcTime">The UTC time to get the total leap seconds for.</param>
        /// <returns>The total number of leap seconds.</returns>
        private static double TotalLeapSeconds(DateTime utcTime)
        {
            if (utcTime.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Argument 'utcTime' DateTime must be kind 'Utc'");
            }

            if (s_dayLeapSecondBoundaries == null)
            {
                InitializeSettings();
            }

            // This is a whole-day count since 1972. It is negative for earlier dates, which never
            // reach the table scan.
            TimeSpan elapsed =
                TimeSpan.FromTicks(utcTime.Ticks - s_jan1_1972_utc.Ticks);

            // The epoch check comes after the elapsed span has been computed, but it still rejects
            // any date before 1970.
            if (utcTime < s_ptpEpoch)
            {
                throw new ArgumentException("Cannot convert dates before before January 1, 1970 to PTP time.");
            }
            int extraDays = elapsed.Days;

            if (utcTime >= s_jan1_1972_utc)
            {
                for (int i = (s_dayLeapSecondBoundaries.Length - 1); i >= 0; i--)
                {
                    if (s_dayLeapSecondBoundaries[i] <= extraDays)
                    {
                        return s_leapSecondTotals[i];
                    }
                }
            }

            // The input DateTime of "utcTime" is before January 1972.
            // Calculate MJD
            TimeSpan sinceEpoch = utcTime - s_ptpEpoch;
            // The day count since 1970 is turned into a shifted day number for the fit. For
            // example, 1 Jan 1970 gives 0 + 40587 - 39126 = 1461, and the fit then returns
            // 0.002592 × 1461 + 4.21317 = 8.000082.
            double mjd = sinceEpoch.Days + s_mjdPtpEpoch - s_mjdDayAdjust;
            // Return linear fit
            return s_mjdScale * mjd + s_mjdOffset;
        }

        /// <summary>
        /// This method initializes the local clock used by PTP.
        /// </summary>
        private static void InitializeLocalClock()
        {
            InitializeSettings();
        }

        /// <summary>
        /// This method initializes the settings read from the configuration
        /// file.
        /// </summary>
        private static void InitializeSettings()
        {
            ArrayList array = null;
            Configuration configuration = null;
            string path = null;
            string localClockTypeString = null;
            string localClockAssemblyString = null;
            string[] split;
            string[] keys;
            KeyValueConfigurationCollection settings;

            try
            {
                path = PtpManagerConfigPath;
                // An empty path means no config file was found, and defaults are used throughout.
                if (path != string.Empty)
                {
                    configuration =
                        ConfigurationManager.OpenExeConfiguration(path);
                }
            }
            catch (Exception exception)
            {
                Debug.WriteLine(string.Format("Error opening PtpManager config: {0}", exception.Message));
                configuration = null;
            }

            if (configuration == null)
            {
                Trace.WriteLine("No Agilent.TMFramework.Lxi.Timing.PtpManager.dll.config file found; using defaults.");
            }

            // The clock and the tables are loaded only once each, but nothing locks them, so two
            // threads initializing at the same time can both create them.
            if (s_localClock == null)
            {
                localClockTypeString = "Agilent.TMFramework.Lxi.Timing.PtpLocalHighResolutionClock";
                localClockAssemblyString = "Agilent.TMFramework.Lxi.Timing.PtpManager";
                int timeoutValue = 300; //300 milliseconds

                if (configuration != null)
                {
                    // A key the config file leaves out keeps its default.
                    if (configuration.AppSettings.Settings[s_PtpLocalClockTypeKey] != null)
                    {
                        localClockTypeString = configuration.AppSettings.Settings[s_PtpLocalClockTypeKey].Value;
                    }
                    if (configuration.AppSettings.Settings[s_PtpLocalClockAssemblyKey] != null)
                    {
                        localClockAssemblyString = configuration.AppSettings.Settings[s_PtpLocalClockAssemblyKey].Value;
                    }
                    if (configuration.AppSettings.Settings[s_PtpLocalClockAccuracyTimeoutKey] != null)
                    {
                        timeoutValue = int.Parse(configuration.AppSettings.Settings[s_PtpLocalClockAccuracyTimeoutKey].Value);
                    }
                }

                // Create an instance of the default local
                // clock PtpLocalHighResolutionClock
                try
                {
                    s_localClock =
                        (IPtpLocalClock)Activator.CreateInstance(
                        Type.GetType(localClockTypeString));
                }
                catch (Exception)
                {
                    try
                    {
                        s_localClock =
                            (IPtpLocalClock)(AppDomain.CurrentDomain.CreateInstanceAndUnwrap(
                            localClockAssemblyString, localClockTypeString));
                    }
                    catch (Exception exception)
                    {
                        throw new ApplicationException(string.Format(
                            "Failed to create a local clock '{0}'.", localClockTypeString), exception);
                    }
                }
                // The clock is given the configured time to become accurate, whichever way it
                // was created.
                s_localClock.WaitForAccuracy(timeoutValue);
            }

            if (s_dayLeapSecondBoundaries == null)
            {
                array = new ArrayList();

                if (configuration == null)
                {
                    // Default values at present
                    array.Add("10,\t0,\t63072010");
                    array.Add("11,\t182,\t78796811");
                    array.Add("12,\t366,\t94694412");
                    array.Add("13,\t731,\t126230413");
                    array.Add("14,\t1096,\t157766414");
                    array.Add("15,\t1461,\t189302415");
                    array.Add("16,\t1827,\t220924816");
                    array.Add("17,\t2192,\t252460817");
                    array.Add("18,\t2557,\t283996818");
                    array.Add("19,\t2922,\t315532819");
                    array.Add("20,\t3469,\t362793620");
                    array.Add("21,\t3834,\t394329621");
                    array.Add("22,\t4199,\t425865622");
                    array.Add("23,\t4930,\t489024023");
                    array.Add("24,\t5844,\t567993624");
                    array.Add("25,\t6575,\t631152025");
                    array.Add("26,\t6940,\t662688026");
                    array.Add("27,\t7487,\t709948827");
                    array.Add("28,\t7852,\t741484828");
                    array.Add("29,\t8217,\t773020829");
                    array.Add("30,\t8766,\t820454430");
                    array.Add("31,\t9313,\t867715231");
                    array.Add("32,\t9862,\t915148832");
                    array.Add("33,\t12419,\t1136073633");
                }
                else
                {
                    settings = configuration.AppSettings.Settings;
                    keys = settings.AllKeys;

                    for (int i = 0; i < settings.Count; i++)
                    {
                        // Only keys starting with PtpLeapSecond are read, in the order the config
                        // file gives them, and that order must be ascending.
                        if (keys[i].StartsWith(s_PtpLeapSecondKey))
                        {
                            array.Add(settings[keys[i]].Value);
                        }
                    }
                }

                // If the config file has no leap keys, these arrays are empty, and the lookup that
                // indexes [0] will throw.
                s_dayLeapSecondBoundaries = new Int32[array.Count];
                s_ptpLeapSecondBoundaries = new UInt32[array.Count];
                s_leapSecondTotals = new Int32[array.Count];

                for (int i = 0; i < array.Count; i++)
                {
                    split = ((string)array[i]).Split(',');

                    // A malformed entry leaves zeros at its index. A zero row can sit inside the
                    // sorted table and break the descending scan.
                    if (split.Length == 3)
                    {
                        s_leapSecondTotals[i] = Int32.Parse(split[0]);
                        s_dayLeapSecondBoundaries[i] = Int32.Parse(split[1]);
                        s_ptpLeapSecondBoundaries[i] = UInt32.Parse(split[2]);
                    }
                }
            }
        }
        #endregion

        #endregion Internal Methods

        #region Private Data
        /// <summary>
        /// This property returns the full path name to the PtpManager.dll.config file.
        /// </summary>
        private static string PtpManagerConfigPath
        {
            get
            {
                string dllDirectory = string.Empty;
                string dllName = Assembly.GetExecutingAssembly().GetName().Name;
                string path = string.Empty;
                RegistryKey registryKey = null;

                try
                {
                    // The registry base directory is tried first. It is concatenated directly with
                    // the name, so it must end with a path separator.
                    // Only Windows has a registry; elsewhere the lookups below are tried alone.
                    if (OperatingSystem.IsWindows())
                    {
                        registryKey = Registry.LocalMachine.OpenSubKey(s_IOLS_Key);
                    }

                    if (registryKey != null)
                    {
                        dllDirectory = (string)registryKey.GetValue(s_baseDirKey);
                        registryKey.Close();
                    }

                    if ((dllDirectory != null) && (dllDirectory != string.Empty))
                    {
                        path = string.Format("{0}{1}.dll", dllDirectory, dllName);
                        if (File.Exists(string.Format("{0}.config", path)))
                        {
                            return path;
                        }
                    }
                    // The CodeBase is a file URI; its local path is the library's own full path.
                    dllDirectory = Assembly.GetExecutingAssembly().CodeBase;
                    dllDirectory = new Uri(dllDirectory).LocalPath;
                    path = dllDirectory;
                    if (File.Exists(string.Format("{0}.config", path)))
                    {
                        return path;
                    }
                    dllDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    path = string.Format("{0}\\{1}.dll", dllDirectory, dllName);
                    if (File.Exists(string.Format("{0}.config", path)))
                    {
                        return path;
                    }
                    path = string.Format("{0}.dll", dllName);
                    if (File.Exists(string.Format("{0}.config", path)))
                    {
                        return path;
                    }
                }
                catch (Exception exception)
                {
                    Debug.WriteLine(string.Format("Unable to get IOLS BaseDir: {0}", exception.Message));
                }
                // Any failure, or no config file being found, gives an empty string, which tells
                // the caller to use defaults.
                path = string.Empty;

                return path;
            }
        }

        private static IPtpLocalClock s_localClock;

        private UInt64 m_seconds;
        private UInt32 m_nanoSeconds;
        private Int16 m_fractionalNanoSeconds;
        private Int16 m_utcOffset;
        private bool m_leap59;
        private bool m_leap61;

        private static string s_PtpLocalClockTypeKey = "PtpLocalClockType";
        private static string s_PtpLocalClockAssemblyKey = "PtpLocalClockAssembly";
        private static string s_PtpLocalClockAccuracyTimeoutKey = "PtpLocalClockAccuracyTimeout";
        private static string s_PtpLeapSecondKey = "PtpLeapSecond";

        /// <summary>
        /// This is 2^48 - 1, the largest value a 48-bit seconds field can hold.
        /// </summary>
        private static UInt64 s_maxPtpSeconds = 281474976710655;
        private static UInt32 s_nanoSecondsPerSecond = 1000000000;

        private static DateTime s_ptpEpoch;
        private static DateTime s_jan1_1972_utc;

        // mjd of 1st jan 1970
        private static double s_mjdPtpEpoch = 40587;
        // the mjd value to adjust by
        private static double s_mjdDayAdjust = 39126;
        // approximation to the slope of mjd vs (LeapSeconds + PTPSeconds)
        private static double s_mjdScale = 0.002592;
        // approximation to offset of mjd vs. (PtpSeconds + LeapSeconds)
        private static double s_mjdOffset = 4.21317;
        private static double s_ptpScale = 3.0E-8;
        private static double s_ptpOffset = 8.000082;

        private static int[] s_dayLeapSecondBoundaries;
        private static UInt32[] s_ptpLeapSecondBoundaries;
        private static int[] s_leapSecondTotals;

        private static string s_IOLS_Key = "SOFTWARE\\Agilent\\IO Libraries\\CurrentVersion";
        private static string s_baseDirKey = "BaseDir";

        #endregion Private Data

        #region Public Methods

        /// <summary>
        /// A read only static property that gets the local PTP clock.
        /// </summary>
        public static IPtpLocalClock LocalClock
        {
            get
            {
                if (s_localClock == null)
                {
                    InitializeLocalClock();
                }

                return s_localClock;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the number of seconds.
        /// </summary>
        /// <remarks>Setting this property may throw exceptions if the value
        /// is not valid.</remarks>
        public UInt64 Seconds
        {
            set
            {
                // Check against max seconds as defined in spec section 5.3.3.
                if (value > s_maxPtpSeconds)
                {
                    throw new ApplicationException(string.Format(
                        "Seconds exceeds maximum IEEE Seconds of {0}", s_maxPtpSeconds));
                }
                m_seconds = value;
            }
            get
            {
                return m_seconds;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the number of nanoseconds.
        /// </summary>
        /// <remarks>Setting this property may throw exceptions if the value
        /// is not valid.</remarks>
        public UInt32 NanoSeconds
        {
            set
            {
                UInt32 extraNanoseconds = value;
                // Whole seconds in the value are carried into Seconds. For example, 2500000000
                // adds 2 seconds and keeps 500000000.
                while (extraNanoseconds >= s_nanoSecondsPerSecond)
                {
                    Seconds = Seconds + 1;
                    extraNanoseconds = extraNanoseconds - s_nanoSecondsPerSecond;
                }

                m_nanoSeconds = extraNanoseconds;
            }
            get
            {
                return m_nanoSeconds;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the fractional number of nanoseconds.
        /// </summary>
        /// <remarks>Setting this property may throw exceptions if the value
        /// is not valid.</remarks>
        public UInt16 FractionalNanoSeconds
        {
            set
            {
                // The 16-bit value is stored with the same bits in a signed field and read back
                // unchanged, so values of 32768 and above are kept.
                m_fractionalNanoSeconds = (Int16)value;
            }
            get
            {
                return (UInt16)m_fractionalNanoSeconds;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the UTC offset.
        /// </summary>
        /// <remarks>Setting this property may throw exceptions if the value
        /// is not valid.</remarks>
        public Int16 UtcOffset
        {
            set
            {
                m_utcOffset = value;
            }
            get
            {
                return m_utcOffset;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the leap 59 seconds field.
        /// </summary>
        public bool Leap59
        {
            set
            {
                m_leap59 = value;
            }
            get
            {
                return m_leap59;
            }
        }

        /// <summary>
        /// A public read/write property that gets or sets the leap 61 seconds field.
        /// </summary>
        public bool Leap61
        {
            set
            {
                m_leap61 = value;
            }
            get
            {
                return m_leap61;
            }
        }

        /// <summary>
        /// A static read only property that returns the PtpTime for now.
        /// </summary>
        public static PtpTime Now
        {
            get
            {
                return LocalClock.GetTime();
            }
        }

        /// <summary>
        /// Convert PtpTime to UTC DateTime.
        /// </summary>
        public DateTime ToUtcTime()
        {
            Int64 ticksFromUnixEpoch = (Int64)(UtcOffset * 1.0E+7);

            // An offset of zero is treated as unset, and the table value is used instead. A real
            // zero offset cannot be expressed.
            if (ticksFromUnixEpoch == 0)
            {
                ticksFromUnixEpoch = (Int64)(TotalLeapSeconds(this) * 1.0E+7);
            }

            Int64 ptpTicks =
                (Int64)Seconds * 10000000 + NanoSeconds / 100 - ticksFromUnixEpoch;

            return s_ptpEpoch.AddTicks(ptpTicks);
        }

        /// <summary>
        /// This method converts the PTP Time to a DateTime.
        /// </summary>
        /// <returns>A <see cref="DateTime"/> object.</returns>
        public DateTime ToLocalTime()
        {
            return ToUtcTime().ToLocalTime();
        }

        /// <summary>
        /// This method returns a string representation of a PtpTime i.e. "1243287462.325462". 
        /// These are the number of seconds since 1970 with up to nine significant digits after the 
        /// decimal separator, with insignificant zeroes removed. (e.g. "1243287462.325", "1243287462", 
        /// "1243287462.3211", "1243287462.32156879","1243287462.0").
        /// </summary>
        /// <returns>The string representation of PtpTime.</returns>
        public override string ToString()
        {
            string result;
            NumberFormatInfo numberFormat = NumberFormatInfo.CurrentInfo;

            UInt32 sixteenthNanoSeconds = 0;
            // A fraction of half a nanosecond or more rounds the nanoseconds up by one. At
            // 999999999 that carries into the seconds.
            if (FractionalNanoSeconds > (ushort)Int16.MaxValue)
            {
                sixteenthNanoSeconds = 1;
            }

            result = string.Format(
                "{0}{1}{2:D9}",
                Seconds + (NanoSeconds + sixteenthNanoSeconds) / s_nanoSecondsPerSecond,
                numberFormat.NumberDecimalSeparator,
                (NanoSeconds + sixteenthNanoSeconds) % s_nanoSecondsPerSecond
                );

            int offset = result.Length - 1;

            // Trailing zeros are trimmed. The separator stops the loop before the seconds digits,
            // as long as the separator itself does not end in '0'.
            while (result[offset] == '0')
            {
                offset--;
            }

            result = result.Substring(0, offset + 1);

            // A whole second keeps one zero, so the output reads "1243287462.0".
            if (result.EndsWith(numberFormat.NumberDecimalSeparator))
            {
                result = string.Format("{0}0", result);
            }

            return (result);
        }

        /// <summary>
        /// Returns a string of the local time representation of PtpTime.
        /// This method is often used when the local timestamp must be compared
        /// to timestamps of non-PTP instruments.
        /// </summary>
        /// <returns>A string of local time: as HH:mm:ss.FFFFFFF</returns>
        public string ToLocalTimeString()
        {
            NumberFormatInfo numberFormat = NumberFormatInfo.CurrentInfo;

            return ToLocalTime().ToString(string.Format(@"HH:mm:ss'{0}'FFFFFFF",
                numberFormat.NumberDecimalSeparator));
        }

        /// <summary>
        /// This method adds the specified number of scaled nanoseconds to the calling
        /// PTP time. Scaled nanoseconds are used to allow 16 bit approximations of
        /// fractional nanoseconds to be converted into longs.
        /// </summary>
        /// <param name="scaledNanoseconds">The number of nanoseconds to add.</param>
        public void AddScaledNanoSeconds(Int64 scaledNanoseconds)
        {
            Int32 nanoSeconds = 0;
            Int64 seconds = 0;
            Int32 fractionalNanoSeconds = 0;

            // We have to do the initial division ourselves rather than allowing the compiler
            // because we cannot anticipate the signs of the numerator and the denominator just-so.
            Int64 absNanoseconds = Math.Abs(scaledNanoseconds);
            // The division is done on the magnitude, so the shift truncates toward zero and both
            // signs get the same split. A value of Int64.MinValue makes Math.Abs throw.
            Int64 allNanoSeconds = absNanoseconds >> 16;

            fractionalNanoSeconds = (Int32)(absNanoseconds - (allNanoSeconds << 16));

            seconds = (allNanoSeconds / (Int64)s_nanoSecondsPerSecond);
            nanoSeconds = (Int32)(allNanoSeconds - seconds * (Int64)s_nanoSecondsPerSecond);

            // Handle negative seconds by negating the numerators.
            if (scaledNanoseconds < 0)
            {
                seconds = -seconds;
                nanoSeconds = -nanoSeconds;
                fractionalNanoSeconds = -fractionalNanoSeconds;
            }

            // Do this loop first so we handle nanoseconds correctly.
            while (fractionalNanoSeconds + FractionalNanoSeconds > ushort.MaxValue)
            {
                nanoSeconds = nanoSeconds + 1;
                fractionalNanoSeconds = fractionalNanoSeconds - (ushort.MaxValue + 1);
            }

            while (fractionalNanoSeconds + FractionalNanoSeconds < 0)
            {
                nanoSeconds = nanoSeconds - 1;
                fractionalNanoSeconds = fractionalNanoSeconds + (ushort.MaxValue + 1);
            }

            FractionalNanoSeconds = (ushort)(FractionalNanoSeconds + fractionalNanoSeconds);

            while (nanoSeconds + NanoSeconds >= s_nanoSecondsPerSecond)
            {
                seconds = seconds + 1;
                nanoSeconds = nanoSeconds - (Int32)s_nanoSecondsPerSecond;
            }

            while (nanoSeconds + NanoSeconds < 0)
            {
                seconds = seconds - 1;
                nanoSeconds = nanoSeconds + (Int32)s_nanoSecondsPerSecond;
            }


            // NanoSeconds is written before the range checks below, so if one of them throws, the
            // nanoseconds have already changed.
            NanoSeconds = NanoSeconds + (uint)nanoSeconds;

            // Check for negative time
            if (seconds < 0 && Seconds < (ulong)(-seconds))
            {
                throw new ApplicationException("AddScaledNanoSeconds call results in a negative time stamp.");
            }

            // Check for overflow
            if (seconds > 0 && (ulong)(seconds + (long)Seconds) > s_maxPtpSeconds)
            {
                throw new ApplicationException(
                    string.Format("AddScaledNanoSeconds call results in more than max PTP seconds (max = {0}).",
                    s_maxPtpSeconds));
            }

            Seconds = Seconds + (ulong)seconds;
        }

        /// <summary>
        /// Determines the time interval between the calling PtpTime instance and another PtpTime instance.
        /// </summary>
        /// <param name="intervalStart">The base point from which to calculate the time interval.</param>
        /// <returns></returns>
        public double TimeIntervalFrom(PtpTime intervalStart)
        {
            // The fraction field is in units of 2^-16 ns, so dividing by 65536 × 1e9 gives
            // seconds.
            double result =
                ((double)Seconds - (double)intervalStart.Seconds) +
                (((double)NanoSeconds - (double)intervalStart.NanoSeconds) / 1e9) +
                (((double)FractionalNanoSeconds - (double)intervalStart.FractionalNanoSeconds) / 6.5536e13);

            return result;
        }

        /// <summary>
        /// Determines the time interval between the calling PtpTime instance and another PtpTime instance.
        /// </summary>
        /// <param name="intervalStart">The base point from which to calculate the time interval.</param>
        /// <returns></returns>
        public long ScaledTimeIntervalFrom(PtpTime intervalStart)
        {
            long result;

            // The unsigned subtraction wraps when intervalStart is later, and the cast back to
            // long gives the right negative difference.
            long extraNanoSeconds =  (long)(Seconds - intervalStart.Seconds);
            result = (long)NanoSeconds - (long)intervalStart.NanoSeconds;
            result = result + extraNanoSeconds * (long)s_nanoSecondsPerSecond;

            // Normalize to accommodate interaction with the local clock
            // i.e. remove the 16 least significant bits
            if (result > 140737488355327)
            {
                return Int64.MaxValue;
            }
            else if (result < -140737488355328)
            {
                return Int64.MinValue;
            }
            else
            {
                return (result << 16) + (FractionalNanoSeconds - intervalStart.FractionalNanoSeconds);
            }
        }

        /// <summary>
        /// This method converts a DateTime to a PtpTime.
        /// DateTime local time will be converted to UTC then to PTP.
        /// </summary>
        /// <param name="time">The UTC time to convert.</param>
        /// <returns>The PtpTime representation for the DateTime.</returns>
        public static PtpTime FromUtcTime(DateTime time)
        {
            DateTime utc = time.ToUniversalTime();

            // Calculate min limit
            DateTime minTime = utc.AddSeconds(8.1);

            if (minTime < s_ptpEpoch)
            {
                throw new ArgumentException("The parameter 'time' must be later than January 1, 1970");
            }

            UInt64 lxiSeconds = LxiSecondsFromDateTime(utc);

            Int32 lxiNanoSeconds = LxiNanoSecondsFromDateTime(utc);

            return new PtpTime(lxiSeconds, (UInt32)lxiNanoSeconds, (short)TotalLeapSeconds(utc));
        }

        /// <summary>
        /// This method converts a DateTime in local time to a PtpTime.
        /// </summary>
        /// <param name="time">The local time to convert.</param>
        /// <returns>The PtpTime representation for the DateTime.</returns>
        public static PtpTime FromLocalTime(DateTime time)
        {
            // FromUtcTime already calls ToUniversalTime, so a local time is converted there.
            return FromUtcTime(time);
        }
        #endregion
    }
}
