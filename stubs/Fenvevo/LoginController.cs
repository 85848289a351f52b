// Stand-in for the Fenvevo login controller (the device maker's): logs in to a device of the device
// stand-in (Devices.cs) with the adaptor's credentials and changes its Command Center password.
using Fenvevo.Core.Adaptors;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.LoginController
{
	public interface ILoginController
	{
		bool Login(LoginController.LoginLevel level);
		void ChangeCommandCenterPassword(string newPassword, string nicFirmwareVersion);
	}

	public class LoginController : ILoginController
	{
		/// <summary>The access a login asks for; the stand-in's one account has both.</summary>
		public enum LoginLevel { user, admin, TYPE_GUEST, TYPE_MANAGER, TYPE_ADMIN }

		readonly AdaptorParams adaptorParams;

		LoginController(AdaptorParams adaptorParams)
		{
			this.adaptorParams = adaptorParams;
		}

		public static ILoginController GetLoginController(AdaptorParams adaptorParams, string modelName, string deviceId)
		{
			return new LoginController(adaptorParams);
		}

		/// <summary>True when the device takes the adaptor's user name and password.</summary>
		public bool Login(LoginLevel level)
		{
			DeviceStandIn.Device device = Devices.Reach(adaptorParams.Address, "Login");
			var login = adaptorParams.AdaptorLoginParams;
			lock (device)
				return login != null && device.Accepts(login.User, login.Password);
		}

		/// <summary>Needs the current Command Center password in the adaptor's login parameters.</summary>
		public void ChangeCommandCenterPassword(string newPassword, string nicFirmwareVersion)
		{
			DeviceStandIn.Device device = Devices.Reach(adaptorParams.Address, "ChangeCommandCenterPassword");
			lock (device)
			{
				var login = adaptorParams.AdaptorLoginParams;
				if (login == null || login.CommandCenterPassword != device.CommandCenterPassword)
					throw new DeviceControllerAuthenticationException(adaptorParams.Address, "ChangeCommandCenterPassword", "Wrong Command Center password");
				device.CommandCenterPassword = newPassword;
			}
		}
	}
}
