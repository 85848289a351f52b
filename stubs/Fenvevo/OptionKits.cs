// Stand-in for the device's option kits (the device maker's controller): reads a device's kits
// from the device stand-in (Devices.cs) and activates them there. An official activation needs a
// code the device accepts; the stand-in knows no codes, so it refuses every one. A trial needs none.
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvevo.Core.Adaptors;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.OptionKitController
{
	public interface IOptionKitController
	{
		List<OptionKit> GetOptionKits();
		void Activate(string kitName, string activationCode);
		void ActivateTrial(string kitName);
	}

	public class OptionKitController : IOptionKitController
	{
		readonly AdaptorParams adaptorParams;

		OptionKitController(AdaptorParams adaptorParams)
		{
			this.adaptorParams = adaptorParams;
		}

		public static IOptionKitController GetController(string modelName, AdaptorParams adaptorParams)
		{
			return new OptionKitController(adaptorParams);
		}

		/// <summary>Logs in with the adaptor's credentials and runs the action on the device, locked.</summary>
		T OnDevice<T>(string operatorName, Func<DeviceStandIn.Device, T> action)
		{
			DeviceStandIn.Device device = Devices.LogIn(adaptorParams, operatorName);
			lock (device)
				return action(device);
		}

		OptionKit Kit(DeviceStandIn.Device device, string kitName, string operatorName)
		{
			OptionKit kit = device.OptionKits.FirstOrDefault(k => k.Name == kitName);
			if (kit == null)
				throw new DeviceControllerException(adaptorParams.Address, operatorName, "Option kit not supported: " + kitName);
			return kit;
		}

		public List<OptionKit> GetOptionKits()
		{
			return OnDevice("GetOptionKits", device => device.OptionKits.Select(k => (OptionKit)k.MemberwiseCopy()).ToList());
		}

		public void Activate(string kitName, string activationCode)
		{
			OnDevice<object>("Activate", device =>
			{
				Kit(device, kitName, "Activate");
				throw new DeviceControllerException(adaptorParams.Address, "Activate", "Invalid activation code");
			});
		}

		public void ActivateTrial(string kitName)
		{
			OnDevice<object>("ActivateTrial", device =>
			{
				OptionKit kit = Kit(device, kitName, "ActivateTrial");
				if (kit.RemainingTrials == 0)
					throw new DeviceControllerException(adaptorParams.Address, "ActivateTrial", "No trial left");
				kit.Installed = true;
				kit.License = "TRIAL";
				kit.RemainingTrials--;
				kit.TrialExpiration = DateTime.Today.AddDays(30);
				return null;
			});
		}
	}

	/// <summary>One option kit of a device.</summary>
	public class OptionKit
	{
		public string Name { get; set; }
		public bool Installed { get; set; }
		/// <summary>"OFFICIAL", "TRIAL" or "NOT_ACTIVATED".</summary>
		public string License { get; set; }
		public uint RemainingTrials { get; set; }
		public DateTime? TrialExpiration { get; set; }

		internal object MemberwiseCopy() => MemberwiseClone();
	}
}
