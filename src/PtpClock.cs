using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// Information about a single PTP Clock.
    /// 
    /// An instance of this class will be created for each clock existing "on the wire".
    /// </summary>
    public partial class PtpClock : IComparable, ICloneable, IDisposable
    {
        private byte[] m_clockUuid;
        /// <summary>
        /// All bits set addresses every clock; the static array is shared, so writing into it
        /// changes it for every caller.
        /// </summary>
        private static byte[] s_allClocksId = new byte[8] { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
        private static ushort s_allPortsId = 0xffff;

        // data sets describing the state of the clock
        private ReceivedClockData m_receivedClockData;
        private PtpDefaultData m_defaultData;
        private PtpCurrentData m_currentData;
        private PtpTimePropertiesData m_timePropertiesData;
        private PtpParentData m_parentData;
        private PtpPortData m_portData;

        private string m_manufacturerIdentity;
        private string m_productDescription;
        private string m_revisionData;
        private string m_physicalAddress;
        private string m_physicalLayerProtocol;
        private PtpPortAddress m_protocolAddress;
        private string m_userDescription;
        private string m_profileIdentity;
        private string m_ipAddress;
        private string m_instrumentHostName;

        private PtpClockType m_clockType;

        private bool m_clockDiscovered;

        // history data used in computing sync state
        private List<PtpClockHistory> m_clockHistory;
        /// <summary>
        /// The queue is trimmed to this many entries.
        /// </summary>
        public static int MaxHistoryEntries = 30;    // 30 seconds at a time
        private PtpManager parent;
        private PtpClockHistory m_pendingHistory;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="parent">Parent PtpManager</param>
        internal unsafe PtpClock(PtpManager parent)
        {
            this.parent = parent;

            // allocate all data members that have default constructors
            m_defaultData = new PtpDefaultData();
            m_currentData = new PtpCurrentData(parent.ProtocolManager);
            m_timePropertiesData = new PtpTimePropertiesData();
            m_parentData = new PtpParentData();
            m_portData = new PtpPortData();
            
            // Starts with no data flags set, so UpdateCompleted is false until every data set has
            // been received.
            m_receivedClockData = ReceivedClockData.NothingReceived;

            m_clockUuid = new byte[8];

            // clock state
            m_pendingHistory = new PtpClockHistory();

            // start with an empty clock history
            m_clockHistory = new List<PtpClockHistory>();

            // The "<Unknown>" marker is tested by ToString and FriendlyName to tell that no value
            // has been received.
            m_manufacturerIdentity = "<Unknown>";
            m_productDescription = "<Unknown>";
            m_revisionData = "<Unknown>";
            m_userDescription = "<Unknown>";
            m_profileIdentity = "<Unknown>";
            m_physicalAddress = "<Unknown>";
            m_physicalLayerProtocol = "<Unknown>";
            m_instrumentHostName = "<Unknown>";
            m_ipAddress = "<Unknown>";

            m_protocolAddress = new PtpPortAddress();
        }

        /// <summary>
        /// Used only as a starting point; the data fields are left null.
        /// </summary>
        private PtpClock()
        {
        }

        /// <summary>
        /// Process the response to a GET command from a message containing the data.
        /// </summary>
        /// <param name="data">One of the Data classes in the `parent` clock that this is sent to</param>
        /// <param name="pkt">Raw packet data</param>
        private unsafe void ProcessDataSetPacket(PtpData data, PtpMgmtHeaderPacket* pkt)
        {
            // initialize that particular data structure from the packet data in the TLV
            data.InitializeData(pkt);
        }

        /// <summary>
        /// Takes the response to a GET of a data set or the clock description and marks it received.
        /// </summary>
        /// <param name="pkt">Decoded management response from this clock</param>
        internal unsafe void ProcessManagementResponse(PtpMgmtHeaderPacket* pkt)
        {
            switch ((PtpManagementId)pkt->managementId)
            {
                case PtpManagementId.DefaultDataSet:
                    ProcessDataSetPacket(m_defaultData, pkt);
                    m_receivedClockData |= ReceivedClockData.DefaultDataReceived;
                    break;
                case PtpManagementId.CurrentDataSet:
                    ProcessDataSetPacket(m_currentData, pkt);
                    m_receivedClockData |= ReceivedClockData.CurrentDataReceived;
                    break;
                case PtpManagementId.ParentDataSet:
                    ProcessDataSetPacket(m_parentData, pkt);
                    m_receivedClockData |= ReceivedClockData.ParentDataReceived;
                    break;
                case PtpManagementId.TimePropertiesDataSet:
                    ProcessDataSetPacket(m_timePropertiesData, pkt);
                    m_receivedClockData |= ReceivedClockData.TimeDataReceived;
                    break;
                case PtpManagementId.PortDataSet:
                    ProcessDataSetPacket(m_portData, pkt);
                    m_receivedClockData |= ReceivedClockData.PortDataReceived;
                    break;
                case PtpManagementId.ClockDescription:
                    ProcessClockDescription(pkt->dataField);
                    m_receivedClockData |= ReceivedClockData.ClockDescriptionReceived;
                    break;
            }
        }

        /// <summary>
        /// Decodes the CLOCK_DESCRIPTION data field. The clock type bits 0x8000 (ordinary) down to
        /// 0x0800 (management node) map to PtpClockType 0x01 up to 0x10.
        /// </summary>
        private unsafe void ProcessClockDescription(byte* data)
        {
            int clockType = (int)PtpUtil.OctetToUInt64(data, 2);
            int length;

            m_clockType = PtpClockType.None;
            for (int i = 0; i < 5; i++)
            {
                if ((clockType & (0x8000 >> i)) != 0)
                {
                    m_clockType |= (PtpClockType)(1 << i);
                }
            }
            data += 2;

            m_physicalLayerProtocol = PtpUtil.OctetToString(data + 1, data[0]);
            data += 1 + data[0];

            length = (int)PtpUtil.OctetToUInt64(data, 2);
            m_physicalAddress = PtpUtil.OctetToHexString(data + 2, length);
            data += 2 + length;

            m_protocolAddress.NetProtocol = (PtpNetProtocol)PtpUtil.OctetToUInt64(data, 2);
            length = (int)PtpUtil.OctetToUInt64(data + 2, 2);
            if (m_protocolAddress.NetProtocol == PtpNetProtocol.PtpUdpIpv4 && length == 4)
            {
                m_ipAddress = String.Format("{0}.{1}.{2}.{3}", data[4], data[5], data[6], data[7]);
                m_protocolAddress.ProtocolAddress = m_ipAddress;
            }
            else
            {
                m_protocolAddress.ProtocolAddress = PtpUtil.OctetToHexString(data + 4, length);
            }
            data += 4 + length;

            m_manufacturerIdentity = PtpUtil.OctetToHexString(data, 3);
            data += 4;

            m_productDescription = PtpUtil.OctetToString(data + 1, data[0]);
            data += 1 + data[0];
            m_revisionData = PtpUtil.OctetToString(data + 1, data[0]);
            data += 1 + data[0];
            m_userDescription = PtpUtil.OctetToString(data + 1, data[0]);
            data += 1 + data[0];

            m_profileIdentity = PtpUtil.OctetToHexString(data, 6);
        }

        /// <summary>
        /// Sends a SET of priority1 or priority2 to this clock's port in its domain.
        /// </summary>
        private unsafe void SendSetPriority(byte priority, PtpMgmtTlvIdType id)
        {
            // The data field is the priority and one reserved octet.
            byte[] dataField = new byte[2] { priority, 0 };

            parent.ProtocolManager->SendManagementMessage(m_defaultData.DomainNumber, m_clockUuid, m_portData.PortIdentity.PortNumber,
                PtpProtocolManager.ActionSet, (PtpManagementId)id, dataField);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // no managed code is used
            }
        }

        internal bool IsClock(string uuid)
        {
            // Compares against the port identity string, not the stored UUID bytes used by the
            // byte-array overload.
            return uuid == m_portData.PortIdentity.ClockIdentity;
        }

        internal bool IsClock(byte[] uuid)
        {
            bool isClock = true;

            // Compares exactly eight bytes; a shorter array throws, and bytes past the eighth are
            // ignored.
            for (int i = 0; i < 8; i++)
            {
                if (m_clockUuid[i] != uuid[i])
                {
                    isClock = false;
                    break;
                }
            }

            return isClock;
        }

        internal void MarkUpdateNeeded()
        {
            // Clearing both the discovered flag and the received flags makes the next round of
            // responses start from nothing.
            ClockDiscovered = false;
            m_receivedClockData = ReceivedClockData.NothingReceived;
        }

        internal bool UpdateCompleted()
        {
            // Complete only when every one of the six data flags is set; a missing or extra flag
            // makes this false.
            return (m_receivedClockData == (ReceivedClockData.PortDataReceived | ReceivedClockData.ParentDataReceived | ReceivedClockData.TimeDataReceived |
                                                 ReceivedClockData.CurrentDataReceived | ReceivedClockData.DefaultDataReceived | ReceivedClockData.ClockDescriptionReceived));
        }

        internal void UpdateClockHistory(PtpCurrentData dataset)
        {
            // A current data set is only kept once a sync timestamp for it has arrived; without
            // one it is dropped.
            if (m_pendingHistory.TimeStampComplete != true)
            {
                // throw the data away.  The current data is incomplete without a timestamp.
                return;
            }

            // A copy is stored so the history entry keeps its values after the live current data
            // set is overwritten.
            m_pendingHistory.CurrentData = new PtpCurrentData(m_currentData);

            if (m_pendingHistory.IsComplete())
            {
                // add it to the clock history queue
                AddHistoryObjectToQueue(m_pendingHistory);
            }
        }

        internal void UpdateClockHistory(PtpSyncMessage syncMessage)
        {
            // Only accept sync message from the master in our domain
            if (m_defaultData.DomainNumber != syncMessage.DomainNumber)
            {
                return;
            }

            // Are we still waiting for the required data to set the pending history queue element and add it to the queue?
            if (m_pendingHistory.CurrentDataSetComplete == true)
            {
                // something went wrong gathering the rest of the pending history set.  Blow the current data away.
                m_pendingHistory.Reset();
            }

            m_pendingHistory.TimeStamp = new PtpTime(syncMessage.OriginTimeStamp);
        }

        internal void AddHistoryObjectToQueue(PtpClockHistory historyObject)
        {
            if (historyObject != null)
            {
                // The queue holds its own copy so the caller can reuse or reset the object it
                // passed in.
                PtpClockHistory clockHistoryObject = new PtpClockHistory(historyObject);

                // push the sync status entry into the history queue
                m_clockHistory.Insert(0, clockHistoryObject);

                // only keep the most recent MaxHistoryEntries entries
                while (m_clockHistory.Count > MaxHistoryEntries)
                {
                    // remove the oldest entry
                    m_clockHistory.RemoveAt(m_clockHistory.Count - 1);
                }
            }
        }

        internal PtpClockHistory PendingHistory
        {
            get
            {
                return m_pendingHistory;
            }
        }

        unsafe internal void SetClockUuidFromPacket(Byte* uuid)
        {
            // Copies exactly eight bytes from the packet into the existing array, so the source
            // must point at least eight readable bytes.
            Marshal.Copy((IntPtr) uuid, m_clockUuid, 0, 8);
        }

        internal void SetInstrumentName(string name)
        {
            m_instrumentHostName = name;
        }

        internal bool ClockDiscovered
        {
            get
            {
                return m_clockDiscovered;
            }
            set
            {
                m_clockDiscovered = value;
            }
        }

        internal static byte[] AllClocksId   // clock identity for all 1s
        {
            get
            {
                return s_allClocksId;
            }
        }

        internal static ushort AllPortsId          // PortNumber for all 1s
        {
            get
            {
                return s_allPortsId;
            }
        }

        /// <summary>
        /// Generate a string describing this clock.
        /// </summary>
        public override string ToString()
        {
            StringBuilder description = new StringBuilder("", 300);

            description.AppendFormat("Clock Identity: {0}\r\n", m_defaultData.ClockIdentity);
            description.AppendFormat("Port ID: {0}\r\n", m_portData.PortIdentity.PortNumber);
            description.AppendFormat("IP Address: {0}\r\n", m_ipAddress);
            description.AppendFormat("Port State: {0}\r\n", m_portData.PortState);
            description.AppendFormat("Domain Number: {0}\r\n", m_defaultData.DomainNumber);
            description.AppendFormat("Manufacturer: {0}\r\n", m_manufacturerIdentity);
            description.AppendFormat("Product Description: {0}\r\n", m_productDescription);
            description.AppendFormat("User Description: {0}\r\n", m_userDescription);
            // The host name line is left out while the name is null or still the marker.
            if (m_instrumentHostName != null && m_instrumentHostName != "<Unknown>")
            {
                description.AppendFormat("Instrument Host Name: {0}\r\n", m_instrumentHostName);
            }
            // Boundary clock is tested as a flag bit, so it matches even when other type flags are
            // also set.
            if ((m_clockType & PtpClockType.BoundaryClock) != 0)
            {
                description.AppendFormat("BOUNDARY CLOCK, {0} ports\r\n", m_defaultData.NumberPorts);
            }
            description.AppendFormat("\r\n");

            if (m_portData.PortState == PtpPortState.Slave)
            {
                description.AppendFormat("Offset from Master: {0} s\r\n", m_currentData.OffsetFromMaster);
                description.AppendFormat("Mean Path Delay: {0} s\r\n", m_currentData.MeanPathDelay);
                description.AppendFormat("\r\n");
            }
            description.AppendFormat("ClockClass: {0}\r\n", m_defaultData.ClockQuality.ClockClass);
            description.AppendFormat("Clock Accuracy: {0}\r\n", m_defaultData.ClockQuality.ClockAccuracy);
            description.AppendFormat("Clock Log Variance: {0}\r\n", m_defaultData.ClockQuality.OffsetScaledLogVariance);
            description.AppendFormat("Time Source: {0}\r\n", m_timePropertiesData.TimeSource);
            description.AppendFormat("\r\n");

            description.AppendFormat("Clock Priority1, Priority2: {0},{1}\r\n", m_defaultData.Priority1, m_defaultData.Priority2);

            if (m_portData.PortState == PtpPortState.Master)
            {
                // The port data holds log2 values; a log interval of -3 prints 0.125 s.
                description.AppendFormat("Sync Interval (sec): {0}\r\n", Math.Pow(2.0, m_portData.LogMeanSyncInterval));
                description.AppendFormat("Announce Interval (sec): {0}\r\n", Math.Pow(2.0, m_portData.LogMeanAnnounceInterval));
            }
            description.AppendFormat("\r\n");

            description.AppendFormat("Parent Clock Identity: {0}\r\n", m_parentData.ParentPortIdentity.ClockIdentity);
            description.AppendFormat("GM Clock Identity: {0}\r\n", m_parentData.GrandmasterIdentity);
            if (m_parentData.UsableParentStats == true)
            {
                description.AppendFormat("Parent Observed Variance: {0}\r\n", m_parentData.ObservedParentScaledLogVariance);
                description.AppendFormat("Parent Observed Phase Change: {0}\r\n", m_parentData.ObservedParentClockPhaseChangeRate);
            }
            description.AppendFormat("\r\n");

            description.AppendFormat("Current UTC Offset: {0}\r\n", m_timePropertiesData.CurrentUtcOffset);
            description.AppendFormat("Ptp Time Scale: {0}\r\n", m_timePropertiesData.PtpTimeScale.ToString());
            description.AppendFormat("Frequency Traceable: {0}\r\n", m_timePropertiesData.FrequencyTraceable.ToString());
            description.AppendFormat("Time Traceable: {0}\r\n", m_timePropertiesData.TimeTraceable.ToString());
            description.AppendFormat("UTC offset valid: {0}\r\n", m_timePropertiesData.CurrentUtcOffsetValid.ToString());

            // Lists each data set that has not been received since the last reset, so partial data
            // in the output can be recognized.
            if (UpdateCompleted() == false)
            {
                description.AppendFormat("NOTE: some data missing/old\r\n");

                if ((m_receivedClockData & ReceivedClockData.ClockDescriptionReceived) == 0)
                {
                    description.Append("  Clock Description data not received.\r\n");
                }
                if ((m_receivedClockData & ReceivedClockData.CurrentDataReceived) == 0)
                {
                    description.Append("  Current Data not received.\r\n");
                }
                if ((m_receivedClockData & ReceivedClockData.DefaultDataReceived) == 0)
                {
                    description.Append("  Default Data not received.\r\n");
                }
                if ((m_receivedClockData & ReceivedClockData.ParentDataReceived) == 0)
                {
                    description.Append("  Parent Data not received.\r\n");
                }
                if ((m_receivedClockData & ReceivedClockData.PortDataReceived) == 0)
                {
                    description.Append("  Port Data not received.\r\n");
                }
                if ((m_receivedClockData & ReceivedClockData.TimeDataReceived) == 0)
                {
                    description.Append("  Time Properties Data not received.\r\n");
                }
            }
            description.AppendFormat("\r\n");

            return description.ToString();
        }

        /// <summary>
        /// Clock history.
        /// 
        /// ClockHistory is a FIFO queue of ClockHistory objects.  The most current history object is at the head of the queue,
        /// and old ClockHistory objects drop off at the end of the queue.
        /// </summary>
        public List<PtpClockHistory> ClockHistory
        {
            get
            {
                // return a reference to the client history FIFO queue
                return m_clockHistory;
            }
        }

        /// <summary>
        /// Returns a reference to the default data for this clock.
        /// </summary>
        public PtpDefaultData DefaultData
        {
            get
            {
                return m_defaultData;
            }
        }

        /// <summary>
        /// Returns a reference to the current data for this clock.
        /// </summary>
        public PtpCurrentData CurrentData
        {
            get
            {
                return m_currentData;
            }
        }

        /// <summary>
        /// Returns a reference to the time properties data for this clock.
        /// </summary>
        public PtpTimePropertiesData TimePropertiesData
        {
            get
            {
                return m_timePropertiesData;
            }
        }

        /// <summary>
        /// Returns a reference to the port data for this clock.
        /// </summary>
        public PtpPortData PortData
        {
            get
            {
                return m_portData;
            }
        }

        /// <summary>
        /// Returns a reference to the parent data for this clock.
        /// </summary>
        public PtpParentData ParentData
        {
            get
            {
                return m_parentData;
            }
        }

        /// <summary>
        /// Returns the Friendly Name for this clock.
        /// 
        /// The Friendly Name will either be the Instrument Host Name if it has been established,
        /// or the Clock Identity otherwise.
        /// 
        /// The Instrument Host Name requires that the Visa LAN Sever has been able to identify
        /// the instrument located at the IP address of this clock.  If the Visa LAN Server or
        /// the support code is not able to do that, the Friendly Name will be the same as the
        /// Clock Identity.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                // Any host name containing the marker falls back to the clock identity.
                if (m_instrumentHostName.Contains("<Unknown>"))
                {
                    return DefaultData.ClockIdentity;
                }
                return m_instrumentHostName;
            }
        }

        /// <summary>
        /// Returns the manufacturer identity of this clock.
        /// </summary>
        public string ManufacturerIdentity
        {
            get
            {
                return m_manufacturerIdentity;
            }
            internal set
            {
                m_manufacturerIdentity = value;
            }
        }

        /// <summary>
        /// Returns the product description of this clock.
        /// </summary>
        public string ProductDescription
        {
            get
            {
                return m_productDescription;
            }
            internal set
            {
                m_productDescription = value;
            }
        }

        /// <summary>
        /// Returns the instrument IPv4 address.
        /// </summary>
        public string IPAddress
        {
            get
            {
                return m_ipAddress;
            }
         }

        /// <summary>
        /// Returns the instrument host name of this clock.
        /// </summary>
        public string InstrumentHostName
        {
            get
            {
                return m_instrumentHostName;
            }
        }

        /// <summary>
        /// Returns the revision data of this clock.
        /// </summary>
        public string RevisionData
        {
            get
            {
                return m_revisionData;
            }
        }

        /// <summary>
        /// Returns the physical address of this clock.
        /// </summary>
        public string PhysicalAddress
        {
            get
            {
                return m_physicalAddress;
            }
        }

        /// <summary>
        /// Returns the physical layer protocol of this clock.
        /// </summary>
        public string PhysicalLayerProtocol
        {
            get
            {
                return m_physicalLayerProtocol;
            }
        }

        /// <summary>
        /// Returns the user description of this clock.
        /// </summary>
        public string UserDescription
        {
            get
            {
                return m_userDescription;
            }
        }

        /// <summary>
        /// Returns the protocol address of this clock.
        /// </summary>
        public PtpPortAddress ProtocolAddress
        {
            get
            {
                return m_protocolAddress;
            }
        }

        /// <summary>
        /// Returns the profile identity of this clock.
        /// </summary>
        public string ProfileIdentity
        {
            get
            {
                return m_profileIdentity;
            }
        }
        /// <summary>
        /// Determine if this clock is synchronized, according to the given sync parameters.
        /// </summary>
        /// <param name="syncThresholdNanoSeconds">The absolute threshold, in nanoseconds, for the Clock's offset from Master measurement 
        /// for the clock to be considered synchronized.</param>
        /// <param name="syncThresholdCount">The minimum number of times out of the immediately preceeding 'syncThresholdCount' messages's synchronization measurements that
        /// must be within the ns threshold in order for the Clock to be considered synchronized.</param>
        public ClockSyncStatus IsSynchronized(uint syncThresholdNanoSeconds, uint syncThresholdCount)
        {
            uint i;

            // adjust syncThresholdCount if it is too small
            if (syncThresholdCount == 0)
            {
                syncThresholdCount = 1;
            }

            // insufficient data to make a decision?
            if (m_clockHistory.Count < syncThresholdCount)
            {
                return ClockSyncStatus.InsufficientInformation;
            }

            // Casting to uint truncates a fractional interval, so a negative log interval (for
            // example -1, 0.5 s) gives 0 and the allowed span is the slack alone.
            uint syncInterval = (uint)Math.Pow(2.0, PortData.LogMeanSyncInterval);
            double fudgeFactor = syncThresholdCount * 0.25 + 1;
            // With a log sync interval of 0 (1 s) and a count of 4, the slack is 4*0.25+1 = 2, so
            // up to 6 s may separate the newest and the fourth-newest entry before the window is
            // treated as having gaps.
            uint expectedSeconds = syncInterval * syncThresholdCount + (uint)fudgeFactor;
            ulong lastTime, firstTime, timeDelta;

            lastTime = m_clockHistory[0].TimeStamp.Seconds;
            // The count check above guarantees this index exists; entries are newest first, so
            // this is the oldest entry in the window.
            firstTime = m_clockHistory[(int)syncThresholdCount - 1].TimeStamp.Seconds;
            // Both values are unsigned, so if the older entry has a larger seconds value the
            // subtraction wraps to a huge number and the result is InsufficientInformation.
            timeDelta = lastTime - firstTime;

            // do we have the synchronization information for the last N messages?
            if (timeDelta > expectedSeconds)
            {
                // not enough information to tell sync lock because there are gaps in the sync data received
                return ClockSyncStatus.InsufficientInformation;
            }

            // make sure all the messages are within the given threshold
            for (i = 0; i < syncThresholdCount; i++)
            {
                PtpClockHistory entry = m_clockHistory[(int)i];

                // is this message out of the threshold?
                if (Math.Abs(entry.CurrentData.OffsetFromMaster * 1e9) >= syncThresholdNanoSeconds)
                {
                    // if we are here, then one of the sync data is out of the threshold
                    return ClockSyncStatus.Unsynchronized;
                }
            }
            return ClockSyncStatus.Synchronized;
        }

        /// <summary>
        /// Set the Priority1 value of this clock.
        /// </summary>
        /// <param name="priority1">New Priority1 value</param>
        public void SetPriority1(byte priority1)
        {
            // issue the request
            SendSetPriority(priority1, PtpMgmtTlvIdType.SetPriority1);
        }

        /// <summary>
        /// Set the Priority2 value of this clock.
        /// </summary>
        /// <param name="priority2">New Priority2 value</param>
        public void SetPriority2(byte priority2)
        {
            // issue the request
            SendSetPriority(priority2, PtpMgmtTlvIdType.SetPriority2);
        }

        /// <summary>
        /// Determine the 'coolness' of this clock relative to another clock.
        /// 
        /// Clocks in the same port state are ordered by their UUID; otherwise a master
        /// clock ranks after this clock and a slave clock ranks before it.
        /// </summary>
        /// <param name="obj">Clock to compare with</param>
        /// <returns>-1, 0 or 1</returns>
        public virtual int CompareTo(object obj)
        {
            int ret = 0;
            int otherUuidSum = 0, thisUuidSum = 0;

            // Any object that is not exactly a PtpClock, including a derived type, compares as
            // equal; a null argument throws here.
            if (obj.GetType() == typeof(PtpClock))
            {
                PtpClock otherClk = obj as PtpClock;

                if (otherClk.PortData.PortState == PortData.PortState)
                {
                    // UUID is also the PortIdentity and eliminates the need to compare Port IDs.
                    for (int i = 0; i < 8; i++)
                    {
                        // The eight bytes are summed, so different identities with equal byte sums
                        // compare as equal.
                        otherUuidSum += otherClk.m_clockUuid[i];
                        thisUuidSum += m_clockUuid[i];
                    }

                    // This clock's sum is compared against the other clock's, so a larger sum on
                    // this clock orders it after the other.
                    if (thisUuidSum < otherUuidSum)
                    {
                        ret = -1;
                    }
                    else if (thisUuidSum.Equals(otherUuidSum))
                    {
                        ret = 0;
                    }
                    else
                    {
                        ret = 1;
                    }
                }
                else if (otherClk.PortData.PortState == PtpPortState.Master)
                {
                    ret = 1;
                }
                else if (otherClk.PortData.PortState == PtpPortState.Slave)
                {
                    ret = -1;
                }
            }

            return ret;
        }

        /// <summary>
        /// Make a deep copy of this clock.
        /// </summary>
        /// <returns>Clone of this object</returns>
        public virtual object Clone()
        {
            // The memberwise copy shares every reference field with this clock, so each mutable
            // member below must be replaced or the copy would share state with this clock.
            PtpClock newClk = (PtpClock)MemberwiseClone();

            // recalculate the reference fields manually
            newClk.m_clockHistory = new List<PtpClockHistory>();
            foreach (PtpClockHistory entry in m_clockHistory)
            {
                // Each history entry is cloned so that later changes to this clock's history
                // objects do not show in the copy.
                // Appended in order, so the copy stays newest first.
                newClk.m_clockHistory.Add((PtpClockHistory)entry.Clone());
            }

            newClk.m_defaultData       = (PtpDefaultData)m_defaultData.Clone();
            newClk.m_portData          = (PtpPortData)m_portData.Clone();
            newClk.m_currentData       = (PtpCurrentData)m_currentData.Clone();
            newClk.m_parentData        = (PtpParentData)m_parentData.Clone();
            newClk.m_timePropertiesData = (PtpTimePropertiesData)m_timePropertiesData.Clone();
            // The UUID array and the protocol address are copied, and the copy starts a pending
            // history of its own, so none of them is shared with the original.
            newClk.m_clockUuid = (byte[])m_clockUuid.Clone();
            newClk.m_pendingHistory = new PtpClockHistory();
            newClk.m_protocolAddress = new PtpPortAddress();
            newClk.m_protocolAddress.NetProtocol = m_protocolAddress.NetProtocol;
            newClk.m_protocolAddress.ProtocolAddress = m_protocolAddress.ProtocolAddress;
            newClk.m_manufacturerIdentity = m_manufacturerIdentity;
            newClk.m_instrumentHostName = m_instrumentHostName;
            newClk.m_ipAddress = m_ipAddress;

            return newClk;
        }

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // don't have it finalized again by the garbage collector
            System.GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Contains information about a PTP Message
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        private PtpMessage m_ptpMessage;
        private PtpTime m_receivedTimestamp;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The received Message</param>
        /// <param name="timestamp">The timestamp for when this message was received</param>
        public MessageReceivedEventArgs(PtpMessage message, PtpTime timestamp)
        {
            m_ptpMessage = message;
            m_receivedTimestamp = timestamp;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">The received Message</param>
        public MessageReceivedEventArgs(PtpMessage message)
        {
            m_ptpMessage = message;
        }

        private MessageReceivedEventArgs()
        {
        }

        /// <summary>
        /// Returns the PtpMessage received.
        /// </summary>
        public PtpMessage Message
        {
            get
            {
                return m_ptpMessage;
            }
        }

        /// <summary>
        /// Returns the PtpTime for when the message was received.
        /// </summary>
        public PtpTime ReceivedTimeStamp
        {
            get
            {
                return m_receivedTimestamp;
            }
        }
    }

}
