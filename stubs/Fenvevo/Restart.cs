// Stand-in for the Fenvevo restart controller and the GUI login check (the device maker's): they act
// on the device stand-in (Devices.cs), which records each restart in its history.
using System.Collections.Generic;
using Fenvevo.Core.Adaptors;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.RestartDeviceController
{
	public interface IRestartDeviceController
	{
		void RestartDevice();
		void RestartNetwork();
	}

	public class RestartDeviceController : IRestartDeviceController
	{
		readonly AdaptorParams adaptorParams;

		RestartDeviceController(AdaptorParams adaptorParams)
		{
			this.adaptorParams = adaptorParams;
		}

		/// <summary>A controller for a model the stand-in knows, else null.</summary>
		public static IRestartDeviceController GetRestartDeviceController(string modelName, AdaptorParams adaptorParams)
		{
			return Devices.FindModel(modelName) == null ? null : new RestartDeviceController(adaptorParams);
		}

		void Record(string what)
		{
			DeviceStandIn.Device device = Devices.LogIn(adaptorParams, what);
			lock (device)
				device.History.Add(what);
		}

		public void RestartDevice() => Record("restart");

		public void RestartNetwork() => Record("network-restart");
	}
}

namespace Fenvevo.Device.Applications.CommonDeviceProperties
{
	/// <summary>Collects the progress messages of an operation.</summary>
	public class ServiceMessageSaver
	{
		/// <summary>Set by a listener to stop the operation that reports through this saver.</summary>
		public bool IsCanceled { get; set; }

		public List<string> Messages { get; } = new List<string>();

		public void SendMessage(string message)
		{
			lock (Messages)
				Messages.Add(message);
		}
	}

	/// <summary>Logs in to a cached device with its cached credentials, without asking anyone.</summary>
	public static partial class GuiCheckLogin
	{
		public enum LoginLevel { USER, TYPE_MANAGER }

		/// <summary>Null when the login succeeds; else the reasons, as localization keys ("authenticationError").</summary>
		public static List<string> LoginWithoutAuthDialog(ServiceMessageSaver messageSaver, string deviceId, LoginLevel level)
		{
			ConnectionInfo info = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
			DeviceStandIn.Device device = info == null ? null : Devices.Find(info.IpAddress);
			string reason = null;
			if (device == null)
				reason = "connectionError";
			else
				lock (device)
					if (!device.Accepts(info.Login.UserAccessLogin, info.Login.UserAccessPassword))
						reason = "authenticationError";
			if (reason == null)
				return null;
			messageSaver.SendMessage(reason);
			return new List<string> { reason };
		}
	}

	/// <summary>Texts by key; a key without text is its own text.</summary>
	public static class LocalizeManager
	{
		public static string GetLocalized(string key) => key;
	}
}
