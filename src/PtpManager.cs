using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Agilent.TMFramework.Connectivity;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// Event notification handler.
    /// </summary>
    /// <param name="sender">The object sending the notification.</param>
    /// <param name="args">The arguments associated with the notification.</param>
    public delegate void MessageReceivedEventHandler(Object sender, MessageReceivedEventArgs args);

    /// <summary>
    /// This class monitors PTP time services, maintains a list of active clocks,
    /// and provides methods for finding clocks and synchronization state.
    /// </summary>
    public partial class PtpManager : IDisposable
    {
        /// <summary>
        /// Native protocol manager. It is released by FreeProtocolManager and set to null
        /// afterwards, so Dispose and the finalizer can both run without deleting it twice.
        /// </summary>
        private unsafe PtpProtocolManager* m_protocolManager;
        private List<PtpClock> m_clocks;
        private UInt32 m_managementMessageQueryTimeout;
        
        /// <summary>
        /// Read and written under m_lastResponseTimeoutSync.
        /// </summary>
        private int m_lastResponseTimeout;
        private Object m_lastResponseTimeoutSync;
        private bool m_addNewClocks;
        private bool m_captureClockHistory;
        private String m_adapterAddress;

        //
        // Event delegates and marshalling objects.

        private MessageReceivedEventHandler m_messageReceivedDelegate;
        /// <summary>
        /// Maps each subscribed handler to the AsyncOperation captured at subscription, so events
        /// are posted back on the subscriber's synchronization context.
        /// </summary>
        private Dictionary<MessageReceivedEventHandler, AsyncOperation> m_messageReceivedMarshaller;
        private Object m_messageReceivedMarshallerLock;
        private SendOrPostCallback m_OnMessageReceivedDelegate;

        /// <summary>
        /// Domains that updates and list checks consider. The add path keeps it free of duplicates.
        /// </summary>
        List<byte> m_searchDomains;
        List<DateTime> m_domainRequestSent;

        internal Thread m_readThread;

        //
        // Notification bubble-up methods.

        internal void OnMessageReceived(Object state)
        {
            Object[] eventTuple;
            MessageReceivedEventArgs args;
            Object sender;
            MessageReceivedEventHandler handler;

            eventTuple = (Object[])state;

            handler = (MessageReceivedEventHandler)eventTuple[0];

            sender = eventTuple[1];
            args = (MessageReceivedEventArgs)eventTuple[2];

            handler(sender, args);
        }

        // End of notification bubble-up methods.
        //

        internal unsafe PtpProtocolManager* ProtocolManager
        {
            get
            {
                return m_protocolManager;
            }
            set
            {
                m_protocolManager = value;
            }
        }

        /// <summary>
        /// Returns the first clock whose identity matches uuid, or null. Unlike
        /// ResetClockInformation, it does not lock m_clocks.
        /// </summary>
        internal PtpClock FindClock(byte[] uuid)
        {
            foreach (PtpClock clock in m_clocks)
            {
                if (clock.IsClock(uuid))
                {
                    return clock;
                }
            }

            return null;
        }

        /// <summary>
        /// Given an address, find the clock. The "address" can be the local IP-address associated with a
        /// discovered clock, the instrument hostname (if known) associated with a discovered clock, or
        /// a String representation of the clock UUID. If the address does not resolve to a clock, null is
        /// returned.
        /// </summary>
        /// <param name="address">The server address.</param>
        /// <returns>A reference of type PtpClock or null.</returns>
        public PtpClock FindClock(String address)
        {
            foreach (PtpClock clock in Clocks)
            {
                if (clock.InstrumentHostName == address)
                {
                    return clock;
                }

                if (clock.IPAddress == address)
                {
                    return clock;
                }

                if (clock.DefaultData.ClockIdentity == address)
                {
                    return clock;
                }
            }

            return null;
        }

        /// <summary>
        /// Always reads exactly 8 bytes from uuid, so the pointer must address at least 8 readable
        /// bytes.
        /// </summary>
        internal unsafe PtpClock FindClock(byte* uuid)
        {
            byte[] bUuid = new byte[8];

            Marshal.Copy(new IntPtr(uuid), bUuid, 0, 8);

            foreach (PtpClock clock in m_clocks)
            {
                if (clock.IsClock(bUuid))
                {
                    return clock;
                }
            }

            return null;
        }

        internal void ResetClockInformation()
        {
            try
            {
                Monitor.Enter(m_clocks);
                foreach (PtpClock clock in m_clocks)
                {
                    clock.MarkUpdateNeeded();
                }
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }
        }

        /// <summary>
        /// Takes no lock, so callers must hold m_clocks. Removing an item invalidates the foreach
        /// enumerator, which is why each removal breaks out and rescans from the start until a full
        /// pass removes nothing.
        /// </summary>
        internal void CleanClockList()
        {
            bool done = false;

            while (!done)
            {
                done = true;

                foreach (PtpClock c in m_clocks)
                {
                    // Drops clocks that were not discovered.
                    if (!c.ClockDiscovered)
                    {
                        m_clocks.Remove(c);
                        done = false;
                        break;
                    }

                    bool found = false;
                foreach (byte domain in m_searchDomains)
                    {
                        // A clock with null DefaultData never matches a domain and is therefore
                        // always removed.
                        if (c.DefaultData != null)
                        {
                            if (c.DefaultData.DomainNumber == domain)
                            {
                                found = true;
                                break;
                            }
                        }
                    }

                    if (!found)
                    {
                        m_clocks.Remove(c);
                        done = false;
                        break;
                    }
                }
            }
        }

        internal bool ClockHasBeenDiscovered()
        {
            bool result;

            result = false;

            try
            {
                Monitor.Enter(m_clocks);

                foreach (PtpClock c in m_clocks)
                {
                    if (c.ClockDiscovered)
                    {
                        result = true;
                        break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }

            return result;
        }

        /// <summary>
        /// Returns false while any clock in a searched domain has an update still pending. Here
        /// DefaultData is dereferenced without a null check.
        /// </summary>
        internal bool VerifyClockList()
        {
            bool result = true;

            try
            {
                Monitor.Enter(m_clocks);

                foreach (PtpClock c in m_clocks)
                {
                    if (m_searchDomains.Contains(c.DefaultData.DomainNumber) && !c.UpdateCompleted())
                    {
                        result = false;
                        break;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }
            return result;
        }

        private unsafe void FreeProtocolManager()
        {
            if (m_protocolManager != null)
            {
                // Deletes the native object. The field is cleared right after so a second call
                // does nothing.
                NativeHelpers.DeleteProtocolManager(m_protocolManager, 1u);
                m_protocolManager = null;
            }
        }

        /// <summary>
        /// Creates the collections and locks, the default search domain 0, the protocol manager on
        /// the adapter (or takes the one of a test configuration) and the read thread.
        /// </summary>
        private unsafe void Initialize()
        {
            m_clocks = new List<PtpClock>();
            m_searchDomains = new List<byte>();
            m_searchDomains.Add(0);
            m_domainRequestSent = new List<DateTime>();
            m_managementMessageQueryTimeout = 1000;
            m_lastResponseTimeoutSync = new Object();
            m_messageReceivedMarshaller = new Dictionary<MessageReceivedEventHandler, AsyncOperation>();
            m_messageReceivedMarshallerLock = new Object();
            m_OnMessageReceivedDelegate = new SendOrPostCallback(OnMessageReceived);

            // A test configuration hands in a protocol manager that its test has opened.
            PtpConfiguration configuration = PtpConfiguration.GetConfiguration();
            if (configuration.IsTestConfig)
            {
                m_protocolManager = configuration.HandedInProtocolManager;
            }
            else
            {
                m_protocolManager = PtpProtocolManager.Create();
                m_protocolManager->initializeNetProtocol(m_adapterAddress);
            }

            m_readThread = new Thread(new ThreadStart(ReadPackets));
            m_readThread.IsBackground = true;
            m_readThread.Name = "PtpManager read thread";
            m_readThread.Start();
        }

        /// <summary>
        /// Receives the packets of both sockets and dispatches them until the sockets are closed.
        /// </summary>
        private unsafe void ReadPackets()
        {
            Socket eventSocket = m_protocolManager->EventSocket;
            Socket generalSocket = m_protocolManager->GeneralSocket;
            List<Socket> readable = new List<Socket>();
            byte[] buffer = new byte[2048];
            int length;

            try
            {
                while (true)
                {
                    readable.Clear();
                    readable.Add(eventSocket);
                    readable.Add(generalSocket);
                    Socket.Select(readable, null, null, 200000);

                    foreach (Socket socket in readable)
                    {
                        length = socket.Receive(buffer);
                        if (length >= 34)
                        {
                            fixed (byte* wire = buffer)
                            {
                                ProcessPacket(wire, length);
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // The sockets were closed by Dispose.
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// Builds the message of a received packet, hands it on and raises MessageReceived.
        /// </summary>
        private unsafe void ProcessPacket(byte* wire, int length)
        {
            PtpMessage message = null;

            switch ((PtpMessageType)(wire[0] & 0x0F))
            {
                case PtpMessageType.SyncMessage:
                    {
                        PtpSync_DelayReqPacket packet;
                        PtpSync_DelayReqPacket.Decode(wire, &packet);
                        PtpSyncMessage syncMessage = new PtpSyncMessage();
                        syncMessage.Initialize(&packet);
                        ProcessSyncMessage(syncMessage);
                        message = syncMessage;
                    }
                    break;
                case PtpMessageType.FollowUpMessage:
                    {
                        PtpFollowUpPacket packet;
                        PtpFollowUpPacket.Decode(wire, &packet);
                        PtpFollowUpMessage followUpMessage = new PtpFollowUpMessage();
                        followUpMessage.Initialize(&packet);
                        message = followUpMessage;
                    }
                    break;
                case PtpMessageType.AnnounceMessage:
                    {
                        PtpAnnouncePacket packet;
                        PtpAnnouncePacket.Decode(wire, &packet);
                        PtpAnnounceMessage announceMessage = new PtpAnnounceMessage();
                        announceMessage.Initialize(&packet);
                        message = announceMessage;
                    }
                    break;
                case PtpMessageType.ManagementMessage:
                    {
                        PtpMgmtHeaderPacket packet;
                        PtpMgmtHeaderPacket.Decode(wire, length, &packet);
                        if (packet.tlvType == (ushort)PtpTlvType.ManagementErrorStatus)
                        {
                            PtpManagementErrorStatusMessage errorMessage = new PtpManagementErrorStatusMessage();
                            errorMessage.Initialize(&packet);
                            message = errorMessage;
                        }
                        else
                        {
                            PtpManagementMessage managementMessage = new PtpManagementMessage();
                            managementMessage.Initialize(&packet);
                            message = managementMessage;
                            ProcessManagementResponse(&packet);
                        }
                    }
                    break;
            }

            if (message != null)
            {
                raise_MessageReceived(this, new MessageReceivedEventArgs(message, PtpTime.Now));
            }
        }

        /// <summary>
        /// While clock history is captured, hands the Sync to every clock of its domain and asks
        /// that domain for its current data sets.
        /// </summary>
        private unsafe void ProcessSyncMessage(PtpSyncMessage syncMessage)
        {
            if (!m_captureClockHistory)
            {
                return;
            }

            try
            {
                Monitor.Enter(m_clocks);
                foreach (PtpClock clock in FindClocks(syncMessage.DomainNumber))
                {
                    clock.UpdateClockHistory(syncMessage);
                }
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }

            m_protocolManager->SendManagementMessage(syncMessage.DomainNumber, PtpClock.AllClocksId, PtpClock.AllPortsId,
                PtpProtocolManager.ActionGet, PtpManagementId.CurrentDataSet, null);
        }

        /// <summary>
        /// Hands a data set response to its clock, which is added while new clocks are taken
        /// and its domain is searched.
        /// </summary>
        private unsafe void ProcessManagementResponse(PtpMgmtHeaderPacket* packet)
        {
            PtpClock clock = null;

            if (packet->actionField != PtpProtocolManager.ActionResponse)
            {
                return;
            }

            try
            {
                Monitor.Enter(m_clocks);

                clock = FindClock(packet->header.sourcePortId.clockIdentity);
                if (clock == null && m_addNewClocks && m_searchDomains.Contains(packet->header.domainNumber))
                {
                    clock = new PtpClock(this);
                    clock.SetClockUuidFromPacket(packet->header.sourcePortId.clockIdentity);
                    m_clocks.Add(clock);
                }

                if (clock != null)
                {
                    clock.ClockDiscovered = true;
                    clock.ProcessManagementResponse(packet);
                    if (m_captureClockHistory && packet->managementId == (ushort)PtpManagementId.CurrentDataSet)
                    {
                        clock.UpdateClockHistory(clock.CurrentData);
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }

            RestartResponseTimeout();
        }

        /// <summary>
        /// Notes the time of the last response (or request), from which UpdateClocks waits.
        /// </summary>
        private void RestartResponseTimeout()
        {
            try
            {
                Monitor.Enter(m_lastResponseTimeoutSync);
                m_lastResponseTimeout = Environment.TickCount;
            }
            finally
            {
                Monitor.Exit(m_lastResponseTimeoutSync);
            }
        }

        /// <summary>
        /// Updates the clock list: every clock in the search domains is asked for its data sets and
        /// clock description, and the method returns once no response has come for
        /// ManagementMessageQueryTimeout milliseconds. Clocks that did not answer are removed.
        /// </summary>
        public unsafe void UpdateClocks()
        {
            PtpManagementId[] managementIds = new PtpManagementId[] {
                PtpManagementId.DefaultDataSet, PtpManagementId.CurrentDataSet, PtpManagementId.ParentDataSet,
                PtpManagementId.TimePropertiesDataSet, PtpManagementId.PortDataSet, PtpManagementId.ClockDescription };
            int elapsed;

            ResetClockInformation();
            m_addNewClocks = true;

            RestartResponseTimeout();

            foreach (byte domain in m_searchDomains)
            {
                foreach (PtpManagementId managementId in managementIds)
                {
                    m_protocolManager->SendManagementMessage(domain, PtpClock.AllClocksId, PtpClock.AllPortsId,
                        PtpProtocolManager.ActionGet, managementId, null);
                }
            }

            do
            {
                Thread.Sleep(50);

                try
                {
                    Monitor.Enter(m_lastResponseTimeoutSync);
                    elapsed = Environment.TickCount - m_lastResponseTimeout;
                }
                finally
                {
                    Monitor.Exit(m_lastResponseTimeoutSync);
                }
            }
            while (elapsed < m_managementMessageQueryTimeout);

            m_addNewClocks = false;

            try
            {
                Monitor.Enter(m_clocks);
                CleanClockList();
            }
            finally
            {
                Monitor.Exit(m_clocks);
            }

            if (!VerifyClockList())
            {
                throw new ApplicationException("Some clocks did not answer all data set requests.");
            }
        }

        /// <summary>
        /// Find active domains by polling on discovered ptp clocks.
        /// If a clock is not found for a given domain,
        /// the domain number is removed from the list, and vice versa:
        /// if a Ptp Clock is discovered for a domain not included in the
        /// initial search domain list, it is appended
        /// to the SearchDomain list.
        /// </summary>
        public void FindActiveDomains()
        {
            int i;
            bool exceptionOccurred = false;
            ApplicationException appEx = null;

            SearchDomains.Clear();

            for (i = 0; i <= PtpDomainUpperLimit; i++)
            {
                AddSearchDomain((byte)i);
            }

            try
            {
                UpdateClocks();
            }
            catch (ApplicationException ex)
            {
                exceptionOccurred = true;
                appEx = ex;
            }

            // Domains are added in clock order, so the list is sorted at the end. Duplicates are
            // dropped by AddSearchDomain.
            SearchDomains.Clear();

            foreach (PtpClock c in Clocks)
            {
                AddSearchDomain(c.DefaultData.DomainNumber);
            }

            SearchDomains.Sort();

            if (exceptionOccurred)
            {
                throw appEx;
            }
        }

        /// <summary>
        /// This method waits until the default ptp domain (0) is synchronized to
        /// the notion of time kept on the associated adapter or until the
        /// method times out.<br/><br/>
        /// Synchronization is met when each discovered clock reports offsetFromMaster
        /// less than the indicated syncThreshold value.
        /// 
        /// </summary>
        /// <param name="timeoutSeconds">Maximum time to wait for synchronization. Specified in seconds. </param>
        /// <param name="syncThresholdNanoSeconds">The maximum amount of offset from master, in nanoseconds.</param>
        /// <param name="syncThresholdCount">The number of consecutive sync intervals that must meet the syncThresholdNanoSeconds criteria. </param>
        /// <returns>A value of type Boolean. If true, the domain has achieved the specified synchronization
        /// characteristics within the indicated time-out parameters. If false, the domain
        /// did not achieved the specified synchronization characteristics within the indicated
        /// time-out parameters, or there are no clocks for the indicated domain.</returns>
        public Boolean WaitForSynchronization(UInt32 timeoutSeconds, UInt32 syncThresholdNanoSeconds, UInt32 syncThresholdCount)
        {
            return WaitForSynchronization((byte)0, timeoutSeconds, syncThresholdNanoSeconds, syncThresholdCount);
        }

        /// <summary>
        /// This method waits until the indicated domain is synchronized to
        /// the notion of time reported by the associated adapter or until the
        /// method times out.<br/><br/>
        /// Synchronization is met when each clock reports offsetFromMaster
        /// less than the indicated syncThreshold value.
        ///
        /// </summary>
        /// <param name="domain">The PTP domain number [0-127]</param>
        /// <param name="timeoutSeconds">Maximum time to wait for synchronization. Specified in seconds. </param>
        /// <param name="syncThresholdNanoSeconds">The maximum amount of offset from master, in nanoseconds.</param>
        /// <param name="syncThresholdCount">The number of consecutive sync intervals that must meet the syncThresholdNanoSeconds criteria. </param>
        /// <returns>A value of type Boolean. If true, the domain has achieved the specified synchronization
        /// characteristics within the indicated time-out parameters. If false, the domain
        /// did not achieved the specified synchronization characteristics within the indicated
        /// time-out parameters, or there are no clocks for the indicated domain.</returns>
        public Boolean WaitForSynchronization(byte domain, UInt32 timeoutSeconds, UInt32 syncThresholdNanoSeconds, UInt32 syncThresholdCount)
        {
            Boolean result;
            UInt32 sleepTime;

            result = true;

            // Polite behavior - sleep for individual clocks called-out by 2^LogMeanSyncInterval * 1000.
            sleepTime = 2000;

            // The count is clamped to 1..30. A zero count is raised to 1 because the service
            // treats zero as an error.
            if (syncThresholdCount > 30)
            {
                syncThresholdCount = 30;
            }

            // Check on zero as this is an error case for the service.

            if (syncThresholdCount == 0)
            {
                syncThresholdCount = 1;
            }

            DateTime end = DateTime.Now;
            // timeoutSeconds is cast to int, so values above int.MaxValue wrap to a negative
            // duration and the first deadline check fails at once.
            TimeSpan duration = new TimeSpan(0, 0, (int)timeoutSeconds);
            end = end.Add(duration);

            Boolean capture = m_captureClockHistory;
            m_captureClockHistory = true;

            List<PtpClock> clocks = FindClocks(domain);

            if (clocks.Count == 0)
            {
                m_captureClockHistory = capture;
                return false;
            }

            while (true)
            {
                result = true;

                if (DateTime.Now >= end)
                {
                    result = false;
                    break;
                }

                foreach (PtpClock clock in clocks)
                {
                    // IsSynchronized is evaluated twice per clock. Any status other than
                    // Synchronized keeps the loop going.
                    if (clock.IsSynchronized(syncThresholdNanoSeconds, syncThresholdCount) == ClockSyncStatus.Unsynchronized ||
                        clock.IsSynchronized(syncThresholdNanoSeconds, syncThresholdCount) == ClockSyncStatus.InsufficientInformation)
                    {
                        // The next sleep is 2^LogMeanSyncInterval seconds of the last lagging
                        // clock. For example, 0 gives 1000 ms and -3 gives 125 ms. When no clock
                        // lags, the 2000 ms default or the previous value is used.
                        sleepTime = (uint)(Math.Pow(2, (double)clock.PortData.LogMeanSyncInterval) * 1000);
                        result = false;
                    }
                }

                // Exits once every clock is synchronized.
                if (result)
                {
                    break;
                }

                Thread.Sleep((int)sleepTime);
            }

            m_captureClockHistory = capture;
            return result;
        }

        /// <summary>
        /// Snapshot list of the clocks in the domain. Later changes to m_clocks do not change it.
        /// </summary>
        internal List<PtpClock> FindClocks(byte domain)
        {
            List<PtpClock> clocks = new List<PtpClock>();

            foreach (PtpClock clock in m_clocks)
            {
                if (clock.DefaultData.DomainNumber == domain)
                {
                    clocks.Add(clock);
                }
            }

            return clocks;
        }

        /// <summary>
        /// Find the master clock on the network. If there are multiple clocks in the master role,
        /// then the clock selection will be arbitrary (the first found in the clock list)! If this is not
        /// desirable, then call the FindMasterClock(domain) function instead.
        /// If no master can be found, then null will be returned.
        /// </summary>
        /// <returns>A reference of type PtpClock or null.</returns>
        public PtpClock FindMasterClock()
        {
            return FindMasterClock(0);
        }

        /// <summary>
        /// Given a PTP domain, find the master clock on the network.
        /// If no master can be found, then null will be returned.
        /// </summary>
        /// <param name="domain">PTP domain [0-127]</param>
        /// <returns>A reference of type PtpClock or null.</returns>
        public PtpClock FindMasterClock(byte domain)
        {
            foreach (PtpClock clock in m_clocks)
            {
                if (clock.DefaultData.DomainNumber == domain && clock.PortData.PortState == PtpPortState.Master)
                {
                    if (clock.IsClock(clock.ParentData.ParentPortIdentity.ClockIdentity))
                    {
                        return clock;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches instrument host names to clocks. Each local server's 6-byte MAC is widened to an
        /// 8-byte clock identity by inserting FF-FE after the third byte. For example,
        /// 00-30-D3-12-34-56 becomes 00-30-D3-FF-FE-12-34-56.
        /// </summary>
        public void GetInstrumentHostNames()
        {
            byte[] macBytes;
            byte[] macLong;
            IPAddressEX[] localServers;
            IPAddressEX addr;
            Vxi11Discovery d;
            Int32 i;
            PtpClock c;

            if (m_clocks.Count > 0)
            {
                d = new Vxi11Discovery();

                localServers = d.GetLocalServers();

                for (i = 0; i < localServers.Length; i++)
                {
                    addr = localServers[i];

                    if (addr.LookupMacAddress())
                    {
                        macBytes = addr.MacAddress;

                        macLong = new byte[8];
                        Array.Copy(macBytes, macLong, 3);
                        macLong[3] = 0xFF;
                        macLong[4] = 0xFE;
                        Array.Copy(macBytes, 3, macLong, 5, 3);

                        c = FindClock(macLong);

                        if (c != null)
                        {
                            if (addr.LookupHostname())
                            {
                                c.SetInstrumentName(addr.Hostname);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the domain to the search list. This will be used for the next update.
        /// </summary>
        /// <param name="domain">The PTP domain [0-127]</param>
        public void AddSearchDomain(byte domain)
        {
            if (m_searchDomains.Contains(domain))
            {
                return;
            }

            m_searchDomains.Add(domain);
        }

        /// <summary>
        /// Deletes the indicated domain from the search list.
        /// This will be used for the next update.
        /// </summary>
        /// <param name="domain">The PTP domain [0-127]</param>
        public void DeleteSearchDomain(byte domain)
        {
            if (m_searchDomains.Contains(domain))
            {
                m_searchDomains.Remove(domain);
            }
        }

        /// <summary>
        /// Resets the search domain list to its default contents: the default domain 0.
        /// </summary>
        public void ResetSearchDomains()
        {
            m_searchDomains.Clear();
            m_searchDomains.Add(0);
        }

        /// <summary>
        /// The clocks
        /// </summary>
        public List<PtpClock> Clocks
        {
            get
            {
                return m_clocks;
            }
        }

        /// <summary>
        /// The management message query timeout
        /// </summary>
        public UInt32 ManagementMessageQueryTimeout
        {
            get
            {
                return m_managementMessageQueryTimeout;
            }
            set
            {
                m_managementMessageQueryTimeout = value;
            }
        }

        /// <summary>
        /// The maximum PTP domain number.
        /// </summary>
        public byte PtpDomainUpperLimit
        {
            // Highest domain number. FindActiveDomains loops over 0 to this value inclusive, which
            // is 128 domains.
            get
            {
                return 127;
            }
        }

        /// <summary>
        /// If true, the PTP clock sync history is captured. The history is a list of offsetFromMaster time
        /// differences processed during either WaitForSynchronization or WaitForAccumulatedSynchronization
        /// services.
        /// </summary>
        public Boolean CaptureClockHistory
        {
            get
            {
                return m_captureClockHistory;
            }
            set
            {
                m_captureClockHistory = value;
            }
        }

        /// <summary>
        /// Returns a reference to the local PTP time clock. This method is for internal use only.
        /// </summary>
        public IPtpLocalClock LocalClock
        {
            get
            {
                return PtpTime.LocalClock;
            }
        }

        /// <summary>
        /// The search domains.
        /// </summary>
        public List<byte> SearchDomains
        {
            get
            {
                return m_searchDomains;
            }
        }

        /// <summary>
        /// Public constructor.
        /// The adapter may be specified using an address string of the form:
        ///     adapterName
        ///     nn.nn.nn.nn
        ///     mm-mm-mm-ss-ss-ss
        /// where:<br/><br/>
        /// adapterName is the textual description associated with the adapter in the OS..<br/>
        /// nn.nn.nn.nn is the IP-address associated with the adapter.<br/>
        /// mm-mm-mm-ss-ss-ss is the MAC-address associated with the adapter.
        /// </summary>
        /// <param name="adapterAddress">The address of the network adapter.</param>
        public PtpManager(String adapterAddress)
        {
            try
            {
                m_adapterAddress = adapterAddress;
                Initialize();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error creating PtpManager.", ex);
            }
        }

        /// <summary>
        /// Public constructor using an unspecified adapter address.
        /// </summary>
        public PtpManager()
        {
            try
            {
                m_adapterAddress = String.Empty;
                Initialize();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error creating PtpManager.", ex);
            }
        }

        private unsafe void DisposeCore()
        {
            // Closing the sockets ends the read thread, which is awaited before the native
            // manager is freed.
            if (m_protocolManager != null)
            {
                m_protocolManager->Close();
                if (m_readThread != null && m_readThread != Thread.CurrentThread)
                {
                    m_readThread.Join();
                }
            }
            FreeProtocolManager();
        }

        /// <summary>
        /// When the client program calls Dispose(), this function is called 
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Both branches only free the native manager. No managed object is touched, so the
            // path is also valid from the finalizer.
            if (disposing)
            {
                DisposeCore();
            }
            else
            {
                // Release the native protocol manager.
                FreeProtocolManager();
            }
        }

        /// <summary>
        /// The PtpManager class implements finalize so that if the client
        /// forgot to call Dispose(), we GC Finalize will call it for them.<br/><br/>
        /// 
        /// To run finalizers at the earliest opportunity, C# developers should call
        /// GC.Collect() right after the method that sets the object to null.
        /// </summary>
        ~PtpManager()
        {
            Dispose(false);
        }
            
        /// <summary>
        /// This method is an implementation detail of the IDisposable interface.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each handler may be subscribed only once. A second add throws. Removing a handler that
        /// was never added is ignored.
        /// </summary>
        public virtual event MessageReceivedEventHandler MessageReceived
        {
            add
            {
                AsyncOperation asyncOp = null;

                try
                {
                    Monitor.Enter(m_messageReceivedMarshallerLock);

                    if (m_messageReceivedMarshaller.ContainsKey(value))
                    {
                        throw new ApplicationException("Duplicate event handler registration detected.");
                    }

                    // Captures the current synchronization context. Subscribing from a UI thread
                    // makes events arrive on that thread.
                    asyncOp = AsyncOperationManager.CreateOperation(value);

                    m_messageReceivedDelegate += value;
                    if (!m_messageReceivedMarshaller.ContainsKey(value))
                    {
                        m_messageReceivedMarshaller.Add(value, asyncOp);
                    }

                }
                finally
                {
                    Monitor.Exit(m_messageReceivedMarshallerLock);
                }
            }
            remove
            {
                AsyncOperation asyncOp = null;

                try
                {
                    Monitor.Enter(m_messageReceivedMarshallerLock);

                    if (m_messageReceivedMarshaller.ContainsKey(value))
                    {
                        m_messageReceivedDelegate -= value;

                        asyncOp = m_messageReceivedMarshaller[value];

                        // Ends the operation taken at subscription so its context is released.
                        asyncOp.OperationCompleted();

                        m_messageReceivedMarshaller.Remove(value);

                    }
                }
                finally
                {
                    Monitor.Exit(m_messageReceivedMarshallerLock);
                }
            }
        }         // End of event member accessors.
    
        // Start of functions that bubble-up events to client listener(s).

        [SpecialName()]
        public virtual void raise_MessageReceived(Object sender, MessageReceivedEventArgs args)
        {
            Object[] eventTuple;
            Int32 i;
            MessageReceivedEventHandler eventHandler;
            AsyncOperation eventMarshaller;
            Delegate[] invocationList;

            // The delegate is read once, so a handler removed on another thread cannot leave it
            // null between the test and the lock.
            eventHandler = m_messageReceivedDelegate;

            if (eventHandler != null)
            {
                try
                {
                    Monitor.Enter(m_messageReceivedMarshallerLock);

                    invocationList = eventHandler.GetInvocationList();
                    for (i = 0; i < invocationList.Length; i++)
                    {
                        eventHandler = ((MessageReceivedEventHandler)(invocationList[i]));

                        if (m_messageReceivedMarshaller.ContainsKey(eventHandler))
                        {
                            eventMarshaller = m_messageReceivedMarshaller[eventHandler];
                            if (eventMarshaller != null)
                            {
                                eventTuple = new object[3];
                                eventTuple[0] = eventHandler;
                                eventTuple[1] = sender;
                                eventTuple[2] = args;
                                eventMarshaller.Post(m_OnMessageReceivedDelegate, eventTuple);
                            }
                        }
                    }
                }
                finally
                {
                    Monitor.Exit(m_messageReceivedMarshallerLock);
                }
            }
        }

        // End of notification bubble-up methods.
    }
}
