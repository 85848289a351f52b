// Stand-in for the Fenvevo remote-settings controller (the device maker's): registering a device
// with a remote service. The device stand-in (Devices.cs) records the proxy and the registration.
using Fenvevo.Core.Adaptors;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.RemoteSettingsController
{
	/// <summary>What to register with: the remote service's address, its credentials and the proxy.</summary>
	public class DeviceRegistrationObj
	{
		public enum RegistrationModeType { UseAccessCode, UseUsernameAccessCode, UseUsernamePassword }

		public RegistrationModeType RegistrationMode { get; set; }
		public string URL { get; set; }
		public string ProxyUsername { get; set; }
		public string ProxyPassword { get; set; }
		public string AccessCode { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string Description { get; set; }
	}

	public interface IDeviceRegistrationController
	{
		void SetRegistrationProxy(DeviceRegistrationObj registration);
		void RegisterDevice(DeviceRegistrationObj registration);
	}

	public class DeviceRegistrationController : IDeviceRegistrationController
	{
		readonly AdaptorParams adaptorParams;

		DeviceRegistrationController(AdaptorParams adaptorParams)
		{
			this.adaptorParams = adaptorParams;
		}

		public static IDeviceRegistrationController GetController(string modelName, AdaptorParams adaptorParams)
		{
			return new DeviceRegistrationController(adaptorParams);
		}

		/// <summary>Logs in to the device with the adaptor's credentials, then records the setting.</summary>
		void Record(string operatorName, string setting)
		{
			DeviceStandIn.Device device = Devices.LogIn(adaptorParams, operatorName);
			lock (device)
				device.History.Add(setting);
		}

		public void SetRegistrationProxy(DeviceRegistrationObj registration)
		{
			Record("SetRegistrationProxy", "registration-proxy:" + registration.ProxyUsername);
		}

		public void RegisterDevice(DeviceRegistrationObj registration)
		{
			Record("RegisterDevice", "registration:" + registration.RegistrationMode + ":" + registration.URL);
		}
	}
}
