// Stand-in for the Fenvevo application controller (the device maker's) for the applications that run
// on devices. Applications are installed on the device stand-in (Devices.cs). A package here is a
// plain XML file, <package id="..." name="..." version="..." activationRequired="true|false" />.
// Activation with a code is a licence check the stand-in cannot pass: it knows no codes and refuses
// every one; activation without a code starts the trial mode.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Fenvevo.Core.Adaptors;
using Fenvevo.Device.Controllers.HyPASController.Types;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Applications.Services
{
	public enum ActionType { Install, Activate, Deactivate, Uninstall }

	public enum ResultType { Ok, Failed }
}

namespace Fenvevo.Device.Applications.HyPAS
{
	/// <summary>The application settings the console's UI would set, and the texts of the device's reasons.</summary>
	public static class UIController
	{
		public static string IppsPath { get; set; } = "/ipp/hypas";
		public static int PollingInterval { get; set; } = 3;
		public static int PollingTimeout { get; set; } = 300;

		/// <summary>The localization key of a reason code the device gives.</summary>
		public static string GetReasonByCode(int reason)
		{
			switch (reason)
			{
				case Fenvevo.Device.Controllers.HyPASController.HyPasResult.REASON_AUTHENTICATION: return "hypas_reason_authentication_error";
				case Fenvevo.Device.Controllers.HyPASController.HyPasResult.REASON_INVALID_CODE: return "hypas_reason_invalid_activation_code";
				case Fenvevo.Device.Controllers.HyPASController.HyPasResult.REASON_DEVICE_BUSY: return "hypas_reason_device_busy";
				case Fenvevo.Device.Controllers.HyPASController.HyPasResult.REASON_NOT_INSTALLED: return "hypas_reason_application_not_installed";
				case Fenvevo.Device.Controllers.HyPASController.HyPasResult.REASON_INVALID_PACKAGE: return "hypas_reason_invalid_package";
				default: return "hypas_reason_unknown_error";
			}
		}
	}
}

namespace Fenvevo.Device.Controllers.HyPASController.Types
{
	/// <summary>What a package says of its application.</summary>
	public class PkgInfo
	{
		public string ApplicationID { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationVersion { get; set; }
		public bool IsActivationRequired { get; set; }
	}

	public class UserValue
	{
		public UserValue(string user, string password)
		{
			User = user;
			Password = password;
		}

		public string User { get; }
		public string Password { get; }
	}

	/// <summary>Numbered as the agent's ApplicationState contract.</summary>
	public enum ApplicationState { NotActivated = 0, Activated = 1, TrialMode = 2 }

	/// <summary>An application installed on a device.</summary>
	public class InstalledApplication
	{
		public string ApplicationID { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationVersion { get; set; }
		public ApplicationState ApplicationState { get; set; }
	}
}

namespace Fenvevo.Device.Controllers.HyPASController
{
	/// <summary>0 for success; else 1 and the device's reason code.</summary>
	public class HyPasResult
	{
		public const int REASON_AUTHENTICATION = 1;
		public const int REASON_INVALID_CODE = 2;
		public const int REASON_DEVICE_BUSY = 3;
		public const int REASON_NOT_INSTALLED = 4;
		public const int REASON_INVALID_PACKAGE = 5;

		public int Result { get; set; }
		public int Reason { get; set; }
		public int Status { get; set; }
		public string DeviceStatus { get; set; }
	}

	public interface IHyPasController
	{
		HyPasResult Install(string packageFile, string ippsPath);
		HyPasResult Uninstall(string applicationId, string ippsPath);
		HyPasResult Activate(string serialNumber, string applicationId, string activationCode, string ippsPath, bool afterInstallation);
		HyPasResult Deactivate(string serialNumber, string applicationId, string activationCode, string ippsPath);
		List<InstalledApplication> GetInstalledApplications();
	}

	public class CommonHyPasController : IHyPasController
	{
		readonly UserValue user;
		readonly AdaptorParams adaptorParams;

		CommonHyPasController(UserValue user, AdaptorParams adaptorParams)
		{
			this.user = user;
			this.adaptorParams = adaptorParams;
		}

		public static IHyPasController GetController(string modelName, UserValue user, AdaptorParams adaptorParams, int pollingInterval, int pollingTimeout)
		{
			return new CommonHyPasController(user, adaptorParams);
		}

