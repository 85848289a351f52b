// Stand-in for the Fenvevo core framework (the device maker's): the event manager, the extension
// handler, the workspace configuration and log protection, small and working.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Fenvevo.Core.Services.Messaging
{
	/// <summary>A named event and its properties.</summary>
	public class GlobalEventArgs : EventArgs
	{
		readonly Hashtable properties;

		public GlobalEventArgs(string eventName, Hashtable properties)
		{
			EventName = eventName;
			this.properties = properties;
		}

		public string EventName { get; }

		public Hashtable GetProperties() => properties;
	}

	public delegate void GlobalEventHandler(object sender, GlobalEventArgs e);

	public interface IEventManager
	{
		void AddHandler(string eventName, GlobalEventHandler handler);
		void RemoveHandler(string eventName, GlobalEventHandler handler);
		void RaiseEvent(object sender, string eventName, Hashtable properties);
	}

	/// <summary>Named events, each carrying a Hashtable of properties, delivered to every handler in turn.</summary>
	public class EventManager : IEventManager
	{
		readonly Dictionary<string, GlobalEventHandler> handlers = new Dictionary<string, GlobalEventHandler>();

		public void AddHandler(string eventName, GlobalEventHandler handler)
		{
			lock (handlers)
			{
				GlobalEventHandler existing;
				handlers.TryGetValue(eventName, out existing);
				handlers[eventName] = existing + handler;
			}
		}

		public void RemoveHandler(string eventName, GlobalEventHandler handler)
		{
			lock (handlers)
			{
				GlobalEventHandler existing;
				if (handlers.TryGetValue(eventName, out existing))
					handlers[eventName] = existing - handler;
			}
		}

		public void RaiseEvent(object sender, string eventName, Hashtable properties)
		{
			GlobalEventHandler handler;
			lock (handlers)
				handlers.TryGetValue(eventName, out handler);
			handler?.Invoke(sender, new GlobalEventArgs(eventName, properties));
		}
	}

	public static class EventManagerFactory
	{
		static readonly EventManager manager = new EventManager();

		public static EventManager GetEventManager() => manager;
	}
}

namespace Fenvevo.Core.Extension
{
	public interface IActivator
	{
		event EventHandler OwnerChanged;
		object Owner { get; set; }
		void Initialize(Dictionary<string, string[]> args);
		void Start(Dictionary<string, string[]> args);
		void Stop(Dictionary<string, string[]> args);
	}

	/// <summary>Initialises and starts the activators that the add-in tree lists under ActivatorsPath.</summary>
	public static class ExtensionHandler
	{
		public const string ActivatorsPath = "/Fenvevo/Activators";

		public static void InitializeAddins(Dictionary<string, string[]> args)
		{
			foreach (IActivator activator in ICSharpCode.Core.AddInTree.BuildItems<IActivator>(ActivatorsPath, null))
			{
				activator.Initialize(args);
				activator.Start(args);
			}
		}
	}
}

namespace Fenvevo.Core.Services.Configuration
{
	/// <summary>Workspace properties kept in memory for the folder they were initialised with.</summary>
	public class PropertyXml
	{
		public string Folder { get; private set; }
		public string Name { get; private set; }

		public void Initialize(string folder, string name)
		{
			Folder = folder;
			Name = name;
		}
	}

	public static class Configuration
	{
		public static PropertyXml WorkspaceProperty { get; set; }
	}
}

namespace Fenvevo.Core.Security.Protection
{
	/// <summary>Masks the values of password-like fields in text bound for a log.</summary>
	public static class LogProtector
	{
		static readonly Regex secret = new Regex(@"((?:password|pwd|passwd|community)[^:=\r\n]*[:=][ \t]*)([^\r\n,;]*)", RegexOptions.IgnoreCase);

		public static string Protect(object value)
		{
			return value == null ? null : secret.Replace(value.ToString(), m => m.Groups[1].Value + (m.Groups[2].Value.Length == 0 ? "" : "********"));
		}
	}
}

namespace Fenvevo.Core.Services.Soap.DeviceSettingManagement
{
	public static class DeviceSettings
	{
		public enum SCEP_REVOCATION_CHECK_TYPE { OFF }

		/// <summary>The account a device uses with a proxy.</summary>
		public class PROXY_ACCOUNT_ENTRY
		{
			public string user_name;
			public string password;
		}
	}
}

namespace Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement
{
	public enum CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE { RSA_2048 }

	public enum SUBJECT_ALTERNATIVE_NAME_TYPE { NONE }

	public enum DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE { Device_certificate_1, Device_certificate_2, Device_certificate_3, Device_certificate_4, Device_certificate_5 }

	/// <summary>The protocols a device certificate can be assigned to.</summary>
	public enum ASSIGNMENT_PROTOCOL_TYPE
	{
		SSL_TLS_4, SSL_TLS_C, TCPIP_HTTP_S, RP_HTTPS, IPP_S, FTP_S, CERTPROV_GPF, _802_1x_EAP_TLS, _802_1x_PEAP, _802_1x_PEAP_TLS,
		TCP_SQL, TCP_LDAP, TCP_SMTP, RP_HTTP, TCPIP_HTTP, IPP, FTP, HTTPS_Client, IPSEC_IKEv1, IPSEC_IKEv2_RFC7296, IPSEC_IKEv2_RFC8247,
	}
}
