// Stand-in for the Fenvevo multi-set framework (the device maker's): copying settings between
// devices of the device stand-in (Devices.cs), which holds each device's settings per feature.
// A template here is a plain XML file, <template feature="..." model="..."><setting name="..."
// value="..." />...</template>; several features travel as a zip of such files. Each destination
// device's outcome is raised as "MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Fenvevo.Core.Services.Messaging;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using Fenvevo.Device.Services.MultiSetService;
using Fenvevo.DeviceStandIn;
using Ionic.Zip;

namespace Fenvevo.Device.Services.MultiSetService
{
	/// <summary>The settings service a copier works through.</summary>
	public interface IMultiSetService
	{
	}

	/// <summary>The settings service of a composite copier: the features it expects per device group.</summary>
	public class CompositeSettingsService : IMultiSetService
	{
		public Dictionary<string, List<IMultiSetService>> DeviceGroupsAndCopiers { get; private set; }

		/// <summary>After a source file was set: "" when it holds every feature, else "NOT_ALL_FEATURES", "NO_FEATURE" or "INVALID".</summary>
		public string ValidationResult { get; internal set; }

		public void SetDeviceGroupsAndCopiers(Dictionary<string, List<IMultiSetService>> groups)
		{
			DeviceGroupsAndCopiers = groups;
		}
	}
}

namespace Fenvevo.Device.Applications.CommonMultiSet
{
	public enum RebootOptionEnum { NOT_APPLICABLE, MUST_RESTART, CAN_SKIP, CAN_BE_POSTPONED, DIP_SW_RESTART_NEEDED }

	/// <summary>What the framework knows of a model.</summary>
	public class ModelHandler
	{
		static readonly ModelHandler handler = new ModelHandler();

		public class Model
		{
			public string Name { get; set; }
			public string DevFile { get; set; }
		}

		public static ModelHandler getModelHandler() => handler;

		public Model getModel(string modelName)
		{
			DeviceStandIn.Model model = Devices.FindModel(modelName);
			return new Model { Name = modelName, DevFile = model == null ? string.Empty : model.DevFile };
		}
	}

	public static class XMLValidationUtils
	{
		/// <summary>Named as the agent's multi-set features.</summary>
		public enum MultiSetFeature { SystemSettings, NetworkSettings, DefaultSettings, AuthSettings, UserList, AddressBook, DocumentBox, NetworkGroups, VMB, AccountList, DeviceAccountsSettings, RemoteSettings }

		static readonly Dictionary<string, MultiSetFeature> byCopierName = new Dictionary<string, MultiSetFeature>
		{
			{ "DeviceSystemSettings", MultiSetFeature.SystemSettings }, { "DeviceNetworkSettings", MultiSetFeature.NetworkSettings },
			{ "DeviceDefaultSettings", MultiSetFeature.DefaultSettings }, { "DeviceAuthenticationSettings", MultiSetFeature.AuthSettings },
			{ "DeviceUserList", MultiSetFeature.UserList }, { "AddressBook", MultiSetFeature.AddressBook },
			{ "Device Document Box", MultiSetFeature.DocumentBox }, { "PAC", MultiSetFeature.NetworkGroups }, { "VMB", MultiSetFeature.VMB },
			{ "AccountList", MultiSetFeature.AccountList }, { "DeviceAccountingSettings", MultiSetFeature.DeviceAccountsSettings },
			{ "RemoteServicesSettings", MultiSetFeature.RemoteSettings },
		};

