namespace NetAdmin.Agent.ServiceBase
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Base for address arithmetic on a single address family. Parse chooses the concrete type.
    /// </summary>
    internal abstract class BaseInetAddress
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseInetAddress"/> class.
        /// </summary>
        protected BaseInetAddress()
        {
        }

        /// <summary>
        /// Gets the first IP.
        /// </summary>
        /// <returns>The first IP.</returns>
        public abstract string GetFirstIP();

        /// <summary>
        /// Gets the last IP.
        /// </summary>
        /// <returns>The last IP.</returns>
        public abstract string GetLastIP();

        /// <summary>
        /// Gets the next IP.
        /// </summary>
        /// <param name="lastIP">The last IP.</param>
        /// <returns>The next IP.</returns>
        public abstract string GetNextIP(string lastIP);

        /// <summary>
        /// Gets the broadcast address.
        /// </summary>
        /// <returns>The broadcast address.</returns>
        public abstract string GetBroadcastAddress();

        /// <summary>
        /// Parses the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="netMask">The net mask.</param>
        /// <returns></returns>
        public static BaseInetAddress Parse(string address, string netMask)
        {
            // Returns null unless the address, or the first DNS result for a host name, is IPv6.
            // The subclass receives the string as given, not the resolved address.
            BaseInetAddress ret = null;
            IPAddress ipAddr = null;
            if (!IPAddress.TryParse(address, out ipAddr))
            {
                // Throws SocketException when the name cannot be resolved.
                IPHostEntry hostEntry = System.Net.Dns.GetHostEntry(address);
                if (hostEntry.AddressList.Length > 0)
                {
                    ipAddr = hostEntry.AddressList[0];
                    if (ipAddr.AddressFamily == AddressFamily.InterNetworkV6)
                        ret = new Inet6Address(address, netMask);
                }
            }
            else
            {
                if (ipAddr.AddressFamily == AddressFamily.InterNetworkV6)
                    ret = new Inet6Address(address, netMask);
            }

            return ret;
        }

        /// <summary>
        /// Gets the broadcast address.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="netMask">The net mask.</param>
        /// <returns></returns>
        public static string GetBroadcastAddress(string address, string netMask)
        {
            BaseInetAddress inetAddr = Parse(address, netMask);
            return inetAddr.GetBroadcastAddress();
        }

        /// <summary>
        /// Gets the next IP.
        /// </summary>
        /// <param name="currentIP">The current IP.</param>
        /// <param name="lastIP">The last IP.</param>
        /// <returns></returns>
        public static string GetNextIP(string currentIP, string lastIP)
        {
            // The mask is null because only the address family of the current address is needed
            // here.
            BaseInetAddress inetAddr = Parse(currentIP, null);
            return inetAddr.GetNextIP(lastIP);
        }

        /// <summary>
        /// Fixes the netmask.
        /// </summary>
        /// <param name="netmask">The netmask.</param>
        /// <returns></returns>
        protected static int FixNetmask(int netmask)
        {
            // Keeps only the run of one bits at the top and clears everything below the first
            // zero. For example, 0xFFFF00FF becomes 0xFFFF0000. Only bit 31 is tested, so sign
            // extension into the long does not matter.
            long netMaskBits = netmask;
            int topBits = 0;
            while ((netMaskBits & 0x80000000L) != 0)
            {
                netMaskBits <<= 1;
                topBits++;
            }

            netMaskBits = 0;
            for (int b = 0; b < topBits; b++)
            {
                netMaskBits = (netMaskBits << 1) | 1;
            }

            // Aligns the ones at the top. The int cast keeps the low 32 bits, so a full mask
            // returns as -1 and an empty mask as 0.
            netMaskBits <<= (32 - topBits);

            return (int)netMaskBits;
        }

        /// <summary>
        /// To the int.
        /// </summary>
        /// <param name="AddrList">The addr list.</param>
        /// <returns></returns>
        protected static int ToInt(string[] AddrList)
        {
            // Parts are octets, most significant first, each masked to 8 bits. For example,
            // {"192","168","1","10"} gives 0xC0A8010A, which is negative as an int. Fewer than
            // four parts throws IndexOutOfRangeException.
            return (
                ((int.Parse(AddrList[3])) & 0xFF)
                + ((int.Parse(AddrList[2]) << 8) & 0xFF00)
                + ((int.Parse(AddrList[1]) << 16) & 0xFF0000)
                + ((int.Parse(AddrList[0]) << 24) & unchecked((int)0xFF000000))
            );
        }

    }
}
