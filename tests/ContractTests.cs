/*
 * Checks data contracts without any service running. It covers how SnmpParams and
 * SnmpDiscoveryInfo turn into the SNMP adaptor's keys, and how CommunicationInfo handles its
 * address, a missing SnmpTarget, and serialization.
 */
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Net;
using Fenvevo.Core.Adaptors.Snmp;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class ContractTests
	{
		[Fact]
		public void ConvertsSnmpParamsToTheAdaptorsKeys()
		{
			// Version 7 is no SNMP version and is expected to map to Version1. The v1 table
			// carries the communities but no v3 keys.
			Hashtable v1 = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 7, ReadCommunity = "public" }.ConvertToHashtable();
			Assert.Equal(SnmpWrapper.ProtocolVersion.Version1, v1["snmp-version"]);
			Assert.Equal("public", v1["snmp-readcomm"]);
			Assert.False(v1.ContainsKey("snmp-v3-usr"));

			// SecurityLevel 2 maps to AuthPriv and the names "MD5" and "AES" to their enum values.
			// A v3 table leaves the community keys out.
			Hashtable v3 = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 3, SecurityLevel = 2, Hash = "MD5", Encryption = "AES", UserName = "admin" }.ConvertToHashtable();
			Assert.Equal(SnmpWrapper.ProtocolVersion.Version3, v3["snmp-version"]);
			Assert.Equal(SnmpWrapper.SecLevel.AuthPriv, v3["snmp-v3-level"]);
			Assert.Equal(SnmpWrapper.AuthProtocol.Md5, v3["snmp-v3-hash"]);
			Assert.Equal(SnmpWrapper.PrivProtocol.Aes, v3["snmp-v3-encryption"]);
			Assert.False(v3.ContainsKey("snmp-readcomm"));

			// SNMPv2 goes with the community strings, as SNMPv1.
			Hashtable v2 = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 2, ReadCommunity = "public" }.ConvertToHashtable();
			Assert.Equal(SnmpWrapper.ProtocolVersion.Version1, v2["snmp-version"]);
			Assert.Equal("public", v2["snmp-readcomm"]);
			// The hashtable uses the alternate enum spellings, which share their values with
			// Version1 and the others. Discovery attributes are keyed with an "snmp-discovery:"
			// prefix.
			var discovery = new SnmpDiscoveryInfo(new Hashtable
			{
				{ "snmp-version", SnmpWrapper.ProtocolVersion.SNMPV1 }, { "snmp-v3-level", SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV },
				{ "snmp-v3-hash", SnmpWrapper.AuthProtocol.NO_AUTH_MD5 }, { "snmp-v3-encryption", SnmpWrapper.PrivProtocol.PRIV_NO_DES56129 },
			}) { SnmpVersion = 2, ReadCommunity = "public" };
			Assert.Equal("public", discovery.ConvertToDiscoveryAttributes()["snmp-discovery:snmp-readcomm"]);
		}

		[Fact]
		public void ResolvesAHostNameToAnAddress()
		{
			// The address is set before the target, yet the asserts expect the host name resolved
			// to a loopback address and that address given to the target as well.
			var info = new CommunicationInfo { IPAddress = "localhost", SnmpTarget = new SnmpTarget() };

			Assert.True(IPAddress.IsLoopback(IPAddress.Parse(info.IPAddress)));
			Assert.Equal(info.IPAddress, info.SnmpTarget.HostAddress);
		}

		[Fact]
		public void DescribesADeviceGivenWithoutAddressOrSnmpTarget()
		{
			// Only login parameters are given. The address stays null, ToString prints the missing
			// target, and DataContractSerializer still writes the object.
			var info = new CommunicationInfo { LoginParams = new LoginParams { Login = "Admin" } };

			Assert.Null(info.IPAddress);
			Assert.Contains("SnmpTarget: null", info.ToString());
			var serialized = new MemoryStream();
			new DataContractSerializer(typeof(CommunicationInfo)).WriteObject(serialized, info);
			Assert.True(serialized.Length > 0);
		}
	}
}
