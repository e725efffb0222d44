using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// <b>PtpPortAdress</b> class provides the PTP port address.
    /// <para/>
    /// Used by PTP port configuration and data receive callbacks.
    /// </summary>
    public class PtpPortAddress
    {
        private PtpNetProtocol m_netProtocol;
        private string m_protocolAddress;

        /// <summary>
        /// The address starts empty rather than null, so ToString and callers always get a string.
        /// </summary>
        public PtpPortAddress()
        {
            this.m_protocolAddress = "";
        }

        /// <summary>
        /// PTP Network Protocol enumeration.
        /// </summary>
        public PtpNetProtocol NetProtocol
        {
            get { return this.m_netProtocol; }
            // Only this assembly can set the protocol; outside code sees it read-only.
            internal set { this.m_netProtocol = value; }
        }

        /// <summary>
        /// The name of the protocol address.
        /// </summary>
        public string ProtocolAddress
        {
            get { return this.m_protocolAddress; }
            internal set { this.m_protocolAddress = value; }
        }

        /// <summary>
        /// Gets string representation of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The 300 characters are an initial capacity only.
            StringBuilder str = new StringBuilder("", 300);
            str.AppendFormat("Net Protocol: {0}\r\n", this.m_netProtocol);
            str.AppendFormat("Protocol Address:   {0}\r\n", this.m_protocolAddress);
            return str.ToString();
        }
    }
}
