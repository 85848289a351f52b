// Stand-in for the Fenvevo SNMP adaptor (the device maker's): the SNMP target and the wrapper's enums.
// Nothing here speaks SNMP; device requests go to the device stand-in (Devices.cs).
using System;
using System.Collections;
using System.Net;
using System.Runtime.Serialization;

namespace Fenvevo.Core.Adaptors.Snmp
{
	public partial class SnmpWrapper
	{
		/// <summary>The three spellings the callers use name the same versions.</summary>
		public enum ProtocolVersion { Unknown = 0, Version1 = 1, V1 = 1, SNMPV1 = 1, SNMPV2 = 2, Version3 = 3, V3 = 3, SNMPV3 = 3 }

		public enum SecLevel { NoAuthNoPriv = 0, NO_AUTH_NO_PRIV = 0, AuthNoPriv = 1, AUTH_NO_PRIV = 1, AuthPriv = 2, AUTH_PRIV = 2 }

		public enum AuthProtocol { NO_AUTH_MD5 = 0, Md5 = 1, AUTH_MD5 = 1, Sha = 2, AUTH_SHA = 2 }

		public enum PrivProtocol { PRIV_NO_DES56129 = 0, Des = 1, PRIV_DES56 = 1, Aes = 2, PRIV_AES128 = 2 }
	}

	/// <summary>Where and how to reach a device by SNMP.</summary>
	[DataContract]
	public class SnmpTarget
	{
		public SnmpTarget()
		{
			Port = 161;
			Timeout = 5000;
			Retry = 1;
			Protocol = SnmpWrapper.ProtocolVersion.V1;
			ReadCommunity = "public";
			WriteCommunity = "public";
		}

		/// <summary>Takes the keys of SnmpDiscoveryInfo.ConvertToHashtable.</summary>
		public SnmpTarget(Hashtable properties) : this()
		{
			if (properties["snmp-version"] != null) Protocol = (SnmpWrapper.ProtocolVersion)properties["snmp-version"];
			if (properties["address"] != null) SetAddress(properties["address"].ToString());
			if (properties["snmp-port"] != null) Port = Convert.ToInt32(properties["snmp-port"]);
			if (properties["snmp-timeout"] != null) Timeout = Convert.ToInt32(properties["snmp-timeout"]);
			if (properties["snmp-retry"] != null) Retry = Convert.ToInt32(properties["snmp-retry"]);
			ReadCommunity = (string)properties["snmp-readcomm"] ?? ReadCommunity;
			WriteCommunity = (string)properties["snmp-writecomm"] ?? WriteCommunity;
			User = (string)properties["snmp-v3-usr"];
			Password = (string)properties["snmp-v3-pwd"];
			if (properties["snmp-v3-level"] != null) Level = (SnmpWrapper.SecLevel)properties["snmp-v3-level"];
			if (properties["snmp-v3-hash"] != null) AuthProtocol = (SnmpWrapper.AuthProtocol)properties["snmp-v3-hash"];
			if (properties["snmp-v3-encryption"] != null) PrivProtocol = (SnmpWrapper.PrivProtocol)properties["snmp-v3-encryption"];
		}

		[DataMember] public string HostAddress { get; set; }
		[DataMember] public int Port { get; set; }
		[DataMember] public int Timeout { get; set; }
		[DataMember] public int Retry { get; set; }
		[DataMember] public SnmpWrapper.ProtocolVersion Protocol { get; set; }
		[DataMember] public string ReadCommunity { get; set; }
		[DataMember] public string WriteCommunity { get; set; }
		[DataMember] public string User { get; set; }
		[DataMember] public string Password { get; set; }
		[DataMember] public SnmpWrapper.SecLevel Level { get; set; }
		[DataMember] public SnmpWrapper.AuthProtocol AuthProtocol { get; set; }
		[DataMember] public SnmpWrapper.PrivProtocol PrivProtocol { get; set; }
		[DataMember] public string Domain { get; set; }
		[DataMember] public string Netmask { get; set; }
		[DataMember] public int ReceiveBufferSize { get; set; }

		public IPAddress InetAddress => HostAddress == null ? null : IPAddress.Parse(HostAddress);

		/// <summary>The SNMP key table, as SnmpParams.ConvertToHashtable gives it.</summary>
		public Hashtable ToHashtable()
		{
			return new Hashtable
			{
				{ "address", HostAddress }, { "snmp-version", Protocol }, { "snmp-port", Port }, { "snmp-timeout", Timeout },
				{ "snmp-retry", Retry }, { "snmp-readcomm", ReadCommunity }, { "snmp-writecomm", WriteCommunity },
				{ "snmp-v3-usr", User }, { "snmp-v3-pwd", Password }, { "snmp-v3-level", Level },
				{ "snmp-v3-hash", AuthProtocol }, { "snmp-v3-encryption", PrivProtocol },
			};
		}

		public void SetAddress(string address)
		{
			HostAddress = address;
		}
	}
}
