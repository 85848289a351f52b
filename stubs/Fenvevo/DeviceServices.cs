// Stand-in for the Fenvevo device services (the device maker's): the connection cache, the
// device-info cache and the MOID lookup, small and in memory. The MOID comes from the device stand-in.
using System;
using System.Collections;
using System.Collections.Generic;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Ftp;
using Fenvevo.Core.Adaptors.Login;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Core.Adaptors.Tcp;
using Fenvevo.DeviceStandIn;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;

namespace Fenvevo.Device.Services.DeviceConnection.ValueObjects
{
	public class ConnectionLoginInfo
	{
		public enum AuthenticateModeValues { NetworkLocal, NetworkRemote }

		public string UserAccessLogin { get; set; }
		public string UserAccessPassword { get; set; }
		public AuthenticateModeValues AuthenticateMode { get; set; }
	}

	public class ConnectionSettings
	{
		public string CommandCenterPassword { get; set; }
		public bool IsUseSnmpV3 { get; set; }
		public string ReadCommunity { get; set; }
		public string WriteCommunity { get; set; }
		public int SnmpRetries { get; set; }
		public int SnmpTimeout { get; set; }
		public bool V3Authentication { get; set; }
		public SnmpParams.AuthProtocol V3AuthenticationMethod { get; set; }
		public bool V3Encryption { get; set; }
		public SnmpParams.PrivProtocol V3EncryptionType { get; set; }
		public string V3Username { get; set; }
		public string V3Password { get; set; }
		public int TcpIpPort { get; set; }
	}

	public class ConnectionWsdlInfo
	{
		public bool UseSSL { get; set; }
	}

	/// <summary>How to reach one device.</summary>
	public class ConnectionInfo
	{
		public string IpAddress { get; set; }
		public string ModelName { get; set; }
		public string NicFirmware { get; set; }
		public string DeviceId { get; set; }
		public string HostName { get; set; }
		public bool EnableNetwork { get; set; }
		public ConnectionLoginInfo Login { get; } = new ConnectionLoginInfo();
		public ConnectionSettings Settings { get; } = new ConnectionSettings();
		public ConnectionWsdlInfo Wsdl { get; } = new ConnectionWsdlInfo();

		public SnmpParams getSnmpParams()
		{
			return new SnmpParams(new Hashtable
			{
				{ "address", IpAddress },
				{ "snmp-version", Settings.IsUseSnmpV3 ? SnmpWrapper.ProtocolVersion.V3 : SnmpWrapper.ProtocolVersion.V1 },
				{ "snmp-readcomm", Settings.ReadCommunity },
				{ "snmp-writecomm", Settings.WriteCommunity },
				{ "snmp-retry", Settings.SnmpRetries },
				{ "snmp-timeout", Settings.SnmpTimeout },
				{ "snmp-v3-usr", Settings.V3Username },
				{ "snmp-v3-pwd", Settings.V3Password },
				{ "snmp-v3-level", Settings.V3Encryption ? SnmpWrapper.SecLevel.AUTH_PRIV : Settings.V3Authentication ? SnmpWrapper.SecLevel.AUTH_NO_PRIV : SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV },
				{ "snmp-v3-hash", Settings.V3AuthenticationMethod == SnmpParams.AuthProtocol.MD5 ? SnmpWrapper.AuthProtocol.AUTH_MD5 : SnmpWrapper.AuthProtocol.AUTH_SHA },
				{ "snmp-v3-encryption", Settings.V3EncryptionType == SnmpParams.PrivProtocol.AES ? SnmpWrapper.PrivProtocol.PRIV_AES128 : SnmpWrapper.PrivProtocol.PRIV_DES56 },
			});
		}

		public LoginParams getLoginParams() => new LoginParams(Login.UserAccessLogin, Login.UserAccessPassword, Settings.CommandCenterPassword);

		public TcpParams getTcpParams() => new TcpParams(IpAddress, Settings.TcpIpPort);

		public FtpParams getFtpParams() => new FtpParams(IpAddress) { User = Login.UserAccessLogin, Pass = Login.UserAccessPassword };

		public AdaptorParams GetAdaptorParams()
		{
			return new AdaptorParams(IpAddress)
			{
				AdaptorSnmpParams = getSnmpParams(),
				AdaptorLoginParams = getLoginParams(),
				AdaptorTcpParams = getTcpParams(),
				AdaptorFtpParams = getFtpParams(),
			};
		}

		public override string ToString() => IpAddress + " " + ModelName + " " + DeviceId;
	}
}

namespace Fenvevo.Device.Services.DeviceConnection
{
	public class ConnectException : Exception
	{
		public ConnectException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}

	/// <summary>The connection cache, by IP address.</summary>
	public class DeviceConnection
	{
		public static readonly log4net.ILog logger = log4net.LogManager.GetLogger("fenvevo.log");

		readonly Dictionary<string, ConnectionInfo> connections = new Dictionary<string, ConnectionInfo>();

		public static DeviceConnection Instance { get; } = new DeviceConnection();

		public ConnectionInfo GetDefautConnection()
		{
			var info = new ConnectionInfo();
			info.Settings.ReadCommunity = "public";
			info.Settings.WriteCommunity = "public";
			info.Settings.SnmpTimeout = 5;
			info.Settings.SnmpRetries = 1;
			info.Settings.TcpIpPort = 9100;
			return info;
		}

		/// <summary>The cached connection of the device with this id, or null.</summary>
		public ConnectionInfo GetPrimaryConnection(string deviceId)
		{
			lock (connections)
				foreach (ConnectionInfo info in connections.Values)
					if (info.DeviceId == deviceId)
						return info;
			return null;
		}

		public void UpdateConnection(ConnectionInfo info)
		{
			lock (connections)
				connections[info.IpAddress] = info;
		}
	}
}

namespace Fenvevo.Device.Data.DeviceInfoData
{
	/// <summary>One device's cached information, by column name.</summary>
	public class ObjectEntry
	{
		public ObjectEntry(string id)
		{
			Id = id;
		}

		public string Id { get; }
		public Hashtable Properties { get; } = new Hashtable();
	}

	/// <summary>The device-info cache, by device id.</summary>
	public static class DeviceInfoMemoryDB
	{
		static readonly Dictionary<string, ObjectEntry> entries = new Dictionary<string, ObjectEntry>();

		public static void InsertUpdateDeviceInfoEntry(ObjectEntry entry)
		{
			lock (entries)
				entries[entry.Id ?? string.Empty] = entry;
		}

		/// <summary>One column of a cached device, or null.</summary>
		public static object GetPropertyByColumnName(string id, string column)
		{
			ObjectEntry entry = GetDeviceInfoEntry(id);
			return entry == null ? null : entry.Properties[column];
		}

		public static string GetCorrectModelName(string id) => (string)GetPropertyByColumnName(id, "MODEL_NAME");

		public static ObjectEntry GetDeviceInfoEntry(string id)
		{
			ObjectEntry entry;
			lock (entries)
				return entries.TryGetValue(id ?? string.Empty, out entry) ? entry : null;
		}
	}
}

namespace Fenvevo.Device.Services.SnmpDiscovery
{
	public partial class SnmpDiscovery
	{
		/// <summary>The MOID of the device at the table's "address", or null when nothing answers there.</summary>
		public static string GetMoidByAddress(Hashtable snmpParams)
		{
			Fenvevo.DeviceStandIn.Device device = Devices.Find((string)snmpParams["address"]);
			return device == null ? null : device.Moid;
		}
	}
}
