using System.Linq;
using System.Text;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class RestartTests
	{
		[Fact]
		public void RestartsDevices()
		{
			Programs.LoadAddIns();
			var service = new DeviceRestartService();
			int restarts = Devices.Find("127.0.0.2").History.Count(h => h == "restart");

			SessionResult[] results = service.RestartDevices(new[]
			{
				Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.2", "NA-1200 Printer", null), Programs.Device("127.0.0.9", "NA-1200 Printer", null),
			});

			// Results come one per device in call order; the third address ends in Error, and its
			// DeviceResults entry reads Failed.
			Assert.Equal(new[] { StatusEnum.Success, StatusEnum.Success, StatusEnum.Error }, results.Select(r => r.SessionStatus).ToArray());
			Assert.Equal("Failed", results[2].DeviceResults["127.0.0.9"]);
			Assert.Equal(restarts + 1, Devices.Find("127.0.0.2").History.Count(h => h == "restart"));
		}

		[Fact]
		public void SupportsRestartFromTheModelsMinimumFirmware()
		{
			Programs.LoadAddIns();
			var service = new DeviceRestartService();

			// The model's minimum firmware lies between these two versions: 2.1.0.0001 passes and
			// 2.0.9.0011 does not.
			Assert.True(service.IsRestartSupported("NA-3500 MFP", "2.1.0.0001"));
			Assert.False(service.IsRestartSupported("NA-3500 MFP", "2.0.9.0011"));
			Assert.False(new RestartDeviceWizardService().IsRestartSupported("NA-1200 Printer", "1.4.9"));
		}

		[Fact]
		public void RestartsTheNetworkInAWizardSessionAndKeepsTheDevicesThatFailedToLogIn()
		{
			Programs.LoadAddIns();
			var wizard = new RestartDeviceWizardService();
			var wrongPassword = Programs.Device("127.0.0.2", "NA-1200 Printer", null, "wrong");
			int networkRestarts = Devices.Find("127.0.0.3").History.Count(h => h == "network-restart");

			string session = wizard.initRestartDevicesSession(new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null), wrongPassword, Programs.Device("127.0.0.3", "NA-3500 MFP", null) }, false, true);
			wizard.startRestartDevices(session);
			Programs.WaitUntil(() => wizard.isRestartDevicesFinished(session));

			string[] log = Encoding.UTF8.GetString(wizard.getDeviceRestartLog(session)).Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			// Only the two devices that logged in get log rows; the one with the wrong password
			// shows up in the failed-auth list instead, which sets isError while the error device
			// count stays 0.
			Assert.Equal(2, log.Length);
			Assert.Contains("\"127.0.0.1\"", log[0]);
			Assert.Contains("\"127.0.0.3\"", log[1]);
			Assert.True(wizard.isError(session));
			Assert.Equal("127.0.0.2", wizard.getFailedAuthDevices(session).Single().IPAddress);
			Assert.Equal(0, wizard.getErrorDevicesCount(session));
			Assert.Equal(networkRestarts + 1, Devices.Find("127.0.0.3").History.Count(h => h == "network-restart"));
			wizard.closeRestartDevices(session);

			// A session cancelled before its start restarts nothing.
			int history = Devices.Find("127.0.0.1").History.Count;
			string canceled = wizard.initRestartDevicesSession(new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null) }, true, true);
			wizard.cancelRestartDevices(canceled);
			wizard.startRestartDevices(canceled);
			Programs.WaitUntil(() => wizard.isRestartDevicesFinished(canceled));
			Assert.True(wizard.isRestartDevicesFinished(canceled));
			Assert.Equal(history, Devices.Find("127.0.0.1").History.Count);
		}
	}
}
