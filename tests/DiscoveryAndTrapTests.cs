using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Fenvevo.Core.Adaptors.Snmp;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class DiscoveryAndTrapTests
	{
		static SnmpDiscoveryInfo Range(string first, string last)
		{
			return new SnmpDiscoveryInfo(new Hashtable
			{
				{ "address", first }, { "netmask", "255.255.255.0" }, { "range-start", first }, { "range-end", last },
				{ "snmp-version", SnmpWrapper.ProtocolVersion.SNMPV1 }, { "snmp-readcomm", "public" }, { "snmp-writecomm", "public" },
				{ "snmp-port", 161 }, { "snmp-timeout", 5000 }, { "snmp-retry", 1 },
				{ "snmp-v3-level", SnmpWrapper.SecLevel.NO_AUTH_NO_PRIV }, { "snmp-v3-hash", SnmpWrapper.AuthProtocol.AUTH_SHA },
				{ "snmp-v3-encryption", SnmpWrapper.PrivProtocol.PRIV_DES56 },
			});
		}

		static DiscoveryData[] Discover(DeviceDiscoveryService service, string first, string last)
		{
			string networkId = service.start_device_discovery(Range(first, last));
			Programs.WaitUntil(() => !service.is_discovery_active(networkId));
			Assert.False(service.is_discovery_active(networkId));
			DiscoveryData[] found = service.collect_discovery_data(networkId) ?? new DiscoveryData[0];
			Assert.Null(service.collect_discovery_data(networkId));
			return found;
		}

		[Fact]
		public void DiscoversTheDevicesInARange()
		{
			Programs.LoadAddIns();
			var service = new DeviceDiscoveryService();

			DiscoveryData[] found = Discover(service, "127.0.0.1", "127.0.0.10").OrderBy(d => d.SerialNumber).ToArray();

			Assert.Equal(new[] { "AX10001", "AX10003", "BX20002" }, found.Select(d => d.SerialNumber));
			Assert.Equal("NA-1200 Printer", found[2].ModelName);
			Assert.Equal("00:17:C8:00:00:02", found[2].MacAddress);
			Assert.Equal("127.0.0.2", found[2].SnmpDiscoveryInfo.Address);

			DiscoveryData identified = service.identify_device(Programs.Device("127.0.0.2", null, null));
			Assert.Equal("MOID-NA1200-BX20002", identified.MoId);
			Assert.Null(service.identify_device(Programs.Device("", null, null)));
		}

		[Fact]
		public void CollectsTrapSenders()
		{
			Programs.LoadAddIns();
			var service = new SnmpTrapService();
			int port;
			using (var probe = new UdpClient(0))
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

			Assert.True(service.start_trap_server("public", port));
			using (var sender = new UdpClient())
			{
				sender.Send(new byte[] { 0x30, 0x00 }, 2, "127.0.0.1", port);
				sender.Send(new byte[] { 0x30, 0x00 }, 2, "127.0.0.1", port);
			}
			string[] traps = new string[0];
			Programs.WaitUntil(() => (traps = traps.Concat(service.collect_trap_data()).ToArray()).Length >= 2, 50);
			Assert.True(service.stop_trap_server());

			Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, traps);
			using (new UdpClient(port))
			{
				// The port is free again.
			}
		}

		[Fact]
		public void FindsNothingInAnEmptyRangeAndStartsTheTrapServerOnce()
		{
			Programs.LoadAddIns();
			Assert.Empty(Discover(new DeviceDiscoveryService(), "127.0.1.1", "127.0.1.20"));

			var traps = new SnmpTrapService();
			int port;
			using (var probe = new UdpClient(0))
				port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
			Assert.True(traps.start_trap_server("public", port));
			Assert.False(traps.start_trap_server("public", port));
			Assert.True(traps.stop_trap_server());
		}
	}
}
