// Stand-in for the Fenvevo device controller (the device maker's): reads and sets device
// properties. Nothing is sent over the network: each request goes to the device stand-in
// (Devices.cs) at the adaptor's address, and an address without a device times out.
using System;
using System.Collections;
using System.Collections.Generic;
using Fenvevo.Core.Adaptors;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.DeviceController
{
	public enum TypeCommonEnum { TYPE_ERROR = -1, TYPE_NULL = 0, TYPE_INT = 1, TYPE_STR = 2, TYPE_INT_ARRAY = 3, TYPE_STR_ARRAY = 4, TYPE_HASTABLE = 5, TYPE_NOSUCI = 6 }

	public enum ExceptionTypeCommonEnum { NO_EXCEPTION = 0, AUTHENTICATION_EXCEPTION = 1, TIMEOUT_EXCEPTION = 2, SYSTEM_ERROR_EXCEPTION = 3, DEVICE_ERROR_EXCEPTION = 4, COMMON_EXCEPTION = 5 }

	public enum ResultEventArgsResult { OK = 0, FAIL = 1 }

	public class ErrorObject
	{
		public int Code { get; set; }
	}

	/// <summary>The answer to one property request.</summary>
	public class RequestResult
	{
		/// <summary>The error a device gives for a property it does not have.</summary>
		public const int NO_SUCH_INSTANCE = 33751042;

		int error;

		public int Type { get; set; }
		public int IntegerValue { get; set; }
		public string StringValue { get; set; }
		public ArrayList VectorValue { get; set; }
		public ArrayList Index { get; set; }
		public object ErrorObject { get; set; }
		public string ErrorString { get; set; }

		public static RequestResult Of(object value)
		{
			var result = new RequestResult();
			if (value is int)
			{
				result.Type = (int)TypeCommonEnum.TYPE_INT;
				result.IntegerValue = (int)value;
			}
			else if (value is ArrayList)
			{
				result.Type = (int)TypeCommonEnum.TYPE_STR_ARRAY;
				result.VectorValue = (ArrayList)value;
			}
			else
			{
				result.Type = (int)TypeCommonEnum.TYPE_STR;
				result.StringValue = (string)value;
			}
			return result;
		}

		public static RequestResult NoSuchInstance(int propertyId)
		{
			return new RequestResult { Type = (int)TypeCommonEnum.TYPE_NOSUCI, error = NO_SUCH_INSTANCE, ErrorString = "No such instance: " + propertyId };
		}

		public int getError() => error;

		public bool isError() => error != 0 || Type == (int)TypeCommonEnum.TYPE_ERROR;

		public object getValue()
		{
			switch ((TypeCommonEnum)Type)
			{
				case TypeCommonEnum.TYPE_INT: return IntegerValue;
				case TypeCommonEnum.TYPE_STR: return StringValue;
				case TypeCommonEnum.TYPE_INT_ARRAY:
				case TypeCommonEnum.TYPE_STR_ARRAY:
				case TypeCommonEnum.TYPE_HASTABLE: return VectorValue;
				default: return null;
			}
		}
	}

	/// <summary>The outcome of setting one property.</summary>
	public class ResultEventArgs : EventArgs
	{
		public int ProperyID { get; set; }
		public bool Result { get; set; }
		public string Reason { get; set; }
	}

	public class DeviceControllerException : Exception
	{
		public DeviceControllerException(string ipAddress, string operatorName, string cause)
			: base(ipAddress + ": " + operatorName + ": " + cause)
		{
			IpAddress = ipAddress;
			OperatorName = operatorName;
			Cause = cause;
		}

		public string IpAddress { get; }
		public string OperatorName { get; }
		public string Cause { get; }
	}

	public class DeviceControllerAuthenticationException : DeviceControllerException
	{
		public DeviceControllerAuthenticationException(string ipAddress, string operatorName, string cause) : base(ipAddress, operatorName, cause) { }
	}

	public class DeviceControllerSystemErrorException : DeviceControllerException
	{
		public DeviceControllerSystemErrorException(string ipAddress, string operatorName, string cause) : base(ipAddress, operatorName, cause) { }
	}

	public class DeviceControllerTimeoutException : DeviceControllerException
	{
		public DeviceControllerTimeoutException(string ipAddress, string operatorName, string cause) : base(ipAddress, operatorName, cause) { }
	}

	/// <summary>Names the device-info columns by property id.</summary>
	public static class DeviceProperty
	{
		/// <summary>The model's minimum system firmware for a restart.</summary>
		public const int VERSION_RESTART_DEV = 2108200;

		static readonly System.Collections.Generic.Dictionary<int, string> columns = new System.Collections.Generic.Dictionary<int, string>
		{
			{ 5003, "MODEL_NAME" }, { 5021, "HOST_NAME" }, { 5070, "IP_ADDRESS" },
		};

		/// <summary>The device-info column of a property: the named ones, else "PROPERTY_" and its id.</summary>
		public static string GetPropertyName(int propertyId)
		{
			string name;
			return columns.TryGetValue(propertyId, out name) ? name : "PROPERTY_" + propertyId;
		}
	}

	public interface IDeviceController
	{
		object GetProperty(int propertyId);
		object GetProperty(int propertyId, Hashtable parameters);
		object SetProperty(int propertyId, object value, Hashtable parameters);
		List<object> SetProperties(Dictionary<int, object> properties);
		void WakeUp();
	}

	public interface IMultiSetStatefulDeviceController
	{
	}

	public class DeviceController : IDeviceController, IMultiSetStatefulDeviceController
	{
		protected readonly Model model;
		protected readonly AdaptorParams adaptorParams;

		protected DeviceController(string modelName, AdaptorParams adaptorParams)
		{
			model = Devices.FindModel(modelName);
			this.adaptorParams = adaptorParams;
		}

		/// <summary>A controller for the device the adaptor parameters address; without them, for the model alone.</summary>
		public static IDeviceController GetController(string modelName, AdaptorParams adaptorParams)
		{
			return new DeviceController(modelName, adaptorParams);
		}

		/// <summary>The model's generation (such as "WC3" or "GDI3"); empty for an unknown model.</summary>
		public static string GetDeviceGeneration(string modelName)
		{
			Model model = Devices.FindModel(modelName);
			return model == null ? string.Empty : model.Generation;
		}

		/// <summary>The device at the adaptor's address; an address where nothing answers times out.</summary>
		protected DeviceStandIn.Device Reach(string operatorName)
		{
			return Devices.Reach(adaptorParams == null ? null : adaptorParams.Address, operatorName);
		}

		public object GetProperty(int propertyId) => GetProperty(propertyId, null);

		public object GetProperty(int propertyId, Hashtable parameters)
		{
			string version;
			if (model != null && propertyId == DeviceProperty.VERSION_RESTART_DEV)
				return RequestResult.Of(new ArrayList { model.RestartMinVersion });
			if (model != null && model.SoapVersions.TryGetValue(propertyId, out version))
				return RequestResult.Of(new ArrayList { version });
			if (adaptorParams == null)
				return RequestResult.NoSuchInstance(propertyId);
			DeviceStandIn.Device device = Reach("GetProperty");
			lock (device)
			{
				object value;
				return device.Properties.TryGetValue(propertyId, out value) ? RequestResult.Of(value) : RequestResult.NoSuchInstance(propertyId);
			}
		}

		public object SetProperty(int propertyId, object value, Hashtable parameters)
		{
			DeviceStandIn.Device device = Reach("SetProperty");
			lock (device)
			{
				if (!device.Properties.ContainsKey(propertyId))
					return RequestResult.NoSuchInstance(propertyId);
				device.Properties[propertyId] = value is string[] ? new ArrayList((string[])value) : value;
				return RequestResult.Of(device.Properties[propertyId]);
			}
		}

		public List<object> SetProperties(Dictionary<int, object> properties)
		{
			var results = new List<object>();
			foreach (KeyValuePair<int, object> property in properties)
			{
				var result = (RequestResult)SetProperty(property.Key, property.Value, null);
				results.Add(new ResultEventArgs { ProperyID = property.Key, Result = result.getError() == 0, Reason = result.ErrorString });
			}
			return results;
		}

		public void WakeUp()
		{
			DeviceStandIn.Device device = Reach("WakeUp");
			lock (device)
				device.History.Add("wake-up");
		}
	}
}
