/*
 * Computes IPv6 address ranges for a target given as a host or address plus a netmask, so callers
 * can step through the addresses in it. The constructor resolves the host, keeps the first result
 * and turns the mask into a prefix length. getNetMaskBytes expands that length into 16 mask bytes,
 * which GetFirstIP and GetLastIP apply to the address bytes. GetNextIP moves forward one address
 * at a time by a big-endian increment. Static helpers add an interface scope suffix on older
 * Windows and check whether any adapter has IPv6 enabled.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using Dns = Fenvevo.Core.Adaptors.Dns.Dns;
using log4net;

namespace NetAdmin.Agent.ServiceBase
{
	internal class Inet6Address : BaseInetAddress
	{
        /// <summary>
        /// Shared by all instances and by the static helpers, for debug output and caught
        /// exceptions.
        /// </summary>
        internal static ILog log = LogManager.GetLogger("agent.log");
		private string ip;
		private bool isSingleIp;
        private bool isFenvevoLocalNetwork;
		/// <summary>
		/// Prefix length taken from the mask; -1 means the mask was empty or gave no length, and
		/// the range methods then return the address unchanged.
		/// </summary>
		private int bitsNetMask = -1;

        /// <summary>
        /// The two dotted masks are matched as exact strings: all ones marks a single address and
        /// all zeros sets the local-network flag; both still go through getBitsNetMask.
        /// </summary>
        public Inet6Address(string address, string netMask)
		{
            // Only the first resolved address is used. If nothing resolves, ip stays null and
            // GetFirstIP, GetLastIP and GetNextIP return null.
            string[] adresses = Dns.ResolveIPv6(address);
            if (adresses.Length > 0)
            {
                ip = adresses[0];
            }
			if (!String.IsNullOrEmpty(netMask))
			{
				if (netMask.Equals("255.255.255.255"))
				{
					isSingleIp = true;
				}

                if (netMask.Equals("0.0.0.0"))
                {
                    isFenvevoLocalNetwork = true;
                }
                bitsNetMask = getBitsNetMask(netMask);
			}
		}

		public string Address
		{
			get { return ip; }
			set { ip = value; }
		}

		public override string GetFirstIP()
		{
            // Single-address and local-network targets have no range, so the address is returned
            // as given; so is an address that did not resolve.
            if (isSingleIp || isFenvevoLocalNetwork || ip == null)
            {
                return ip;
            }

			byte[] ipBytes = null;
			byte[] netMaskBytes = null;
			byte[] bytes = null;

            netMaskBytes = getNetMaskBytes();
			ipBytes = IPAddress.Parse(ip).GetAddressBytes();
            // bytes and ipBytes are the same array, so the loop below edits the parsed address in
            // place.
            bytes = ipBytes;

            if (netMaskBytes == null || ipBytes == null)
                return ip;

            for (int i = 0; i < netMaskBytes.Length; i++)
			{
				byte ipByte = ipBytes[i];

				// Where the mask byte has zero bits, those bits are cleared, e.g. address byte
				// 0x2B with mask byte 0xF8 gives 0x28; bytes past the prefix become 0.
				if (netMaskBytes[i] != 0)
				{
					bytes[i] = ipByte;
					byte mask = 1;

					for (int j = 0; j < 8 - 1; j++)
					{
                        if ((mask & netMaskBytes[i]) != mask)
                        {
                            bytes[i] &= (byte)~mask;//mark to zero
                        }
						mask <<= 1;
					}
				}
                else
                    bytes[i] = 0; // set all bytes to 0 after mask bits
			}
            // On Windows XP and earlier this may append a %scope suffix.
            return AddPrefixForXP(new IPAddress(bytes).ToString());
		}

		public override string GetLastIP()
		{
            if (isSingleIp || isFenvevoLocalNetwork || ip == null)
            {
                return ip;
            }

			byte[] ipBytes = null;
			byte[] netMaskBytes = null;
			byte[] bytes = null;

            netMaskBytes = getNetMaskBytes();
			ipBytes = IPAddress.Parse(ip).GetAddressBytes();
            bytes = ipBytes;

            if (netMaskBytes == null || ipBytes == null)
                return ip;

            for (int i = 0; i < netMaskBytes.Length; i++)
            {
                byte ipByte = ipBytes[i];

                // The mirror of GetFirstIP: bits the mask leaves open are set rather than cleared,
                // e.g. 0x2B with mask 0xF8 gives 0x2F, and bytes past the prefix become 255.
                if (netMaskBytes[i] != 0)
                {
                    bytes[i] = ipByte;
                    byte mask = 1;

                    for (int j = 0; j < 8 - 1; j++)
                    {
                        if ((mask & netMaskBytes[i]) != mask)
                            bytes[i] |= mask;
                        mask <<= 1;
                    }
                }
                else
                    bytes[i] = 255; // set all bytes to 255 after mask bits
            }

            return AddPrefixForXP(new IPAddress(bytes).ToString());
        }

        public override string GetBroadcastAddress()
        {
            // Returns null when there is no prefix length (unless the local-network flag is set)
            // or when the target is a single address; otherwise it returns the stored address
            // itself.
            if ((bitsNetMask == -1 && isFenvevoLocalNetwork == false) || isSingleIp)
                return null;
            return ip;
            
        }

        /// <summary>
        /// The result is always one past the stored address, never one past lastIP; lastIP only
        /// stops the walk by giving null when it equals the stored address.
        /// </summary>
        public override string GetNextIP(string lastIP)
        {
            if (ip != null)
            {
                IPAddress currentIp = IPAddress.Parse(ip);

				//return null in case of multicast address
				if (currentIp.IsIPv6Multicast)
					return null;

                byte[] currentIpBytes = currentIp.GetAddressBytes();

                if (lastIP == null)
                {
                    IncrementByteArray(currentIpBytes);

                    // Unlike the branch below, this result carries no scope id.
                    return new IPAddress(currentIpBytes).ToString();
                }

                byte[] lastIpBytes = IPAddress.Parse(lastIP).GetAddressBytes();

                if (ByteArraysAreEqual(currentIpBytes, lastIpBytes))
                    return null;

                IncrementByteArray(currentIpBytes);

                // The scope id of the stored address is copied so a link-local result still names
                // its interface.
                return new IPAddress(currentIpBytes) { ScopeId = currentIp.ScopeId }.ToString();
            }

            return null;
        }

        private static void IncrementByteArray(byte[] values)
		{
            IncrementByte(values, values.Length - 1);
		}

		private static void IncrementByte(byte[] values, int i)
		{
			if (0 > i || i >= values.Length)
				return;

			// Carries into the byte to the left when a byte wraps from 255 to 0, e.g. ...00:FF
			// becomes ...01:00; an all-255 array wraps to all zeros because the index check stops
			// at -1.
			if ((++values[i]) == 0)
				IncrementByte(values, i - 1);
		}

        private static bool ByteArraysAreEqual(byte[] data1, byte[] data2)
        {
            // Two nulls count as equal; one null, or arrays of different length, count as unequal.
            if (data1 == null && data2 == null) return true;

            if (data1 == null || data2 == null)
                return false;
            if (data1.Length != data2.Length)
                return false;

            for (int i = 0; i < data1.Length; i++)
            {
                if (data1[i] != data2[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the prefix length from a hex mask: colons are removed, each hex digit up to the
        /// last F counts 4 bits, and a following 8, C or E adds 1, 2 or 3. Example:
        /// FFFF:FFFF:FFFF:FFF8:: becomes FFFFFFFFFFFFFFF8, whose last F is at index 14, so (14+1)*4
        /// = 60, plus 1 for the 8 gives 61. A mask with no F gives -1.
        /// </summary>
        private static int getBitsNetMask(string netMask)
		{
			int result = -1;
			string maskDigits = netMask.Replace("[/]", "");
			maskDigits = maskDigits.Replace(":", "").ToUpper();

            int lastIndex = maskDigits.LastIndexOf("F");
            if (lastIndex > -1)
            {
                result = (lastIndex + 1) * 4;

                if (lastIndex + 1 < maskDigits.Length)
                {
                    string lastSign = maskDigits.Substring(lastIndex + 1, 1);

                    if (lastSign.Equals("8"))
                        result++;
                    else if (lastSign.Equals("C"))
                        result += 2;
                    else if (lastSign.Equals("E"))
                        result += 3;
                }
            }
			return result;
		}
        //Build the 16 netmask bytes from the prefix length; a mask that gave no prefix length gives
        //none, and the address is then taken as it is
        public byte[] getNetMaskBytes()
        {
            if (bitsNetMask == -1)
                return null;

            byte[] dest = new byte[]{255,255,255,255,255,255,255,255,255,255,255,255,255,255,255,255};
            int tmpNetMask;
            // Bytes before numFull stay 255. Example: a prefix of 61 gives numFull 7 and 128-61 =
            // 67 open bits, 67%8 = 3. In byte 7 the three lowest bits are cleared, giving 0xF8,
            // and bytes 8 to 15 become 0. A prefix of 128 skips the loop and keeps all 16 bytes at
            // 255.
            int numFull = bitsNetMask/8;


            for(int i = numFull; i < dest.Length;++i)
            {
                tmpNetMask = 128-bitsNetMask;
                byte mask = 1;

                if(i == numFull && tmpNetMask%8 != 0)
                {
                    for(int j=7; j >= 0; j--)
                    {
                        if(8-j<= tmpNetMask%8)
                            dest[i] &= (byte)~mask;//mark to zero

                        mask <<= 1;
                    }

                }
                else
                    dest[i] = 0; // set all bytes to 0 after mask bits
            }
            return dest;
        }

        public static string AddPrefixForXP(string address)
        {
            string result = address;

            try
            {
                // Major version 5 or lower covers Windows XP and earlier.
                if (System.Environment.OSVersion.Version.Major <= 5) // operating system equals XP or under
                {
                    long scopeId = -1;

                    foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPInterfaceProperties prop = adapter.GetIPProperties();

                        if (prop.GetIPv6Properties() != null)
                        {
                            foreach (UnicastIPAddressInformation netPropInfo in prop.UnicastAddresses)
                            {
                                try
                                {
                                    // IPAddress.ScopeId throws for IPv4 addresses, so those
                                    // entries are skipped and the first readable scope id ends
                                    // both loops.
                                    scopeId = netPropInfo.Address.ScopeId;
                                }
                                catch (Exception)
                                {
                                    continue;
                                }

                                if (scopeId != -1)
                                    break;
                            }
                        }

                        if (scopeId != -1)
                            break;
                    }

                    // If no interface gave a scope id, the address is returned without a suffix;
                    // any exception is logged and the address is also returned unchanged.
                    if (scopeId != -1)
                        result += "%" + scopeId.ToString();
                }

                log.Debug("Inet6Address: AddPrefixForXP: Result = " + result);
            }
            catch (Exception e)
            {
                log.Error("Inet6Address: AddPrefixForXP: Exception: ", e);
            }

            return result;
        }

        public static bool IsIPv6Supported()
        {
            bool result = false;

            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        IPInterfaceProperties prop = adapter.GetIPProperties();

                        // An adapter counts only when it both supports IPv6 and exposes IPv6
                        // properties.
                        result = adapter.Supports(NetworkInterfaceComponent.IPv6) && prop.GetIPv6Properties() != null;
                    }
                    catch (Exception e)
                    {
                        log.Error("Inet6Address: IsIPv6Supported: Exception: ", e);
                        // A failing adapter counts as unsupported and the scan goes on to the next
                        // one; the first adapter that qualifies ends the scan with true.
                        result = false;
                    }

                    if (result)
                        break;
                }
            }
            catch (Exception e)
            {
                result = false;
                log.Error("Inet6Address: IsIPv6Supported: Exception: ", e);
            }
            log.Debug("Inet6Address: IsIPv6Supported() :" + result.ToString());

            return result;
        }
	}
}
