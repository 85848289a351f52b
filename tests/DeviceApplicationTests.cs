/*
 * Exercises the device application service: reading a package's identity, installing it on two
 * devices, listing each device's applications, uninstalling, and refusing a bad activation code, a
 * wrong password and unreadable package data. Every install, activation or uninstall goes through
 * Run. Run opens an operation session with IPPS settings, hands the session id to the action and
 * polls until the session is finished. It then reads the log and result and closes the session.
 * Applications then reads each device's state straight from the service. Each test calls
 * Programs.LoadAddIns before creating the service.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class DeviceApplicationTests
	{
		/// <summary>
		/// Package description shared by every install here; its id is also the application ID
		/// checked after install and passed to activation and uninstall.
		/// </summary>
		static readonly byte[] Package = Encoding.UTF8.GetBytes("<package id=\"com.test.scan2mail\" name=\"Scan to Mail\" version=\"1.2.0\" activationRequired=\"true\" />");

		/// <summary>Runs one action in a session and gives back its result and log rows.</summary>
		static bool Run(DeviceApplicationService service, CommunicationInfo[] devices, System.Action<string> action, out string[] log)
		{
			// The session must exist before the action runs, because the action receives only the
			// session id; the IPPS path, timeout and retry count are passed through unchanged.
			string session = service.init_operation_session(devices, new IPPSInfo { IPPSPath = "/ipp/hypas", Timeout = 30, Retries = 3 });
			action(session);
			// Log and result are read only once is_operation_finished reports true, so they
			// reflect the whole session.
			Programs.WaitUntil(() => service.is_operation_finished(session));
			// The log bytes are read as UTF-8 and split on CR and LF with blank rows dropped;
			// Skip(1) discards the first row, so for two devices a header plus two device rows
			// leaves a log length of 2.
			log = Encoding.UTF8.GetString(service.get_operation_log(session)).Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
			bool result = service.get_operation_result(session).IsSuccessful;
			// The session is closed last, after its log and result have been taken.
			service.close_operation(session);
			return result;
		}

		static string[] Applications(DeviceApplicationService service, CommunicationInfo device)
		{
			// Renders each installed application as "ID State", for example "com.test.scan2mail
			// NotActivated", which is the form the Contains checks compare against.
			return service.get_applications_from_device(device).ApplicationInfo.Select(a => a.ApplicationID + " " + a.ApplicationState).ToArray();
		}

		[Fact]
		public void InstallsAndUninstallsAnApplication()
		{
			Programs.LoadAddIns();
			var service = new DeviceApplicationService();
			// Two devices, so the install session is expected to leave exactly two log rows.
			var devices = new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.2", "NA-1200 Printer", null) };
			PackageInfo package = service.get_installation_package_info(Package);
			Assert.Equal(new[] { "com.test.scan2mail", "Scan to Mail", "1.2.0" }, new[] { package.ApplicationID, package.ApplicationName, package.ApplicationVersion });

			string[] log;
			Assert.True(Run(service, devices, session => service.install_application(session, Package), out log));
			Assert.Equal(2, log.Length);
			// Each device is checked on its own, so an install that reached only one of them fails
			// here.
			Assert.All(devices, device => Assert.Contains("com.test.scan2mail NotActivated", Applications(service, device)));

			Assert.True(Run(service, devices, session => service.uninstall_application(session, "com.test.scan2mail"), out log));
			// Empty means the device lists no application at all after the uninstall, not just
			// that this one is gone.
			Assert.All(devices, device => Assert.Empty(Applications(service, device)));
		}

		[Fact]
		public void RefusesActivationCodesBadPackagesAndWrongPasswords()
		{
			Programs.LoadAddIns();
			var service = new DeviceApplicationService();
			var device = Programs.Device("127.0.0.3", "NA-3500 MFP", null);
			string[] log;
			Assert.True(Run(service, new[] { device }, session => service.install_application(session, Package), out log));

			var code = new ActivationInfo { IpAddress = "127.0.0.3", SerialNumber = "AX10003", ActivationCode = "ABCD-1234-EFGH" };
			// The activation fails as a whole; log.Single then requires exactly one row after the
			// first, holding the reason.
			Assert.False(Run(service, new[] { device }, session => service.activate_application(session, "com.test.scan2mail", new[] { code }), out log));
			Assert.Contains("hypas_reason_invalid_activation_code", log.Single());
			// A refused activation leaves the installed application in its previous state.
			Assert.Contains("com.test.scan2mail NotActivated", Applications(service, device));

			// Same address and model as the installed device, but the extra "wrong" argument gives
			// a different password, so the uninstall is refused with an authentication reason.
			Assert.False(Run(service, new[] { Programs.Device("127.0.0.3", "NA-3500 MFP", null, "wrong") }, session => service.uninstall_application(session, "com.test.scan2mail"), out log));
			Assert.Contains("hypas_reason_authentication_error", log.Single());

			// The bytes begin with a ZIP local header signature but hold nothing else, and the
			// package info reports them as invalid rather than throwing.
			Assert.False(service.get_installation_package_info(Encoding.UTF8.GetBytes("PK\u0003\u0004 not a package")).IsValidPackage);
			// Install-and-activate reads the package before any device; a session that cannot ends failed.
			Assert.False(Run(service, new[] { device }, session => service.install_activate_application(session, Encoding.UTF8.GetBytes("not a package"), null), out log));
		}
	}
}
