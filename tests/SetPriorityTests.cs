/*
 * Sends SET requests for priority1 and priority2 and checks how each clock on the LAN answers. The
 * slave applies them, and the test puts 128 back in a finally block so other tests see unchanged
 * priorities. The grandmaster refuses: its priority stays at 100, and the refusal shows up as a
 * single management error status message seen through MessageReceived.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Agilent.TMFramework.Lxi.Timing.Tests
{
    /// <summary>
    /// SetPriority1 and SetPriority2 on the instrument LAN: ptpd accepts SET, ptp4l refuses it.
    /// </summary>
    public class SetPriorityTests
    {
        [Fact]
        public void TheSlaveTakesNewPriorities()
        {
            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.UpdateClocks();
                PtpClock slave = manager.FindClock(InstrumentLan.Slave);
                try
                {
                    slave.SetPriority1(90);
                    slave.SetPriority2(70);
                    // The pause gives the clock time to apply the SET before UpdateClocks reads
                    // the data sets again. slave still refers to the object found earlier, so the
                    // checks below rely on UpdateClocks refreshing existing PtpClock objects in
                    // place.
                    Thread.Sleep(200);
                    manager.UpdateClocks();

                    Assert.Equal(90, slave.DefaultData.Priority1);
                    Assert.Equal(70, slave.DefaultData.Priority2);
                }
                finally
                {
                    slave.SetPriority1(128);
                    slave.SetPriority2(128);
                    Thread.Sleep(200);
                }
                manager.UpdateClocks();
                Assert.Equal(128, slave.DefaultData.Priority1);
            }
        }

        [Fact]
        public void TheGrandmasterRefusesWithAnErrorStatus()
        {
            List<PtpManagementErrorStatusMessage> errors = new List<PtpManagementErrorStatusMessage>();
            MessageReceivedEventHandler handler = delegate(Object sender, MessageReceivedEventArgs e)
            {
                lock (errors)
                {
                    // Only error status messages are kept, so other traffic during the test cannot
                    // change the count.
                    if (e.Message is PtpManagementErrorStatusMessage)
                    {
                        errors.Add((PtpManagementErrorStatusMessage)e.Message);
                    }
                }
            };

            using (PtpManager manager = new PtpManager(InstrumentLan.Adapter))
            {
                manager.UpdateClocks();
                // The subscription holds an operation of the test's synchronization context until
                // it is removed.
                manager.MessageReceived += handler;
                PtpClock master = manager.FindClock(InstrumentLan.Grandmaster);
                master.SetPriority1(90);
                Thread.Sleep(500);
                manager.UpdateClocks();
                manager.MessageReceived -= handler;

                Assert.Equal(100, master.DefaultData.Priority1);
                lock (errors)
                {
                    // There is exactly one error: the SET fails, and the later UpdateClocks adds
                    // none.
                    PtpManagementErrorStatusMessage error = Assert.Single(errors);
                    Assert.Equal(InstrumentLan.Grandmaster, error.SourcePortId.ClockIdentity);
                    Assert.Equal(PtpManagementErrorId.NotSupported, error.ManagementErrorId);
                    Assert.Equal(PtpManagementId.Priority1, error.ManagementId);
                }
            }
        }
    }
}
