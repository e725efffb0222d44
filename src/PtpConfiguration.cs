using System;
using System.Threading;

namespace Agilent.TMFramework.Lxi.Timing
{
	/// <summary>
	/// This class encapsulates behavior that allows the programmer to
	/// control the underlying protocol behavior of the ptp system.
	/// </summary>
	/// <remarks>This class is provided for research and development use only.<br/><br/> 
	/// The default behavior associated with the PtpManager object provides an object model suitable for
	/// typical client support programs.</remarks>
	public class PtpConfiguration
	{
		/// <summary>
		/// Lazy singleton, created or replaced by a test only under m_configLock, so two threads
		/// calling at once get the same instance.
		/// </summary>
		private static Boolean m_initialized = false;
        private static PtpConfiguration m_config;
        private static Object m_configLock = new Object();

        // Control the behavior of the underlying protocol implementation.

        private Boolean m_testConfig;

        private unsafe PtpProtocolManager* m_testProtocolManager;

		/// <summary>
		/// Default Constructor.
		/// </summary>
		public unsafe PtpConfiguration()
		{
            m_testProtocolManager = null;
		}

		/// <summary>
		/// Provides a reference to the configuration.
		/// </summary>
		/// <returns>A reference of type PtpConfiguration.</returns>
		public static PtpConfiguration GetConfiguration()
		{
			Monitor.Enter(m_configLock);
			if (!m_initialized)
			{
				m_config = new PtpConfiguration();
				m_initialized = true;
			}

			PtpConfiguration config =  m_config;
			Monitor.Exit(m_configLock);
			return config;
		}

		/// <summary>
		/// If true, the object does not call the initializeNetProtocol method, which
		/// is controlled by the test environment.
		/// </summary>
		protected Boolean TestConfig
		{
			set
			{
				m_testConfig = value;
			}
		}

		/// <summary>
		/// Read by PtpManager: true under a test configuration.
		/// </summary>
		internal Boolean IsTestConfig
		{
			get
			{
				return m_testConfig;
			}
		}

		/// <summary>
		/// Read by PtpManager under a test configuration: the protocol manager handed in.
		/// </summary>
		internal unsafe PtpProtocolManager* HandedInProtocolManager
		{
			get
			{
				return m_testProtocolManager;
			}
		}

		/// <summary>
		/// Allows the test environment to set a reference to the ptpPClockData object.
		/// </summary>
		protected unsafe void* TestProtocolManager
		{
			set
			{
				m_testProtocolManager = (PtpProtocolManager*)value;
			}
		}

		/// <summary>
		/// Used by the test environment to set the PtpConfiguration object.
		/// </summary>
		/// <param name="config">Reference to a PtpConfiguration object.</param>
		protected static void SetTestConfig(PtpConfiguration config)
		{
			Monitor.Enter(m_configLock);
			m_config = config;
			m_initialized = true;
			Monitor.Exit(m_configLock);
		}
	}
}
