/*
 * Tests discovery over address ranges, identifying single devices, keeping SNMP v3 settings, and a
 * trap server that keeps only traps of its community. Discover starts a plain or advanced
 * discovery and waits until it is no longer active. It then collects once and checks that a second
 * collect gives null, so found data is handed over only once. Trap builds SNMP messages by hand
 * from BER elements. Send delivers them over UDP from chosen loopback source addresses, so the
 * server sees distinct senders.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Fenvevo.Core.Adaptors.Snmp;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class DiscoveryAndTrapTests
	{
		static SnmpDiscoveryInfo Range(string first, string last)
		{
			// The first address serves both as the address and as the range start; v3 entries are
			// filled in even for a v1 range.
			return new SnmpDiscoveryInfo(new Hashtable
			{
				{ "address", first }, { "netmask", "255.255.255.0" }, { "range-start", first }, { "range-end", last },
				{ "snmp-version", SnmpWrapper.ProtocolVersion.SNMPV1 }, { "snmp-readcomm", "public" }, { "snmp-writecomm", "public" },
				{ "snmp-port", 161 }, { "snmp-timeout", 5000 }, { "snmp-retry", 1 },
				{ "snmp-v3-level", SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV }, { "snmp-v3-hash", SnmpWrapper.AuthProtocol.AUTH_SHA },
				{ "snmp-v3-encryption", SnmpWrapper.PrivProtocol.PRIV_DES56 },
			});
		}

		/// <summary>Runs a discovery to its end, the advanced form when properties are given, and collects what it found.</summary>
		static DiscoveryData[] Discover(DeviceDiscoveryService service, SnmpDiscoveryInfo range, Property[] properties = null)
		{
			// Without properties the plain discovery runs; with them the advanced form also reads
			// those properties from each device found.
			string networkId = properties == null ? service.start_device_discovery(range) : service.start_device_discovery_Advanced(range, properties);
			Programs.WaitUntil(() => !service.is_discovery_active(networkId));
			Assert.False(service.is_discovery_active(networkId));
			// A null collection is treated as no devices, so an empty range gives an empty array.
			DiscoveryData[] found = service.collect_discovery_data(networkId) ?? new DiscoveryData[0];
			// Collecting again must give null, which shows the first collect consumed the data.
			Assert.Null(service.collect_discovery_data(networkId));
			return found;
		}

		[Fact]
		public void DiscoversTheDevicesInARange()
		{
			Programs.LoadAddIns();
			var service = new DeviceDiscoveryService();

			DiscoveryData[] found = Discover(service, Range("127.0.0.1", "127.0.0.10")).OrderBy(d => d.SerialNumber).ToArray();

			Assert.Equal(new[] { "AX10001", "AX10003", "BX20002" }, found.Select(d => d.SerialNumber));
			// After sorting, index 2 is the BX20002 device at 127.0.0.2.
			Assert.Equal("NA-1200 Printer", found[2].ModelName);
			Assert.Equal("00:17:C8:00:00:02", found[2].MacAddress);
			Assert.Equal("127.0.0.2", found[2].SnmpDiscoveryInfo.Address);

			DiscoveryData identified = service.identify_device(Programs.Device("127.0.0.2", null, null));
			Assert.Equal("MOID-NA1200-BX20002", identified.MoId);
			// An empty address yields null rather than an exception.
			Assert.Null(service.identify_device(Programs.Device("", null, null)));
		}

		[Fact]
		public void PollsEveryDeviceAnAdvancedDiscoveryFindsAndKeepsItsSnmpV3Settings()
		{
			Programs.LoadAddIns();
			var service = new DeviceDiscoveryService();
			// Two properties are polled, so each device's Properties should hold its serial and
			// then its 5020 value.
			Property[] properties = { new Property { Id = 5011 }, new Property { Id = 5020 } };

			// A device found as soon as the walk starts is polled too.
			for (int session = 0; session < 20; session++)
			{
				// Each pass runs a fresh advanced discovery on the same service instance.
				DiscoveryData[] found = Discover(service, Range("127.0.0.1", "127.0.0.3"), properties);
				Assert.Equal(3, found.Length);
				// The expected 5020 value is read directly from the device registry for that
				// address; null Properties becomes empty, so an unpolled device fails the
				// comparison instead of throwing.
				Assert.All(found, device => Assert.Equal(new[] { device.SerialNumber, (string)Fenvevo.DeviceStandIn.Devices.Find(device.SnmpDiscoveryInfo.Address).Properties[5020] },
					(device.Properties ?? new Result[0]).Select(r => r.Value)));
			}

			// A one-address range.
			SnmpDiscoveryInfo v3 = Range("127.0.0.1", "127.0.0.1");
			// SnmpDiscoveryInfo takes the v3 settings as an int and strings, while SnmpTarget
			// below uses the enum forms.
			v3.SnmpVersion = 3;
			v3.UserName = "netadmin";
			v3.SecurityLevel = (int)SnmpWrapper.SecLevel.AUTH_PRIV;
			v3.Hash = "MD5";
			v3.Encryption = "AES";
			CommunicationInfo identify = Programs.Device("127.0.0.3", "NA-3500 MFP", null);
			identify.SnmpTarget = new SnmpTarget { Protocol = SnmpWrapper.ProtocolVersion.V3, User = "netadmin", Level = SnmpWrapper.SecLevel.AuthPriv, AuthProtocol = SnmpWrapper.AuthProtocol.Md5, PrivProtocol = SnmpWrapper.PrivProtocol.Aes };
			// Both the discovered info and the identified info must carry the same user, security
			// level, hash and encryption.
			foreach (SnmpDiscoveryInfo info in new[] { Discover(service, v3, properties).Single().SnmpDiscoveryInfo, service.identify_device(identify).SnmpDiscoveryInfo })
			{
				Assert.Equal("netadmin", info.UserName);
				Assert.Equal((int)SnmpWrapper.SecLevel.AUTH_PRIV, info.SecurityLevel);
				Assert.Equal("MD5", info.Hash);
				Assert.Equal("AES", info.Encryption);
			}
		}

		/// <summary>A BER element: the tag, a one-byte length and the contents.</summary>
		static byte[] Ber(int tag, params byte[][] contents)
		{
			byte[] body = contents.SelectMany(c => c).ToArray();
			// The length is written in one byte, which BER reads as a short-form length only up to
			// 127, so each element built here must stay that small.
			return new[] { (byte)tag, (byte)body.Length }.Concat(body).ToArray();
		}

		/// <summary>A coldStart trap: SNMP v1 with a Trap-PDU (version 0) or v2c with an SNMPv2-Trap-PDU (version 1).</summary>
		static byte[] Trap(int version, string community)
		{
			// A single zero-byte value under application tag 0x43, shared by both trap forms.
			byte[] upTime = Ber(0x43, new byte[] { 0 });
			// Version 0 builds the v1 Trap-PDU (tag 0xA4); any other version builds the v2 trap
			// PDU (tag 0xA7), with request id, error status, error index and a variable-binding
			// list.
			byte[] pdu = version == 0
				? Ber(0xA4, Ber(0x06, new byte[] { 0x2B, 6, 1, 4, 1 }), Ber(0x40, new byte[] { 127, 0, 0, 2 }), Ber(0x02, new byte[] { 0 }), Ber(0x02, new byte[] { 0 }), upTime, Ber(0x30))
				: Ber(0xA7, Ber(0x02, new byte[] { 1 }), Ber(0x02, new byte[] { 0 }), Ber(0x02, new byte[] { 0 }), Ber(0x30,
					Ber(0x30, Ber(0x06, new byte[] { 0x2B, 6, 1, 2, 1, 1, 3, 0 }), upTime),
					Ber(0x30, Ber(0x06, new byte[] { 0x2B, 6, 1, 6, 3, 1, 1, 4, 1, 0 }), Ber(0x06, new byte[] { 0x2B, 6, 1, 6, 3, 1, 1, 5, 1 }))));
			// The message is a sequence of the version integer, the community as an octet string
			// and the PDU.
			return Ber(0x30, Ber(0x02, new byte[] { (byte)version }), Ber(0x04, Encoding.ASCII.GetBytes(community)), pdu);
		}

		/// <summary>Sends the datagram from the address given to the loopback address of its family.</summary>
		static void Send(string from, byte[] datagram, int port)
		{
			IPAddress sender = IPAddress.Parse(from);
			using (var client = new UdpClient(new IPEndPoint(sender, 0)))
				client.Send(datagram, datagram.Length, new IPEndPoint(sender.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Loopback : IPAddress.Loopback, port));
		}

		[Fact]
		public void CollectsTheSendersOfTrapsOfItsCommunity()
		{
			Programs.LoadAddIns();
			var service = new SnmpTrapService();
			int port;
			// A throwaway client gets a free port from the system and releases it before the trap
			// server binds to it.
			using (var probe = new UdpClient(0))
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

			Assert.True(service.start_trap_server("public", port));
			// Wrong community and then non-SNMP bytes, both of which should be dropped; the next
			// three are valid traps: v1 from .2, and v2c from ::1 and .3.
			Send("127.0.0.1", Trap(1, "private"), port);
			Send("127.0.0.1", Encoding.ASCII.GetBytes("hello, not SNMP"), port);
			Send("127.0.0.2", Trap(0, "public"), port);
			Send("::1", Trap(1, "public"), port);
			Send("127.0.0.3", Trap(1, "public"), port);
			string[] traps = new string[0];
			// Each collect is appended to what was already gathered until at least three senders
			// are seen; 50 is passed to WaitUntil as its second argument.
			Programs.WaitUntil(() => (traps = traps.Concat(service.collect_trap_data()).ToArray()).Length >= 3, 50);
			Assert.True(service.stop_trap_server());

			// Exactly three senders are expected, so neither rejected datagram was recorded;
			// ordinal order puts "127..." before "::1" because '1' sorts below ':'.
			Assert.Equal(new[] { "127.0.0.2", "127.0.0.3", "::1" }, traps.OrderBy(a => a, StringComparer.Ordinal));
			// Binding the port again only works if stop_trap_server released it.
			using (new UdpClient(port))
			{
				// The port is free again.
			}
		}

		[Fact]
		public void FindsNothingInAnEmptyRangeAndStartsTheTrapServerOnce()
		{
			Programs.LoadAddIns();
			// 127.0.1.x holds no devices, so the discovery ends with nothing found.
			Assert.Empty(Discover(new DeviceDiscoveryService(), Range("127.0.1.1", "127.0.1.20")));

			var traps = new SnmpTrapService();
			int port;
			using (var probe = new UdpClient(0))
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			Assert.True(traps.start_trap_server("public", port));
			// Starting a second time while the server runs is refused.
			Assert.False(traps.start_trap_server("public", port));
			Assert.True(traps.stop_trap_server());
		}
	}
}
