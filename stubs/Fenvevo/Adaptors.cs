// Stand-in for the Fenvevo adaptors (the device maker's): what a controller needs to reach a device
// by SNMP, SOAP, TCP, FTP and its login, and the TCP adaptor, which really writes to the port given.
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using Fenvevo.Core.Adaptors.Ftp;
using Fenvevo.Core.Adaptors.Login;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Core.Adaptors.Soap;
using Fenvevo.Core.Adaptors.Tcp;

namespace Fenvevo.Core.Adaptors
{
	public class AdaptorFactory
	{
		public static AdaptorFactory Instance { get; } = new AdaptorFactory();

		public Interfaces.ITcpAdaptor GetTcpAdaptor() => new TcpAdaptor();
	}

	public class AdaptorParams
	{
		public AdaptorParams(string address)
		{
			Address = address;
			AdaptorSnmpParams = new SnmpParams(new Hashtable { { "address", address } });
		}

		/// <summary>From the SNMP key table; its "address" is the device's.</summary>
		public AdaptorParams(Hashtable snmpParams)
		{
			Address = (string)snmpParams["address"];
			AdaptorSnmpParams = new SnmpParams(snmpParams);
		}

		public string Address { get; set; }
		public SnmpParams AdaptorSnmpParams { get; set; }
		public SoapParams AdaptorSoapParams { get; set; }
		public TcpParams AdaptorTcpParams { get; set; }
		public FtpParams AdaptorFtpParams { get; set; }
		public LoginParams AdaptorLoginParams { get; set; }

		public Hashtable ToHashtable()
		{
			var table = new Hashtable(AdaptorSnmpParams ?? new Hashtable());
			table["address"] = Address;
			return table;
		}
	}
}

namespace Fenvevo.Core.Adaptors.Snmp
{
	/// <summary>The SNMP key table ("address", "snmp-version", "snmp-readcomm", ...).</summary>
	public class SnmpParams : Hashtable
	{
		public enum AuthProtocol { MD5, SHA }

		public enum PrivProtocol { DES, AES }

		public SnmpParams(Hashtable properties) : base(properties)
		{
		}
	}
}

namespace Fenvevo.Core.Adaptors.Soap
{
	public class SoapParams
	{
		public enum FeatureList { USBDevice, AddressBook, Authenticate, DeviceCondition, DeviceConfiguration, DeviceInfo, DeviceJob, Print }

		readonly Dictionary<FeatureList, string> requestVersions = new Dictionary<FeatureList, string>();

		public SoapParams(string address)
		{
			Address = address;
		}

		public SoapParams(string address, bool isUseSoap, bool useSsl, int port, int timeout, string login, string password, string version, string systemFirmware)
		{
			Address = address;
			IsUseSoap = isUseSoap;
			UseSsl = useSsl;
			Port = port;
			Timeout = timeout;
			Login = login;
			Password = password;
			Version = version;
			SystemFirmware = systemFirmware;
		}

		public string Address { get; }
		public bool IsUseSoap { get; }
		public bool UseSsl { get; }
		public int Port { get; }
		public int Timeout { get; }
		public string Login { get; }
		public string Password { get; }
		public string Version { get; }
		public string SystemFirmware { get; }
		public string SerialNumber { get; set; }
		/// <summary>The device's system firmware version, such as "2.2.0.0015".</summary>
		public string VersionSystem { get; set; }

		/// <summary>True when VersionSystem is at least the minimum, compared number by number.</summary>
		public bool CheckSystemVersion(string minimumVersion)
		{
			string[] actual = VersionSystem.Split('.');
			string[] minimum = minimumVersion.Split('.');
			for (int i = 0; i < minimum.Length; i++)
			{
				long have = i < actual.Length ? long.Parse(actual[i]) : 0;
				long need = long.Parse(minimum[i]);
				if (have != need)
					return have > need;
			}
			return true;
		}

		public void SetRequestVersion(FeatureList feature, string version)
		{
			requestVersions[feature] = version;
		}

		public string GetRequestVersion(FeatureList feature)
		{
			string version;
			return requestVersions.TryGetValue(feature, out version) ? version : Version;
		}
	}
}

namespace Fenvevo.Core.Adaptors.Tcp
{
	public class TcpParams
	{
		public TcpParams(string address)
		{
			Address = address;
			Timeout = 30000;
		}

		public TcpParams(string address, int port) : this(address)
		{
			Port = port;
		}

		public string Address { get; set; }
		public int Port { get; set; }
		/// <summary>Milliseconds.</summary>
		public int Timeout { get; set; }
	}

	/// <summary>Writes raw bytes to a device port over a real TCP connection.</summary>
	public class TcpAdaptor : Interfaces.ITcpAdaptor
	{
		TcpClient client;

		public void Connect(TcpParams tcpParams)
		{
			Disconnect();
			client = new TcpClient();
			client.Connect(tcpParams.Address, tcpParams.Port);
		}

		/// <summary>Status 1 when not connected (connect first), 0 once all bytes are sent.</summary>
		public Interfaces.AdaptorResult Write(byte[] data)
		{
			if (client == null || !client.Connected)
				return new Interfaces.AdaptorResult { ErrorStatus = 1 };
			client.GetStream().Write(data, 0, data.Length);
			client.GetStream().Flush();
			return new Interfaces.AdaptorResult { ErrorStatus = 0 };
		}

		public void Disconnect()
		{
			client?.Close();
			client = null;
		}
	}
}

namespace Fenvevo.Core.Adaptors.Interfaces
{
	public class AdaptorResult
	{
		public int ErrorStatus { get; set; }
	}

	public interface ITcpAdaptor
	{
		void Connect(TcpParams tcpParams);
		AdaptorResult Write(byte[] data);
		void Disconnect();
	}
}

namespace Fenvevo.Core.Adaptors.Ftp
{
	public class FtpParams
	{
		public FtpParams(string address)
		{
			Address = address;
			Port = 21;
			Timeout = 30000;
		}

		public string Address { get; set; }
		public int Port { get; set; }
		/// <summary>Milliseconds.</summary>
		public int Timeout { get; set; }
		public string User { get; set; }
		public string Pass { get; set; }
	}
}

namespace Fenvevo.Core.Adaptors.Login
{
	/// <summary>The credentials a controller logs in to the device with.</summary>
	public class LoginParams
	{
		public LoginParams(string user, string password, string commandCenterPassword)
		{
			User = user;
			Password = password;
			CommandCenterPassword = commandCenterPassword;
		}

		public string User { get; set; }
		public string Password { get; set; }
		public string CommandCenterPassword { get; set; }
	}
}
