/*
 * Checks the packet decoders, and PtpClock's handling of management responses, against byte arrays
 * laid out by hand in the big-endian wire format. Each test writes the bytes and decodes them into
 * a local packet struct inside a fixed block. It then hands the struct's address to a message or a
 * clock and asserts the decoded fields. Respond turns a bare data field into a decoded management
 * response for the two tests that run a PtpManager on InstrumentLan.Adapter.
 */
using System;
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// Decoding of the big-endian wire format, on packets that the tests build.
    /// </summary>
    public unsafe class DecodingTests
    {
        /// <summary>
        /// Builds a 44-byte Sync: the 34-byte common header, then the 10-byte origin time stamp at
        /// offset 34.
        /// </summary>
        private static byte[] SyncBytes()
        {
            byte[] wire = new byte[44];
            wire[0] = 0x10;                     // transportSpecific 1, Sync
            wire[1] = 0x02;
            // messageLength is big-endian in bytes 2 and 3, so 44 goes in the low byte, 3.
            wire[3] = 44;
            wire[4] = 5;                        // domain
            // Byte 6 is the high byte of flagField and byte 7 the low byte, so these two lines
            // give flagField 0x0629.
            wire[6] = 0x02 | 0x04;              // twoStep, unicast
            wire[7] = 0x01 | 0x08 | 0x20;       // leap61, ptpTimescale, frequencyTraceable
            // correctionField -1.5 ns = -98304 (ns x 2^16)
            byte[] correction = BitConverter.GetBytes(-98304L);
            // BitConverter returns host byte order; reversing it gives the big-endian octets on a
            // little-endian host. The value -98304 is -1.5 x 65536.
            Array.Reverse(correction);
            Array.Copy(correction, 0, wire, 8, 8);
            Array.Copy(InstrumentLan.Identity(0x01), 0, wire, 20, 8);
            // sourcePortId spans bytes 20 to 29: eight identity octets, then a big-endian port
            // number whose low byte is 29.
            wire[29] = 7;                       // port number
            wire[30] = 0x12; wire[31] = 0x34;   // sequence id
            wire[33] = 0xFD;                    // log interval -3
            // seconds 0x000100000002, nanoseconds 999999999
            wire[35] = 0x01; wire[39] = 0x02;
            // The nanoseconds are 0x3B9AC9FF big-endian in bytes 40 to 43. The seconds take six
            // octets, 34 to 39, so the 0x01 in byte 35 sets bit 32.
            wire[40] = 0x3B; wire[41] = 0x9A; wire[42] = 0xC9; wire[43] = 0xFF;
            return wire;
        }

        [Fact]
        public void SyncHeaderFlagsAndTimestampAreDecoded()
        {
            PtpSync_DelayReqPacket packet;
            PtpSyncMessage message = new PtpSyncMessage();

            // fixed pins the array while Decode reads through the pointer; packet is a local
            // struct, so its address needs no pinning.
            fixed (byte* wire = SyncBytes())
            {
                PtpSync_DelayReqPacket.Decode(wire, &packet);
            }
            // Initialize gets only the decoded struct, so it can run after the array is unpinned.
            message.Initialize(&packet);

            Assert.Equal(PtpMessageType.SyncMessage, message.MessageType);
            Assert.Equal(2, message.VersionPTP);
            Assert.Equal(44, message.MessageLength);
            Assert.Equal(5, message.DomainNumber);
            Assert.Equal(MessageFlags.TwoStep | MessageFlags.Unicast | MessageFlags.PtpLi61 |
                MessageFlags.PtpTimescale | MessageFlags.FrequencyTraceable, message.Flags);
            // The decoded correction is compared in seconds, rounded to 15 decimal places.
            Assert.Equal(-1.5e-9, message.CorrectionField, 15);
            Assert.Equal(InstrumentLan.Grandmaster, message.SourcePortId.ClockIdentity);
            Assert.Equal(7, message.SourcePortId.PortNumber);
            Assert.Equal(0x1234, message.SequenceId);
            Assert.Equal(-3, message.LogMeanMessageInterval);
            Assert.Equal(0x000100000002UL, message.OriginTimeStamp.Seconds);
            Assert.Equal(999999999U, message.OriginTimeStamp.NanoSeconds);
        }

        [Fact]
        public void AnnounceFieldsAreDecoded()
        {
            // 64 bytes reach the last Announce field, timeSource at byte 63; every byte not set
            // stays zero.
            byte[] wire = new byte[64];
            PtpAnnouncePacket packet;
            PtpAnnounceMessage message = new PtpAnnounceMessage();

            // The low nibble, 0x0B, is the message type, and the high nibble, transportSpecific,
            // is 0.
            wire[0] = 0x0B;
            wire[1] = 2;
            wire[44] = 0x00; wire[45] = 37;                  // currentUtcOffset
            wire[47] = 100;                                  // priority1
            // Clock quality is clockClass at byte 48, clockAccuracy at 49 and a big-endian
            // offsetScaledLogVariance at 50 and 51, here 0x4E5D.
            wire[48] = 6; wire[49] = 0x21; wire[50] = 0x4E; wire[51] = 0x5D;
            wire[52] = 127;                                  // priority2
            Array.Copy(InstrumentLan.Identity(0x04), 0, wire, 53, 8);
            // stepsRemoved spans bytes 61 and 62, so only its low byte is written.
            wire[62] = 2;                                    // stepsRemoved
            wire[63] = 0x20;                                 // GPS
            fixed (byte* p = wire)
            {
                PtpAnnouncePacket.Decode(p, &packet);
            }
            message.Initialize(&packet);

            Assert.Equal(PtpMessageType.AnnounceMessage, message.MessageType);
            Assert.Equal(37, message.CurrentUTCOffset);
            Assert.Equal(100, message.GrandmasterPriority1);
            Assert.Equal(127, message.GrandmasterPriority2);
            Assert.Equal(6, message.GrandmasterClockQuality.ClockClass);
            Assert.Equal(PtpClockAccuracy.Max100nsError, message.GrandmasterClockQuality.ClockAccuracy);
            Assert.Equal(0x4E5D, message.GrandmasterClockQuality.OffsetScaledLogVariance);
            Assert.Equal(InstrumentLan.Domain3Clock, message.GrandmasterIdentity);
            Assert.Equal(2, message.StepsRemoved);
            Assert.Equal(PtpTimeSource.GlobalPositioningSystem, message.TimeSource);
        }

        /// <summary>
        /// Hands a management response with the given data field to a new clock of manager.
        /// </summary>
        internal static void Respond(PtpClock clock, PtpManagementId id, byte[] data)
        {
            PtpMgmtHeaderPacket packet;
            byte[] wire = InstrumentLan.Management(0, InstrumentLan.Identity(0x09), 1, (ushort)id, data);

            fixed (byte* p = wire)
            {
                // Passing wire.Length bounds dataLength by the array as well as by lengthField. It
                // is min(length, 52 + lengthField) minus 54, the data offset of a MANAGEMENT TLV,
                // capped at 1500.
                PtpMgmtHeaderPacket.Decode(p, wire.Length, &packet);
            }
            clock.ProcessManagementResponse(&packet);
        }

        [Fact]
        public void DataSetsAreDecodedAndMarkedReceived()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                PtpClock clock = new PtpClock(manager);

                // DefaultDataSet: flags 0x03 (the two-step and slave-only bits), reserved,
                // numberPorts 1, priority1 100, clockClass 248, accuracy 0xFE, variance 0xFFFF,
                // priority2 128, identity ending 0x09, domain 3, reserved.
                Respond(clock, PtpManagementId.DefaultDataSet, new byte[] {
                    0x03, 0, 0, 1, 100, 248, 0xFE, 0xFF, 0xFF, 128, 2, 0, 0, 0xFF, 0xFE, 0x77, 0, 9, 3, 0 });
                // A single data set leaves the update incomplete.
                Assert.False(clock.UpdateCompleted());
                // stepsRemoved 1, offsetFromMaster -1500 ns, meanPathDelay 20000 ns (ns x 2^16)
                Respond(clock, PtpManagementId.CurrentDataSet, new byte[] {
                    0, 1, 0xFF, 0xFF, 0xFF, 0xFF, 0xFA, 0x24, 0x00, 0x00, 0, 0, 0, 0, 0x4E, 0x20, 0, 0 });
                // ParentDataSet: parent identity with port 2, parentStats 1, reserved, variance
                // 0x8000 read as signed -32768, phase change rate 0xFFFFFFFE read as -2, then
                // grandmaster priority1 90, quality, priority2 80 and identity.
                Respond(clock, PtpManagementId.ParentDataSet, new byte[] {
                    2, 0, 0, 0xFF, 0xFE, 0x77, 0, 5, 0, 2, 0x01, 0, 0x80, 0x00, 0xFF, 0xFF, 0xFF, 0xFE,
                    90, 6, 0x21, 0x4E, 0x5D, 80, 2, 0, 0, 0xFF, 0xFE, 0x77, 0, 1 });
                // Time properties: offset 37, flags 0x15 for leap61, UTC offset valid and time
                // traceable, then timeSource 0x20.
                Respond(clock, PtpManagementId.TimePropertiesDataSet, new byte[] { 0, 37, 0x01 | 0x04 | 0x10, 0x20 });
                // PortDataSet: identity and port 1, state 9, delay request interval 0xFE as -2,
                // peerMeanPathDelay 0x10000 (1 ns x 2^16), announce interval 1, timeout 3, sync
                // interval 0xFD as -3, delay mechanism 2, Pdelay interval 0xFF as -1, and version
                // byte 0x12, whose low nibble is 2.
                Respond(clock, PtpManagementId.PortDataSet, new byte[] {
                    2, 0, 0, 0xFF, 0xFE, 0x77, 0, 9, 0, 1, 9, 0xFE, 0, 0, 0, 0, 0, 1, 0, 0,
                    1, 3, 0xFD, 2, 0xFF, 0x12 });
                // Even after these five data sets the update is still reported incomplete, so
                // UpdateCompleted depends on more than them.
                Assert.False(clock.UpdateCompleted());

                Assert.True(clock.DefaultData.TwoStepClock);
                Assert.True(clock.DefaultData.SlaveOnly);
                Assert.Equal(1, clock.DefaultData.NumberPorts);
                Assert.Equal(100, clock.DefaultData.Priority1);
                Assert.Equal(128, clock.DefaultData.Priority2);
                Assert.Equal(248, clock.DefaultData.ClockQuality.ClockClass);
                Assert.Equal(PtpClockAccuracy.Unknown, clock.DefaultData.ClockQuality.ClockAccuracy);
                Assert.Equal(0xFFFF, clock.DefaultData.ClockQuality.OffsetScaledLogVariance);
                Assert.Equal("02-00-00-FF-FE-77-00-09", clock.DefaultData.ClockIdentity);
                Assert.Equal(3, clock.DefaultData.DomainNumber);

                Assert.Equal(1, clock.CurrentData.StepsRemoved);
                Assert.Equal(-1.5e-6, clock.CurrentData.OffsetFromMaster, 12);
                Assert.Equal(2.0e-5, clock.CurrentData.MeanPathDelay, 12);

                Assert.Equal("02-00-00-FF-FE-77-00-05", clock.ParentData.ParentPortIdentity.ClockIdentity);
                Assert.Equal(2, clock.ParentData.ParentPortIdentity.PortNumber);
                Assert.True(clock.ParentData.UsableParentStats);
                Assert.Equal(-32768, clock.ParentData.ObservedParentScaledLogVariance);
                Assert.Equal(-2, clock.ParentData.ObservedParentClockPhaseChangeRate);
                Assert.Equal(90, clock.ParentData.GrandmasterPriority1);
                Assert.Equal(80, clock.ParentData.GrandmasterPriority2);
                Assert.Equal(6, clock.ParentData.GrandmasterClockQuality.ClockClass);
                Assert.Equal("02-00-00-FF-FE-77-00-01", clock.ParentData.GrandmasterIdentity);

                Assert.Equal(37, clock.TimePropertiesData.CurrentUtcOffset);
                Assert.True(clock.TimePropertiesData.Leap61);
                Assert.False(clock.TimePropertiesData.Leap59);
                Assert.True(clock.TimePropertiesData.CurrentUtcOffsetValid);
                Assert.False(clock.TimePropertiesData.PtpTimeScale);
                Assert.True(clock.TimePropertiesData.TimeTraceable);
                Assert.False(clock.TimePropertiesData.FrequencyTraceable);
                Assert.Equal(PtpTimeSource.GlobalPositioningSystem, clock.TimePropertiesData.TimeSource);

                Assert.Equal(1, clock.PortData.PortIdentity.PortNumber);
                Assert.Equal(PtpPortState.Slave, clock.PortData.PortState);
                Assert.Equal(-2, clock.PortData.LogMeanDelayRequestInterval);
                // The expected 1e-9 is the 0x10000 peer delay divided by 2^16 ns, expressed in
                // seconds.
                Assert.Equal(1e-9, clock.PortData.PeerMeanPathDelay, 15);
                Assert.Equal(1, clock.PortData.LogMeanAnnounceInterval);
                Assert.Equal(3, clock.PortData.AnnounceReceiptTimeout);
                Assert.Equal(-3, clock.PortData.LogMeanSyncInterval);
                Assert.Equal(PtpDelayMechanism.PeerToPeer, clock.PortData.DelayMechanism);
                Assert.Equal(-1, clock.PortData.LogMeanPdelayReqInterval);
                Assert.Equal(2, clock.PortData.VersionNumber);
            }
        }

        [Fact]
        public void ClockDescriptionIsDecoded()
        {
            // ClockDescription data: clockType, then texts each led by one length octet. A
            // physicalAddress carries a two-octet length, and the protocol address carries
            // protocol, length and octets. Three manufacturer octets and a reserved one follow,
            // and six profile octets close it.
            byte[] data = new byte[] {
                0x48, 0x00,                                         // boundary clock | E2E transparent
                3, (byte)'a', (byte)'b', (byte)'c',                 // physicalLayerProtocol
                0, 6, 2, 0, 0, 0x77, 0, 1,                          // physicalAddress
                0, 1, 0, 4, 169, 254, 77, 1,                        // UDP/IPv4 169.254.77.1
                0x00, 0x30, 0xD3, 0,                                // manufacturerIdentity, reserved
                2, (byte)';', (byte)';',                            // productDescription
                1, (byte)'7',                                       // revisionData
                5, (byte)'s', (byte)'c', (byte)'o', (byte)'p', (byte)'e',
                0, 0x1B, 0x19, 0, 1, 0 };                           // profileIdentity

            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                PtpClock clock = new PtpClock(manager);
                Respond(clock, PtpManagementId.ClockDescription, data);

                Assert.Equal("abc", clock.PhysicalLayerProtocol);
                Assert.Equal("02-00-00-77-00-01", clock.PhysicalAddress);
                Assert.Equal(PtpNetProtocol.PtpUdpIpv4, clock.ProtocolAddress.NetProtocol);
                Assert.Equal("169.254.77.1", clock.ProtocolAddress.ProtocolAddress);
                Assert.Equal("169.254.77.1", clock.IPAddress);
                Assert.Equal("00-30-D3", clock.ManufacturerIdentity);
                Assert.Equal(";;", clock.ProductDescription);
                Assert.Equal("7", clock.RevisionData);
                Assert.Equal("scope", clock.UserDescription);
                Assert.Equal("00-1B-19-00-01-00", clock.ProfileIdentity);
                // ToString reflects the handled description: it must name the boundary clock type
                // and drop the not-received note.
                Assert.Contains("BOUNDARY CLOCK", clock.ToString());
                Assert.DoesNotContain("Clock Description data not received", clock.ToString());
            }
        }
    }
}
