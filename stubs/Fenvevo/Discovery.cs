// Stand-in for the Fenvevo SNMP discovery and trap server (the device maker's). Discovery sends
// no SNMP: it walks the stand-in devices (Devices.cs) whose addresses lie in the range it is given
// and raises "NEW_DEVICE_DEVENT" for each. The trap server really listens on UDP and hands the
// sender of each SNMP v1 or v2c trap of its community to its listener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Fenvevo.Core.Services.Messaging;
using Fenvevo.Device.Services.SnmpDiscovery.Api;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Services.SnmpDiscovery.Api
{
	/// <summary>What discovery tells of one device.</summary>
	public class SnmpDiscoveryData
	{
		public string BaseModelName { get; set; }
		public string BrandName { get; set; }
		public string MacAddress { get; set; }
		public string ModelName { get; set; }
		public string MOID { get; set; }
		public string SerialNumber { get; set; }
		public string MOType { get; set; }
		public string MOName { get; set; }
		/// <summary>How to reach the device by SNMP, keyed as SnmpDiscoveryInfo reads it.</summary>
		public Hashtable TargetInfo { get; set; }
	}
}

namespace Fenvevo.Device.Services.SnmpDiscovery
{
	public partial class SnmpDiscovery
	{
		const string Prefix = "snmp-discovery:";
		public const string NEW_DEVICE_EVENT = "NEW_DEVICE_DEVENT";

		readonly HashSet<string> active = new HashSet<string>();

		/// <summary>
		/// Starts walking the range the attributes give ("range-start" / "range-end", else
		/// "network-address" / "netmask"); returns the network id the events carry. The stand-in
		/// devices sit on loopback, which no broadcast address reaches.
		/// </summary>
		public string StartNetworkDiscovery(Hashtable attributes)
		{
			string networkId = (string)attributes[Prefix + "network-id"] ?? Guid.NewGuid().ToString();
			byte[] first, last;
			if (attributes[Prefix + "range-start"] != null)
			{
				first = IPAddress.Parse((string)attributes[Prefix + "range-start"]).GetAddressBytes();
				last = IPAddress.Parse((string)attributes[Prefix + "range-end"]).GetAddressBytes();
			}
			else
			{
				byte[] network = IPAddress.Parse((string)attributes[Prefix + "network-address"]).GetAddressBytes();
				byte[] mask = IPAddress.Parse((string)attributes[Prefix + "netmask"]).GetAddressBytes();
				first = network.Select((b, i) => (byte)(b & mask[i])).ToArray();
				last = network.Select((b, i) => (byte)(b | ~mask[i])).ToArray();
			}
			var found = Devices.All.Where(d => InRange(IPAddress.Parse(d.Address).GetAddressBytes(), first, last)).ToList();

			lock (active)
				active.Add(networkId);
			new Thread(() =>
			{
				try
				{
					foreach (DeviceStandIn.Device device in found)
						EventManagerFactory.GetEventManager().RaiseEvent(this, NEW_DEVICE_EVENT, NewDeviceProperties(networkId, device, attributes));
				}
				finally
				{
					lock (active)
						active.Remove(networkId);
				}
			}) { IsBackground = true }.Start();
			return networkId;
		}

		static bool InRange(byte[] address, byte[] first, byte[] last)
		{
			return address.Length == first.Length && Compare(address, first) >= 0 && Compare(address, last) <= 0;
		}

		static int Compare(byte[] a, byte[] b)
		{
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return a[i].CompareTo(b[i]);
			return 0;
		}

		static Hashtable NewDeviceProperties(string networkId, DeviceStandIn.Device device, Hashtable attributes)
		{
			SnmpDiscoveryData data = Describe(device, attributes, Prefix);
			return new Hashtable
			{
				{ "network-id", networkId },
				{ "based-model-name", data.BaseModelName },
				{ "brand-name", data.BrandName },
				{ "mac-address", data.MacAddress },
				{ "model-name", data.ModelName },
				{ "device-id", data.MOID },
				{ "serial-number", data.SerialNumber },
				{ "mo-name", data.MOName },
				{ "target-info", data.TargetInfo },
			};
		}

		/// <summary>The device as discovery reports it; SNMP settings come from the keys under the prefix.</summary>
		static SnmpDiscoveryData Describe(DeviceStandIn.Device device, Hashtable attributes, string prefix)
		{
			var target = new Hashtable
			{
				{ "address", device.Address },
				{ "snmp-version", attributes[prefix + "snmp-version"] ?? Core.Adaptors.Snmp.SnmpWrapper.ProtocolVersion.SNMPV1 },
				{ "snmp-port", attributes[prefix + "snmp-port"] ?? 161 },
				{ "snmp-timeout", Convert.ToInt32(attributes[prefix + "snmp-timeout"] ?? 5) * 1000 },
				{ "snmp-retry", attributes[prefix + "snmp-retry"] ?? 1 },
				{ "snmp-readcomm", attributes[prefix + "snmp-readcomm"] },
				{ "snmp-writecomm", attributes[prefix + "snmp-writecomm"] },
				{ "snmp-v3-usr", attributes[prefix + "snmp-v3-usr"] },
				{ "snmp-v3-pwd", attributes[prefix + "snmp-v3-pwd"] },
				{ "snmp-v3-level", attributes[prefix + "snmp-v3-level"] ?? Core.Adaptors.Snmp.SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV },
				{ "snmp-v3-hash", attributes[prefix + "snmp-v3-hash"] ?? Core.Adaptors.Snmp.SnmpWrapper.AuthProtocol.NO_AUTH_MD5 },
				{ "snmp-v3-encryption", attributes[prefix + "snmp-v3-encryption"] ?? Core.Adaptors.Snmp.SnmpWrapper.PrivProtocol.PRIV_NO_DES56129 },
			};
			lock (device)
				return new SnmpDiscoveryData
				{
					BaseModelName = device.Model.Name,
					BrandName = "JALROVIK",
					MacAddress = device.Mac,
					ModelName = device.Model.Name,
					MOID = device.Moid,
					SerialNumber = device.Serial,
					MOType = "DEVICE",
					MOName = device.HostName,
					TargetInfo = target,
				};
		}

