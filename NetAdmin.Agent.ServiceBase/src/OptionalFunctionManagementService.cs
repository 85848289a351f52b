/*
 * Runs option-kit activation over several devices as a session. initi_operation stores each
 * device's kit list under a new id, and start_operation starts one thread per device. Each thread
 * activates its kits in order and appends one CSV row per outcome to the session's log. Callers
 * then poll is_operation_completed, read get_operation_log and get_operation_result, and remove
 * the session with close_operation. get_optional_function_status is separate: it reads one
 * device's kits without any session.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Text;
using System.Threading;
using log4net;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Controllers.OptionKitController;
using Fenvevo.Device.Data.DeviceInfoData;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;

namespace NetAdmin.Agent.ServiceBase
{
	/// <summary>
	/// Reads the option kits of devices and activates them, official or trial, over several
	/// devices in a session.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class OptionalFunctionManagementService : IOptionalFunctionManagementService
	{
		internal static ILog log = LogManager.GetLogger("agent.log");

		/// <summary>
		/// Keyed by the 32-hex-digit id from Guid "N" format; every read or change locks this
		/// dictionary.
		/// </summary>
		private readonly Dictionary<string, SessionInfo> sessions = new Dictionary<string, SessionInfo>();

		#region SessionInfo
		private class SessionInfo
		{
			/// <summary>
			/// Each device with its kits, processed in the enumeration order of the kit list.
			/// </summary>
			private readonly Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> parameters;
			/// <summary>
			/// The header row; AddToLog appends one quoted row per outcome after it.
			/// </summary>
			private readonly StringBuilder operationLog = new StringBuilder("Model name,IP address,Host name,Process type,Result,Reason" + Environment.NewLine);
			/// <summary>
			/// Devices whose threads have not finished yet; Finished is true only once it falls
			/// back to 0.
			/// </summary>
			private int runningNumber;
			private bool wasError;

			public SessionInfo(Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> parameters)
			{
				this.parameters = parameters;
			}

			public bool Started { get; private set; }

			public bool Canceled { get; set; }

			public bool Finished
			{
				// A session that was never started is not finished, so polling it keeps returning
				// false.
				get { lock (this) return Started && runningNumber == 0; }
			}

			/// <summary>
			/// The setter ORs the value in, so one failed device makes the session unsuccessful.
			/// </summary>
			public bool WasError
			{
				get { lock (this) return wasError; }
				set { lock (this) wasError |= value; }
			}

			public string OperationLog
			{
				get { lock (this) return operationLog.ToString(); }
			}

			/// <summary>
			/// Starts one worker thread per device.
			/// </summary>
			public void StartProcess()
			{
				// Started and runningNumber are set together under the lock before any thread
				// starts, so a second call does nothing. A thread that ends early cannot make
				// Finished true while others remain. With no devices, Finished is true at once.
				lock (this)
				{
					if (Started)
					{
						return;
					}
					Started = true;
					runningNumber = parameters.Count;
				}
				foreach (KeyValuePair<CommunicationInfo, IEnumerable<OptionFunction>> device in parameters)
				{
					// The pair is passed boxed as the thread's state and unboxed in
					// ProcessOneDevice.
					new Thread(ProcessOneDevice).Start(device);
				}
			}

			private void ProcessOneDevice(object state)
			{
				var device = (KeyValuePair<CommunicationInfo, IEnumerable<OptionFunction>>)state;
				string deviceId = null;
				try
				{
					// A null id means the device could not be added to the cache; the row then
					// uses the requested IP address, since no cached properties exist.
					deviceId = ServiceBaseHelper.AddDeviceToCache(device.Key);
					if (deviceId == null)
					{
						AddToLog(null, device.Key.IPAddress, string.Empty, false, string.Format(LocalizeManager.GetLocalized("hypas_reason_device_status_error"), LocalizeManager.GetLocalized("not_connected")));
						return;
					}
					IOptionKitController controller = GetController(deviceId);
					foreach (OptionFunction function in device.Value)
					{
						// Checked before each kit, so a kit already being activated completes and
						// only the later ones are skipped.
						if (Canceled)
						{
							break;
						}
						// A trial license gives the type name followed by " trial"; any other
						// license gives the type name alone.
						string processType = function.Type + (function.License == ActivationMode.TRIAL ? " trial" : string.Empty);
						// Per-kit handling: a failed kit adds a failed row, and the loop goes on
						// with the next kit.
						try
						{
							if (function.License == ActivationMode.TRIAL)
							{
								controller.ActivateTrial(function.Type.ToString());
							}
							else
							{
								controller.Activate(function.Type.ToString(), function.ActivationCode);
							}
							AddToLog(deviceId, null, processType, true, string.Empty);
						}
						catch (Exception e)
						{
							log.Debug("OptionalFunctionManagementService.ProcessOneDevice: " + device.Key.IPAddress + " " + processType, e);
							AddToLog(deviceId, null, processType, false, Reason(e));
						}
					}
				}
				catch (Exception e)
				{
					// Failures outside a kit, such as getting the controller, add one row with an
					// empty process type and the requested IP address.
					log.Error("OptionalFunctionManagementService.ProcessOneDevice: ", e);
					AddToLog(deviceId, device.Key.IPAddress, string.Empty, false, Reason(e));
				}
				finally
				{
					// Runs on every path, including the early return for an unreachable device, so
					// runningNumber always reaches 0.
					lock (this)
					{
						--runningNumber;
					}
				}
			}

			/// <summary>
			/// One CSV row: the device's cached model, address and host name, the kit and the result.
			/// </summary>
			private void AddToLog(string deviceId, string ipAddress, string processType, bool success, string reason)
			{
				// Set before taking the lock, through the property's own lock; because it ORs, a
				// success never clears an earlier failure.
				WasError = !success;
				lock (this)
				{
					operationLog.AppendFormat("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"",
						DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "MODEL_NAME"),
						ipAddress ?? DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "IP_ADDRESS"),
						DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "HOST_NAME"),
						processType,
						LocalizeManager.GetLocalized(success ? "hypas_result_success" : "hypas_result_failed"),
						LocalizeManager.GetLocalized(reason));
					operationLog.AppendLine();
				}
			}
		}
		#endregion

		private static IOptionKitController GetController(string deviceId)
		{
			ConnectionInfo connectionInfo = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
			return OptionKitController.GetController(connectionInfo.ModelName, connectionInfo.GetAdaptorParams());
		}

		private static string Reason(Exception e)
		{
			// Device controller errors report their Cause; any other exception reports its
			// Message. The result is later passed through GetLocalized.
			var deviceException = e as Fenvevo.Device.Controllers.DeviceController.DeviceControllerException;
			return deviceException == null ? e.Message : deviceException.Cause;
		}

		private SessionInfo GetSession(string sessionId)
		{
			SessionInfo session = null;
			lock (sessions)
			{
				// A null or unknown id is logged and gives null. Callers then do nothing (start,
				// cancel), report completed, or return null (log, result).
				if (sessionId == null || !sessions.TryGetValue(sessionId, out session))
				{
					log.Error("OptionalFunctionManagementService: not existing session: " + sessionId);
				}
			}
			return session;
		}

		#region IOptionalFunctionManagementService Members

		public string initi_operation(Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> parameters)
		{
			string sessionId = Guid.NewGuid().ToString("N");
			lock (sessions)
			{
				sessions.Add(sessionId, new SessionInfo(parameters));
			}
			log.Debug("OptionalFunctionManagementService.initi_operation: " + sessionId);
			return sessionId;
		}

		public void start_operation(string sessionId)
		{
			SessionInfo session = GetSession(sessionId);
			if (session != null)
			{
				session.StartProcess();
			}
		}

		/// <summary>
		/// An unknown session counts as completed, so pollers stop.
		/// </summary>
		public bool is_operation_completed(string sessionId)
		{
			SessionInfo session = GetSession(sessionId);
			return session == null || session.Finished;
		}

		public void close_operation(string sessionId)
		{
			lock (sessions)
			{
				if (sessionId != null)
				{
					// Removing a session does not stop its threads; they keep working on the
					// removed object.
					sessions.Remove(sessionId);
				}
			}
		}

		/// <summary>
		/// Kits not yet activated when the cancel arrives are skipped.
		/// </summary>
		public void cancel_operation(string sessionId)
		{
			SessionInfo session = GetSession(sessionId);
			if (session != null)
			{
				session.Canceled = true;
			}
		}

		public byte[] get_operation_log(string sessionId)
		{
			SessionInfo session = GetSession(sessionId);
			return session == null ? null : Encoding.UTF8.GetBytes(session.OperationLog);
		}

		public OperationResult get_operation_result(string sessionId)
		{
			SessionInfo session = GetSession(sessionId);
			if (session == null)
			{
				return null;
			}
			OperationResult result = new OperationResult();
			// Asked before the threads finish, this reflects only the rows written so far.
			result.IsSuccessful = !session.WasError;
			result.Message = string.Empty;
			return result;
		}

		public OptionFunctionStatusResult get_optional_function_status(CommunicationInfo communicationInfo)
		{
			string deviceId = null;
			try
			{
				deviceId = ServiceBaseHelper.AddDeviceToCache(communicationInfo);
				if (deviceId == null)
				{
					// The device could not be cached, so no id is returned, and the localized
					// message is sent as UTF-8 bytes.
					return new OptionFunctionStatusResult(null, new OptionFunction[0], "Failed", Encoding.UTF8.GetBytes(LocalizeManager.GetLocalized("not_connected")));
				}
				List<OptionFunction> functions = new List<OptionFunction>();
				foreach (OptionKit kit in GetController(deviceId).GetOptionKits())
				{
					// A kit name or license that is not a member of the enum makes Enum.Parse
					// throw. The catch below then turns the whole result into "Failed".
					OptionFunction function = new OptionFunction(
						(OptionalFunctionType)Enum.Parse(typeof(OptionalFunctionType), kit.Name),
						(ActivationMode)Enum.Parse(typeof(ActivationMode), kit.License));
					function.Status = kit.Installed ? OptionFunctionStatus.INSTALLED : OptionFunctionStatus.NOT_INSTALLED;
					function.RemainingNumberOfTrial = kit.RemainingTrials;
					function.ExpirationDateOfTrial = kit.TrialExpiration;
					functions.Add(function);
				}
				return new OptionFunctionStatusResult(deviceId, functions, "Success", null);
			}
			catch (Exception e)
			{
				log.Error("OptionalFunctionManagementService.get_optional_function_status: ", e);
				return new OptionFunctionStatusResult(deviceId, new OptionFunction[0], "Failed", Encoding.UTF8.GetBytes(Reason(e)));
			}
		}

		#endregion
	}
}
