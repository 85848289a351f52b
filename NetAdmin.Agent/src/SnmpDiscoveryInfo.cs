/*
 * Carries SNMP discovery settings across the service boundary as a data contract and converts
 * between SnmpWrapper enum values in a Hashtable and plain ints and strings. The constructor reads
 * an unprefixed parameter table, keeping defaults for absent optional keys and mapping the
 * version, security level, hash and encryption enums to ints and the strings "MD5"/"SHA" and
 * "AES"/"DES". ConvertToDiscoveryAttributes and ConvertToHashtable map these back, the first with
 * keys prefixed by DISCOVERY, the second with the unprefixed keys the constructor reads; both
 * first normalize the stored version to 1 or 3 and divide the timeout by 1000.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using Fenvevo.Core.Adaptors.Snmp;

namespace NetAdmin.Agent
{
	[DataContract]
	public class SnmpDiscoveryInfo
	{
		/// <summary>
		/// Prefix for every key ConvertToDiscoveryAttributes writes, so the network id goes under
		/// "snmp-discovery:network-id".
		/// </summary>
		public const string DISCOVERY = "snmp-discovery:";
		private const string NETWORK_ID = "network-id";  // DataType = System.String
		private const string NETMASK = "netmask";  // DataType = System.String
		private const string SNMP_READ_COMMUNITY = "snmp-readcomm";  // DataType = System.String
		private const string SNMP_WRITE_COMMUNITY = "snmp-writecomm";  // DataType = System.String
		private const string SNMP_PORT = "snmp-port";  // DataType = System.Int32
		private const string SNMP_TIMEOUT = "snmp-timeout";  // DataType = System.Int32
		private const string SNMP_RETRIES = "snmp-retry";  // DataType = System.Int32
		private const string SNMP_BUFFER_SIZE = "receive-buffer-size";
		private const string SNMP_ADDRESS = "address";
		/// <summary>
		/// Key ConvertToDiscoveryAttributes uses for the address; the constructor and
		/// ConvertToHashtable use SNMP_ADDRESS instead.
		/// </summary>
		public const string NETWORK_ADDRESS = "network-address";
		private const string SNMP_VERSION = "snmp-version";
		private const string SNMP_V3_LEVEL = "snmp-v3-level";
		private const string SNMP_V3_ENCRYPTION = "snmp-v3-encryption";
		private const string SNMP_V3_HASH = "snmp-v3-hash";
		private const string SNMP_V3_USER = "snmp-v3-usr";
		private const string SNMP_V3_PASSWORD = "snmp-v3-pwd";
		/// <summary>
		/// The range keys are read unprefixed by the constructor and written only by
		/// ConvertToDiscoveryAttributes, with the DISCOVERY prefix.
		/// </summary>
		public const string RANGE_START = "range-start";
		public const string RANGE_END = "range-end";

		private string _networkId;
		/// <summary>
		/// The constructor stores the int of SNMPV1 or SNMPV3 here; the convert methods keep 1 and
		/// 3 and turn any other value into 1.
		/// </summary>
		private int _snmpVersion;
		private string _address;
		private string _netmask;
		private string _readCommunity;
		private string _writeCommunity;
		private int _port;
		private int _timeout;
		private int _retry;
		/// <summary>
		/// Int form of SnmpWrapper.SecLevel; the convert methods turn any value other than
		/// AUTH_PRIV or AUTH_NO_PRIV into NO_AUTH_NO_PRIV.
		/// </summary>
		private int _securityLevel;
		private string _userName;
		private string _userPassword;
		/// <summary>
		/// The constructor stores "MD5" or "SHA"; the convert methods test only for "MD5" and treat
		/// any other value as SHA.
		/// </summary>
		private string _hash;
		/// <summary>
		/// The constructor stores "AES" or "DES"; the convert methods test only for "AES" and treat
		/// any other value as DES.
		/// </summary>
		private string _encryption;
		private string _rangeStart;
		private string _rangeEnd;

		/// <summary>
		/// Optional keys that are missing or null leave their field at its default (null or 0); a
		/// present value must already be of the cast type, such as an int port, or the cast throws.
		/// </summary>
		public SnmpDiscoveryInfo(Hashtable snmpParams)
		{
			object configParameter;
			configParameter = snmpParams[RANGE_START];
			if (configParameter != null)
			{
				_rangeStart = (string)configParameter;
			}
			configParameter = snmpParams[RANGE_END];
			if (configParameter != null)
			{
				_rangeEnd = (string)configParameter;
			}
			configParameter = snmpParams[NETWORK_ID];
			if (configParameter != null)
			{
				_networkId = (string)configParameter;
			}
			configParameter = snmpParams[SNMP_PORT];
			if (configParameter != null)
			{
				_port = (int)configParameter;
			}
			configParameter = snmpParams[SNMP_ADDRESS];
			if (configParameter != null)
			{
				_address = (string)configParameter;
			}
			configParameter = snmpParams[NETMASK];
			if (configParameter != null)
			{
				_netmask = (string)configParameter;
			}
			configParameter = snmpParams[SNMP_TIMEOUT];
			if (configParameter != null)
			{
				_timeout = (int)configParameter;
			}
			configParameter = snmpParams[SNMP_READ_COMMUNITY];
			if (configParameter != null)
			{
				_readCommunity = (string)configParameter;
			}
			configParameter = snmpParams[SNMP_WRITE_COMMUNITY];
			if (configParameter != null)
			{
				_writeCommunity = (string)configParameter;
			}
			configParameter = snmpParams[SNMP_RETRIES];
			if (configParameter != null)
			{
				_retry = (int)configParameter;
			}
			// Unknown, SNMPV1 and SNMPV2 all collapse to SNMPV1; every other version becomes
			// SNMPV3.
			SnmpWrapper.ProtocolVersion version = (SnmpWrapper.ProtocolVersion)snmpParams[SNMP_VERSION];
			if (version == SnmpWrapper.ProtocolVersion.Unknown || version == SnmpWrapper.ProtocolVersion.SNMPV1 ||
				version == SnmpWrapper.ProtocolVersion.SNMPV2)
			{
				_snmpVersion = (int)SnmpWrapper.ProtocolVersion.SNMPV1;
			}
			else
			{
				_snmpVersion = (int)SnmpWrapper.ProtocolVersion.SNMPV3;
			}

			SnmpWrapper.SecLevel level = (SnmpWrapper.SecLevel)snmpParams[SNMP_V3_LEVEL];
			if (level == SnmpWrapper.SecLevel.AUTH_PRIV)
			{
				_securityLevel = (int)SnmpWrapper.SecLevel.AUTH_PRIV;
			}
			else if (level == SnmpWrapper.SecLevel.AUTH_NO_PRIV)
			{
				_securityLevel = (int)SnmpWrapper.SecLevel.AUTH_NO_PRIV;
			}
			else
			{
				_securityLevel = (int)SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV;
			}
			// Only PRIV_AES128 is kept as "AES"; any other privacy protocol is stored as "DES".
			SnmpWrapper.PrivProtocol encryption = (SnmpWrapper.PrivProtocol)snmpParams[SNMP_V3_ENCRYPTION];
			if (encryption == SnmpWrapper.PrivProtocol.PRIV_AES128)
			{
				_encryption = "AES";
			}
			else
			{
				_encryption = "DES";
			}
			SnmpWrapper.AuthProtocol hash = (SnmpWrapper.AuthProtocol)snmpParams[SNMP_V3_HASH];
			if (hash == SnmpWrapper.AuthProtocol.AUTH_MD5)
			{
				_hash = "MD5";
			}
			else
			{
				_hash = "SHA";
			}
			// The v3 user and password are read whatever the version, so a v1 setup may still
			// carry them.
			configParameter = snmpParams[SNMP_V3_USER];
			if (configParameter != null)
			{
				_userName = (string)configParameter;
			}
			configParameter = snmpParams[SNMP_V3_PASSWORD];
			if (configParameter != null)
			{
				_userPassword = (string)configParameter;
			}
		}

		// Get/Set methods
		[DataMember]
		public string NetworkId
		{
			get { return _networkId; }
			set { _networkId = value; }
		}

		/// <summary>
		/// IsRequired members must be present when this contract is deserialized, or
		/// deserialization fails.
		/// </summary>
		[DataMember(IsRequired = true)]
		public int SnmpVersion
		{
			get { return _snmpVersion; }
			set { _snmpVersion = value; }
		}

		[DataMember(IsRequired = true)]
		public string Address
		{
			get { return _address; }
			set { _address = value; }
		}

		[DataMember(IsRequired = true)]
		public string Netmask
		{
			get { return _netmask; }
			set { _netmask = value; }
		}

		[DataMember]
		public string ReadCommunity
		{
			get { return _readCommunity; }
			set { _readCommunity = value; }
		}

		[DataMember]
		public string WriteCommunity
		{
			get { return _writeCommunity; }
			set { _writeCommunity = value; }
		}

		[DataMember(IsRequired = true)]
		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		[DataMember(IsRequired = true)]
		public int Timeout
		{
			get { return _timeout; }
			set { _timeout = value; }
		}

		[DataMember(IsRequired = true)]
		public int Retry
		{
			get { return _retry; }
			set { _retry = value; }
		}

		[DataMember]
		public int SecurityLevel
		{
			get { return _securityLevel; }
			set { _securityLevel = value; }
		}

		[DataMember]
		public string UserName
		{
			get { return _userName; }
			set { _userName = value; }
		}

		[DataMember]
		public string UserPassword
		{
			get { return _userPassword; }
			set { _userPassword = value; }
		}

		[DataMember]
		public string Hash
		{
			get { return _hash; }
			set { _hash = value; }
		}

		[DataMember]
		public string Encryption
		{
			get { return _encryption; }
			set { _encryption = value; }
		}

		[DataMember]
		public string RangeStart
		{
			get { return _rangeStart; }
			set { _rangeStart = value; }
		}

		[DataMember]
		public string RangeEnd
		{
			get { return _rangeEnd; }
			set { _rangeEnd = value; }
		}

		/// <summary>
		/// Builds the prefixed table for starting a discovery; it changes _snmpVersion in place, so
		/// SnmpVersion afterwards returns the normalized value.
		/// </summary>
		public Hashtable ConvertToDiscoveryAttributes()
		{
			Hashtable discoveryParams = new Hashtable();

			// If the snmp version has not been set correctly, we default it to SNMPv1... SNMPv2 goes as
			// SNMPv1 with the community strings, as the constructor reads it.
			if (_snmpVersion <= 0 || _snmpVersion == 2 || _snmpVersion > 3)
			{
				// For example 0, 2 and 4 all become 1, while 3 is kept.
				_snmpVersion = 1;
			}
			SnmpWrapper.ProtocolVersion convertedVersion = SnmpWrapper.ProtocolVersion.Unknown;
			if (_snmpVersion == 1)
			{
				convertedVersion = SnmpWrapper.ProtocolVersion.SNMPV1;
			}
			else
			{
				// Reached only for 3, since the step above leaves 1 or 3.
				convertedVersion = SnmpWrapper.ProtocolVersion.SNMPV3;
			}

			discoveryParams.Add(DISCOVERY + NETWORK_ID, _networkId);
			discoveryParams.Add(DISCOVERY + SNMP_VERSION, convertedVersion);
			discoveryParams.Add(DISCOVERY + NETWORK_ADDRESS, _address);
			discoveryParams.Add(DISCOVERY + NETMASK, _netmask);
			discoveryParams.Add(DISCOVERY + SNMP_PORT, _port);
			// Integer division: a stored timeout of 5000 is written as 5, and anything below 1000
			// as 0.
			discoveryParams.Add(DISCOVERY + SNMP_TIMEOUT, _timeout / 1000);
			discoveryParams.Add(DISCOVERY + SNMP_RETRIES, _retry);
			// Range entries are added only when set, so the table lacks these keys rather than
			// holding nulls.
			if (_rangeStart != null)
			{
				discoveryParams.Add(DISCOVERY + RANGE_START, _rangeStart);
			}
			if (_rangeEnd != null)
			{
				discoveryParams.Add(DISCOVERY + RANGE_END, _rangeEnd);
			}
			// Only the credentials of the chosen version are added: community strings for 1; user,
			// password, level, hash and encryption for 3.
			if (_snmpVersion == 1)
			{
				discoveryParams.Add(DISCOVERY + SNMP_READ_COMMUNITY, _readCommunity);
				discoveryParams.Add(DISCOVERY + SNMP_WRITE_COMMUNITY, _writeCommunity);
			}
			else if (_snmpVersion == 3)
			{
				discoveryParams.Add(DISCOVERY + SNMP_V3_USER, _userName);
				discoveryParams.Add(DISCOVERY + SNMP_V3_PASSWORD, _userPassword);

				SnmpWrapper.SecLevel level = default(SnmpWrapper.SecLevel);
				if (_securityLevel == (int)SnmpWrapper.SecLevel.AUTH_PRIV)
				{
					level = SnmpWrapper.SecLevel.AUTH_PRIV;
				}
				else if (_securityLevel == (int)SnmpWrapper.SecLevel.AUTH_NO_PRIV)
				{
					level = SnmpWrapper.SecLevel.AUTH_NO_PRIV;
				}
				else
				{
					level = SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV;
				}
				discoveryParams.Add(DISCOVERY + SNMP_V3_LEVEL, level);

				// These initial values are always replaced by the branches below, so they never
				// reach the table.
				SnmpWrapper.AuthProtocol hash = SnmpWrapper.AuthProtocol.NO_AUTH_MD5;
				if (_hash.Equals("MD5"))
				{
					hash = SnmpWrapper.AuthProtocol.AUTH_MD5;
				}
				else
				{
					hash = SnmpWrapper.AuthProtocol.AUTH_SHA;
				}
				discoveryParams.Add(DISCOVERY + SNMP_V3_HASH, hash);

				SnmpWrapper.PrivProtocol encryption = SnmpWrapper.PrivProtocol.PRIV_NO_DES56129;
				if (_encryption.Equals("AES"))
				{
					encryption = SnmpWrapper.PrivProtocol.PRIV_AES128;
				}
				else
				{
					encryption = SnmpWrapper.PrivProtocol.PRIV_DES56;
				}
				discoveryParams.Add(DISCOVERY + SNMP_V3_ENCRYPTION, encryption);
			}
			return discoveryParams;
		}

		/// <summary>
		/// Writes the same settings under the unprefixed keys the constructor reads, without
		/// network id, netmask or range entries; it also rewrites _snmpVersion and divides the
		/// timeout by 1000, so a 5000 timeout comes back as 5 if this table is passed to the
		/// constructor again.
		/// </summary>
		public Hashtable ConvertToHashtable()
		{
			Hashtable discoveryParams = new Hashtable();

			// If the snmp version has not been set correctly, we default it to SNMPv1... SNMPv2 goes as
			// SNMPv1 with the community strings, as the constructor reads it.
			if (_snmpVersion <= 0 || _snmpVersion == 2 || _snmpVersion > 3)
			{
				_snmpVersion = 1;
			}
			SnmpWrapper.ProtocolVersion convertedVersion = SnmpWrapper.ProtocolVersion.Unknown;
			if (_snmpVersion == 1)
			{
				convertedVersion = SnmpWrapper.ProtocolVersion.SNMPV1;
			}
			else
			{
				convertedVersion = SnmpWrapper.ProtocolVersion.SNMPV3;
			}
			discoveryParams.Add(SNMP_VERSION, convertedVersion);
			discoveryParams.Add(SNMP_ADDRESS, _address);
			discoveryParams.Add(SNMP_PORT, _port);
			discoveryParams.Add(SNMP_TIMEOUT, _timeout / 1000);
			discoveryParams.Add(SNMP_RETRIES, _retry);
			if (_snmpVersion == 1)
			{
				discoveryParams.Add(SNMP_READ_COMMUNITY, _readCommunity);
				discoveryParams.Add(SNMP_WRITE_COMMUNITY, _writeCommunity);
			}
			else if (_snmpVersion == 3)
			{
				discoveryParams.Add(SNMP_V3_USER, _userName);
				discoveryParams.Add(SNMP_V3_PASSWORD, _userPassword);
				SnmpWrapper.SecLevel level = default(SnmpWrapper.SecLevel);
				if (_securityLevel == (int)SnmpWrapper.SecLevel.AUTH_PRIV)
				{
					level = SnmpWrapper.SecLevel.AUTH_PRIV;
				}
				else if (_securityLevel == (int)SnmpWrapper.SecLevel.AUTH_NO_PRIV)
				{
					level = SnmpWrapper.SecLevel.AUTH_NO_PRIV;
				}
				else
				{
					level = SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV;
				}
				discoveryParams.Add(SNMP_V3_LEVEL, level);
				SnmpWrapper.AuthProtocol hash = SnmpWrapper.AuthProtocol.NO_AUTH_MD5;
				if (_hash.Equals("MD5"))
				{
					hash = SnmpWrapper.AuthProtocol.AUTH_MD5;
				}
				else
				{
					hash = SnmpWrapper.AuthProtocol.AUTH_SHA;
				}
				discoveryParams.Add(SNMP_V3_HASH, hash);
				SnmpWrapper.PrivProtocol encryption = SnmpWrapper.PrivProtocol.PRIV_NO_DES56129;
				// As in ConvertToDiscoveryAttributes, only "AES" gives PRIV_AES128; "DES" or any
				// other string gives PRIV_DES56.
				if (_encryption.Equals("AES"))
				{
					encryption = SnmpWrapper.PrivProtocol.PRIV_AES128;
				}
				else
				{
					encryption = SnmpWrapper.PrivProtocol.PRIV_DES56;
				}
				discoveryParams.Add(SNMP_V3_ENCRYPTION, encryption);
			}
			return discoveryParams;
		}
	}
}
