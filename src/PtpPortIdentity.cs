using System.Text;

namespace Agilent.TMFramework.Lxi.Timing
{
    /// <summary>
    /// <b>PtpPortIdentity</b> class provides the identity of a PTP port.
    /// <para/>
    /// Used by PTP clock config information and event callbacks.
    /// </summary>
    public class PtpPortIdentity
    {
        private string m_clockIdentity;
        private ushort m_portNumber;

        /// <summary>
        /// The identity starts empty rather than null, so ToString always prints a string.
        /// </summary>
        public PtpPortIdentity()
        {
            this.m_clockIdentity = "";
        }

        /// <summary>
        /// The identity of the port's parent clock. This member allows the fully qualified identity of a port to be established, or the unique identity of the port's parent clock node to be obtained directly from PortIdentity. 
        /// <para/> In order to allow only a single instance of the unique clock identifier, all other instances of the unique clock identifier in PortIdentity should be set to 0. 
        /// <para/> In the clockIdentity field as well as all other instances in the PTP datasets where the ClockIdentity type is used, the lower bytes should be filled before the higher bytes if used. For the TC ports, the least significant bytes of the portNumber field should be filled before the most significant bytes.
        /// </summary>
        public string ClockIdentity
        {
            get { return this.m_clockIdentity; }
            internal set { this.m_clockIdentity = value; }
        }

        /// <summary>
        /// The number of the port.  This enables each IEEE 1588 Port on a device to be uniquely identified.  This value is limited to a range of 0 - 65535.
        /// </summary>
        public ushort PortNumber
        {
            // As a ushort, the 0 to 65535 range is enforced by the type itself.
            get { return this.m_portNumber; }
            internal set { this.m_portNumber = value; }
        }

        /// <summary>
        /// Gets string representation of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The 300 characters are an initial capacity only; the text is two CRLF-terminated
            // lines.
            StringBuilder str = new StringBuilder("", 300);
            str.AppendFormat("ClockIdentity: {0}\r\n", this.m_clockIdentity);
            str.AppendFormat("Port Number:   {0}\r\n", this.m_portNumber);
            return str.ToString();
        }
    }
}