		public void StopNetworkDiscovery(string networkId)
		{
			lock (active)
				active.Remove(networkId);
		}

		public bool IsDiscoveryActive(string networkId)
		{
			lock (active)
				return active.Contains(networkId);
		}

		/// <summary>The device at the table's "address"; null when nothing answers there.</summary>
		public static SnmpDiscoveryData IdentifyDevice(Hashtable adaptorParams)
		{
			DeviceStandIn.Device device = Devices.Find((string)adaptorParams["address"]);
			return device == null ? null : Describe(device, adaptorParams, string.Empty);
		}

		/// <summary>The broadcast address of each IPv4 network this machine is on.</summary>
		public static List<IPAddress> ObtainBroadCastAddresses()
		{
			var result = new List<IPAddress>();
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
					continue;
				foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
				{
					if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null)
						continue;
					byte[] address = unicast.Address.GetAddressBytes();
					byte[] mask = unicast.IPv4Mask.GetAddressBytes();
					result.Add(new IPAddress(address.Select((b, i) => (byte)(b | ~mask[i])).ToArray()));
				}
			}
			return result;
		}
	}
}

namespace Fenvevo.Core.Adaptors.Dns
{
	public static class Dns
	{
		/// <summary>The IPv6 addresses of a host name or literal address.</summary>
		public static string[] ResolveIPv6(string address)
		{
			return System.Net.Dns.GetHostAddresses(address)
				.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6)
				.Select(a => a.ToString()).ToArray();
		}
	}
}

namespace Fenvevo.Core.Adaptors.Snmp
{
	public partial class SnmpWrapper
	{
		/// <summary>Receives what a trap server hears.</summary>
		public interface Listener
		{
			void OnAsyncResponse(Response data);
			void OnClose(int requestId);
		}

		/// <summary>One trap heard: its sender.</summary>
		public class Response
		{
			public IPAddress RemoteAddress { get; set; }
		}

		/// <summary>Listens for SNMP v1 and v2c traps of its community on "udp:PORT" (IPv4) or "udp6:PORT" (IPv6).</summary>
		public class SnmpTrapServer
		{
			Socket client;

			public bool Listening => client != null;

			public bool Listen(Listener listener, string address, string community)
			{
				string[] parts = address.Split(':');
				bool v6 = parts[0] == "udp6";
				var socket = new Socket(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				if (v6)
					socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
				socket.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, int.Parse(parts[1])));
				client = socket;
				new Thread(() =>
				{
					var datagram = new byte[65536];
					try
					{
						while (true)
						{
							EndPoint sender = new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
							int length = socket.ReceiveFrom(datagram, ref sender);
							if (IsTrap(datagram, length, community))
								listener.OnAsyncResponse(new Response { RemoteAddress = ((IPEndPoint)sender).Address });
						}
					}
					catch (Exception)
					{
						// The socket was closed.
					}
					listener.OnClose(0);
				}) { IsBackground = true }.Start();
				return true;
			}

			/// <summary>
			/// True for a BER sequence of the version, the community and the trap PDU: version 0
			/// (v1) with a Trap-PDU (0xA4), or version 1 (v2c) with an SNMPv2-Trap-PDU (0xA7).
			/// </summary>
			static bool IsTrap(byte[] data, int length, string community)
			{
				int position = 0, end = length;
				if (!ReadHeader(data, ref position, ref end, 0x30))
					return false;
				int field = end;
				if (!ReadHeader(data, ref position, ref field, 0x02) || field - position != 1 || data[position] > 1)
					return false;
				byte pduTag = data[position] == 0 ? (byte)0xA4 : (byte)0xA7;
				position = field;
				field = end;
				if (!ReadHeader(data, ref position, ref field, 0x04) || System.Text.Encoding.ASCII.GetString(data, position, field - position) != community)
					return false;
				position = field;
				return ReadHeader(data, ref position, ref end, pduTag);
			}

			/// <summary>Reads a tag and its length at the position, within end; moves the position to the contents and end to their end.</summary>
			static bool ReadHeader(byte[] data, ref int position, ref int end, byte tag)
			{
				if (end - position < 2 || data[position++] != tag)
					return false;
				int length = data[position++];
				if (length >= 0x80)
				{
					// Long form: the low bits count the length bytes that follow.
					int count = length & 0x7F;
					if (count == 0 || count > 3 || end - position < count)
						return false;
					for (length = 0; count > 0; count--)
						length = (length << 8) | data[position++];
				}
				if (length > end - position)
					return false;
				end = position + length;
				return true;
			}

			public void Close()
			{
				Socket socket = client;
				client = null;
				socket?.Close();
			}
		}
	}
}
