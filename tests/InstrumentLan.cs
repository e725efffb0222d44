/*
 * Describes the test network the suite runs on and forges PTP management messages for the decoding
 * tests. The constants name the adapter and the clock identities the tests expect. Management lays
 * out a byte array in the IEEE 1588 wire format from the header fields it is given. Parallel test
 * runs are switched off for the whole assembly, so tests that open the shared PTP ports or change
 * static settings never overlap.
 */
using System;
using System.Buffers.Binary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// The instrument LAN of stubs/ptp-lan.sh, which the tests run inside (namespace ptp-mgr).
    /// </summary>
    internal static class InstrumentLan
    {
        internal const string Adapter = "ptp-mgr";
        internal const string Grandmaster = "02-00-00-FF-FE-77-00-01";
        internal const string Slave = "02-00-00-FF-FE-77-00-02";
        internal const string Domain3Clock = "02-00-00-FF-FE-77-00-04";

        /// <summary>
        /// Builds a PTP management message as it arrives on the wire, from clockId in domain.
        /// </summary>
        internal static byte[] Management(byte domain, byte[] clockId, ushort tlvType, ushort managementId, byte[] data)
        {
            // The buffer holds 54 bytes of header and TLV prefix, then data. With 9 data bytes it
            // is 63 long, and the TLV length written at byte 50 is 11, which covers the management
            // id and the data.
            byte[] wire = new byte[54 + data.Length];

            wire[0] = 0x0D;
            wire[1] = 2;
            BinaryPrimitives.WriteUInt16BigEndian(wire.AsSpan(2), (ushort)wire.Length);
            wire[4] = domain;
            Array.Copy(clockId, 0, wire, 20, 8);
            wire[29] = 1;
            wire[32] = 4;
            wire[33] = 0x7F;
            // Byte 46 is the action field, and 2 marks the message as a response.
            wire[46] = 2;
            BinaryPrimitives.WriteUInt16BigEndian(wire.AsSpan(48), tlvType);
            BinaryPrimitives.WriteUInt16BigEndian(wire.AsSpan(50), (ushort)(2 + data.Length));
            BinaryPrimitives.WriteUInt16BigEndian(wire.AsSpan(52), managementId);
            Array.Copy(data, 0, wire, 54, data.Length);
            return wire;
        }

        /// <summary>
        /// Gives an 8-byte clock identity whose last byte varies, so Identity(0x01) matches
        /// Grandmaster.
        /// </summary>
        internal static byte[] Identity(byte last)
        {
            return new byte[] { 0x02, 0x00, 0x00, 0xFF, 0xFE, 0x77, 0x00, last };
        }
    }
}
