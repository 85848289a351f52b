// Stand-in for the Fenvevo certificate controller (the device maker's): manages the certificates of
// a device of the device stand-in (Devices.cs). Each device holds its device certificates (subject,
// installation area, assigned protocols), its root certificates and its SCEP settings. A PKCS#12
// file is really opened with the password given.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement;
using Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects
{
	/// <summary>How to reach and log in to the device.</summary>
	public class CommunicationSettings
	{
		public string DeviceId { get; set; }
		public string IpAddress { get; set; }
		public string LoginUserName { get; set; }
		public string Password { get; set; }
		public string CommandCenterAdministratorPassword { get; set; }
		public bool IsCCRX { get; set; }
		public string BasedModelName { get; set; }
		public bool UseHttps { get; set; }
		public AdaptorParams AdaptorParams { get; set; }
	}

	/// <summary>The device's settings for enrolling certificates by SCEP.</summary>
	public class ScepValue
	{
		public DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE InstallationArea { get; set; }
		public string CaServerAddress { get; set; }
		public string CaChallengePassword { get; set; }
		public bool VerifyServerCert { get; set; }
		public bool VerifyServerCertSpecified { get; set; }
		public bool VerifyDeviceCert { get; set; }
		public bool VerifyDeviceCertSpecified { get; set; }
		public int Timeout { get; set; }
		public bool TimeoutSpecified { get; set; }
		public bool AutoRenew { get; set; }
		public bool AutoRenewSpecified { get; set; }
		public int RenewalPeriod { get; set; }
		public bool RenewalPeriodSpecified { get; set; }
		public int AutoCertVerLevel { get; set; }
		public bool AutoCertVerLevelSpecified { get; set; }
		public int CheckInterval { get; set; }
		public bool CheckIntervalSpecified { get; set; }
		public DeviceSettings.SCEP_REVOCATION_CHECK_TYPE RevocType { get; set; }
		public bool RevocTypeSpecified { get; set; }
		public DeviceSettings.PROXY_ACCOUNT_ENTRY AccountEntry { get; set; }
	}

	/// <summary>The certificate signing request a device sends when it enrolls.</summary>
	public class CsrValue
	{
		public DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE InstallationArea { get; set; }
		public string CountryCode { get; set; }
		public string State { get; set; }
		public string LocalName { get; set; }
		public string OrgName { get; set; }
		public string OrgUnName { get; set; }
		public string CommonName { get; set; }
		public string Email { get; set; }
		public CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE KeyLength { get; set; }
		public SUBJECT_ALTERNATIVE_NAME_TYPE SubjAltName { get; set; }
	}

	/// <summary>A root certificate a device trusts.</summary>
	public class RootCertificate
	{
		public string Subject { get; set; }
	}

	/// <summary>A certificate of a device.</summary>
	public class DeviceCertificate
	{
		public string Subject { get; set; }
		public DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE InstallationArea { get; set; }
		public List<ASSIGNMENT_PROTOCOL_TYPE> Protocols { get; set; } = new List<ASSIGNMENT_PROTOCOL_TYPE>();
	}
}

namespace Fenvevo.Device.Controllers.CertificateSetupController
{
	public enum Result { SUCCESS, FAILURE, CANCELED }

	public enum Reason
	{
		None, Unknown, FileAccessError, AuthenticationFailure, DeviceStatusError, MaxCertAmount, NotFound, Cancelled,
		InvalidOrExistCertificate, InvalidPasswordError, Failed_to_send_data_with_HTTPS, Failed_to_send_data_with_WSD,
	}

	public class OperationResult
	{
		public OperationResult(Result result, Reason reason)
		{
			Result = result;
			Reason = reason;
		}

		public Result Result { get; }
		public Reason Reason { get; }
	}

	public class CertificateControllerException : Exception
	{
		public CertificateControllerException(OperationResult operationResult) : base(operationResult.Reason.ToString())
		{
			OperationResult = operationResult;
		}

		public OperationResult OperationResult { get; }
	}

	public static class AutoCertSupport
	{
		public static bool IsAutoCertSuppported(string modelName)
		{
			Model model = Devices.FindModel(modelName);
			return model != null && model.AutoCertificate;
		}
	}

	public interface ICertificateController
	{
		OperationResult ImportDeviceCertificate(string fileName, string password, List<ASSIGNMENT_PROTOCOL_TYPE> protocols);
		OperationResult DeleteDevicCertificate(string subject);
		OperationResult AssignCertificateToProtocols(string subject, List<ASSIGNMENT_PROTOCOL_TYPE> protocols);
		OperationResult SetScepValuesToDevice(ScepValue scepValue);
		OperationResult EnrollCertificate(CsrValue csrValue);
		OperationResult ImportRootCertificate(string fileName);
		OperationResult DeleteRootCertificate(string subject);
	}

