using System.Net;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// Holds a device's address, subnet mask and gateway. It does no checking of its own; only
    /// ValidateIPConfig builds one from checked values.
    /// </summary>
    class IPConfiguration
    {
        #region Class private members

        // These will be assigned when the IPConfiguration object is created
        private IPAddress m_ipAddress;
        private IPAddress m_netMask;
        private IPAddress m_gateway;

        #endregion
        #region Constructors

        /// <summary>
        /// Default constructor sets all values zero
        /// </summary>
        public IPConfiguration()
        {
            byte[] bytes = new byte[4];
            m_ipAddress = new IPAddress(bytes);
            m_netMask = new IPAddress(bytes);
            m_gateway = new IPAddress(bytes);
        }
        /// <summary>
        /// This sets all values of the config structure
        /// </summary>
        /// <param name="ipAddress">bytes must be a valid IP address</param>
        /// <param name="netMask">bytes must be a valid subnet</param>
        /// <param name="gateway">bytes must be a valid gateway</param>
        public IPConfiguration(IPAddress ipAddress, IPAddress netMask, IPAddress gateway)
        {
            // Values are stored as given, with no check; null and IPv6 addresses are accepted.
            m_ipAddress = ipAddress;
            m_netMask = netMask;
            m_gateway = gateway;
        }
        /// <summary>
        /// This sets all values of hte config structure using arrays of bytes
        /// </summary>
        /// <param name="ipAddress">IP address as an array of bytes, must be valid address</param>
        /// <param name="netMask">subnet mask as an array of bytes, must be valid mask</param>
        /// <param name="gateway">gateway as an array of bytes, must be a valid gateway</param>
        public IPConfiguration(byte[] ipAddress, byte[] netMask, byte[] gateway)
        {
            // IPAddress(byte[]) throws on null; a 16-byte array yields an IPv6 address rather than
            // an error.
            m_ipAddress = new IPAddress(ipAddress);
            m_netMask = new IPAddress(netMask);
            m_gateway = new IPAddress(gateway);
        }
        #endregion

        #region Class properties

        /// <summary>
        /// The setters do no validation; callers must check values with IPAddressValidator first.
        /// </summary>
        public IPAddress Address
        {
            set
            {
                m_ipAddress = value;
            }
            get
            {
                return m_ipAddress;
            }
        }
        public IPAddress NetMask
        {
            set
            {
                m_netMask = value;
            }
            get
            {
                return m_netMask;
            }
        }
        public IPAddress Gateway
        {
            set
            {
                m_gateway = value;
            }
            get
            {
                return m_gateway;
            }
        }
        #endregion

    }
}
