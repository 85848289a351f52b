using System;
using System.IO;
using System.Linq;
using System.Text;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class CertificateSetupTests
	{
		/// <summary>
		/// Two devices of one model, so each operation is shown to act on every device of the
		/// session. Checks that need a single device take the first.
		/// </summary>
		static readonly CommunicationInfo[] Devices2 = { Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.3", "NA-3500 MFP", null) };

		/// <summary>Runs one action in a session over the devices; gives back its result and log rows.</summary>
		static bool Run(CommunicationInfo[] devices, Action<DeviceCertificateSetupService, string> action, out string[] log)
		{
			var service = new DeviceCertificateSetupService();
			string session = service.init_operation_session(devices);
			action(service, session);
			// The operation may still be running when the action returns. Reading the log or
			// result before it finishes could see a partial outcome.
			Programs.WaitUntil(() => service.is_operation_finished(session));
			// The log arrives as UTF-8 bytes. Splitting on both CR and LF with empty entries
			// dropped gives one row per line; for example, "a\r\nb\n" gives "a" and "b".
			log = Encoding.UTF8.GetString(service.get_operation_log(session)).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			bool result = service.get_operation_result(session).IsSuccessful;
			// Closing comes last because the log and result are read from the open session.
			service.close_operation(session);
			return result;
		}

		[Fact]
		public void ImportsAssignsAndDeletesADeviceCertificate()
		{
			Programs.LoadAddIns();
			string subject = "device-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			byte[] pkcs12 = File.ReadAllBytes(Programs.MakePkcs12(subject, "secret"));
			string[] log;

			// The protocols given at import must come back on both devices as the matching
			// ASSIGNMENT_PROTOCOL_TYPE values, in the same order. The stored subject carries a
			// "CN=" prefix.
			Assert.True(Run(Devices2, (s, id) => s.import_device_certificate(id, pkcs12, "secret", new[] { Protocol.IPP_S, Protocol.FTP_S }), out log));
			Assert.All(new[] { "127.0.0.1", "127.0.0.3" }, address => Assert.Equal(
				new[] { ASSIGNMENT_PROTOCOL_TYPE.IPP_S, ASSIGNMENT_PROTOCOL_TYPE.FTP_S },
				Devices.Find(address).Certificates.Single(c => c.Subject == "CN=" + subject).Protocols.ToArray()));

			// Assigning HTTPS_CLIENT replaces the earlier IPP_S and FTP_S rather than adding to
			// them.
			Assert.True(Run(Devices2, (s, id) => s.assign_device_certificate(id, subject, new[] { Protocol.HTTPS_CLIENT }), out log));
			Assert.Equal(new[] { ASSIGNMENT_PROTOCOL_TYPE.HTTPS_Client }, Devices.Find("127.0.0.3").Certificates.Single(c => c.Subject == "CN=" + subject).Protocols.ToArray());

			// The device certificate is deleted by its bare subject. Root deletion below takes the
			// full "CN=" subject.
			Assert.True(Run(Devices2, (s, id) => s.delete_device_certificate(id, subject), out log));
			Assert.DoesNotContain(Devices.Find("127.0.0.1").Certificates, c => c.Subject == "CN=" + subject);

			// Support for automatic certificates is asked by model name alone, without a session.
			Assert.True(new DeviceCertificateSetupService().is_auto_cert_supported("NA-3500 MFP"));
			Assert.False(new DeviceCertificateSetupService().is_auto_cert_supported("NA-1200 Printer"));
		}

		[Fact]
		public void ReportsAWrongPasswordAndAnUnknownSubject()
		{
			Programs.LoadAddIns();
			byte[] pkcs12 = File.ReadAllBytes(Programs.MakePkcs12("wrong-password", "secret"));
			string[] log;

			// A wrong password on one device fails the session, and its last log row names the
			// password.
			Assert.False(Run(Devices2.Take(1).ToArray(), (s, id) => s.import_device_certificate(id, pkcs12, "not the password", new[] { Protocol.IPP_S }), out log));
			Assert.Contains("password", log.Last(), StringComparison.OrdinalIgnoreCase);

			string keyless = "keyless-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// MakePkcs12 is called here only for the cert.pem it leaves in the folder of the path
			// it returns.
			byte[] pem = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Programs.MakePkcs12(keyless, "x")), "cert.pem"));
			// The bare PEM must fail as a device certificate on each device: two devices give two
			// error rows, and neither stores it.
			Assert.False(Run(Devices2, (s, id) => s.import_device_certificate(id, pem, "", new[] { Protocol.IPP_S }), out log));
			Assert.Equal(2, log.Count(row => row.Contains("Invalid certificate error or already exists on device")));
			Assert.All(Devices2, device => Assert.DoesNotContain(Devices.Find(device.IPAddress).Certificates, c => c.Subject == "CN=" + keyless));

			// No device holds this root subject, so deletion fails and the last row reports it not
			// found.
			Assert.False(Run(Devices2.Take(1).ToArray(), (s, id) => s.delete_root_certificate(id, "CN=nobody"), out log));
			Assert.Contains("not found", log.Last(), StringComparison.OrdinalIgnoreCase);
		}

		[Fact]
		public void ImportsAndDeletesARootCertificate()
		{
			Programs.LoadAddIns();
			string subject = "root-" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string pem = Path.Combine(Path.GetDirectoryName(Programs.MakePkcs12(subject, "x")), "cert.pem");
			string[] log;

			// A root certificate is imported from PEM bytes without a password. It lands in
			// RootCertificates, a list separate from Certificates.
			Assert.True(Run(Devices2, (s, id) => s.import_root_certificate(id, File.ReadAllBytes(pem)), out log));
			Assert.Contains(Devices.Find("127.0.0.3").RootCertificates, c => c.Subject == "CN=" + subject);
			Assert.True(Run(Devices2, (s, id) => s.delete_root_certificate(id, "CN=" + subject), out log));
			Assert.DoesNotContain(Devices.Find("127.0.0.3").RootCertificates, c => c.Subject == "CN=" + subject);
		}
	}
}