	public static class CertificateControllerFactory
	{
		/// <summary>A controller for a model with certificate setup, else null.</summary>
		public static ICertificateController GetCertificateController(CommunicationSettings settings)
		{
			Model model = Devices.FindModel(settings.BasedModelName);
			return model != null && model.CertificateSetup ? new CertificateController(settings) : null;
		}
	}

	class CertificateController : ICertificateController
	{
		static readonly OperationResult Done = new OperationResult(Result.SUCCESS, Reason.None);
		readonly CommunicationSettings settings;

		public CertificateController(CommunicationSettings settings)
		{
			this.settings = settings;
		}

		static OperationResult Failed(Reason reason) => new OperationResult(Result.FAILURE, reason);

		/// <summary>Logs in with the settings' credentials and runs the action on the device, locked.</summary>
		OperationResult OnDevice(Func<DeviceStandIn.Device, OperationResult> action)
		{
			DeviceStandIn.Device device = Devices.Find(settings.IpAddress);
			if (device == null)
				return Failed(Reason.DeviceStatusError);
			lock (device)
				return device.Accepts(settings.LoginUserName, settings.Password) ? action(device) : Failed(Reason.AuthenticationFailure);
		}

		static bool Names(string subject, string name)
		{
			return subject == name || subject == "CN=" + name;
		}

		public OperationResult ImportDeviceCertificate(string fileName, string password, List<ASSIGNMENT_PROTOCOL_TYPE> protocols)
		{
			X509Certificate2 certificate;
			try
			{
				certificate = new X509Certificate2(fileName, password);
			}
			catch (CryptographicException)
			{
				return Failed(Reason.InvalidPasswordError);
			}
			return OnDevice(device =>
			{
				// A device certificate needs its private key.
				if (!certificate.HasPrivateKey || device.Certificates.Any(c => c.Subject == certificate.Subject))
					return Failed(Reason.InvalidOrExistCertificate);
				device.Certificates.Add(new DeviceCertificate { Subject = certificate.Subject, Protocols = protocols.ToList() });
				return Done;
			});
		}

		public OperationResult DeleteDevicCertificate(string subject)
		{
			return OnDevice(device => device.Certificates.RemoveAll(c => Names(c.Subject, subject)) > 0 ? Done : Failed(Reason.NotFound));
		}

		public OperationResult AssignCertificateToProtocols(string subject, List<ASSIGNMENT_PROTOCOL_TYPE> protocols)
		{
			return OnDevice(device =>
			{
				DeviceCertificate certificate = device.Certificates.FirstOrDefault(c => Names(c.Subject, subject));
				if (certificate == null)
					return Failed(Reason.NotFound);
				certificate.Protocols = protocols.ToList();
				return Done;
			});
		}

		public OperationResult SetScepValuesToDevice(ScepValue scepValue)
		{
			return OnDevice(device =>
			{
				device.Scep = scepValue;
				return Done;
			});
		}

		/// <summary>Needs SCEP settings with a CA server; the enrolled certificate goes to the request's area.</summary>
		public OperationResult EnrollCertificate(CsrValue csrValue)
		{
			return OnDevice(device =>
			{
				if (device.Scep == null || string.IsNullOrEmpty(device.Scep.CaServerAddress))
					return Failed(Reason.Unknown);
				device.Certificates.RemoveAll(c => c.InstallationArea == csrValue.InstallationArea && c.Subject == "CN=" + csrValue.CommonName);
				device.Certificates.Add(new DeviceCertificate { Subject = "CN=" + csrValue.CommonName, InstallationArea = csrValue.InstallationArea });
				return Done;
			});
		}

		public OperationResult ImportRootCertificate(string fileName)
		{
			X509Certificate2 certificate;
			try
			{
				certificate = new X509Certificate2(fileName);
			}
			catch (CryptographicException)
			{
				return Failed(Reason.InvalidOrExistCertificate);
			}
			return OnDevice(device =>
			{
				if (device.RootCertificates.Any(c => c.Subject == certificate.Subject))
					return Failed(Reason.InvalidOrExistCertificate);
				device.RootCertificates.Add(new RootCertificate { Subject = certificate.Subject });
				return Done;
			});
		}

		public OperationResult DeleteRootCertificate(string subject)
		{
			return OnDevice(device => device.RootCertificates.RemoveAll(c => Names(c.Subject, subject)) > 0 ? Done : Failed(Reason.NotFound));
		}
	}
}
