/*
 * Shows that PtpManager uses the protocol manager placed in a test configuration instead of
 * opening its own adapter, and opens its own again once a plain configuration is set.
 * TestConfiguration exists only to reach the protected TestConfig, TestProtocolManager and
 * SetTestConfig members. The finally block puts a plain configuration back so that later tests
 * build their own protocol managers.
 */
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// A test environment's PtpConfiguration hands its own protocol manager to PtpManager.
    /// </summary>
    public unsafe class PtpConfigurationTests
    {
        private class TestConfiguration : PtpConfiguration
        {
            internal TestConfiguration(PtpProtocolManager* protocolManager)
            {
                TestConfig = true;
                TestProtocolManager = protocolManager;
            }

            internal static void Use(PtpConfiguration configuration)
            {
                SetTestConfig(configuration);
            }
        }

        [Fact]
        public void PtpManagerTakesTheHandedInProtocolManager()
        {
            PtpProtocolManager* protocolManager = PtpProtocolManager.Create();
            // The handed-in protocol manager is set up on the real adapter. So the manager below
            // finds the LAN's two domain-0 clocks even though its adapter name is unknown, a name
            // that otherwise fails the constructor.
            protocolManager->initializeNetProtocol(InstrumentLan.Adapter);

            TestConfiguration.Use(new TestConfiguration(protocolManager));
            try
            {
                using (PtpManager manager = new PtpManager("no-such-adapter"))
                {
                    Assert.True(manager.ProtocolManager == protocolManager);
                    manager.UpdateClocks();
                    Assert.Equal(2, manager.Clocks.Count);

                    // From here on, new managers open their own adapter, while the first manager
                    // keeps the one it was given.
                    TestConfiguration.Use(new PtpConfiguration());
                    using (PtpManager own = new PtpManager(InstrumentLan.Adapter))
                    {
                        Assert.True(own.ProtocolManager != protocolManager);
                        own.UpdateClocks();
                        Assert.Equal(2, own.Clocks.Count);
                    }
                }
            }
            finally
            {
                TestConfiguration.Use(new PtpConfiguration());
            }
        }
    }
}
