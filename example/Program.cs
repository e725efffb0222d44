/*
 * Drives one PtpManager, built on the adapter given as the first argument or with the
 * parameterless constructor, through a fixed sequence: find domains, update and print the clocks,
 * report the master, the PTP time and friendly names, wait for synchronization while echoing
 * received messages, and, given three arguments, set priority1 on one clock.
 */
using System;
using System.Threading;
using Agilent.TMFramework.Lxi.Timing;

namespace Example
{
    /// <summary>
    /// Discovers the PTP clocks on an adapter and prints them.
    /// Usage: Example [adapter name | IPv4 address | MAC address] [clock identity priority1]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            PtpManager manager = (args.Length > 0) ? new PtpManager(args[0]) : new PtpManager();

            using (manager)
            {
                manager.FindActiveDomains();
                manager.UpdateClocks();

                Console.WriteLine("Search domains: {0}", String.Join(", ", manager.SearchDomains));
                foreach (PtpClock clock in manager.Clocks)
                {
                    Console.Write(clock);
                }

                PtpClock master = manager.FindMasterClock();
                Console.WriteLine("Master clock: {0}", (master != null) ? master.DefaultData.ClockIdentity : "none");
                Console.WriteLine("PtpTime.Now: {0}", PtpTime.Now);

                manager.GetInstrumentHostNames();
                foreach (PtpClock clock in manager.Clocks) Console.WriteLine("Friendly name: {0}", clock.FriendlyName);

                int received = 0;
                manager.MessageReceived += delegate(Object sender, MessageReceivedEventArgs e)
                {
                    // Interlocked.Increment keeps the count exact even if the handler runs on more
                    // than one thread, so at most four messages are printed.
                    if (Interlocked.Increment(ref received) <= 4) Console.Write("Received:\n{0}", e.Message);
                };
                Console.WriteLine("WaitForSynchronization: {0}", manager.WaitForSynchronization(10, 1000000, 3));

                if (args.Length > 2)
                {
                    // Byte.Parse throws unless args[2] is an integer from 0 to 255; the clocks are
                    // updated again before that clock is printed.
                    manager.FindClock(args[1]).SetPriority1(Byte.Parse(args[2]));
                    manager.UpdateClocks();
                    Console.Write(manager.FindClock(args[1]));
                }
            }
        }
    }
}
