using System.Collections.Generic;
using System.Linq;
using System.Text;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class RegistrationAndOptionKitTests
	{
		static string[] Register(params CommunicationInfo[] devices)
		{
			var service = new DeviceRegistrationService();
			string session = service.init_operation_session(devices);
			service.register_device(session, "UserUsernamePassword", "https://registry.test/devices", "proxy-user", "proxy-pw", "", "owner", "owner-pw", "office devices");
			// WaitUntil gives up without failing after 100 polls of 100 ms, about 10 s, so a slow
			// session reaches the checks below unfinished instead of timing out here.
			Programs.WaitUntil(() => service.is_operation_finished(session));
			// Splitting on both CR and LF and dropping empty entries gives one row per line even
			// with CRLF endings.
			string[] log = Encoding.UTF8.GetString(service.get_operation_log(session)).Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			// The first row is skipped, and the reported success must match whether every later
			// row holds the success marker; for example, two devices give three rows and both
			// later rows must match.
			Assert.Equal(service.get_operation_result(session).IsSuccessful, log.Skip(1).All(row => row.Contains("hypas_result_success")));
			service.close_operation(session);
			return log;
		}

		[Fact]
		public void RegistersDevices()
		{
			Programs.LoadAddIns();

			string[] log = Register(Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.2", "NA-1200 Printer", null));

			Assert.Equal(3, log.Length);
			Assert.All(log.Skip(1), row => Assert.Contains("hypas_result_success", row));
			Assert.Contains("registration:UseUsernamePassword:https://registry.test/devices", Devices.Find("127.0.0.2").History);
		}

		[Fact]
		public void DoesNotRegisterADeviceWithoutPassword()
		{
			Programs.LoadAddIns();

			string[] log = Register(Programs.Device("127.0.0.3", "NA-3500 MFP", null, ""));

			Assert.Equal(2, log.Length);
			Assert.Contains("pac_auth_fail", log[1]);
		}

		/// <summary>
		/// Hands the log back through out because the tests check both it and the result, and both
		/// must be read before close_operation ends the session.
		/// </summary>
		static OperationResult Activate(OptionalFunctionManagementService service, Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> kits, out string log)
		{
			string session = service.initi_operation(kits);
			service.start_operation(session);
			Programs.WaitUntil(() => service.is_operation_completed(session));
			log = Encoding.UTF8.GetString(service.get_operation_log(session));
			OperationResult result = service.get_operation_result(session);
			service.close_operation(session);
			return result;
		}

		[Fact]
		public void StartsATrialOfAnOptionKit()
		{
			Programs.LoadAddIns();
			var service = new OptionalFunctionManagementService();
			var trial = new[] { new OptionFunction(OptionalFunctionType.SCAN_EXTENSION_KIT, ActivationMode.TRIAL) };
			CommunicationInfo first = Programs.Device("127.0.0.1", "NA-3500 MFP", null), third = Programs.Device("127.0.0.3", "NA-3500 MFP", null);
			// The kit must start out uninstalled, so that the INSTALLED check below shows the
			// trial itself installed it.
			Assert.Equal(OptionFunctionStatus.NOT_INSTALLED, service.get_optional_function_status(first).OptionFunctions.Single(f => f.Type == OptionalFunctionType.SCAN_EXTENSION_KIT).Status);

			string log;
			OperationResult result = Activate(service, new Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> { { first, trial }, { third, trial } }, out log);

			Assert.True(result.IsSuccessful);
			foreach (CommunicationInfo device in new[] { first, third })
			{
				OptionFunction kit = service.get_optional_function_status(device).OptionFunctions.Single(f => f.Type == OptionalFunctionType.SCAN_EXTENSION_KIT);
				Assert.Equal(OptionFunctionStatus.INSTALLED, kit.Status);
				Assert.Equal(ActivationMode.TRIAL, kit.License);
			}
		}

		[Fact]
		public void RefusesAnOfficialActivation()
		{
			Programs.LoadAddIns();
			var service = new OptionalFunctionManagementService();
			var official = new OptionFunction(OptionalFunctionType.DATA_SECURITY_KIT, ActivationMode.OFFICIAL) { ActivationCode = "1234-5678-9012" };
			CommunicationInfo device = Programs.Device("127.0.0.2", "NA-1200 Printer", null);

			string log;
			OperationResult result = Activate(service, new Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> { { device, new[] { official } } }, out log);

			Assert.False(result.IsSuccessful);
			Assert.Contains("Invalid activation code", log);
			Assert.Equal(OptionFunctionStatus.NOT_INSTALLED, service.get_optional_function_status(device).OptionFunctions.Single(f => f.Type == OptionalFunctionType.DATA_SECURITY_KIT).Status);
		}
	}
}