		/// <summary>The features of a template or of a zip of templates; null for anything else.</summary>
		public static List<MultiSetFeature> getFeaturesFromFile(string path)
		{
			try
			{
				return Copiers.Template.ReadAll(path).Select(t => byCopierName[t.Feature]).ToList();
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}

namespace Fenvevo.Device.Applications.CommonDeviceProperties
{
	public static partial class GuiCheckLogin
	{
		public enum AuthenticationResult { SUCCESS, BAD_CONNECT, CANCEL, COMMON_AUTH_FAIL, USER_ADMIN_AUTH_FAIL, BASIC_AUTH_FAIL, COMMON_SYSTEM_AUTH_FAIL }

		/// <summary>Logs in to a cached device with its cached credentials.</summary>
		public static AuthenticationResult LoginWithoutAuthDialogAdvanced(ServiceMessageSaver messageSaver, string deviceId, LoginLevel level)
		{
			List<string> reasons = LoginWithoutAuthDialog(messageSaver ?? new ServiceMessageSaver(), deviceId, level);
			if (reasons == null)
				return AuthenticationResult.SUCCESS;
			return reasons.Contains("authenticationError") ? AuthenticationResult.COMMON_AUTH_FAIL : AuthenticationResult.BAD_CONNECT;
		}
	}
}

namespace Fenvevo.Device.Applications.CommonMultiSet.Copiers
{
	/// <summary>One feature's settings as a template holds them.</summary>
	class Template
	{
		public string Feature;
		public string Model;
		public Dictionary<string, string> Settings = new Dictionary<string, string>();

		public static Template Read(Stream stream)
		{
			var document = new XmlDocument();
			document.Load(stream);
			XmlElement root = document.DocumentElement;
			if (root.Name != "template" || root.GetAttribute("feature").Length == 0)
				throw new FormatException("Not a multi-set template.");
			var template = new Template { Feature = root.GetAttribute("feature"), Model = root.GetAttribute("model") };
			foreach (XmlElement setting in root.SelectNodes("setting"))
				template.Settings[setting.GetAttribute("name")] = setting.GetAttribute("value");
			return template;
		}

		/// <summary>The one template of an XML file, or every template of a zip.</summary>
		public static List<Template> ReadAll(string path)
		{
			if (!ZipFile.IsZipFile(path))
				using (Stream stream = File.OpenRead(path))
					return new List<Template> { Read(stream) };
			var templates = new List<Template>();
			using (ZipFile zip = ZipFile.Read(path))
				foreach (ZipEntry entry in zip)
					using (Stream stream = entry.OpenReader())
						templates.Add(Read(stream));
			return templates;
		}

		public void Write(Stream stream)
		{
			using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, CloseOutput = false }))
			{
				writer.WriteStartElement("template");
				writer.WriteAttributeString("feature", Feature);
				writer.WriteAttributeString("model", Model ?? string.Empty);
				foreach (KeyValuePair<string, string> setting in Settings)
				{
					writer.WriteStartElement("setting");
					writer.WriteAttributeString("name", setting.Key);
					writer.WriteAttributeString("value", setting.Value);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
		}
	}

	public interface IMultiSetCopier
	{
		string Name { get; }
		bool IsRestartDevice { get; set; }
		void SetDestinationType(string modelName);
		void SetDestinationFile(string path);
		void SetDestinationDevices(List<string> deviceIds);
		void SetSourceDevice(string deviceId);
		/// <summary>Throws when the file is not a template this copier takes.</summary>
		void SetSourceFile(string path);
		GuiCheckLogin.LoginLevel GetLoginLevelForSourceDevice(string deviceId);
		bool IsSupportedAsSourceDevice(string deviceId);
		/// <summary>From the source device to the destination file, or from the source file to the destination devices.</summary>
		void Copy();
	}

	/// <summary>Copies one feature.</summary>
	public class MultiSetCopier : IMultiSetCopier, IMultiSetService
	{
		protected string destinationType;
		protected string destinationFile;
		protected List<string> destinationDevices = new List<string>();
		protected string sourceDevice;
		internal List<Template> sourceTemplates;

		public MultiSetCopier(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public bool IsRestartDevice { get; set; }
		public bool DeletePreviousSettings { get; set; }
		public IMultiSetService MultiSetService => this;

		public void SetDestinationType(string modelName) => destinationType = modelName;
		public void SetDestinationFile(string path) => destinationFile = path;
		public void SetDestinationDevices(List<string> deviceIds) => destinationDevices = deviceIds;
		public void SetSourceDevice(string deviceId) => sourceDevice = deviceId;
		public GuiCheckLogin.LoginLevel GetLoginLevelForSourceDevice(string deviceId) => GuiCheckLogin.LoginLevel.TYPE_MANAGER;

		public virtual void SetSourceFile(string path)
		{
			List<Template> templates = Template.ReadAll(path);
			if (templates.Count != 1 || templates[0].Feature != Name)
				throw new FormatException("Not a " + Name + " template.");
			RefuseUnknownModels(templates);
			sourceTemplates = templates;
		}

		/// <summary>Throws when the destination model, or a template's model, is one that no device of devices.xml has.</summary>
		internal void RefuseUnknownModels(List<Template> templates)
		{
			foreach (string model in templates.Select(t => t.Model).Concat(destinationType == null ? new string[0] : new[] { destinationType }))
				if (Devices.FindModel(model) == null)
					throw new NotSupportedException("Unknown model: " + model);
		}

		/// <summary>True when the device holds this feature's settings.</summary>
		public bool IsSupportedAsSourceDevice(string deviceId)
		{
			DeviceStandIn.Device device = Reach(deviceId);
			lock (device)
				return device.Settings.ContainsKey(Name);
		}

		internal static DeviceStandIn.Device Reach(string deviceId)
		{
			ConnectionInfo info = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
			DeviceStandIn.Device device = info == null ? null : Devices.Find(info.IpAddress);
			if (device == null)
				throw new Controllers.DeviceController.DeviceControllerTimeoutException(info == null ? null : info.IpAddress, "MultiSet", "No Response");
			return device;
		}

		/// <summary>The source device's settings of this feature as a template.</summary>
		internal Template Export()
		{
			DeviceStandIn.Device device = Reach(sourceDevice);
			lock (device)
			{
				Dictionary<string, string> settings;
				if (!device.Settings.TryGetValue(Name, out settings))
					throw new NotSupportedException(Name + " is not supported by " + device.Address);
				return new Template { Feature = Name, Model = destinationType ?? device.Model.Name, Settings = new Dictionary<string, string>(settings) };
			}
		}

		public virtual void Copy()
		{
			if (sourceTemplates == null)
			{
				using (Stream stream = File.Create(destinationFile))
					Export().Write(stream);
				return;
			}
			new MultiSetCompositeCopier { IsRestartDevice = IsRestartDevice, DeletePreviousSettings = DeletePreviousSettings }.Import(this, sourceTemplates, destinationDevices);
		}
	}

	/// <summary>Copies several features at once, through a zip of templates.</summary>
	public class MultiSetCompositeCopier : MultiSetCopier
	{
		const string MessageEvent = "MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT";
		readonly CompositeSettingsService service = new CompositeSettingsService();
		List<MultiSetCopier> copiers = new List<MultiSetCopier>();

		public MultiSetCompositeCopier() : base("Composite")
		{
		}

		public new IMultiSetService MultiSetService => service;

		public void SetEmptyGroupsAndCopiers(string modelName, List<IMultiSetCopier> featureCopiers)
		{
			destinationType = modelName;
			copiers = featureCopiers.Cast<MultiSetCopier>().ToList();
		}

		public void SetDevicesGroupsAndCopiers(string sourceDeviceId, List<string> deviceIds, List<IMultiSetCopier> featureCopiers)
		{
			destinationDevices = deviceIds;
			copiers = featureCopiers.Cast<MultiSetCopier>().ToList();
		}

		public void SetDevicesGroupsAndCopiers(Dictionary<string, List<string>> groups, List<IMultiSetCopier> featureCopiers)
		{
			destinationDevices = groups.Values.SelectMany(g => g).ToList();
			copiers = featureCopiers.Cast<MultiSetCopier>().ToList();
		}

		/// <summary>Whether the source device takes the login the copy needs.</summary>
		public GuiCheckLogin.AuthenticationResult getAuthenticationResult()
		{
			return GuiCheckLogin.LoginWithoutAuthDialogAdvanced(null, sourceDevice, GuiCheckLogin.LoginLevel.TYPE_MANAGER);
		}

		/// <summary>Takes a template or a zip of templates; ValidationResult tells how far it fits the expected features.</summary>
		public override void SetSourceFile(string path)
		{
			List<string> expected = (service.DeviceGroupsAndCopiers == null ? copiers.Cast<IMultiSetService>() : service.DeviceGroupsAndCopiers.Values.SelectMany(g => g))
				.Cast<MultiSetCopier>().Select(c => c.Name).ToList();
			try
			{
				sourceTemplates = Template.ReadAll(path);
				RefuseUnknownModels(sourceTemplates);
			}
			catch (Exception)
			{
				service.ValidationResult = "INVALID";
				throw;
			}
			int found = expected.Count(name => sourceTemplates.Any(t => t.Feature == name));
			service.ValidationResult = found == 0 ? "NO_FEATURE" : found < expected.Count ? "NOT_ALL_FEATURES" : string.Empty;
		}

		/// <summary>Network settings need the device restarted; the other features take effect at once.</summary>
		public RebootOptionEnum IsRestartNeedForAcceptSettings()
		{
			return sourceTemplates != null && sourceTemplates.Any(t => t.Feature == "DeviceNetworkSettings") ? RebootOptionEnum.MUST_RESTART : RebootOptionEnum.NOT_APPLICABLE;
		}

		public override void Copy()
		{
			if (sourceTemplates == null)
			{
				using (var zip = new ZipFile())
				{
					foreach (MultiSetCopier copier in copiers)
					{
						copier.SetSourceDevice(sourceDevice);
						copier.SetDestinationType(destinationType);
						var data = new MemoryStream();
						copier.Export().Write(data);
						zip.AddEntry(copier.Name + ".xml", data.ToArray());
					}
					zip.Save(destinationFile);
				}
				return;
			}
			Import(this, sourceTemplates.Where(t => copiers.Count == 0 || copiers.Any(c => c.Name == t.Feature)).ToList(), destinationDevices);
		}

		/// <summary>Writes the templates' settings into each device, raising one message per device and feature.</summary>
		internal void Import(object sender, List<Template> templates, List<string> deviceIds)
		{
			var progress = new ServiceMessageSaver();
			foreach (string deviceId in deviceIds)
			{
				ConnectionInfo info = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
				foreach (Template template in templates)
				{
					if (progress.IsCanceled)
						return;
					string reason = string.Empty;
					DeviceStandIn.Device device = info == null ? null : Devices.Find(info.IpAddress);
					if (device == null)
						reason = "Not Connected";
					else
						lock (device)
						{
							if (!device.Accepts(info.Login.UserAccessLogin, info.Login.UserAccessPassword))
								reason = "authenticationError";
							else
							{
								Dictionary<string, string> settings;
								if (DeletePreviousSettings || !device.Settings.TryGetValue(template.Feature, out settings))
									device.Settings[template.Feature] = settings = new Dictionary<string, string>();
								foreach (KeyValuePair<string, string> setting in template.Settings)
									settings[setting.Key] = setting.Value;
								if (IsRestartDevice)
									device.History.Add("restart");
							}
						}
					string[] message =
					{
						device == null ? string.Empty : device.Model.Name, info == null ? string.Empty : info.IpAddress, device == null ? string.Empty : device.HostName,
						template.Feature, reason.Length == 0 ? "Success" : "Failed", reason,
					};
					EventManagerFactory.GetEventManager().RaiseEvent(sender, MessageEvent, new Hashtable
					{
						{ "message", message }, { "isError", reason.Length > 0 }, { "IProgressSender", progress },
					});
				}
			}
		}
	}

	public static class CoperUtilites
	{
		/// <summary>A copier for the feature of that name.</summary>
		public static IMultiSetCopier GetTemplateTypeByName(string name) => new MultiSetCopier(name);

		/// <summary>A copier for the feature of the template file, or null when it is not a template.</summary>
		public static IMultiSetCopier GetTemplateType(string path)
		{
			try
			{
				List<Template> templates = Template.ReadAll(path);
				return templates.Count == 1 ? new MultiSetCopier(templates[0].Feature) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
