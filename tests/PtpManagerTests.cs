/*
 * Runs PtpManager's discovery against the clocks of the instrument LAN. It covers active domains,
 * per-domain search lists, adapter selection, lookup by identity, address or host name, and
 * release of the PTP ports on Dispose. Domain 0 holds the grandmaster and the slave, and domain 3
 * holds one more clock. So the expected clock counts are 2 for domain 0, 1 for domain 3 and 3 for
 * both.
 */
using System;
using System.Linq;
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// Discovery through PtpManager against the real clocks of the instrument LAN.
    /// </summary>
    public class PtpManagerTests
    {
        [Fact]
        public void FindActiveDomainsDiscoversEveryClockWithItsDataSets()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                // FindActiveDomains sets SearchDomains to the domains that answered, here 0 and 3,
                // and gathers their clocks.
                manager.FindActiveDomains();

                Assert.Equal(new byte[] { 0, 3 }, manager.SearchDomains.ToArray());
                Assert.Equal(new[] { InstrumentLan.Grandmaster, InstrumentLan.Slave, InstrumentLan.Domain3Clock },
                    manager.Clocks.Select(c => c.DefaultData.ClockIdentity).OrderBy(s => s).ToArray());
                foreach (PtpClock clock in manager.Clocks)
                {
                    // The marker appears when a data set is missing, so its absence means every
                    // data set arrived for every clock.
                    Assert.DoesNotContain("NOTE: some data missing", clock.ToString());
                }

                // Without a domain argument the search is in domain 0, where the grandmaster has
                // priority1 100.
                PtpClock master = manager.FindMasterClock();
                Assert.Equal(InstrumentLan.Grandmaster, master.DefaultData.ClockIdentity);
                Assert.Equal(100, master.DefaultData.Priority1);
                Assert.Equal("169.254.77.1", master.IPAddress);

                // FindClock accepts an IP address as well as a clock identity, and returns null
                // when nothing matches.
                PtpClock slave = manager.FindClock("169.254.77.2");
                Assert.Equal(InstrumentLan.Slave, slave.DefaultData.ClockIdentity);
                Assert.Equal(PtpPortState.Slave, slave.PortData.PortState);
                Assert.Equal(InstrumentLan.Grandmaster, slave.ParentData.GrandmasterIdentity);
                Assert.InRange(slave.CurrentData.MeanPathDelay, 0.0, 0.01);

                PtpClock domain3 = manager.FindClock(InstrumentLan.Domain3Clock);
                Assert.Equal(3, domain3.DefaultData.DomainNumber);
                // FindMasterClock(3) returns the very object FindClock found.
                Assert.Same(domain3, manager.FindMasterClock(3));
                Assert.Null(manager.FindClock("nothing"));
            }
        }

        [Fact]
        public void UpdateClocksKeepsOnlyTheSearchedDomains()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.AddSearchDomain(3);
                // Adding a domain twice keeps a single entry; domain 0 is in the list from the
                // start.
                manager.AddSearchDomain(3);
                Assert.Equal(new byte[] { 0, 3 }, manager.SearchDomains.ToArray());
                manager.UpdateClocks();
                Assert.Equal(3, manager.Clocks.Count);

                manager.DeleteSearchDomain(0);
                // UpdateClocks drops the domain-0 clocks once domain 0 is no longer searched.
                manager.UpdateClocks();
                Assert.Equal(InstrumentLan.Domain3Clock, Assert.Single(manager.Clocks).DefaultData.ClockIdentity);

                manager.ResetSearchDomains();
                Assert.Equal(new byte[] { 0 }, manager.SearchDomains.ToArray());
                manager.UpdateClocks();
                Assert.Equal(2, manager.Clocks.Count);
                Assert.All(manager.Clocks, c => Assert.Equal(0, c.DefaultData.DomainNumber));
            }
        }

        [Theory]
        [InlineData("169.254.77.3")]
        [InlineData("02-00-00-77-00-03")]
        [InlineData("")]
        public void TheAdapterIsFoundByAddressMacOrDefault(string adapter)
        {
            using (PtpManager manager = new PtpManager(adapter))
            {
                manager.UpdateClocks();
                Assert.NotNull(manager.FindClock(InstrumentLan.Grandmaster));
            }
        }

        [Fact]
        public void AnUnknownAdapterFailsTheConstructor()
        {
            ApplicationException e = Assert.Throws<ApplicationException>(() => new PtpManager("no-such-adapter"));
            Assert.Equal("Error creating PtpManager.", e.Message);
        }

        [Fact]
        public void DisposeReleasesThePortsForTheNextManager()
        {
            // Two rounds show that a manager made after Dispose can open the ports again and still
            // finds both domain-0 clocks. Port 320 is the PTP general-message UDP port.
            for (int i = 0; i < 2; i++)
            {
                PtpManager manager = new PtpManager(InstrumentLan.Adapter);
                manager.UpdateClocks();
                Assert.Equal(2, manager.Clocks.Count);
                manager.Dispose();
                // No receive thread is left running after Dispose.
                Assert.False(manager.m_readThread.IsAlive);
                // Binding without address reuse succeeds only once no socket holds the port.
                new System.Net.Sockets.UdpClient(320).Dispose();
            }
        }
    
        [Fact]
        public void GetInstrumentHostNamesNamesTheGrandmaster()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                // With no clocks found yet, the call returns at once.
                manager.GetInstrumentHostNames();
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 0.5);

                manager.AddSearchDomain(3);
                manager.UpdateClocks();
                manager.GetInstrumentHostNames();

                // Only the grandmaster reports a host name, and FindClock also matches on it.
                // FriendlyName prefers the host name and falls back to the clock identity for the
                // slave and the domain-3 clock.
                PtpClock master = manager.FindClock("gm-instrument");
                Assert.Equal(InstrumentLan.Grandmaster, master.DefaultData.ClockIdentity);
                Assert.Equal("gm-instrument", master.FriendlyName);
                Assert.Equal("gm-instrument", master.InstrumentHostName);
                Assert.Contains("Instrument Host Name: gm-instrument", master.ToString());
                Assert.Equal(InstrumentLan.Slave, manager.FindClock(InstrumentLan.Slave).FriendlyName);
                Assert.Equal(InstrumentLan.Domain3Clock, manager.FindClock(InstrumentLan.Domain3Clock).FriendlyName);
            }
        }
    }
}
