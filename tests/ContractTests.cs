using System.Collections;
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
			Hashtable v1 = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 7, ReadCommunity = "public" }.ConvertToHashtable();
			Assert.Equal(SnmpWrapper.ProtocolVersion.Version1, v1["snmp-version"]);
			Assert.Equal("public", v1["snmp-readcomm"]);
			Assert.False(v1.ContainsKey("snmp-v3-usr"));

			Hashtable v3 = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 3, SecurityLevel = 2, Hash = "MD5", Encryption = "AES", UserName = "admin" }.ConvertToHashtable();
			Assert.Equal(SnmpWrapper.ProtocolVersion.Version3, v3["snmp-version"]);
			Assert.Equal(SnmpWrapper.SecLevel.AuthPriv, v3["snmp-v3-level"]);
			Assert.Equal(SnmpWrapper.AuthProtocol.Md5, v3["snmp-v3-hash"]);
			Assert.Equal(SnmpWrapper.PrivProtocol.Aes, v3["snmp-v3-encryption"]);
			Assert.False(v3.ContainsKey("snmp-readcomm"));
		}

		[Fact]
		public void ResolvesAHostNameToAnAddress()
		{
			var info = new CommunicationInfo { IPAddress = "localhost", SnmpTarget = new SnmpTarget() };

			Assert.True(IPAddress.IsLoopback(IPAddress.Parse(info.IPAddress)));
			Assert.Equal(info.IPAddress, info.SnmpTarget.HostAddress);
		}
	}
}
