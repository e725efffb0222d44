/*
 * Pins down results of PtpTime, PtpLocalHighResolutionClock, WaitForSynchronization, and
 * PtpClock's history, ToString and Clone. ClockWithHistory builds a PtpClock off the network by
 * feeding raw management payloads through DecodingTests.Respond. It then pushes history entries
 * with timestamps 1, 2, 3 and so on. The history tests rely on new entries going to the front and
 * on old ones being dropped past MaxHistoryEntries.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// Results that were wrong before their slips were mended.
    /// </summary>
    public class SlipTests
    {
        [Fact]
        public void DatesBefore1972TakeTheLeapSecondFitFrom1970()
        {
            PtpTime epoch = PtpTime.FromUtcTime(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            // At 1970-01-01 the fit gives 1461 days x 0.002592 + 4.21317 = 8.000082 s. That yields
            // 8 seconds and about 82000 ns on top of zero UTC seconds.
            Assert.Equal(8UL, epoch.Seconds);
            Assert.InRange(epoch.NanoSeconds, 81000U, 83000U);

            // 151 days: 13046400 s plus 0.002592 x 1612 + 4.21317 = 8.39 leap seconds
            Assert.Equal(13046408UL, PtpTime.FromUtcTime(new DateTime(1970, 6, 1, 0, 0, 0, DateTimeKind.Utc)).Seconds);
        }

        [Fact]
        public void DatesAfter2017TakeTheLeapSecondsOfTheShippedSettingsFile()
        {
            // 1483228800 UTC seconds plus 37 leap seconds; the built-in table stops at 33.
            Assert.Equal(1483228837UL, PtpTime.FromUtcTime(new DateTime(2017, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Seconds);
        }

        [Fact]
        public void WaitForAccuracySucceedsOnceTheClockHasAReference()
        {
            // On the test host the local clock reaches the requested accuracy within the limit
            // passed.
            Assert.True(new PtpLocalHighResolutionClock().WaitForAccuracy(5000));
        }

        private static PtpClock ClockWithHistory(PtpManager manager, int entries, byte logSyncInterval)
        {
            // The clock belongs to manager, but no discovery finds it; only the responses below
            // fill its data sets.
            PtpClock clock = new PtpClock(manager);

            DecodingTests.Respond(clock, PtpManagementId.DefaultDataSet, new byte[] {
                0, 0, 0, 1, 128, 248, 0xFE, 0xFF, 0xFF, 128, 2, 0, 0, 0xFF, 0xFE, 0x77, 0, 9, 5, 0 });
            DecodingTests.Respond(clock, PtpManagementId.ParentDataSet, new byte[] {
                2, 0, 0, 0xFF, 0xFE, 0x77, 0, 5, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0,
                128, 248, 0xFE, 0xFF, 0xFF, 128, 2, 0, 0, 0xFF, 0xFE, 0x77, 0, 1 });
            // The caller's logSyncInterval goes into the port data set. The Clone test expects
            // port number 4 from this payload and parent port number 2 from the parent data set
            // above.
            DecodingTests.Respond(clock, PtpManagementId.PortDataSet, new byte[] {
                2, 0, 0, 0xFF, 0xFE, 0x77, 0, 9, 0, 4, 9, 0, 0, 0, 0, 0, 0, 0, 0, 0,
                1, 3, logSyncInterval, 1, 0, 2 });
            for (int i = 1; i <= entries; i++)
            {
                PtpClockHistory entry = new PtpClockHistory();
                entry.TimeStamp = new PtpTime((ulong)i, 0, 0);
                entry.CurrentData = new PtpCurrentData(clock.CurrentData);
                // Each entry is queued at the front, so after n entries ClockHistory[0] has
                // timestamp n. Past MaxHistoryEntries the oldest entries are dropped.
                clock.AddHistoryObjectToQueue(entry);
            }
            return clock;
        }

        [Fact]
        public void ToStringShowsTheGrandmasterIdentity()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                // Even with no history, ToString prints both the parent identity and the
                // grandmaster identity, and here they differ.
                string text = ClockWithHistory(manager, 0, 0).ToString();

                Assert.Contains("Parent Clock Identity: 02-00-00-FF-FE-77-00-05", text);
                Assert.Contains("GM Clock Identity: 02-00-00-FF-FE-77-00-01", text);
            }
        }

        [Fact]
        public void WaitForSynchronizationSleepsASyncIntervalUnderOneSecond()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                // A clock of domain 5 with a sync interval of 2^-3 s and no history.
                manager.Clocks.Add(ClockWithHistory(manager, 0, 0xFD));
                TimeSpan cpu = Process.GetCurrentProcess().TotalProcessorTime;

                Assert.False(manager.WaitForSynchronization(5, 2, 1000000, 3));
                // The call waits out its 2 s limit because the clock has no history, yet it uses
                // under 0.8 s of CPU. So it sleeps between checks instead of spinning.
                Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalSeconds, 0, 0.8);
            }
        }

        [Fact]
        public void TheHistoryIsTrimmedAtMaxHistoryEntries()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                try
                {
                    // MaxHistoryEntries is static, so finally sets it back to 30. Tests run one at
                    // a time, so no other test sees the value 5.
                    PtpClock.MaxHistoryEntries = 5;
                    PtpClock clock = ClockWithHistory(manager, 8, 0);

                    Assert.Equal(5, clock.ClockHistory.Count);
                    // Eight entries with room for five keep timestamps 8 down to 4, and 1 to 3 are
                    // dropped.
                    Assert.Equal(8UL, clock.ClockHistory[0].TimeStamp.Seconds);
                    Assert.Equal(4UL, clock.ClockHistory[4].TimeStamp.Seconds);
                }
                finally
                {
                    PtpClock.MaxHistoryEntries = 30;
                }
            }
        }

        [Fact]
        public void CloneKeepsTheHistoryOrderAndThePortNumbers()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                PtpClock clock = ClockWithHistory(manager, 3, 0);
                PtpClock copy = (PtpClock)clock.Clone();

                Assert.Equal(new ulong[] { 3, 2, 1 }, copy.ClockHistory.ConvertAll(h => h.TimeStamp.Seconds).ToArray());
                // All three entries were built from the clock's current data. A threshold of 1000
                // over 3 samples therefore counts as Synchronized on the copy too.
                Assert.Equal(ClockSyncStatus.Synchronized, copy.IsSynchronized(1000, 3));
                Assert.Equal(4, copy.PortData.PortIdentity.PortNumber);
                Assert.Equal(2, copy.ParentData.ParentPortIdentity.PortNumber);
            }
        }
    }
}
