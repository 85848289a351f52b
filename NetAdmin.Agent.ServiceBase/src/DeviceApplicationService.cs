/*
 * Runs application jobs (install, install-then-activate, activate, deactivate, uninstall) on a
 * list of devices as a WCF service, plus two one-shot calls that list a device's installed
 * applications and inspect a package. A caller first opens a session with init_operation_session,
 * which stores the device list and polling settings in a SessionInfo under a new ID. One of the
 * action methods then sets the action and calls StartProcess, which returns once the workers are
 * started. StartProcess caches each device and starts up to five worker threads, and each worker
 * that ends starts the next queued device. Workers append CSV rows to a shared log and raise a
 * shared error flag, while the caller polls is_operation_finished, get_operation_result and
 * get_operation_log until close_operation drops the session.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.IO;
using System.Reflection;
using log4net;
using System.Text;
using System.Threading;


using Fenvevo.Device.Applications.Services;
using Fenvevo.Device.Applications.HyPAS;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Data.DeviceInfoData;
using Fenvevo.Device.Controllers.HyPASController;
using Fenvevo.Device.Controllers.HyPASController.Types;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;

namespace NetAdmin.Agent.ServiceBase
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class DeviceApplicationService : IDeviceApplicationService
	{
		#region SessionInfo

		/// <summary>
		/// Holds one operation session: the inputs set by the service methods, the queue of device
		/// IDs still to start, the worker threads, the counters that decide when the job is
		/// finished, and the CSV log text. The queue, counters, thread list and log text are
		/// changed under lock(this).
		/// </summary>
		private class SessionInfo
		{
			internal log4net.ILog log = log4net.LogManager.GetLogger("agent.log");

			private CommunicationInfo[] commInfoList;
			/// <summary>
			/// Set to true once every counted device has been processed, or when StartProcess
			/// fails. is_operation_finished reads it.
			/// </summary>
			private bool finished = false;
			private bool wasError = false;
			private string operationLog = string.Empty;
			private DateTime completionTime = DateTime.MinValue;

			private string ippsPath;
			private int pollingInterval;
			private int pollingTimeout;
			private ActionType action;
			private bool activateAfterInstallation;
			private string packageFileName;
			private string applicationID;
			private ActivationInfo[] activationInfo;

			/// <summary>
			/// Device cache IDs still waiting for a worker. StartProcess fills it, and
			/// TryToStartProcessingNextDevice takes entries from the front.
			/// </summary>
			private List<string> notProcessedDevices;
			/// <summary>
			/// Worker threads now running; each worker removes itself in its finally block.
			/// </summary>
			private List<Thread> threads = new List<Thread>();

			/// <summary>
			/// totalNumber counts only devices that were cached. Devices that failed caching are
			/// logged at once and left out, so the job finishes when processedNumber reaches this
			/// value.
			/// </summary>
			private int totalNumber;
			private int waitingNumber;
			private int processedNumber;
			private int processingNumber;

			/// <summary>
			/// Localized label written in the process type column of each row.
			/// </summary>
			private string actionStr;

			/// <summary>
			/// Activation data keyed by device IP address; a later entry with the same IP
			/// overwrites an earlier one.
			/// </summary>
			private Dictionary<string, ActivationInfo> dicActivationInfos = new Dictionary<string, ActivationInfo>();

			/// <summary>
			/// Starts from the global defaults; init_operation_session overrides them when IPPS
			/// settings are supplied.
			/// </summary>
			public SessionInfo()
			{
				ippsPath = UIController.IppsPath;
				pollingInterval = UIController.PollingInterval;
				pollingTimeout = UIController.PollingTimeout;
			}

			public CommunicationInfo[] CommInfoList
			{
				get { return commInfoList; }
				set { commInfoList = value; }
			}

			public bool Finished
			{
				get { return finished; }
				set { finished = value; }
			}

			public string OperationLog
			{
				get { return operationLog; }
				set { operationLog = value; }
			}

			public bool WasError
			{
				get { return wasError; }
				// Only an error is written, so once it has been recorded it stays true, and a later
				// success, even one from another device thread at the same moment, cannot clear it.
				set { if (value) wasError = true; }
			}

			public string IppsPath
			{
				get { return ippsPath; }
				set { ippsPath = value; }
			}

			public int PollingInterval
			{
				get { return pollingInterval; }
				set { pollingInterval = value; }
			}

			public int PollingTimeout
			{
				get { return pollingTimeout; }
				set { pollingTimeout = value; }
			}

			public ActionType Action
			{
				get { return action; }
				set { action = value; }
			}

			public bool ActivateAfterInstallation
			{
				get { return activateAfterInstallation; }
				set { activateAfterInstallation = value; }
			}

			public string PackageFileName
			{
				get { return packageFileName; }
				set { packageFileName = value; }
			}

			public string ApplicationID
			{
				get { return applicationID; }
				set { applicationID = value; }
			}

			public ActivationInfo[] ActivationInfo
			{
				get { return activationInfo; }
				set { activationInfo = value; }
			}

			/// <summary>
			/// Prepares the job and launches the first workers, then returns without waiting for
			/// the devices. Any exception here marks the session failed and finished, so pollers
			/// stop.
			/// </summary>
			public void StartProcess()
			{
				try
				{
					// The header fixes six CSV columns, and every row written later, by AddToLog
					// or by the caching failure below, has the same six quoted fields.
					AddMessageToLog("Model name,IP address,Host name,Process type,Result,Reason" + Environment.NewLine);
					if (Action == ActionType.Install && ActivateAfterInstallation)
					{
						// For install-then-activate, the caller passes no application ID, so the
						// one Activate needs is read from the stored package.
						PkgInfo pkgInfo = CommonHyPasController.GetPackageInfo(PackageFileName);
						ApplicationID = pkgInfo.ApplicationID;
					}

					//create ActivationInfo for easy IP lookup
					if (ActivationInfo != null)
						foreach (ActivationInfo currActivationInfo in ActivationInfo)
							dicActivationInfos[currActivationInfo.IpAddress] = currActivationInfo;

					//create string actionStr
					if (action == ActionType.Install)
					{
						actionStr = LocalizeManager.GetLocalized("hypas_process_type_install");
					}
					else if (action == ActionType.Activate)
					{
						actionStr = LocalizeManager.GetLocalized("hypas_process_type_activate");
					}
					else if (action == ActionType.Deactivate)
					{
						actionStr = LocalizeManager.GetLocalized("hypas_process_type_deactivate");
					}
					else {
						actionStr = LocalizeManager.GetLocalized("hypas_process_type_uninstall");
					}

					//Create list of devices to process
					notProcessedDevices = new List<string>();
					// Null login objects and fields become empty values, so the cache step always
					// receives non-null credentials. The caller's CommunicationInfo objects are
					// changed in place.
					foreach (CommunicationInfo currInfo in commInfoList)
					{

					    // Preprocess LoginParams
					    if (currInfo.LoginParams == null)
						    currInfo.LoginParams = new LoginParams();
					    if (currInfo.LoginParams.CommandCenterPassword == null)
						    currInfo.LoginParams.CommandCenterPassword = "";
					    if (currInfo.LoginParams.Login == null)
						    currInfo.LoginParams.Login = "";
					    if (currInfo.LoginParams.Password == null)
						    currInfo.LoginParams.Password = "";


                        var strID = ServiceBaseHelper.AddDeviceToCache(currInfo, log);
						// A null ID means the device could not be added to the cache. It gets a
						// failed row at once with blank model and host name, is left out of the
						// queue, and marks the session as failed.
						if (strID == null) {
							AddMessageToLog(
								string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5} {6}\"", "", currInfo.IPAddress, "",
								              actionStr,
								              LocalizeManager.GetLocalized("hypas_result_failed"),
								              string.Format(LocalizeManager.GetLocalized("hypas_reason_device_status_error"),
								                            LocalizeManager.GetLocalized("not_connected")),
								              "") + Environment.NewLine);

							WasError = true;
							continue;
						}

					    notProcessedDevices.Add(strID);

					}

					// Example: 7 cached devices give totalNumber 7, the loop below starts 5
					// workers, and the other 2 start as workers end. With 0 cached devices the
					// first call finds the queue empty and 0 equal to 0, so the session finishes
					// at once.
					totalNumber = notProcessedDevices.Count;
					waitingNumber = totalNumber;
					processedNumber = 0;
					// Five calls cap concurrency at five workers. Each worker calls
					// TryToStartProcessingNextDevice once when it ends, which keeps five running
					// until the queue runs dry.
					for (int i = 0; i < 5; ++i)
						TryToStartProcessingNextDevice();
				}
				catch (Exception exc)
				{
					log.Error("DeviceApplicationService->StartProcess() Exception : ", exc);
					WasError = true;
					Finished = true;
				}
			}

			/// <summary>
			/// Starts one worker for the front device if any remain. Otherwise, once every counted
			/// device has been processed, it marks the session finished and deletes the stored
			/// package. A call that finds the queue empty while workers are still running does
			/// nothing, so the call made after the last worker ends is the one that finishes the
			/// job.
			/// </summary>
			private void TryToStartProcessingNextDevice()
			{
				lock (this)
				{
					if (notProcessedDevices.Count > 0)
					{
						string device = notProcessedDevices[0];

						notProcessedDevices.Remove(device);

						Thread t = new Thread(new ParameterizedThreadStart(ProcessOneDevice));
						threads.Add(t);

						t.Start(device);
					}
					else if (processedNumber == totalNumber)
					{
						finished = true;
						try
						{
							// Exceptions from the delete are ignored, and finished is already set,
							// so a missing or unset package name does not stop the session from
							// finishing.
							File.Delete(PackageFileName);
						}
						catch { }
					}
				}
			}

			/// <summary>
			/// Appends under the session lock because several workers write rows at the same time.
			/// </summary>
			private void AddMessageToLog(string message)
			{
				lock (this)
				{
					operationLog += message;
				}
			}

			/// <summary>
			/// Looks up the serial number and activation code for the device's IP; with no entry
			/// both come back empty. Hyphens are removed from the code, so "AB-12-CD" becomes
			/// "AB12CD". The null check covers an entry that was found but carries a null code.
			/// </summary>
			private void getSerialNumberAndActivationCode(ConnectionInfo commParams, out string serialNumber, out string activationCode) {

				serialNumber = "";
				activationCode = "";

				if (dicActivationInfos.ContainsKey(commParams.IpAddress))
				{
					serialNumber = dicActivationInfos[commParams.IpAddress].SerialNumber;
					activationCode = dicActivationInfos[commParams.IpAddress].ActivationCode;
				}
				else {
					log.Debug("DeviceApplicationService->ProcessOneDevice() ActivationInfo was not found!");
				}

				if (activationCode != null) {
					activationCode = activationCode.Replace("-", "");
				}

			}

			/// <summary>
			/// Worker body for one device ID. It runs the session's action through a model-specific
			/// controller and writes one CSV row, or two for install-then-activate. In its finally
			/// block it updates the counters, and then it chains to the next device. No exception
			/// leaves the thread; each becomes a failed row or a log entry.
			/// </summary>
			private void ProcessOneDevice(object par)
			{
				string deviceId = null;
				// Makes this worker's UI culture match its CurrentCulture, so culture-dependent
				// text lookups on this thread follow it.
				Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
				try
				{
					deviceId = par as string;

					log.Debug("DeviceApplicationService->ProcessOneDevice() Start processing device ID: " + deviceId);

					lock (this)
					{
						--waitingNumber;
						++processingNumber;
					}

					// Defaults to failed with an empty reason; the catch below overwrites both
					// when the action throws.
					ResultType resultType = ResultType.Failed;
					string reason = "";

                    try
					{
						HyPasResult result = null;
						bool activate = false;

						// Connection details come from the primary connection registered for the
						// cached device, not from the caller's CommunicationInfo.
						var commParams = DeviceConnection.Instance.GetPrimaryConnection(deviceId);

						log.Debug("DeviceApplicationService->ProcessOneDevice() Start processing IP: " + commParams.IpAddress);

						var userValue = new UserValue(commParams.Login.UserAccessLogin, commParams.Login.UserAccessPassword);
						var controller = CommonHyPasController.GetController(commParams.ModelName,
                                                                             userValue,
                                                                             commParams.GetAdaptorParams(),
                                                                             PollingInterval,
                                                                             PollingTimeout);



						if (Action == ActionType.Install)
						{
							log.Debug("DeviceApplicationService->ProcessOneDevice() fileName = " + packageFileName);
							result = controller.Install(PackageFileName, IppsPath);
							Debug("DeviceApplicationService->ProcessOneDevice() Install ", result);
							// Activation follows only when installation returned 0. A failed
							// install therefore yields a single failed row built from the install
							// result.
							if (ActivateAfterInstallation && result.Result == 0)
							{
								activate = true;
							}
						}
						else if (Action == ActionType.Uninstall)
						{
							log.Debug("DeviceApplicationService->ProcessOneDevice() application ID " + ApplicationID);
							result = controller.Uninstall(ApplicationID, IppsPath);
							Debug("DeviceApplicationService->ProcessOneDevice() Uninstall ", result);
						}
						else if (Action == ActionType.Deactivate)
						{
							string serialNumber = "";
							string activationCode = "";
							getSerialNumberAndActivationCode(commParams, out serialNumber, out activationCode);
							log.Debug("DeviceApplicationService->ProcessOneDevice() serial number = " + serialNumber + " application ID " + ApplicationID + " activationCode = " + (string.IsNullOrEmpty(activationCode) ? "" : "***"));
							try
							{
								result = controller.Deactivate(serialNumber, applicationID, activationCode, IppsPath);
							}
							catch (NotImplementedException)
							{
								log.Debug("ERROR: DeviceApplicationService: ProcessOneDevice: Deactivate: NotImplementedException: " + serialNumber);
								// A controller without deactivation support becomes result 1 with
								// reason 42, which convertResult reports as not supported by the
								// destination instead of an unknown error.
								result = new HyPasResult();
								result.Result = 1;
								result.Reason = 42;
							}
							Debug("DeviceApplicationService->ProcessOneDevice() Deactivate ", result);
						}
						// Runs for a plain activate request, or after a successful install when
						// activation was requested.
						if (Action == ActionType.Activate || activate) 
						{
							// For install-then-activate, the install outcome is written first as
							// its own row under the install label, and the label for the final row
							// switches to activate.
							if (Action == ActionType.Install && ActivateAfterInstallation)
							{
								WasError = convertResult(result, out resultType, out reason);
								AddToLog(deviceId, resultType, reason, LocalizeManager.GetLocalized("hypas_process_type_install"));
								actionStr = LocalizeManager.GetLocalized("hypas_process_type_activate");
							}
							string serialNumber = "";
							string activationCode = "";
							getSerialNumberAndActivationCode(commParams, out serialNumber, out activationCode);
							log.Debug("DeviceApplicationService->ProcessOneDevice() serial number = " + serialNumber + " application ID " + ApplicationID + " activationCode = " + (string.IsNullOrEmpty(activationCode) ? "" : "***"));
							// The last argument is true only when this activation follows an
							// install in the same worker.
							result = controller.Activate(serialNumber, ApplicationID, activationCode, IppsPath, activate);
							Debug("DeviceApplicationService->ProcessOneDevice() Activate ", result);
						}
					    // The result the action produced last decides the final row; for
					    // install-then-activate that is the activation result.
					    WasError = convertResult(result, out resultType, out reason);

                
				    }
					catch (Exception exception) 
                    {
						log.Debug("DeviceApplicationService->ProcessOneDevice() (0) Exception catch  : ", exception);
						reason = LocalizeManager.GetLocalized("hypas_reason_unknown_error");
						resultType = ResultType.Failed;
						// Any exception, including one from the connection or controller lookup,
						// gives a failed row with the generic unknown error reason.
						wasError = true;
					}

					AddToLog(deviceId, resultType, reason, actionStr);
				}
				catch (Exception exception)
				{
					wasError = true;
					log.Error("DeviceApplicationService->ProcessOneDevice() {1} Exception catch  : ", exception);
				}
				finally
				{
					// The counters are updated even after an exception, so processedNumber still
					// reaches totalNumber and the session can finish.
					lock (this)
					{
						threads.Remove(Thread.CurrentThread);
						++processedNumber;
						--processingNumber;
					}
				}

				// Called after the lock is released. It either starts the next queued device or,
				// for the last worker, finishes the session.
				TryToStartProcessingNextDevice();
				log.Debug("DeviceApplicationService->ProcessOneDevice()  ended ");
			}

			/// <summary>
			/// Maps a controller result to a row outcome and returns true for failure, which
			/// callers store in WasError. Result 0 is success with an empty reason. Otherwise
			/// reason 42 gives fixed text, reason 3 puts the device status into its localized
			/// template, and any other code gets the localized text for that code.
			/// </summary>
			private bool convertResult(HyPasResult result, out ResultType resultType, out string reason)
			{
				if (result.Result == 0)
				{
					resultType = ResultType.Ok;
					reason = "";
					return false;
				}
				else {
					resultType = ResultType.Failed;
					if (result.Reason == 42)
					{
						reason = "Not supported by destination";
					}
					else if (result.Reason == 3) //device_is_busy
					{
						reason = string.Format(LocalizeManager.GetLocalized(UIController.GetReasonByCode(result.Reason)), result.DeviceStatus);
					}
					else
					{
						reason = LocalizeManager.GetLocalized(UIController.GetReasonByCode(result.Reason));
					}
					return true;
				}
			}

			/// <summary>
			/// Builds one CSV row from the device details held in the in-memory device table for
			/// this ID. When the reason equals the localized device status error text, ignoring
			/// case, the device status is appended in parentheses to the reason column.
			/// </summary>
			private void AddToLog(string deviceId, ResultType result, string reason, string actionTypeStr)
			{
				string resultStr;
				if (result == ResultType.Ok)
					resultStr = LocalizeManager.GetLocalized("hypas_result_success");
				else {
					resultStr = LocalizeManager.GetLocalized("hypas_result_failed");
				}

				// CorrectNull turns DBNull into null so the string casts do not throw for empty
				// table cells.
				string modelName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "MODEL_NAME"));
				string ipAddress = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "IP_ADDRESS"));
				string hostName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "HOST_NAME"));
				string deviceStatus = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "DEVICE_STATUS"));

				if (reason.Equals(LocalizeManager.GetLocalized("hypas_reason_device_status_error"), StringComparison.OrdinalIgnoreCase))
				{
					AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5} ({6})\"",
												  modelName,
												  ipAddress,
												  hostName,
												  actionTypeStr,
												  resultStr,
												  LocalizeManager.GetLocalized(reason),
												  deviceStatus) + Environment.NewLine);
				}
				else {
					AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"",
					 							  modelName,
												  ipAddress,
												  hostName,
					 							  actionTypeStr,
												  resultStr,
												  LocalizeManager.GetLocalized(reason)) + Environment.NewLine);
				}
			}

			/// <summary>
			/// Writes the result code, reason code and status of a controller result to the debug
			/// log.
			/// </summary>
			private void Debug(string message, HyPasResult result)
			{
				log.DebugFormat("{0} HyPasResult(result = {1}, reason = {2}, status = {3})",
				                message, result.Result, result.Reason, result.Status);
			}

			/// <summary>
			/// Returns null for DBNull and any other value unchanged.
			/// </summary>
			private static object CorrectNull(object obj)
			{
				if (obj is DBNull)
					return null;
				return obj;
			}
		}

		#endregion SessionInfo

		/// <summary>
		/// Folder of the running assembly; the Repository folder for stored packages lives under
		/// it.
		/// </summary>
		private string startupDirectory;
		private string instanceGuid;
		/// <summary>
		/// Session ID to SessionInfo. init_operation_session and close_operation change it under a
		/// lock on the dictionary itself.
		/// </summary>
		private Dictionary<string, SessionInfo> sessions;

		internal ILog log = LogManager.GetLogger("agent.log");

		public DeviceApplicationService()
		{
			startupDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			instanceGuid = Guid.NewGuid().ToString();
			sessions = new Dictionary<string, SessionInfo>();
		}

		#region IDeviceApplicationService Members

		/// <summary>
		/// Starts activation on every device of an existing session, using the given application ID
		/// and per-IP activation data. An empty or unknown session ID returns quietly, and the
		/// caller learns results by polling.
		/// </summary>
		public void activate_application(string operationSessionID, string applicationID, ActivationInfo[] activationInfo)
		{
			log.Debug("ServiceBase.DeviceApplicationService.activate_application called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return;
			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.activate_application non existed session: " + operationSessionID);
				return;
			}

			sessionInfo.Action = ActionType.Activate;
			sessionInfo.ApplicationID = applicationID;
			sessionInfo.ActivationInfo = activationInfo;
			sessionInfo.StartProcess();

			log.Error("ServiceBase.DeviceApplicationService.activate_application ended.");
		}

		/// <summary>
		/// The close_operation method closes the operation specified by the operationSessionID input parameter.
		/// </summary>
		/// <param name="operationSessionID"></param>
		public void close_operation(string operationSessionID)
		{
			// Removing the entry makes later polls treat the ID as unknown, and
			// is_operation_finished then returns true. Workers already started keep their own
			// reference to the SessionInfo and run on.
			try
			{
				log.Debug("ServiceBase.DeviceApplicationService.close_operation called. session: " + operationSessionID);

				if (string.IsNullOrEmpty(operationSessionID))
					return;

				lock (sessions)
				{
					if (sessions.ContainsKey(operationSessionID))
					{
						sessions.Remove(operationSessionID);
					}
				}

			}
			catch (Exception exc)
			{
				log.Debug("ServiceBase.DeviceApplicationService.close_operation Exception : ", exc);
			}
		}

		/// <summary>
		/// Reads one device's installed application list synchronously. The device is cached and
		/// connected the same way as in a session, and each entry is copied into an
		/// ApplicationInfo, with the state number cast directly to ApplicationStateEnum.
		/// </summary>
		public GetApplicationsResult get_applications_from_device(CommunicationInfo commInfo)
		{
			GetApplicationsResult ret = new GetApplicationsResult();
			try
			{
				// Preprocess LoginParams
				if (commInfo.LoginParams == null)
					commInfo.LoginParams = new LoginParams();
				if (commInfo.LoginParams.CommandCenterPassword == null)
					commInfo.LoginParams.CommandCenterPassword = "";
				if (commInfo.LoginParams.Login == null)
					commInfo.LoginParams.Login = "";
				if (commInfo.LoginParams.Password == null)
					commInfo.LoginParams.Password = "";

                var strID = ServiceBaseHelper.AddDeviceToCache(commInfo, log);
				var connInfo = DeviceConnection.Instance.GetPrimaryConnection(strID);
				log.Debug("get_applications_from_device: " + strID + " IP: " + connInfo.IpAddress);

				var userValue = new UserValue(connInfo.Login.UserAccessLogin, connInfo.Login.UserAccessPassword);
				var controller = CommonHyPasController.GetController(connInfo.ModelName,
				                                                     userValue,
				                                                     connInfo.GetAdaptorParams(),
				                                                     UIController.PollingInterval,
				                                                     UIController.PollingTimeout);
				var applications = controller.GetInstalledApplications();
				var applicationsInfo = new List<ApplicationInfo>();
				foreach (var app in applications)
				{
					ApplicationInfo info = new ApplicationInfo();
					info.ApplicationID = app.ApplicationID;
					info.ApplicationName = app.ApplicationName;
					info.ApplicationState = (ApplicationStateEnum)app.ApplicationState;
					info.ApplicationVersion = app.ApplicationVersion;
					applicationsInfo.Add(info);
				}

				ret.ApplicationInfo = applicationsInfo.ToArray();
				ret.IsSuccessful = true;
			}
			catch (Exception ex)
			{
				// Any exception gives IsSuccessful false, with the exception text as the message.
				log.Debug("get_applications_from_device: ERROR: " + ex.Message, ex);
				ret.IsSuccessful = false;
				ret.Message = ex.Message;

				// Message check
				if (ret.Message != null) {
    				// NUL characters are removed and CRLF pairs become LF, so a message
    				// "Error\r\n\0" comes back as "Error\n".
    				ret.Message = ret.Message.Replace("\0", "");				
    				ret.Message = ret.Message.Replace("\r\n", "\n");
				}
			}

			return ret;
		}

		/// <summary>
		/// Writes the package bytes to a temporary file, checks it, and reads its ID, name, version
		/// and activation flag. Only a valid package fills those fields. An invalid one returns
		/// IsValidPackage false with them unset, and an exception returns null.
		/// </summary>
		public PackageInfo get_installation_package_info(byte[] instPackageFile)
		{
			log.Debug("ServiceBase.DeviceApplicationService.get_installation_package_info started.");
			string file = null;

			try
			{
				file = StoreFile(instPackageFile);

				PackageInfo ret = new PackageInfo();
				ret.IsValidPackage = CommonHyPasController.IsPackageValid(file);
				if (ret.IsValidPackage)
				{
					PkgInfo pkgInfo = CommonHyPasController.GetPackageInfo(file);
					ret.ApplicationID = pkgInfo.ApplicationID;
					ret.ApplicationName = pkgInfo.ApplicationName;
					ret.ApplicationVersion = pkgInfo.ApplicationVersion;
					ret.IsActivationRequired = pkgInfo.IsActivationRequired;
				}

				log.Debug("ServiceBase.DeviceApplicationService.get_installation_package_info returned : IsValidPackage = " + ret.IsValidPackage.ToString()
				          + "ApplicationID = " + ret.ApplicationID + "ApplicationName = " + ret.ApplicationName + "ApplicationVersion = " + ret.ApplicationVersion
				          + "IsActivationRequired = " + ret.IsActivationRequired.ToString());
				return ret;

			}
			catch (Exception exc)
			{
				log.Debug("ServiceBase.DeviceApplicationService.get_installation_package_info Exception ", exc);
			}
			finally
			{
				// The finally block deletes the temporary file after the return value is built,
				// and on the exception path as well. A failed delete, such as when the file was
				// never written, is ignored.
				try
				{
					File.Delete(file);
				}
				catch { }
			}

			log.Debug("ServiceBase.DeviceApplicationService.get_installation_package_info returned NULL.");
			return null;

		}

		/// <summary>
		/// Returns the CSV log built so far as UTF-8 bytes. It may be called while workers are
		/// still adding rows, so the log can be partial. Returns null for an empty or unknown ID.
		/// </summary>
		public byte[] get_operation_log(string operationSessionID)
		{
			log.Debug("ServiceBase.DeviceApplicationService.get_operation_log called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return null;

			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.get_operation_log non existed session: " + operationSessionID);
				return null;
			}

			log.Error("ServiceBase.DeviceApplicationService.get_operation_log returned : " + sessionInfo.OperationLog);

			return Encoding.UTF8.GetBytes(sessionInfo.OperationLog);
		}

		/// <summary>
		/// IsSuccessful is the inverse of the session's error flag, so it reports false as soon as
		/// any device has failed, even before the job finishes.
		/// </summary>
		public OperationResult get_operation_result(string operationSessionID)
		{
			log.Debug("ServiceBase.DeviceApplicationService.get_operation_result called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return null;

			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.get_operation_result non existed session: " + operationSessionID);
				return null;
			}

			OperationResult ret = new OperationResult();
			ret.IsSuccessful = !sessionInfo.WasError;
			ret.Message = "";

			log.Error("ServiceBase.DeviceApplicationService.get_operation_result returned : " + ret.IsSuccessful.ToString());
			return ret;
		}

		/// <summary>
		/// The init_operation_session method initialize an operation session identified by the operationSessionID output parameter.
		/// </summary>
		/// <param name="commInfoList">Stores the list of the IP addresses and the login accounts of the MFPs.</param>
		/// <param name="ippsInfo">Stores the installation parameters.</param>
		/// <returns>Unique operation session ID.</returns>
		public string init_operation_session(CommunicationInfo[] commInfoList, IPPSInfo ippsInfo)
		{
			log.Debug("ServiceBase.DeviceApplicationService.init_operation_session started.");
			// The "N" format gives 32 hex digits with no hyphens.
			var sessionId = Guid.NewGuid().ToString("N");

			var sessionInfo = new SessionInfo();
			sessionInfo.CommInfoList = commInfoList;
			// Without IPPS settings the session keeps the global defaults from its constructor.
			// With them, Timeout goes to PollingTimeout and Retries goes to PollingInterval.
			if (ippsInfo != null)
			{
				sessionInfo.IppsPath = ippsInfo.IPPSPath;
				sessionInfo.PollingTimeout = ippsInfo.Timeout;
				sessionInfo.PollingInterval = ippsInfo.Retries;
			}

			lock (sessions)
			{
				sessions.Add(sessionId, sessionInfo);
			}

			log.Debug("ServiceBase.DeviceMultiSetService.init_mset_session End. result: " + sessionId);
			return sessionId;
		}

		/// <summary>
		/// Stores the package and marks the session to activate after a successful install, so
		/// StartProcess reads the application ID from the package.
		/// </summary>
		public void install_activate_application(string operationSessionID, byte[] instPackageFile, ActivationInfo[] activationInfo)
		{
			log.Debug("ServiceBase.DeviceApplicationService.install_activate_application called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return;
			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.install_activate_application non existed session: " + operationSessionID);
				return;
			}

			sessionInfo.Action = ActionType.Install;
		    
			sessionInfo.PackageFileName  = StoreFile(instPackageFile);
			
			sessionInfo.ActivateAfterInstallation = true;
			sessionInfo.ActivationInfo = activationInfo;
			sessionInfo.StartProcess();

			log.Error("ServiceBase.DeviceApplicationService.install_activate_application ended.");
		}

		/// <summary>
		/// Plain install: ActivateAfterInstallation keeps its previous value, which is false for a
		/// new session.
		/// </summary>
		public void install_application(string operationSessionID, byte[] instPackageFile)
		{
			log.Debug("ServiceBase.DeviceApplicationService.install_application called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return;
			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.install_application non existed session: " + operationSessionID);
				return;
			}

			sessionInfo.Action = ActionType.Install;
			sessionInfo.PackageFileName = StoreFile(instPackageFile);
			sessionInfo.StartProcess();

			log.Error("ServiceBase.DeviceApplicationService.install_application ended.");
		}

		/// <summary>
		/// An unknown or null ID makes the indexer throw, and the catch reports true, so a closed
		/// session reads as finished and polling stops.
		/// </summary>
		public bool is_operation_finished(string operationSessionID)
		{
			try
			{
				return sessions[operationSessionID].Finished;
			}
			catch (Exception)
			{
				return true;
			}
		}

		/// <summary>
		/// Removes the given application from every device in the session.
		/// </summary>
		public void uninstall_application(string operationSessionID, string applicationID)
		{
			log.Debug("ServiceBase.DeviceApplicationService.uninstall_application called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return;
			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.uninstall_application non existed session: " + operationSessionID);
				return;
			}

			sessionInfo.Action = ActionType.Uninstall;
			sessionInfo.ApplicationID = applicationID;
			sessionInfo.StartProcess();

			log.Error("ServiceBase.DeviceApplicationService.uninstall_application ended.");
		}

		/// <summary>
		/// Deactivates the application on each device, using the serial number and activation code
		/// found for its IP.
		/// </summary>
		public void deactivate_application(string operationSessionID, string applicationID, ActivationInfo[] activationInfo)
		{
			log.Debug("ServiceBase.DeviceApplicationService.deactivate_application called. session: " + operationSessionID);

			if (string.IsNullOrEmpty(operationSessionID))
				return;
			SessionInfo sessionInfo;
			if (!sessions.TryGetValue(operationSessionID, out sessionInfo))
			{
				log.Error("ServiceBase.DeviceApplicationService.deactivate_application non existed session: " + operationSessionID);
				return;
			}

			sessionInfo.Action = ActionType.Deactivate;
			sessionInfo.ApplicationID = applicationID;
			sessionInfo.ActivationInfo = activationInfo;
			sessionInfo.StartProcess();

			log.Error("ServiceBase.DeviceApplicationService.deactivate_application finished.");
		}

	    /// <summary>
	    /// Saves the uploaded bytes under a fresh GUID name in the Repository folder and returns
	    /// the full path, so each upload gets its own file. A session deletes its package when it
	    /// finishes, and get_installation_package_info deletes its copy straight away.
	    /// </summary>
	    private string StoreFile(byte[] fileData)
	    {
	        var folder = GetInstanceFolder();
	        var fName = Guid.NewGuid().ToString("N") + ".xml";
	        var fullName = Path.Combine(folder, fName);
	        File.WriteAllBytes(fullName, fileData);
	        return fullName;
	    }


	    /// <summary>
	    /// Returns the Repository subfolder next to the assembly, creating it on first use.
	    /// </summary>
	    private string GetInstanceFolder()
		{
			var path = Path.Combine(startupDirectory, "Repository");
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			return path;
		}

		#endregion
	}
}
