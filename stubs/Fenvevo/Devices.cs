// The device stand-in: the printers/MFPs the framework would speak to (SNMP, SOAP, their login)
// cannot be had here, so they are simulated in memory from devices.xml beside this assembly,
// keyed by IP address. An address with no entry does not answer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Fenvevo.DeviceStandIn
{
	/// <summary>What the framework looks up per model.</summary>
	public class Model
	{
		public string Name;
		public string Generation;
		public string RestartMinVersion;
		public string DevFile;
		public bool AutoCertificate;
		public bool CertificateSetup;
		public readonly Dictionary<int, string> SoapVersions = new Dictionary<int, string>();
	}

	/// <summary>One simulated device; lock it while reading or changing its state.</summary>
	public class Device
	{
		public string Address;
		public Model Model;
		public string Moid;
		public string Serial;
		public string Mac;
		public string HostName;
		public string User;
		public string Password;
		public string CommandCenterPassword;
		public readonly Dictionary<int, object> Properties = new Dictionary<int, object>();
		/// <summary>What was done to the device, in order ("restart", "network-restart", ...).</summary>
		public readonly List<string> History = new List<string>();
		/// <summary>The settings of each multi-set feature, by name.</summary>
		public readonly Dictionary<string, Dictionary<string, string>> Settings = new Dictionary<string, Dictionary<string, string>>();
		public readonly List<Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects.DeviceCertificate> Certificates = new List<Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects.DeviceCertificate>();
		public readonly List<Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects.RootCertificate> RootCertificates = new List<Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects.RootCertificate>();
		public Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects.ScepValue Scep;
		public readonly List<Fenvevo.Device.Controllers.HyPASController.Types.InstalledApplication> Applications = new List<Fenvevo.Device.Controllers.HyPASController.Types.InstalledApplication>();
		public readonly List<Fenvevo.Device.Controllers.OptionKitController.OptionKit> OptionKits = new List<Fenvevo.Device.Controllers.OptionKitController.OptionKit>();

		public bool Accepts(string user, string password)
		{
			return user == User && password == Password;
		}
	}

	public static class Devices
	{
		static readonly Dictionary<string, Model> models = new Dictionary<string, Model>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();

		static Devices()
		{
			var document = new XmlDocument();
			// CodeBase, not Location: a test runner may run a shadow copy of this assembly.
			document.Load(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Devices).Assembly.CodeBase).LocalPath), "devices.xml"));
			foreach (XmlElement element in document.SelectNodes("/devices/model"))
			{
				var model = new Model
				{
					Name = element.GetAttribute("name"),
					Generation = element.GetAttribute("generation"),
					RestartMinVersion = element.GetAttribute("restartMinVersion"),
					DevFile = element.GetAttribute("devFile"),
					AutoCertificate = element.GetAttribute("autoCertificate") == "true",
					CertificateSetup = element.GetAttribute("certificateSetup") == "true",
				};
				foreach (XmlElement soap in element.SelectNodes("soap"))
					model.SoapVersions[int.Parse(soap.GetAttribute("id"))] = soap.GetAttribute("version");
				models[model.Name] = model;
			}
			foreach (XmlElement element in document.SelectNodes("/devices/device"))
			{
				var device = new Device
				{
					Address = element.GetAttribute("address"),
					Model = models[element.GetAttribute("model")],
					Moid = element.GetAttribute("moid"),
					Serial = element.GetAttribute("serial"),
					Mac = element.GetAttribute("mac"),
					HostName = element.GetAttribute("host"),
					User = element.GetAttribute("user"),
					Password = element.GetAttribute("password"),
					CommandCenterPassword = element.GetAttribute("commandCenterPassword"),
				};
				foreach (XmlElement property in element.SelectNodes("property"))
					device.Properties[int.Parse(property.GetAttribute("id"))] = ParseValue(property.GetAttribute("type"), property.GetAttribute("value"));
				foreach (XmlElement feature in element.SelectNodes("settings"))
				{
					var settings = device.Settings[feature.GetAttribute("feature")] = new Dictionary<string, string>();
					foreach (XmlElement setting in feature.SelectNodes("setting"))
						settings[setting.GetAttribute("name")] = setting.GetAttribute("value");
				}
				foreach (XmlElement kit in element.SelectNodes("kit"))
					device.OptionKits.Add(new Fenvevo.Device.Controllers.OptionKitController.OptionKit
					{
						Name = kit.GetAttribute("name"),
						Installed = kit.GetAttribute("installed") == "true",
						License = kit.GetAttribute("license"),
						RemainingTrials = uint.Parse(kit.GetAttribute("trials")),
					});
				devices[device.Address] = device;
			}
		}

		/// <summary>Values are strings unless typed "int", or "list" (items separated by '~').</summary>
		static object ParseValue(string type, string value)
		{
			if (type == "int")
				return int.Parse(value, CultureInfo.InvariantCulture);
			if (type == "list")
				return new ArrayList(value.Split('~'));
			return value;
		}

		/// <summary>The device at the address; where nothing answers, the controllers' timeout.</summary>
		public static Device Reach(string address, string operatorName)
		{
			Device device = Find(address);
			if (device == null)
				throw new Fenvevo.Device.Controllers.DeviceController.DeviceControllerTimeoutException(address, operatorName, "No Response");
			return device;
		}

		/// <summary>Reaches the device and logs in with the adaptor's credentials; wrong ones give the controllers' authentication error.</summary>
		public static Device LogIn(Fenvevo.Core.Adaptors.AdaptorParams adaptorParams, string operatorName)
		{
			Device device = Reach(adaptorParams.Address, operatorName);
			var login = adaptorParams.AdaptorLoginParams;
			lock (device)
				if (login == null || !device.Accepts(login.User, login.Password))
					throw new Fenvevo.Device.Controllers.DeviceController.DeviceControllerAuthenticationException(adaptorParams.Address, operatorName, "authenticationError");
			return device;
		}

		/// <summary>The device at the address, or null when nothing answers there.</summary>
		public static Device Find(string address)
		{
			Device device;
			return address != null && devices.TryGetValue(address, out device) ? device : null;
		}

		/// <summary>Every device, by address.</summary>
		public static IEnumerable<Device> All => devices.Values;

		/// <summary>The model by name, or null for a model the table does not know.</summary>
		public static Model FindModel(string name)
		{
			Model model;
			return name != null && models.TryGetValue(name, out model) ? model : null;
		}
	}
}
