/*
 * Tests the property service: reading properties by numeric ID with SNMP parameters, setting one
 * and reading it back, reading through a CommunicationInfo, waking a device, and the device checks
 * of the ex form. Requests are built by Read, which sets only an ID, and results are compared in
 * request order. The tests show that get_properties keeps a result slot for a property the device
 * lacks, while the all-protocols form omits it.
 */
using System.Linq;
using Fenvevo.Device.Controllers.DeviceController;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class DevicePropertyTests
	{
		static readonly SnmpParams FirstDevice = new SnmpParams { Address = "127.0.0.1", SnmpVersion = 1, ReadCommunity = "public", WriteCommunity = "public", Port = 161, Timeout = 5, Retry = 1 };

		/// <summary>
		/// A property with only its Id set acts as a read request.
		/// </summary>
		static Property Read(int id) => new Property { Id = id };

		[Fact]
		public void ReadsAndSetsDeviceProperties()
		{
			Programs.LoadAddIns();
			var service = new DevicePropertyService();

			// Results come back in request order: 5003 first, then 5124.
			Result[] read = service.get_properties("NA-3500 MFP", FirstDevice, new[] { Read(5003), Read(5124) });
			Assert.Equal(new[] { "NA-3500 MFP", "12500" }, read.Select(r => r.Value));

			// set_property answers with the value it wrote, and the following read of 5200 must
			// return the same text.
			var set = service.set_property("NA-3500 MFP", FirstDevice, new Property { Id = 5200, Value = new Parameter { Name = "location", Type = "string", Value = "Second desk" } });
			Assert.Equal("Second desk", set.Value);
			Assert.Equal("Second desk", service.get_property("NA-3500 MFP", FirstDevice, Read(5200)).Value);

			var device = Programs.Device("127.0.0.1", "NA-3500 MFP", "MOID-NA3500-AX10001");
			// Two IDs are asked for but only one value comes back, so this form leaves out the
			// unknown 99999 instead of filling its slot.
			Assert.Equal(new[] { "AX10001" }, service.get_properties_all_protocols_support(device, new[] { Read(5011), Read(99999) }).Select(r => r.Value));
			// wake_up answers with bytes, which read as UTF-8 must spell "Success".
			Assert.Equal("Success", System.Text.Encoding.UTF8.GetString(service.wake_up(device)));
		}

		[Fact]
		public void GivesAnErrorInTheSlotOfAPropertyTheDeviceLacks()
		{
			Programs.LoadAddIns();
			// The unknown ID sits in the middle, so the test shows that the readings on both sides
			// keep their positions.
			Result[] read = new DevicePropertyService().get_properties("NA-3500 MFP", FirstDevice, new[] { Read(5003), Read(99999), Read(5011) });

			Assert.Equal(3, read.Length);
			Assert.Equal("NA-3500 MFP", read[0].Value);
			// The missing property is marked by its type and a non-zero error code rather than by
			// a value.
			Assert.Equal((int)TypeCommonEnum.TYPE_NOSUCI, read[1].Type);
			Assert.NotEqual(0, read[1].Error);
			Assert.Equal("AX10001", read[2].Value);
		}

		[Fact]
		public void ChecksTheDeviceBeforeTheExForms()
		{
			Programs.LoadAddIns();
			var service = new DevicePropertyService();
			var properties = new[] { Read(5011) };

			// The address and the MOID belong to the same device here, so the checks pass and the
			// serial is read.
			PropertyServiceResponse right = service.get_properties_ex(Programs.Device("127.0.0.2", "NA-1200 Printer", "MOID-NA1200-BX20002"), properties);
			Assert.Equal(OperationResultEnum.OK, right.OperationResult);
			Assert.Equal("BX20002", right.Results.Single().Value);

			// Right address but another device's MOID gives INCORRECT_DEVICE; the next line uses
			// an address with no device and expects DEVICE_NOT_CONNECTED.
			Assert.Equal(OperationResultEnum.INCORRECT_DEVICE, service.get_properties_ex(Programs.Device("127.0.0.2", "NA-1200 Printer", "MOID-NA3500-AX10001"), properties).OperationResult);
			Assert.Equal(OperationResultEnum.DEVICE_NOT_CONNECTED, service.get_properties_ex(Programs.Device("127.0.0.9", "NA-1200 Printer", "MOID-NA1200-BX20002"), properties).OperationResult);
		}
	}
}
