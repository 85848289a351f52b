/*
 * Tests firmware upgrades: a firmware description is written into the service's repository folder
 * and a device is upgraded from it. The tests also cover the status reported for a corrupt file, a
 * wrong password and an unknown upgrade id, and signature checks on files signed with OpenSSL. An
 * upgrade is identified only by the id upgrade_device returns, and get_upgrade_status is polled
 * with it.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class FirmwareUpgradeTests
	{
		/// <summary>Puts a file into the service's firmware repository and gives its name there.</summary>
		static string InRepository(string content)
		{
			// The repository lies under the common application data folder; the service is given
			// only a file name, so the file must be in this exact folder.
			string repository = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GARVEZO", "firmwares", "repository");
			Directory.CreateDirectory(repository);
			// A fresh GUID name keeps each call's file separate from earlier ones.
			string name = Guid.NewGuid().ToString("N") + ".xml";
			File.WriteAllText(Path.Combine(repository, name), content);
			return name;
		}

		[Fact]
		public void UpgradesTheDeviceFirmware()
		{
			Programs.LoadAddIns();
			var service = new FirmwareUpgradeService();
			string file = InRepository("<firmware model=\"NA-3500 MFP\" version=\"2.4.0.0001\" />");

			// upgrade_device returns an id at once while the upgrade runs on.
			string upgradeId = service.upgrade_device(Programs.Device("127.0.0.3", "NA-3500 MFP", null), file);

			// Right after the start the status is Upgrading, and the next line waits for it to
			// change.
			Assert.Equal(UpgradeStatus.Upgrading, service.get_upgrade_status(upgradeId));
			Programs.WaitUntil(() => service.get_upgrade_status(upgradeId) != UpgradeStatus.Upgrading);
			Assert.Equal(UpgradeStatus.Success, service.get_upgrade_status(upgradeId));
			// After success, the device's property 5014 holds the version from the firmware file.
			Assert.Equal("2.4.0.0001", Devices.Find("127.0.0.3").Properties[5014]);
		}

		[Fact]
		public void ReportsWhyAnUpgradeCannotStart()
		{
			Programs.LoadAddIns();
			var service = new FirmwareUpgradeService();
			string good = InRepository("<firmware model=\"NA-1200 Printer\" version=\"1.5.0.0001\" />");

			// A failure that stops the start is already the status of the returned id, with no
			// waiting.
			Assert.Equal(UpgradeStatus.FirmwareFileCorruptError, service.get_upgrade_status(service.upgrade_device(Programs.Device("127.0.0.2", "NA-1200 Printer", null), InRepository("not firmware"))));
			Assert.Equal(UpgradeStatus.AuthenticationError, service.get_upgrade_status(service.upgrade_device(Programs.Device("127.0.0.2", "NA-1200 Printer", null, "wrong"), good)));
			// An id that was never issued reports NotAvailable.
			Assert.Equal(UpgradeStatus.NotAvailable, service.get_upgrade_status("no such upgrade"));
		}

		[Fact]
		public void VerifiesTheSignatureOverAFile()
		{
			Programs.LoadAddIns();
			var service = new FirmwareUpgradeService();
			// MakePkcs12 gives a file path; the OpenSSL command below expects cert.pem and key.pem
			// in the same folder.
			string signer = Programs.MakePkcs12("firmware-signer", "secret");
			string dir = Path.GetDirectoryName(signer);
			File.WriteAllText(Path.Combine(dir, "firmware.bin"), "firmware 2.4.0.0001");
			// -nodetach embeds the signed content in the DER output, so a later byte change alters
			// the content under the signature.
			Programs.OpenSsl(dir, "cms -sign -binary -nodetach -outform DER -in firmware.bin -signer cert.pem -inkey key.pem -out signed.p7");
			byte[] signedBytes = File.ReadAllBytes(Path.Combine(dir, "signed.p7"));
			// Decoding as ASCII maps one byte to one character, so the index found in the text is
			// the byte index; replacing the first '2' of "2.4.0" with '3' changes the signed
			// content.
			signedBytes[System.Text.Encoding.ASCII.GetString(signedBytes).IndexOf("2.4.0")] = (byte)'3';
			File.WriteAllBytes(Path.Combine(dir, "changed.p7"), signedBytes);
			// A certificate file that the machine trusts carries no signature over any data.
			var roots = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
			roots.Open(OpenFlags.ReadOnly);
			// The machine's first trusted root certificate, written as a DER file, is expected to
			// be refused because it holds no signed data.
			File.WriteAllBytes(Path.Combine(dir, "root.cer"), roots.Certificates[0].RawData);

			// Trust returns the action that undoes it; calling it in finally removes the trust
			// even when an assertion fails.
			Action untrust = Programs.Trust(signer);
			try
			{
				// Only the unchanged signed file verifies as "official".
				Assert.Equal("official", service.verify_signature(Path.Combine(dir, "signed.p7")));
				Assert.Equal("not_verified", service.verify_signature(Path.Combine(dir, "changed.p7")));
				Assert.Equal("not_verified", service.verify_signature(Path.Combine(dir, "root.cer")));
			}
			finally
			{
				untrust();
			}
		}
	}
}