		/// <summary>Reads a package file; throws for anything that is not a package.</summary>
		public static PkgInfo GetPackageInfo(string packageFile)
		{
			var document = new XmlDocument();
			document.Load(packageFile);
			XmlElement root = document.DocumentElement;
			if (root.Name != "package" || root.GetAttribute("id").Length == 0)
				throw new FormatException("Not an application package: " + packageFile);
			return new PkgInfo
			{
				ApplicationID = root.GetAttribute("id"),
				ApplicationName = root.GetAttribute("name"),
				ApplicationVersion = root.GetAttribute("version"),
				IsActivationRequired = root.GetAttribute("activationRequired") == "true",
			};
		}

		public static bool IsPackageValid(string packageFile)
		{
			try
			{
				GetPackageInfo(packageFile);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Logs in with the user's credentials and runs the action on the device, locked.</summary>
		T OnDevice<T>(string operatorName, Func<DeviceStandIn.Device, T> action, Func<int, T> refused)
		{
			DeviceStandIn.Device device = Devices.Reach(adaptorParams.Address, operatorName);
			lock (device)
				return device.Accepts(user.User, user.Password) ? action(device) : refused(HyPasResult.REASON_AUTHENTICATION);
		}

		static HyPasResult Done() => new HyPasResult();

		static HyPasResult Refused(int reason) => new HyPasResult { Result = 1, Reason = reason };

		public HyPasResult Install(string packageFile, string ippsPath)
		{
			return OnDevice("Install", device =>
			{
				if (!IsPackageValid(packageFile))
					return Refused(HyPasResult.REASON_INVALID_PACKAGE);
				PkgInfo package = GetPackageInfo(packageFile);
				device.Applications.RemoveAll(a => a.ApplicationID == package.ApplicationID);
				device.Applications.Add(new InstalledApplication
				{
					ApplicationID = package.ApplicationID,
					ApplicationName = package.ApplicationName,
					ApplicationVersion = package.ApplicationVersion,
					ApplicationState = package.IsActivationRequired ? ApplicationState.NotActivated : ApplicationState.Activated,
				});
				return Done();
			}, Refused);
		}

		public HyPasResult Uninstall(string applicationId, string ippsPath)
		{
			return OnDevice("Uninstall", device => device.Applications.RemoveAll(a => a.ApplicationID == applicationId) > 0 ? Done() : Refused(HyPasResult.REASON_NOT_INSTALLED), Refused);
		}

		/// <summary>With a code: refused, the stand-in knows no codes. Without one: the trial mode.</summary>
		public HyPasResult Activate(string serialNumber, string applicationId, string activationCode, string ippsPath, bool afterInstallation)
		{
			return OnDevice("Activate", device =>
			{
				InstalledApplication application = device.Applications.FirstOrDefault(a => a.ApplicationID == applicationId);
				if (application == null)
					return Refused(HyPasResult.REASON_NOT_INSTALLED);
				if (!string.IsNullOrEmpty(activationCode))
					return Refused(HyPasResult.REASON_INVALID_CODE);
				application.ApplicationState = ApplicationState.TrialMode;
				return Done();
			}, Refused);
		}

		public HyPasResult Deactivate(string serialNumber, string applicationId, string activationCode, string ippsPath)
		{
			return OnDevice("Deactivate", device =>
			{
				InstalledApplication application = device.Applications.FirstOrDefault(a => a.ApplicationID == applicationId);
				if (application == null)
					return Refused(HyPasResult.REASON_NOT_INSTALLED);
				application.ApplicationState = ApplicationState.NotActivated;
				return Done();
			}, Refused);
		}

		public List<InstalledApplication> GetInstalledApplications()
		{
			return OnDevice("GetInstalledApplications",
				device => device.Applications.Select(a => new InstalledApplication
				{
					ApplicationID = a.ApplicationID,
					ApplicationName = a.ApplicationName,
					ApplicationVersion = a.ApplicationVersion,
					ApplicationState = a.ApplicationState,
				}).ToList(),
				reason => { throw new DeviceController.DeviceControllerAuthenticationException(adaptorParams.Address, "GetInstalledApplications", "authenticationError"); });
		}
	}
}
