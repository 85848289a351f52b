using System;
using System.Linq;
using System.Text;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class MultiSetTests
	{
		static byte[] ExportSystemSettings(DeviceMultiSetService service)
		{
			// The exported Feature bytes serve directly as the template for import and template
			// checks.
			LoadFeatureResult export = service.get_mset_feature_from_device_advanced(Programs.Device("127.0.0.1", "NA-3500 MFP", null), MultiSetFeatureEnum.SystemSettings);
			Assert.Equal(LoadResult.SUCCESS, export.Result);
			return export.Feature;
		}

		/// <summary>Imports the template into the devices in a session; gives back the result and the log rows.</summary>
		static bool Import(DeviceMultiSetService service, byte[] template, CommunicationInfo[] devices, out string[] log)
		{
			// The feature list limits the session to system settings.
			string session = service.init_mset_session(devices, template, new[] { MultiSetFeatureEnum.SystemSettings });
			// Importing system settings is expected to need no reboot.
			Assert.Equal(RebootOptionEnum.NO, service.is_restart_needed(session));
			// Both flags are passed as false.
			service.start_multiset(session, false, false);
			Programs.WaitUntil(() => service.is_multiset_finished(session));
			// Unlike the application session log, no first row is skipped, so each row here stands
			// for one device.
			log = Encoding.UTF8.GetString(service.get_multiset_log(session)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			bool result = service.get_mset_result(session).IsSuccessful;
			service.close_multiset(session);
			return result;
		}

		[Fact]
		public void CopiesSystemSettingsToOtherDevices()
		{
			Programs.LoadAddIns();
			var service = new DeviceMultiSetService();
			byte[] template = ExportSystemSettings(service);
			// The exported template is UTF-8 text that contains the sleepTimer setting.
			Assert.Contains("sleepTimer", Encoding.UTF8.GetString(template));

			string[] log;
			Assert.True(Import(service, template, new[] { Programs.Device("127.0.0.2", "NA-1200 Printer", null), Programs.Device("127.0.0.3", "NA-3500 MFP", null) }, out log));

			Assert.Equal(2, log.Length);
			// After the import, both targets report English as their panel language in the device
			// registry.
			Assert.All(new[] { "127.0.0.2", "127.0.0.3" }, address => Assert.Equal("English", Devices.Find(address).Settings["DeviceSystemSettings"]["panelLanguage"]));
		}

		[Fact]
		public void ReportsADestinationThatRefusesTheLogin()
		{
			Programs.LoadAddIns();
			var service = new DeviceMultiSetService();

			string[] log;
			Assert.False(Import(service, ExportSystemSettings(service), new[] { Programs.Device("127.0.0.2", "NA-1200 Printer", null, "wrong") }, out log));
			// With one destination, the only log row names the authentication failure.
			Assert.Contains("authenticationError", log.Single());
		}

		[Fact]
		public void ChecksTemplates()
		{
			Programs.LoadAddIns();
			var service = new DeviceMultiSetService();
			byte[] template = ExportSystemSettings(service);

			// The template holds system settings only, so asking for network settings gives
			// NO_FEATURE, and a bare settings document is INVALID.
			Assert.Equal(TemplateFileEnum.OK, service.check_multiset_template(template, MultiSetFeatureEnum.SystemSettings, "NA-1200 Printer"));
			Assert.Equal(TemplateFileEnum.NO_FEATURE, service.check_multiset_template(template, MultiSetFeatureEnum.NetworkSettings, "NA-1200 Printer"));
			Assert.Equal(TemplateFileEnum.INVALID, service.check_multiset_template(Encoding.UTF8.GetBytes("<settings />"), MultiSetFeatureEnum.SystemSettings, "NA-1200 Printer"));
			// A model that no device has is refused, as the target and as the template's own.
			Assert.Equal(TemplateFileEnum.INVALID, service.check_multiset_template(template, MultiSetFeatureEnum.SystemSettings, "NA-9999 Unknown"));
			// Changes the model named in the template text to one no device has, which makes the
			// template's own model unknown.
			byte[] unknownModel = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(template).Replace("\"NA-3500 MFP\"", "\"XX-0000\""));
			Assert.Equal(TemplateFileEnum.INVALID, service.check_multiset_template(unknownModel, MultiSetFeatureEnum.SystemSettings, "NA-1200 Printer"));

			LoadFeatureResultEx both = service.get_mset_features_from_device(Programs.Device("127.0.0.1", "NA-3500 MFP", null), new[] { MultiSetFeatureEnum.SystemSettings, MultiSetFeatureEnum.NetworkSettings });
			// Features read back from a file come in the order they were exported.
			Assert.Equal(new[] { MultiSetFeatureEnum.SystemSettings, MultiSetFeatureEnum.NetworkSettings }, service.get_features_from_file(both.Feature).ToArray());
			// A template holding one feature, checked against two requested features, gives
			// NOT_ALL_FEATURES.
			Assert.Equal(TemplateFileEnumEx.NOT_ALL_FEATURES, service.check_multiset_template_ex(template, new[] { MultiSetFeatureEnum.SystemSettings, MultiSetFeatureEnum.NetworkSettings }, "NA-3500 MFP").Result);
			Assert.True(service.is_hdd_available(Programs.Device("127.0.0.1", "NA-3500 MFP", null)));
			Assert.False(service.is_hdd_available(Programs.Device("127.0.0.2", "NA-1200 Printer", null)));
		}
	}
}
