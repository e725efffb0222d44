/*
 * Checks how PtpManager reports received PTP traffic and records clock history on the live
 * instrument LAN, and decodes a hand-built management error message. The history tests rely on
 * WaitForSynchronization filling ClockHistory and then switching CaptureClockHistory back off. The
 * event test collects messages under a lock, since the handler may run off the test thread, and
 * then proves that removing the handler stops delivery. The error-status test feeds forged bytes
 * through PtpMgmtHeaderPacket and PtpManagementErrorStatusMessage without any network.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// Received messages, clock history and WaitForSynchronization on the instrument LAN.
    /// </summary>
    public class MessageAndHistoryTests
    {
        [Fact]
        public void WaitForSynchronizationFillsTheHistoryOfTheDomain()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.UpdateClocks();
                // UpdateClocks alone records no history: even after 2.5 s of traffic, every
                // clock's ClockHistory is still empty.
                Thread.Sleep(2500);
                Assert.All(manager.Clocks, c => Assert.Empty(c.ClockHistory));

                Stopwatch watch = Stopwatch.StartNew();
                // The arguments are domain 0, a 30 s limit, a threshold of 1000000 and 3 samples.
                // The same threshold and count make each clock report Synchronized afterwards, and
                // the run ends well inside 15 s.
                Assert.True(manager.WaitForSynchronization(0, 30, 1000000, 3));
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 15);
                Assert.False(manager.CaptureClockHistory);

                foreach (PtpClock clock in manager.Clocks)
                {
                    Assert.InRange(clock.ClockHistory.Count, 3, PtpClock.MaxHistoryEntries);
                    Assert.Equal(ClockSyncStatus.Synchronized, clock.IsSynchronized(1000000, 3));
                }
                PtpClock slave = manager.FindClock(InstrumentLan.Slave);
                // ClockHistory[0] is the newest entry, so its offset equals the clock's current
                // offset. A nonzero mean path delay shows that entries carry the full current
                // data.
                Assert.Equal(slave.CurrentData.OffsetFromMaster, slave.ClockHistory[0].CurrentData.OffsetFromMaster);
                Assert.NotEqual(0.0, slave.ClockHistory[0].CurrentData.MeanPathDelay);
            }
        }

        [Fact]
        public void WaitForSynchronizationFailsOnTimeoutOrAnEmptyDomain()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.UpdateClocks();

                Stopwatch watch = Stopwatch.StartNew();
                // A threshold of 1 is never met, so the call runs to its 5 s limit and returns
                // false.
                Assert.False(manager.WaitForSynchronization(0, 5, 1, 3));
                Assert.InRange(watch.Elapsed.TotalSeconds, 4.5, 8);

                watch.Restart();
                // Domain 9 has no clocks, so the call gives up at once instead of waiting out the
                // limit.
                Assert.False(manager.WaitForSynchronization(9, 5, 1000000, 3));
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 0.5);
            }
        }

        [Fact]
        public void MessageReceivedSeesTheMessagesOfTheLan()
        {
            List<PtpMessage> messages = new List<PtpMessage>();
            MessageReceivedEventHandler handler = delegate(Object sender, MessageReceivedEventArgs e)
            {
                lock (messages)
                {
                    messages.Add(e.Message);
                }
            };

            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.MessageReceived += handler;
                // Subscribing the same handler a second time is rejected with
                // ApplicationException.
                Assert.Throws<ApplicationException>(() => manager.MessageReceived += handler);
                manager.UpdateClocks();
                Thread.Sleep(2500);
                manager.MessageReceived -= handler;
                // The pause lets deliveries already under way finish before the snapshot is taken.
                Thread.Sleep(200);

                List<PtpMessage> received;
                lock (messages)
                {
                    received = messages.ToList();
                }
                List<PtpMessage> fromMaster = received.Where(m => m.SourcePortId.ClockIdentity == InstrumentLan.Grandmaster).ToList();

                PtpSyncMessage sync = fromMaster.OfType<PtpSyncMessage>().First();
                Assert.Equal(0, sync.DomainNumber);
                // The grandmaster runs two-step, so its Sync carries the TwoStep flag. The precise
                // time comes in the Follow_Up instead, and that time must lie within a minute of
                // local PTP time.
                Assert.True((sync.Flags & MessageFlags.TwoStep) != 0);

                PtpFollowUpMessage followUp = fromMaster.OfType<PtpFollowUpMessage>().First();
                Assert.Equal(PtpMessageType.FollowUpMessage, followUp.MessageType);
                Assert.InRange((double)followUp.PreciseOriginTimeStamp.Seconds, PtpTime.Now.Seconds - 60.0, PtpTime.Now.Seconds + 60.0);

                PtpAnnounceMessage announce = fromMaster.OfType<PtpAnnounceMessage>().First();
                Assert.Equal(InstrumentLan.Grandmaster, announce.GrandmasterIdentity);
                Assert.Equal(100, announce.GrandmasterPriority1);

                Assert.Contains(fromMaster.OfType<PtpManagementMessage>(), m => m.ManagementId == PtpManagementId.DefaultDataSet);
                Assert.Contains(received.OfType<PtpManagementMessage>(),
                    m => m.ManagementId == PtpManagementId.ClockDescription && m.SourcePortId.ClockIdentity == InstrumentLan.Slave);

                // Another 1.5 s with no handler adds nothing, which proves that removing the
                // handler stopped delivery.
                Thread.Sleep(1500);
                lock (messages)
                {
                    Assert.Equal(received.Count, messages.Count);
                }
            }
        }

        [Fact]
        public unsafe void ManagementErrorStatusIsDecodedWithOrWithoutDisplayData()
        {
            // managementErrorId NOT_SUPPORTED, managementId PRIORITY1, reserved, displayData "no"
            byte[] data = new byte[] { 0x20, 0x05, 0, 0, 0, 0, 2, (byte)'n', (byte)'o' };
            // With tlvType 2, the managementId argument 0x0006 lands in the error-id slot at bytes
            // 52-53, and data[0..1], 0x2005, becomes the managementId. The test expects these to
            // decode as NotSupported and Priority1. After them come 4 reserved bytes and a text of
            // length 2.
            byte[] wire = InstrumentLan.Management(0, InstrumentLan.Identity(0x01), 2, 0x0006, data);
            PtpMgmtHeaderPacket packet;
            PtpManagementErrorStatusMessage message = new PtpManagementErrorStatusMessage();

            // Bytes 44 and 45 are the starting and remaining boundary hops, which are read back
            // below.
            wire[44] = 3;
            wire[45] = 2;
            // packet is a stack local, so its address needs no pinning; only wire must be fixed.
            fixed (byte* p = wire)
            {
                PtpMgmtHeaderPacket.Decode(p, wire.Length, &packet);
            }
            message.Initialize(&packet);

            Assert.Equal(PtpTlvType.ManagementErrorStatus, message.TlvType);
            Assert.Equal(PtpManagementErrorId.NotSupported, message.ManagementErrorId);
            Assert.Equal(PtpManagementId.Priority1, message.ManagementId);
            Assert.Equal("no", message.DisplayData);
            Assert.Equal(3, message.StartingBoundaryHops);
            Assert.Equal(2, message.BoundaryHops);

            // ptp4l sends no display data at all.
            wire = InstrumentLan.Management(0, InstrumentLan.Identity(0x01), 2, 0x0006, data.Take(6).ToArray());
            // Only the id and the reserved bytes remain, 60 bytes in all. Reusing the same message
            // object shows that Initialize clears the earlier "no" to an empty string.
            fixed (byte* p = wire)
            {
                PtpMgmtHeaderPacket.Decode(p, wire.Length, &packet);
            }
            message.Initialize(&packet);
            Assert.Equal("", message.DisplayData);
        }
    }
}
