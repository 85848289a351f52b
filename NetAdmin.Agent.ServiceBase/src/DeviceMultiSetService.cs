/*
 * Exposes WCF operations that read settings templates from devices, check uploaded templates, and
 * run multi-device settings copy sessions. Single reads and template checks each write the bytes
 * to a temporary file in the Repository folder, hand that file to a copier from CoperUtilites, and
 * delete it afterwards. A copy session starts with init_mset_session, which stores the devices,
 * template and features under a tick-based ID. is_restart_needed and start_multiset then look that
 * ID up, and start_multiset runs the copy on a thread pool thread. Callers poll
 * is_multiset_finished, then read get_mset_result and get_multiset_log before close_multiset or a
 * five-minute timer removes the session.
 */
using System;
using System.IO;
using System.Threading;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Fenvevo.Core.Services.Messaging;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Applications.CommonMultiSet.Copiers;
using Fenvevo.Device.Data.DeviceInfoData;
using Fenvevo.Device.Services.MultiSetService;
using log4net;
using Fenvevo.Device.Applications.CommonMultiSet;
using Fenvevo.Device.Controllers.DeviceController;

namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// Service implementation whose per-session state lives in the sessions dictionary and whose
    /// device busy list lives in currentMultiSetDevIds, both instance fields created with the
    /// object.
    /// </summary>
    [ServiceBehavior(InstanceContextMode=InstanceContextMode.PerCall)]
    public class DeviceMultiSetService : IDeviceMultiSetService
    {
        /// <summary>
        /// Static logger that receives the individual fields of six-field log rows from
        /// AddMessageToLog, kept apart from the service's own debug log.
        /// </summary>
        internal static ILog logAgent = log4net.LogManager.GetLogger("agent.log");
        /// <summary>
        /// Per-instance logger used for every trace and error line written by this service.
        /// </summary>
        internal ILog log = LogManager.GetLogger("agent_multiset.log");

        /// <summary>
        /// Event names registered with the event manager; handlers in StartMultiSet and the load
        /// methods subscribe to them by these exact strings.
        /// </summary>
        public const string MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT = "MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT";
        public const string AUTH_USER_UPDATED_EVENT_NAME = "AUTH_USER_UPDATED_EVENT_NAME";
        public const string CANNOT_READ_USERS_PASSWORD_EVENT = "CANNOT_READ_USERS_PASSWORD_EVENT";

        /// <summary>
        /// Seconds a finished session stays in the dictionary before SessionKiller removes it;
        /// multiplied by 1000 for Thread.Sleep.
        /// </summary>
        private const int SESSION_LIVE_TIME_AFTER_FINISH = 300;

        /// <summary>
        /// Resolves the folder of the executing assembly so GetInstanceFolder can place the
        /// Repository temp folder beside it, and starts with an empty session table.
        /// </summary>
        public DeviceMultiSetService()
		{
            this.startupDirectory = Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);

            this.instanceGuid = Guid.NewGuid().ToString();
            this.sessions = new Dictionary<string,SessionInfo>();
		}

        /// <summary>
        /// initSessionLocker serialises ID generation and insertion in init_mset_session;
        /// startSessionLocker serialises start_multiset and cancel_multiset so a session cannot be
        /// started twice or flagged while being started.
        /// </summary>
        private readonly object initSessionLocker = new object();
        private readonly object startSessionLocker = new object();

        /// <summary>
        /// Reads one feature's settings from a device into XML bytes: resolves the device,
        /// authenticates at the level the copier asks for, copies into a temporary file, then
        /// returns the file contents. Result starts as UNEXPECTED_ERROR, so any exception swallowed
        /// by the outer catch leaves that value.
        /// </summary>
        public LoadFeatureResult get_mset_feature_from_device_advanced(CommunicationInfo commInfo, MultiSetFeatureEnum feature)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: Called");
            LoadFeatureResult result = new LoadFeatureResult();
            result.Result = LoadResult.UNEXPECTED_ERROR;

            // Temporary file name is the current tick count plus .xml, placed in the shared
            // Repository folder.
            string instanceFolder = this.GetInstanceFolder();
            string filename = DateTime.Now.Ticks + ".xml";
            string filepath = Path.Combine(instanceFolder, filename);
            log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: filename: "+filename);
            log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: filepath: " + filepath);

            //event get`s fired if cannot read passwords. so we can rise flag.
            IEventManager eventManager = EventManagerFactory.GetEventManager();
            // Closure over result: if the copy raises the password-unreadable event, the returned
            // result carries CannotReadPassword even though the load itself may succeed.
            GlobalEventHandler globalEventHandler = delegate(object senderE, GlobalEventArgs e)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: cannot read password");
                result.CannotReadPassword = true;
            };


            try
            {                
                byte[] featureFile = null;

                // An empty or null ID means the device could not be reached or registered,
                // reported as COMMUNICATION_ERROR before any copier work.
                string deviceID = ServiceBaseHelper.AddDeviceToCache(commInfo,log);
                if (string.IsNullOrEmpty(deviceID))
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: Device ID is null or empty.");
                    result.Result = LoadResult.COMMUNICATION_ERROR;
                    return result;
                }

                // The copier writes to filepath using the model name as destination type, so the
                // XML matches the source device's own model.
                IMultiSetCopier copier = CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature));
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: feature: "+feature);
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: copier: " + copier);
                string modelName = DeviceInfoMemoryDB.GetCorrectModelName(deviceID);
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: modelName: " + modelName);
                copier.SetDestinationType(modelName);
                copier.SetDestinationFile(filepath);

                // The login level depends on the feature and device, so authentication happens
                // only after the copier is known.
                GuiCheckLogin.LoginLevel featureLoginLevel = copier.GetLoginLevelForSourceDevice(deviceID);
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: featureLoginLevel: " + featureLoginLevel);
                GuiCheckLogin.AuthenticationResult authenticationResult = GuiCheckLogin.LoginWithoutAuthDialogAdvanced(null, deviceID, featureLoginLevel);                
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: authenticationResult: " + authenticationResult);
                if (authenticationResult != GuiCheckLogin.AuthenticationResult.SUCCESS)
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: authenticationResult is: " + authenticationResult.ToString());
                    // Maps each login failure to a load result and, for the four credential
                    // failures, to the kind of credential the caller must re-enter. CANCEL and any
                    // unlisted value keep UNEXPECTED_ERROR.
                    switch (authenticationResult)
                        {
                            case GuiCheckLogin.AuthenticationResult.BAD_CONNECT:
                                result.Result = LoadResult.COMMUNICATION_ERROR;
                                break;
                            case GuiCheckLogin.AuthenticationResult.CANCEL:
                                result.Result = LoadResult.UNEXPECTED_ERROR;
                                break;
                            case GuiCheckLogin.AuthenticationResult.COMMON_AUTH_FAIL:
                                result.Result = LoadResult.AUTHENTICATION_ERROR;
                                result.AuthenticationErrorType = AuthenticationErrorType.USERNAME_PASSWORD;
                                break;
                            case GuiCheckLogin.AuthenticationResult.USER_ADMIN_AUTH_FAIL:
                                result.Result = LoadResult.AUTHENTICATION_ERROR;
                                result.AuthenticationErrorType = AuthenticationErrorType.ACCOUNT_ADMINISTRATOR_CODE;
                                break;
                            case GuiCheckLogin.AuthenticationResult.BASIC_AUTH_FAIL:
                                result.Result = LoadResult.AUTHENTICATION_ERROR;
                                result.AuthenticationErrorType = AuthenticationErrorType.COMMAND_CENTER_PASSWORD;
                                break;
                            case GuiCheckLogin.AuthenticationResult.COMMON_SYSTEM_AUTH_FAIL:
                                result.Result = LoadResult.AUTHENTICATION_ERROR;
                                result.AuthenticationErrorType = AuthenticationErrorType.USERNAME_PASSWORD_USE_LOCAL;
                                break;
                        }
                    return result;
                }

                // Subscribed only after a successful login, so only password events raised during
                // the copy itself set the flag.
                eventManager.AddHandler(CANNOT_READ_USERS_PASSWORD_EVENT, globalEventHandler);
                // A SetSourceDevice failure is logged and the copy still runs.
                try
                {
                    copier.SetSourceDevice(deviceID);
                }
                catch (Exception ex)
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: copier.SetSourceDevice(deviceID): FAILED" + ex.Message);
                }
                // Copy writes the feature into filepath; the file is expected to exist when
                // ReadAllBytes runs next.
                copier.Copy();

                // An unreadable or missing output file returns early with UNEXPECTED_ERROR, and
                // the finally block still unsubscribes the handler.
                try
                {
                    featureFile = File.ReadAllBytes(filepath);
                    log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: File.ReadAllBytes(): COMPLETED");
                }
                catch (Exception e)
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: File.ReadAllBytes() Exception.Message: " + e.Message);
                    return result;
                }
                
                // Deletion failure is only logged; the bytes already read are still returned as
                // SUCCESS.
                try
                {
                    File.Delete(filepath);
                    log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: File.Delete(filePath): COMPLETED");
                }
                catch (Exception e)
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: File.Delete(filePath) Exception.Message: " + e.Message);
                }

                result.Result = LoadResult.SUCCESS;
                result.Feature = featureFile;

            }
            catch (Exception ex)
            {
                log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced.Exception.Message: " + ex.Message);
                log.Error("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced.Exception.StackTrace: " + ex.StackTrace);
            }
            finally
            {
                // Runs on every exit path, including the early returns for a missing device and
                // failed login.
                eventManager.RemoveHandler(CANNOT_READ_USERS_PASSWORD_EVENT, globalEventHandler);
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_feature_from_device_advanced: End");
            }
            return result;
        }


        /// <summary>
        /// Multi-feature variant of the single load: one composite copier collects every requested
        /// feature from the device into a zip, whose bytes are returned. Authentication is taken
        /// from the copier after the source device is set, instead of from an explicit login call.
        /// </summary>
        public LoadFeatureResultEx get_mset_features_from_device(CommunicationInfo commInfo, MultiSetFeatureEnum[] features)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: Called");
            LoadFeatureResultEx result = new LoadFeatureResultEx();
            result.Result = LoadResult.UNEXPECTED_ERROR;

            string instanceFolder = this.GetInstanceFolder();
            // The .zip extension matches the composite copier's output, unlike the single-feature
            // .xml path.
            string filename = DateTime.Now.Ticks + ".zip";
            string filepath = Path.Combine(instanceFolder, filename);

            //event get`s fired if cannot read passwords. so we can rise flag.
            IEventManager eventManager = EventManagerFactory.GetEventManager();
            GlobalEventHandler globalEventHandler = delegate(object senderE, GlobalEventArgs e)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: cannot read password");
                result.CannotReadPassword = true;
            };


            try
            { 
                byte[] featureFile = null;

                // Same reachability check as the single-feature load: an empty ID gives
                // COMMUNICATION_ERROR.
                string deviceID = ServiceBaseHelper.AddDeviceToCache(commInfo,log);

                if (string.IsNullOrEmpty(deviceID))
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: Device ID is null or empty.");
                    result.Result = LoadResult.COMMUNICATION_ERROR;
                    return result;
                }
                
                string modelName = DeviceInfoMemoryDB.GetCorrectModelName(deviceID);
                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: modelName: " + modelName);
                // One copier per requested feature, in the order of the features array, is grouped
                // under the device's model name by SetEmptyGroupsAndCopiers.
                MultiSetCompositeCopier copier = new MultiSetCompositeCopier();
                List<IMultiSetCopier> copiers = new List<IMultiSetCopier>();
                foreach (MultiSetFeatureEnum feature in features)
                {
                    copiers.Add(CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature)));
                }

                // Subscribed before the source device is set, so password events raised while the
                // copier connects also set CannotReadPassword.
                eventManager.AddHandler(CANNOT_READ_USERS_PASSWORD_EVENT, globalEventHandler);

                copier.SetEmptyGroupsAndCopiers(modelName, copiers);

                copier.SetSourceDevice(deviceID);
                copier.SetDestinationFile(filepath);

                // Same failure mapping as the single-feature load; CANCEL and unlisted values stay
                // UNEXPECTED_ERROR.
                GuiCheckLogin.AuthenticationResult authenticationResult = copier.getAuthenticationResult();
                if (authenticationResult != GuiCheckLogin.AuthenticationResult.SUCCESS)
                {
                    log.Error("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: authenticationResult is: " + authenticationResult.ToString());
                    switch (authenticationResult)
                    {
                        case GuiCheckLogin.AuthenticationResult.BAD_CONNECT:
                            result.Result = LoadResult.COMMUNICATION_ERROR;
                            break;
                        case GuiCheckLogin.AuthenticationResult.CANCEL:
                            result.Result = LoadResult.UNEXPECTED_ERROR;
                            break;
                        case GuiCheckLogin.AuthenticationResult.COMMON_AUTH_FAIL:
                            result.Result = LoadResult.AUTHENTICATION_ERROR;
                            result.AuthenticationErrorType = AuthenticationErrorType.USERNAME_PASSWORD;
                            break;
                        case GuiCheckLogin.AuthenticationResult.USER_ADMIN_AUTH_FAIL:
                            result.Result = LoadResult.AUTHENTICATION_ERROR;
                            result.AuthenticationErrorType = AuthenticationErrorType.ACCOUNT_ADMINISTRATOR_CODE;
                            break;
                        case GuiCheckLogin.AuthenticationResult.BASIC_AUTH_FAIL:
                            result.Result = LoadResult.AUTHENTICATION_ERROR;
                            result.AuthenticationErrorType = AuthenticationErrorType.COMMAND_CENTER_PASSWORD;
                            break;
                        case GuiCheckLogin.AuthenticationResult.COMMON_SYSTEM_AUTH_FAIL:
                            result.Result = LoadResult.AUTHENTICATION_ERROR;
                            result.AuthenticationErrorType = AuthenticationErrorType.USERNAME_PASSWORD_USE_LOCAL;
                            break;
                    }

                    return result;
                }

                copier.Copy();

                // Unlike the single-feature load, a read or delete failure here falls to the outer
                // catch and leaves UNEXPECTED_ERROR.
                featureFile = File.ReadAllBytes(filepath);
                File.Delete(filepath);

                result.Result = LoadResult.SUCCESS;
                result.Feature = featureFile;

            }
            catch (Exception e)
            {
                log.Error("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device.Exception.Message: " + e.Message);
                log.Error("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device.Exception.StackTrace: " + e.StackTrace);
            }
            finally
            {
                eventManager.RemoveHandler(CANNOT_READ_USERS_PASSWORD_EVENT, globalEventHandler);

                log.Debug("ServiceBase.DeviceMultiSetService.get_mset_featureS_from_device: End");
            }

            return result;
        }


        /// <summary>
        /// Checks whether uploaded template bytes load as the given feature for the target model.
        /// OK means the requested feature's copier accepted the file. NO_FEATURE means the file is
        /// a valid template of some other detected type. INVALID means no copier accepts it.
        /// </summary>
        public TemplateFileEnum check_multiset_template(byte[] templateFile, MultiSetFeatureEnum feature, string targetModelName)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template called. Feature: "+feature);

            string instanceFolder = this.GetInstanceFolder();
            string filename = DateTime.Now.Ticks + ".xml";
            string filepath = Path.Combine(instanceFolder, filename);
            log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template Filepath: "+filepath);

            // The write happens before the try, so a failed write propagates to the caller and
            // nothing is left to delete.
            File.WriteAllBytes(filepath, templateFile);
            log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template File.WriteAllBytes: COMPLETED");

            
            try
            {
                // The destination type is set before the source file is loaded, so the template is
                // loaded against the target model.
                IMultiSetCopier templateCopier = CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature));
                templateCopier.SetDestinationType(targetModelName);

                // Loading is the validity test: SetSourceFile throwing means the file does not fit
                // the requested feature.
                try
                {
                    templateCopier.SetSourceFile(filepath);
                }
                catch (Exception e)
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template. Feature not valid. Check for all features.");
                    log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template.Exception.Message: " + e.Message);
                    log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template.Exception.StackTrace: " + e.StackTrace);
                    // Falls back to detecting the copier type from the file content; a null result
                    // means the file matches no known template type.
                    templateCopier = CoperUtilites.GetTemplateType(filepath);
                    if (templateCopier == null)
                    {
                        log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template. Cannot find copier.");
                        return TemplateFileEnum.INVALID;
                    }
                    templateCopier.SetDestinationType(targetModelName);
                    try
                    {
                        templateCopier.SetSourceFile(filepath);
                    }
                    catch (Exception e2)
                    {
                        log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template. Epic faild.");
                        log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template. Expected type: " + templateCopier.Name);
                        log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template.Exception.Message: " + e2.Message);
                        log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template.Exception.StackTrace: " + e2.StackTrace);
                        return TemplateFileEnum.INVALID;
                    }
                    // The file loaded under the detected copier but not the requested one, so it
                    // is a valid template of another feature.
                    return TemplateFileEnum.NO_FEATURE;
                }
                // Reached only when the requested feature's copier loaded the file on the first
                // try.
                return TemplateFileEnum.OK;
            }
            finally
            {
                // Deletes the temp file on every path, including the early INVALID returns; delete
                // errors are ignored.
                try
                {
                    File.Delete(filepath);
                }
                catch
                {
                }
                log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template end. Feature: " + feature);
            }
        }

        /// <summary>
        /// Validates a zip template against several features for one target model by loading it
        /// through a composite copier. The composite service's ValidationResult string is then
        /// translated into the enum.
        /// </summary>
        public CheckFileResult check_multiset_template_ex(byte[] templateFile, MultiSetFeatureEnum[] features, string targetModelName)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex called.");
            CheckFileResult checkResult = new CheckFileResult();
            try
            {
                string instanceFolder = this.GetInstanceFolder();
                string filename = DateTime.Now.Ticks + ".zip";
                string filepath = Path.Combine(instanceFolder, filename);
                // These steps sit inside the try, so a write failure is reported as INVALID by the
                // global catch instead of propagating.
                File.WriteAllBytes(filepath, templateFile);

                MultiSetCompositeCopier multisetCopier = new MultiSetCompositeCopier();

                List<IMultiSetService> templateServices = new List<IMultiSetService>();

                foreach (MultiSetFeatureEnum feature in features)
                {
                    // The per-feature service is taken from each copier, and those services, not
                    // the copiers, are handed to the composite.
                    IMultiSetCopier templateCopier = CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature));
                    IMultiSetService templateMultisetService = (templateCopier as MultiSetCopier).MultiSetService;
                    templateCopier.SetDestinationType(targetModelName);

                    templateServices.Add(templateMultisetService);
                }
                // A single group keyed by the target model name holds all the requested feature
                // services.
                Dictionary<string, List<IMultiSetService>> map = new Dictionary<string, List<IMultiSetService>>();
                map.Add(targetModelName, templateServices);
                ((multisetCopier.MultiSetService as CompositeSettingsService)).SetDeviceGroupsAndCopiers(map);

                // A load exception is only logged; ValidationResult is still read afterwards,
                // because the composite records its verdict there.
                try
                {
                    multisetCopier.SetSourceFile(filepath);
                }
                catch (Exception e)
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex.Exception.Message: " + e.Message);
                    log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex.Exception.StackTrace: " + e.StackTrace);
                }
                File.Delete(filepath);
                string validationResult = (multisetCopier.MultiSetService as CompositeSettingsService).ValidationResult;
                log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex ValidationResult = " + validationResult);

                // Any string other than the three known values, including null, is treated as OK.
                if ("NOT_ALL_FEATURES".Equals(validationResult))
                {
                    checkResult.Result = TemplateFileEnumEx.NOT_ALL_FEATURES;
                }
                else if ("NO_FEATURE".Equals(validationResult))
                {
                    checkResult.Result = TemplateFileEnumEx.NO_FEATURE;
                }
                else if ("INVALID".Equals(validationResult))
                {
                    checkResult.Result = TemplateFileEnumEx.INVALID;
                }
                else
                {
                    checkResult.Result = TemplateFileEnumEx.OK;
                }

            }
            catch (Exception e)
            {
                // Any unexpected exception, including a failed write or delete, is reported as
                // INVALID.
                log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex.Global.Exception.Message: " + e.Message);
                log.Debug("ServiceBase.DeviceMultiSetService.check_multiset_template_ex.Global.Exception.StackTrace: " + e.StackTrace);
                checkResult.Result = TemplateFileEnumEx.INVALID;
            
            }

            return checkResult;
        }

        /// <summary>
        /// Registers a copy session and returns its ID; nothing contacts a device yet. The ID is
        /// the current tick count as a string, and the lock keeps the collision check and the
        /// insert together.
        /// </summary>
        public string init_mset_session(CommunicationInfo[] commInfoList,
            byte[] templateFile, MultiSetFeatureEnum[] features)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.init_mset_session called.");
            
            string newSessionID = String.Empty;
            
            lock (this.initSessionLocker)
            {
                newSessionID = (DateTime.Now.Ticks).ToString();

                // Ticks count 100 ns units, so two calls in the same tick give equal IDs; waiting
                // 50 ms (500,000 ticks) and reading the clock again yields a new value, rechecked
                // by the loop.
                while (this.sessions.ContainsKey(newSessionID))
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.init_mset_session regenerate key.");
                    System.Threading.Thread.Sleep(50);
                    newSessionID = (DateTime.Now.Ticks).ToString();
                }

                SessionInfo session = new SessionInfo();
                session.SessionID = newSessionID;
                session.CommInfoList = commInfoList;
                session.TemplateFile = templateFile;
                session.Features = features;

                if (this.sessions.ContainsKey(newSessionID)) {
                    log.Debug("ServiceBase.DeviceMultiSetService.init_mset_session Duplicate key!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!.");
                }

                // Started, Finished and Canceled all begin false, and the log begins empty.
                this.sessions.Add(newSessionID, session);

                log.DebugFormat("ServiceBase.DeviceMultiSetService.init_mset_session Sessions.Cound: {0} ", this.sessions.Count);
            }
            
            log.Debug("ServiceBase.DeviceMultiSetService.init_mset_session End. result: " + newSessionID);
            return newSessionID;
        }


        public RebootOptionEnum is_restart_needed(string msetSessionID)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.is_restart_needed called. session: " + msetSessionID);
            string filePath = null;
            try
            {
                SessionInfo session = this.sessions[msetSessionID];

                bool isSingle = (session.Features == null || session.Features.Length == 1);
                // prepare file

                string instanceFolder = this.GetInstanceFolder();
                // The extension follows the template content: zip-format bytes get .zip, anything
                // else .xml.
                string filename = DateTime.Now.Ticks + (this.IsZipFile(session) ? ".zip" : ".xml");
                filePath = Path.Combine(instanceFolder, filename);

                string deviceID = null;
                // Stops at the first communication entry that resolves to a non-null ID; the
                // remaining devices are not contacted.
                foreach (CommunicationInfo comInfo in session.CommInfoList)
                {
                    deviceID = ServiceBaseHelper.AddDeviceToCache(comInfo,log);
                    if (deviceID != null)
                    {
                        break;
                    }
                }
                if (deviceID == null)
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.is_restart_needed. Cannot find connected device.");
                    return RebootOptionEnum.NO;
                }

                // The template is written only after a device is found, so the early NO return has
                // no file to clean up.
                File.WriteAllBytes(filePath, session.TemplateFile);

                MultiSetCompositeCopier copier = new MultiSetCompositeCopier();
                // The copier built here is stored on the session; StartMultiSet builds its own
                // copier instead of reusing it.
                session.Copier = copier;

                MultiSetFeatureEnum[] features = session.Features;

                List<IMultiSetCopier> copiers = new List<IMultiSetCopier>();
                foreach (MultiSetFeatureEnum feature in features)
                {
                    copiers.Add(CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature)));
                }

                List<string> destDevs = new List<string>();
                destDevs.Add(deviceID);
                // The single found device acts as both group key and only destination.
                copier.SetDevicesGroupsAndCopiers(deviceID, destDevs, copiers);
                copier.SetSourceFile(filePath);

                Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum isRestartNeededResult = copier.IsRestartNeedForAcceptSettings();

                // NOT_APPLICABLE and CAN_SKIP become NO, MUST_RESTART and DIP_SW_RESTART_NEEDED
                // become DEVICE_YES, CAN_BE_POSTPONED becomes DEVICE_AUTO; any other value falls
                // through to the final NO.
                switch (isRestartNeededResult)
                {
                    case Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum.NOT_APPLICABLE:
                        return RebootOptionEnum.NO;
                    case Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum.MUST_RESTART:
                        return RebootOptionEnum.DEVICE_YES;
                    case Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum.CAN_SKIP:
                        return RebootOptionEnum.NO;
                    case Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum.CAN_BE_POSTPONED:
                        return RebootOptionEnum.DEVICE_AUTO;
                    case Fenvevo.Device.Applications.CommonMultiSet.RebootOptionEnum.DIP_SW_RESTART_NEEDED:
                        return RebootOptionEnum.DEVICE_YES;
                }
            }
            catch (Exception e)
            {
                log.Error("ServiceBase.DeviceMultiSetService.is_restart_needed Exception session: "+msetSessionID);
                log.Error("ServiceBase.DeviceMultiSetService.is_restart_needed.Exception.Message: " + e.Message);
                log.Error("ServiceBase.DeviceMultiSetService.is_restart_needed.Exception.StackTrace: " + e.StackTrace);
                return RebootOptionEnum.NO;
            }
            finally
            {
                try
                {
                    // filePath is still null if the session lookup failed; that delete error is
                    // swallowed with the rest.
                    File.Delete(filePath);
                }
                catch { }

                log.Debug("ServiceBase.DeviceMultiSetService.is_restart_needed end. session: " + msetSessionID);
            
            }

            return RebootOptionEnum.NO;
        }

        /// <summary>
        /// Starts the copy for a session in the background and returns at once. Empty IDs, unknown
        /// IDs and sessions already started are ignored without an error to the caller.
        /// </summary>
        public void start_multiset(string msetSessionID, bool needRestart, bool isOverride)
        {
            log.DebugFormat("ServiceBase.DeviceMultiSetService.start_multiset called. session: \"{0}\", needRestart \"{1}\", isOverride, \"{2}\"", msetSessionID, needRestart, isOverride);
            lock (this.startSessionLocker)
            {
                if (string.IsNullOrEmpty(msetSessionID))
                    return;

                if (!this.sessions.ContainsKey(msetSessionID))
                {
                    log.Error("ServiceBase.DeviceMultiSetService.start_multiset not exist session: " + msetSessionID);
                    return;
                }

                SessionInfo session = this.sessions[msetSessionID];

                // Started is checked and set inside the lock, so a second call for the same
                // session is a no-op even when calls overlap.
                if (session.Started)
                    return;

                session.Started = true;

                // Restart and override choices are stored on the session before queueing, because
                // StartMultiSet reads them from there.
                session.IsRestartDestination = needRestart;
                session.IsOverride = isOverride;
                // The caller gets no result here; progress is observed through
                // is_multiset_finished and get_mset_result.
                ThreadPool.QueueUserWorkItem(this.StartMultiSet, session);
            }
        }

        /// <summary>
        /// Returns the Finished flag, which StartMultiSet sets in its finally block whether the
        /// copy succeeded or not.
        /// </summary>
        public bool is_multiset_finished(string msetSessionID)
        {
            try
            {
                return this.sessions[msetSessionID].Finished;
            }
            catch (Exception)
            {
                // An unknown ID, for example one already removed by SessionKiller or
                // close_multiset, reports finished so pollers stop waiting.
                return true;
            }
        }

        /// <summary>
        /// Builds the outcome of a session: success is the inverse of the sticky WasError flag,
        /// plus every user credential change seen during the copy. Empty or unknown IDs return
        /// null.
        /// </summary>
        public MultisetResult get_mset_result(string msetSessionID)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.get_mset_result called. session: " + msetSessionID);

            if (string.IsNullOrEmpty(msetSessionID))
                return null;

            if (!this.sessions.ContainsKey(msetSessionID))
            {
                log.Error("ServiceBase.DeviceMultiSetService.get_mset_result not exist session: " + msetSessionID);
                return null;
            }

            MultisetResult result = new MultisetResult();
            SessionInfo session = this.sessions[msetSessionID];

            result.IsSuccessful = !session.WasError;
            // The set is copied into an array, so later additions by the event handler do not
            // change the returned result.
            result.DeviceUserUpdateParams = session.DeviceUserUpdateParams.ToArray();
            
            // The message field is always empty; per-device details are only in the session log.
            result.Message = "";

            return result;
        }

        /// <summary>
        /// Returns the session's CSV-style log built by AddMessageToLog, encoded as UTF-8; null for
        /// empty or unknown IDs.
        /// </summary>
        public byte[] get_multiset_log(string msetSessionID) {
            log.Debug("ServiceBase.DeviceMultiSetService.get_multiset_log called. session: " + msetSessionID);
            if (string.IsNullOrEmpty(msetSessionID))
                return null;
            if (!this.sessions.ContainsKey(msetSessionID))
            {
                log.Error("ServiceBase.DeviceMultiSetService.get_multiset_log not exist session: " + msetSessionID);
                return null;
            }

            return Encoding.UTF8.GetBytes(this.sessions[msetSessionID].MultisetLog);
        }

        /// <summary>
        /// Removes the session immediately instead of waiting for the five-minute timer.
        /// </summary>
        public void close_multiset(string msetSessionID) {
            log.Debug("ServiceBase.DeviceMultiSetService.close_multiset called. session: " + msetSessionID);
            this.KillSession(msetSessionID);
 
        }

        /// <summary>
        /// Marks the session as canceled. The flag has an effect only when the running copy next
        /// raises a message event, where the handler in StartMultiSet passes it to the message
        /// saver.
        /// </summary>
        public void cancel_multiset(string msetSessionID)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.cancel_multiset called. session: " + msetSessionID);
            lock (this.startSessionLocker)
            {
                if (string.IsNullOrEmpty(msetSessionID))
                    return;

                if (!this.sessions.ContainsKey(msetSessionID))
                {
                    log.Error("ServiceBase.DeviceMultiSetService.start_multiset not exist session: " + msetSessionID);
                    return;
                }
                SessionInfo session = sessions[msetSessionID];
                session.Canceled = true;
            }
        }

        /// <summary>
        /// Uses whether the Document Box copier accepts the device as a source to decide HDD
        /// availability; any exception, including an unresolved device, gives false.
        /// </summary>
        public bool is_hdd_available(CommunicationInfo commInfo)
        {
            log.Debug("ServiceBase.DeviceMultiSetService.is_hdd_available called.");
            bool result = true;
            try
            {
                IMultiSetCopier featureMultiSetCopier = CoperUtilites.GetTemplateTypeByName(GetFeatureName(MultiSetFeatureEnum.DocumentBox));

                string deviceID = ServiceBaseHelper.AddDeviceToCache(commInfo, log); 

                result = featureMultiSetCopier.IsSupportedAsSourceDevice(deviceID);
            }
            catch (Exception ex)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.is_hdd_available: e.Message: " + ex.Message);

                return false;
            }
            return result;

        }

        /// <summary>
        /// All temporary files of this service go into a Repository folder beside the assembly,
        /// created on first use.
        /// </summary>
        private string GetInstanceFolder()
        {
            string multisetTempFolder = Path.Combine(
                this.startupDirectory, 
                "Repository"
                );

            if (!Directory.Exists(multisetTempFolder))
            {
                Directory.CreateDirectory(multisetTempFolder);
            }

            return multisetTempFolder;
        }

        /// <summary>
        /// Delegates to isZipFile, which checks the template bytes by writing them to disk.
        /// </summary>
        private bool IsZipFile(SessionInfo session)
        {
            return this.isZipFile(session.TemplateFile);
        }

        #region Private fields

        private string startupDirectory;
        private string instanceGuid;

        /// <summary>
        /// Instance-wide flag set when any session had to wait for busy devices and cleared when
        /// any session releases its devices; StartMultiSet reads it to decide on the post-copy
        /// reboot wait.
        /// </summary>
        private bool isQueued = false;

        /// <summary>
        /// IDs of devices currently claimed by a running copy; every access that changes it locks
        /// the list object itself.
        /// </summary>
        private List<string> currentMultiSetDevIds = new List<string>();

        /// <summary>
        /// Session table keyed by the tick-based ID from init_mset_session; entries are removed by
        /// KillSession.
        /// </summary>
        private Dictionary<string, SessionInfo> sessions;

        /// <summary>
        /// Mutable per-session state shared between the request methods and the background copy
        /// thread. Log and update-set changes lock the SessionInfo instance.
        /// </summary>
        private class SessionInfo
        {
            public SessionInfo()
            {
                this.Canceled = false;
            }

            public byte[] TemplateFile
            {
                get
                {
                    return this.templateFile;
                }
                set
                {
                    this.templateFile = value;
                }
            }

            public CommunicationInfo[] CommInfoList {
                get {
                    return commInfoList;
                }
                set {
                    this.commInfoList = value;
                }
            }
            
            public Boolean IsRestartDestination
            {
                get
                {
                    return this.isRestartDestination;
                }
                set
                {
                    this.isRestartDestination = value;
                }
            }

            public IMultiSetCopier Copier
            {
                get
                {
                    return this.copier;
                }
                set
                {
                    this.copier = value;
                }
            }

            public Boolean Started
            {
                get
                {
                    return this.started;
                }
                set
                {
                    this.started = value;
                }
            }

            public Boolean Finished
            {
                get
                {
                    return this.finished;
                }
                set
                {
                    this.finished = value;
                }
            }

            public string MultisetLog
            {
                get
                {
                    return this.multisetLog;
                }
                set
                {
                    this.multisetLog = value;
                }
            }

            public Boolean WasError
            {
                get
                {
                    return this.wasError;
                }
                set
                {
                    // The setter ORs the value in, so once an error is recorded WasError stays
                    // true; assigning false never clears it.
                    this.wasError |= value;
                }
            }

            public bool IsOverride
            {
                get
                {
                    return isOverride;
                }
                set
                {
                    this.isOverride = value;
                }
            }

            public string SessionID
            {
                get
                {
                    return this.sessionID;
                }
                set
                {
                    this.sessionID = value;
                }
            }

            public MultiSetFeatureEnum[] Features
            {
                get
                {
                    return this.features;
                }
                set
                {
                    this.features = value;
                }
            }

            /// <summary>
            /// Set by cancel_multiset and read only by the message event handler in StartMultiSet.
            /// </summary>
            public bool Canceled
            {
                get;
                set;
            }

            /// <summary>
            /// Read-only reference to one set; entries are added under a lock on the session by the
            /// auth-update handler.
            /// </summary>
            public ISet<UserUpdateParams> DeviceUserUpdateParams
            {
                get
                {
                    return this.deviceUserUpdateParams;
                }
            }

            private CommunicationInfo[] commInfoList;
            private Boolean isRestartDestination;
            private byte[] templateFile;
            private IMultiSetCopier copier;
            private Boolean started;
            private Boolean finished;
            private Boolean wasError;
            private bool isOverride;
            private MultiSetFeatureEnum[] features;
            /// <summary>
            /// Starts empty rather than null so AddMessageToLog can append and get_multiset_log can
            /// encode it without a null check.
            /// </summary>
            private string multisetLog = String.Empty;
            private string sessionID = String.Empty;
            private ISet<UserUpdateParams> deviceUserUpdateParams = new HashSet<UserUpdateParams>();
        }
        #endregion

        #region Helper methods

        /// <summary>
        /// Ionic's ZipFile.IsZipFile checks a path, so the bytes are first written to a GUID-named
        /// file and then deleted. An exception during the check returns false.
        /// </summary>
        private bool isZipFile(byte[] file)
        {
            string instanceFolder = this.GetInstanceFolder();
            string filename = Guid.NewGuid().ToString() + ".zip";
            string filepath = Path.Combine(instanceFolder, filename);

            File.WriteAllBytes(filepath, file);

            bool isZip = false;
            try
            {
                isZip = ZipFile.IsZipFile(filepath);
            }
            catch (Exception ex)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.IsZipFileException.Message: " + ex.Message);
                return isZip;
            }
            try
            {
                File.Delete(filepath);
            }
            catch (Exception ex2)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.IsZipFileException.Message: " + ex2.Message);
                // A delete failure still returns the computed answer.
                return isZip;
            }
            log.Debug("ServiceBase.DeviceMultiSetService.IsZipFile = " + isZip);
            return isZip;
        }

        /// <summary>
        /// Copy procedure
        /// </summary>
        /// <param name="session"> parameter to get values to copy</param>
        private void StartMultiSet(object session)
        {
            // Runs on a thread pool thread. It resolves devices, waits until none of them is in
            // another running copy, writes the template, and runs a composite copier grouped by
            // device model. Progress events are recorded into the session. The finally block marks
            // the session finished, releases the devices and schedules removal.
            log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet Started...");
            SessionInfo sessionInfo = session as SessionInfo;
            List<string> destinationIDs = new List<string>();
            string tempFilePath = null;

            if (sessionInfo == null)
                return;

            IEventManager eventManager = EventManagerFactory.GetEventManager();
            // Collects credential changes announced during the copy so get_mset_result can return
            // them to the caller.
            GlobalEventHandler updateCommunicationInfoHandler = delegate(object sender, GlobalEventArgs e)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet.updateCommunicationInfoHandler: GlobalEventArgs e");
                foreach (Object key in e.GetProperties().Keys) {
                    // The new password value is replaced by *** in the debug log only; the real
                    // value is still stored in the update below.
                    object value = "new-pwd".Equals(key) ? "***" : e.GetProperties()[key];
                    log.Debug(String.Format("ServiceBase.DeviceMultiSetService.StartMultiSet.updateCommunicationInfoHandler: e[{0}]={1}",key,value));
                }
                UserUpdateParams update = new UserUpdateParams();
                update.OldLogin = e.GetProperties()["old-login"] as string;
                update.NewLogin = e.GetProperties()["new-login"] as string;
                update.NewPassword = e.GetProperties()["new-pwd"] as string;
                update.DeviceId = e.GetProperties()["device_id"] as string;
                // A missing is-pwd-change entry counts as false.
                update.IsPasswordChanged = e.GetProperties()["is-pwd-change"] != null ? (bool)e.GetProperties()["is-pwd-change"] : false;
                // Locks the session because this handler runs on whatever thread raises the event,
                // alongside log writes from other handlers.
                lock (sessionInfo) {
                    sessionInfo.DeviceUserUpdateParams.Add(update);
                }
            };

            try
            {
                // True for no feature list or exactly one feature; it decides whether the copier
                // also gets an explicit destination type and device list below.
                bool isSingle = (sessionInfo.Features == null || sessionInfo.Features.Length == 1);                    

                // Unreachable devices each add a not-connected row to the log and set WasError,
                // while reachable ones form the destination list.
                foreach (CommunicationInfo comInfo in sessionInfo.CommInfoList)
                {
                    String deviceID = ServiceBaseHelper.AddDeviceToCache(comInfo,log);
                    if (deviceID == null) {
                        AddNotConnectedMessage(sessionInfo,comInfo);
                    } else {
                        destinationIDs.Add(deviceID);
                    }

                }
                // With no reachable device the finally block still runs, so the session becomes
                // Finished with WasError already set.
                if (destinationIDs.Count == 0) {
                    //Stop copy procedure if there are no devices
                    return;
                }

                // wait for all need progress to be finished
                while (this.IsMultiSetCanNotBeStart(destinationIDs))
                {
                    // Polls every 5000 ms. IsMultiSetCanNotBeStart returns false only after it has
                    // registered all these devices as busy. There is no time limit, and
                    // cancellation does not end the wait.
                    Thread.Sleep(5000);
                }

                
                string instanceFolder = this.GetInstanceFolder();
                // The temp file is created only after the wait, so waiting sessions hold no file.
                string filename = DateTime.Now.Ticks + (this.IsZipFile(sessionInfo) ? ".zip" : ".xml");
                tempFilePath = Path.Combine(instanceFolder, filename);

                try
                {
                    File.WriteAllBytes(tempFilePath, sessionInfo.TemplateFile);
                    log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet File.WriteAllBytes COMPLETED..."+tempFilePath+"... template file:"+sessionInfo.TemplateFile);
                }
                catch (Exception writeException)
                {
                    log.Error("ServiceBase.DeviceMultiSetService.StartMultiSet File.WriteAllBytes > NG > Exception..." + writeException.Message);
                    // The rethrow reaches the outer catch, which sets WasError; the finally block
                    // still runs.
                    throw;
                }

                IMultiSetCopier copier = null;

                copier = new MultiSetCompositeCopier();
                MultiSetFeatureEnum[] features = sessionInfo.Features;
                log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet sessionInfo.Features: " + sessionInfo.Features);

                List<IMultiSetCopier> copiers = new List<IMultiSetCopier>();

                // One copier per feature, in the order of the session's features array.
                foreach (MultiSetFeatureEnum feature in features)
                {
                    copiers.Add(CoperUtilites.GetTemplateTypeByName(GetFeatureName(feature)));
                    log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet copiers.Add...feature: "+feature+"... copiers:"+copiers);
                }

                ((MultiSetCompositeCopier)copier).SetDevicesGroupsAndCopiers(this.SplitDevicesByGroup(destinationIDs), copiers);
                ((MultiSetCompositeCopier)copier).DeletePreviousSettings = sessionInfo.IsOverride;
                if (copier == null) {
                    sessionInfo.WasError = true;
                    return;
                }

                // For single-feature sessions the destination type is the model of the first
                // reachable device.
                if (isSingle)
                {
                    copier.SetDestinationType(Fenvevo.Device.Data.DeviceInfoData.DeviceInfoMemoryDB.GetCorrectModelName(destinationIDs[0]));
                }
                copier.SetSourceFile(tempFilePath);
                // Receives message events from every running copy, so it checks the sender and
                // reacts only to this session's copier.
                GlobalEventHandler eventHandler = delegate(object senderE, GlobalEventArgs e)
                {
                    if(copier == senderE) {
                        string[] message = (string[])e.GetProperties()["message"];
                        AddMessageToLog(sessionInfo, message);

                        bool isError = (bool)e.GetProperties()["isError"];
                        if(isError) {
                            log.DebugFormat("ServiceBase.DeviceMultiSetService.StartMultiSet.result handler: session info: {1}, message: {0}", String.Join(", ", message), sessionInfo.SessionID);
                        }

                        // isError false does not clear an earlier error, because the WasError
                        // setter ORs.
                        sessionInfo.WasError = isError;

                        // Cancellation is passed on only when the event carries a
                        // ServiceMessageSaver as its progress sender and the session has been
                        // canceled since the copy started.
                        if(e.GetProperties().Contains("IProgressSender")
                            && e.GetProperties()["IProgressSender"] is ServiceMessageSaver
                            && sessionInfo.Canceled
                        ) {
                            ((ServiceMessageSaver)e.GetProperties()["IProgressSender"]).IsCanceled = true;
                        }
                    }
                };
                // Both handlers are registered before Copy, so no event raised during the copy is
                // missed.
                eventManager.AddHandler(MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT, eventHandler);
                eventManager.AddHandler(AUTH_USER_UPDATED_EVENT_NAME, updateCommunicationInfoHandler);
                try
                {
                    if (isSingle)
                    {
                        copier.SetDestinationDevices(destinationIDs);
                    }
                    log.DebugFormat("ServiceBase.DeviceMultiSetService.StartMultiSet Session.IsRestartDestination: {0}", sessionInfo.IsRestartDestination);
                    // The restart choice from start_multiset reaches the copier here, just before
                    // Copy.
                    copier.IsRestartDevice = sessionInfo.IsRestartDestination;
                    log.DebugFormat("ServiceBase.DeviceMultiSetService.StartMultiSet copier.IsRestartDevice: {0}", copier.IsRestartDevice);
                    copier.Copy();                    
                }
                finally
                {
                    // The message handler is removed right after Copy, in the inner finally; the
                    // auth handler is removed in the outer finally.
                    eventManager.RemoveHandler(MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT, eventHandler);
                }
                
            }
            catch (Exception e)
            {
                log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet.Exception.Message: " + e.Message);
                log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet.Exception.StackTrace: " + e.StackTrace);
                // Any failure, including a failed template write, marks the session as errored;
                // the exception is not passed on.
                sessionInfo.WasError = true;
            }
            finally
            {
                try
                {
                    eventManager.RemoveHandler(AUTH_USER_UPDATED_EVENT_NAME, updateCommunicationInfoHandler);
                }
                catch
                {
                }


                
                try
                {
                    File.Delete(tempFilePath);
                }
                catch
                {
                }
                // Finished is set before the reboot wait and device release, so pollers may see
                // the session as finished while devices are still claimed.
                sessionInfo.Finished = true;
                // When some session had to queue and this one restarts devices, the release is
                // held back 60000 ms (one minute), so a waiting session does not start on a
                // rebooting device.
                if (isQueued && sessionInfo.IsRestartDestination)
                {
                    log.Debug("ServiceBase.DeviceMultiSetService.StartMultiSet: isQueued && sessionInfo.IsRestartDestination == true => Waiting for device to reboot");
                    Thread.Sleep(60000);
                }
                // release devices from current MS
                this.UnregisterDevicesFromActiveMultiSet(destinationIDs);

                // Removal is scheduled, not immediate, so results and logs stay readable for five
                // minutes.
                ThreadPool.QueueUserWorkItem(this.SessionKiller, sessionInfo.SessionID);
            }
        }





        /// <summary>
        /// Writes a six-field row for a device that could not be reached and flags the session as
        /// errored.
        /// </summary>
        private void AddNotConnectedMessage(SessionInfo session,CommunicationInfo info) {
            session.WasError = true;
            AddMessageToLog(session,new string[] {
                    "",
                    info.IPAddress,
                    "",
                    LocalizeManager.GetLocalized("connectingToDevice"),
                    LocalizeManager.GetLocalized("Failed"),
                    String.Format(LocalizeManager.GetLocalized("deviceStatusError"),LocalizeManager.GetLocalized("Not Connected"))
            });
        }

        /// <summary>
        /// Adds a message row to the session log
        /// </summary>
        /// <param name="session"> session whose log is extended</param>
        /// <param name="messages"> message need to add in string format</param>
        private void AddMessageToLog(SessionInfo session, string[] messages)
        {
            // Locks the session because message events and not-connected rows may arrive from
            // different threads.
            lock (session)
            {


                if (messages != null)
                {
                    // A six-element array passes this test, for example the row from
                    // AddNotConnectedMessage; its first five fields are echoed to the agent log.
                    if (messages.Length - 1 == 5)
                    {
                        logAgent.Debug("Model name = " + messages[0]);
                        logAgent.Debug("IP ADDR    = " + messages[1]);
                        logAgent.Debug("Hostname   = " + messages[2]);
                        logAgent.Debug("Setting    = " + messages[3]);
                        logAgent.Debug("Result     = " + messages[4]);
                    }
                    else
                    {
                        logAgent.Debug("Error message length more than 5");
                    }
                }
                // Null entries are replaced in the caller's array with empty strings before being
                // written.
                for (int i = 0; i < messages.Length; ++i)
                {
                    if (messages[i] == null)
                    {
                        messages[i] = String.Empty;
                    }
                    // Each field is quoted and inner quotes doubled, fields comma-separated and
                    // the row ended by a newline; fields abc and a"b become "abc","a""b".
                    session.MultisetLog += ("\"" + messages[i].Replace("\"", "\"\"") + "\"");
                    if (i != messages.Length - 1)
                    {
                        session.MultisetLog += ",";
                    }
                }
                session.MultisetLog += System.Environment.NewLine;
            }
        }

        /// <summary>
        /// Maps the feature enum to the copier name that CoperUtilites.GetTemplateTypeByName looks
        /// up; a value not listed returns null.
        /// </summary>
        private string GetFeatureName(MultiSetFeatureEnum feature)
        {
            string featureName = null;
            switch (feature)
            {
                case MultiSetFeatureEnum.AccountList:
                    featureName = "AccountList";
                    break;
                case MultiSetFeatureEnum.AddressBook:
                    featureName = "AddressBook";
                    break;
                case MultiSetFeatureEnum.AuthSettings:
                    featureName = "DeviceAuthenticationSettings";
                    break;
                case MultiSetFeatureEnum.DefaultSettings:
                    featureName = "DeviceDefaultSettings";
                    break;
                case MultiSetFeatureEnum.DeviceAccountsSettings:
                    featureName = "DeviceAccountingSettings";
                    break;                    
                case MultiSetFeatureEnum.DocumentBox:
                    featureName = "Device Document Box";
                    break;
                case MultiSetFeatureEnum.NetworkGroups:
                    featureName = "PAC";
                    break;
                case MultiSetFeatureEnum.NetworkSettings:
                    featureName = "DeviceNetworkSettings";
                    break;
                case MultiSetFeatureEnum.SystemSettings:
                    featureName = "DeviceSystemSettings";
                    break;
                case MultiSetFeatureEnum.UserList:
                    featureName = "DeviceUserList";
                    break;
                case MultiSetFeatureEnum.VMB:
                    featureName = "VMB";
                    break;
                case MultiSetFeatureEnum.RemoteSettings:
                    featureName = "RemoteServicesSettings";
                    break;
            }

            return featureName;
        }
        
        /// <summary>
        /// Remove sessiosn from session list
        /// </summary>
        /// <param name="msetSessionID">Multiset session (can be null)</param>
        private void KillSession(string msetSessionID)
        {
            // Null, empty or unknown IDs return silently, so close_multiset and SessionKiller may
            // both target the same session.
            if (string.IsNullOrEmpty(msetSessionID))
                return;

            if (!this.sessions.ContainsKey(msetSessionID))
                return;
                this.sessions.Remove(msetSessionID); 
        }

        /// <summary>
        /// Removes session after SESSION_LIVE_TIME_AFTER_FINISH
        /// </summary>
        /// <param name="sessionID">Multiset session ID</param>
        private void SessionKiller(object sessionID)
        {
            // Runs on a thread pool thread queued by StartMultiSet; failures are logged and not
            // passed on.
            try
            {
                log.DebugFormat("ServiceBase.DeviceMultiSetService.SessionKiller.Called. ID = {0}", sessionID);
                string session = sessionID as string;

                // 300 * 1000 = 300000 ms, so a finished session stays five minutes before removal.
                Thread.Sleep(DeviceMultiSetService.SESSION_LIVE_TIME_AFTER_FINISH * 1000);
                log.DebugFormat("ServiceBase.DeviceMultiSetService.SessionKiller.Going to kill. ID = {0}", sessionID);

                this.KillSession(session);
            }
            catch (Exception e)
            {
                log.Error("ServiceBase.DeviceMultiSetService.SessionKiller.Exception: " + e);
            }
        }

        /// <summary>
        /// Groups device IDs by their model's DevFile value. For devices d1 and d2 whose models
        /// share one DevFile and d3 with another, it returns two groups, {d1, d2} and {d3}, each
        /// kept in input order.
        /// </summary>
        private Dictionary<string, List<string>> SplitDevicesByGroup(List<string> deviceIDs) {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (string deviceID in deviceIDs)
            {
                String modelName = DeviceInfoMemoryDB.GetCorrectModelName(deviceID);
                ModelHandler.Model model =  ModelHandler.getModelHandler().getModel(modelName);
                List<string> grp = null;
                // The group key is the model's DevFile, not the model name, so different models
                // sharing a device file fall into one group.
                if (result.ContainsKey(model.DevFile)) {
                    grp = result[model.DevFile];
                } else {
                    grp = new List<string>();
                    result.Add(model.DevFile, grp);
                }
                grp.Add(deviceID);
            }
            return result;
        }


        /// <summary>
        /// Check-and-claim for the devices of a session: it returns true and sets isQueued if any
        /// candidate is already busy. Otherwise it registers all candidates as busy and returns
        /// false, both under one lock.
        /// </summary>
        private bool IsMultiSetCanNotBeStart(IEnumerable<string> candidatesForMultiSet)
        {
            // This block only writes both lists to the debug log outside the lock; any error there
            // is ignored.
            try
            {
                this.log.Debug("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: Trying to run Multi-Set");

                foreach (string deviceId in candidatesForMultiSet)
                {
                    this.log.DebugFormat("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: candidatesForMultiSet ID = {0}", deviceId);
                }

                foreach (string deviceId in this.currentMultiSetDevIds)
                {
                    this.log.DebugFormat("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: currentMultiSetDevIds ID = {0}", deviceId);
                }
            }
            catch
            { }

            lock (this.currentMultiSetDevIds)
            {
                // A single overlapping device is enough to refuse the start; none of the
                // candidates are claimed in that case.
                foreach (string id in this.currentMultiSetDevIds)
                {
                    foreach (string devId in candidatesForMultiSet)
                    {
                        if (id == devId)
                        {
                            log.Debug("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: isQueued = true");
                            log.Debug("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: Trying to run Multi-Set result: Multi-Set NOT started");
                            this.isQueued = true;
                            return true;
                        }
                    }
                }
                // All candidates are added in the same lock as the overlap check, so two sessions
                // cannot both claim the same device.
                foreach (string devId in candidatesForMultiSet)
                {
                    log.DebugFormat("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: AddCurrentMSDevice ID = {0}", devId);
                    this.currentMultiSetDevIds.Add(devId);
                }
            }
            
            log.Debug("ServiceBase.DeviceMultiSetService.IsMultiSetCanNotBeStart: Trying to run Multi-Set result: Multi-Set can be started");
            return false;
        }

        /// <summary>
        /// Releases the devices claimed by IsMultiSetCanNotBeStart once a copy ends, letting
        /// waiting sessions pass their next poll.
        /// </summary>
        private void UnregisterDevicesFromActiveMultiSet(IEnumerable<string> deviceIds)
        {
            try
            {
                foreach (string deviceId in deviceIds)
                {
                    this.log.DebugFormat("ServiceBase.DeviceMultiSetService.UnregisterDevicesFromActiveMultiSet: deviceIds ID = {0}", deviceId);
                }

                foreach (string deviceId in this.currentMultiSetDevIds)
                {
                    this.log.DebugFormat("ServiceBase.DeviceMultiSetService.UnregisterDevicesFromActiveMultiSet: currentMultiSetDevIds ID = {0}", deviceId);
                }
            }
            catch
            { }
       
            // IDs that are not in the list are skipped, so releasing an empty or unclaimed list is
            // harmless.
            lock (this.currentMultiSetDevIds)
            {
                foreach (string devId in deviceIds)
                {
                    if (this.currentMultiSetDevIds.Contains(devId))
                    {
                        log.DebugFormat("ServiceBase.DeviceMultiSetService.UnregisterDevicesFromActiveMultiSet: RemoveCurrentMSDevice ID = {0}", devId);
                        this.currentMultiSetDevIds.Remove(devId);
                    }
                }

                log.Debug("ServiceBase.DeviceMultiSetService.UnregisterDevicesFromActiveMultiSet: isQueued = false");
                // Cleared on every release, even if another session is still waiting; the waiting
                // session sets it again on its next refused poll.
                this.isQueued = false;
            }
        }
        #endregion

        #region temp

        /// <summary>
        /// Lists the features in a template file that parse as MultiSetFeatureEnum names; raw
        /// features with any other name are skipped, and a null feature list from the parser gives
        /// an empty list.
        /// </summary>
        public List<MultiSetFeatureEnum> get_features_from_file(byte[] file)
        {
            List<MultiSetFeatureEnum> features = new List<MultiSetFeatureEnum>();
            log.Debug("get_features_from_file() started file.size="+file.Length);

            string instanceFolder = this.GetInstanceFolder();
            string filename = DateTime.Now.Ticks.ToString();
            // The extension follows the content check, so the parser sees .zip for zip-format
            // bytes and .xml otherwise.
            if (this.isZipFile(file))
                filename += ".zip";
            else
                filename += ".xml";
            log.Debug("get_features_from_file() fileName"+filename);
            string filepath = Path.Combine(instanceFolder, filename);

            File.WriteAllBytes(filepath, file);
            log.Debug("get_features_from_file() filePath"+filepath);
            // The temp file is deleted right after parsing; if parsing throws, the exception
            // reaches the caller.
            var rawFeatures = XMLValidationUtils.getFeaturesFromFile(filepath);
            File.Delete(filepath);

            if (rawFeatures != null)
            {
                foreach (XMLValidationUtils.MultiSetFeature rawFeature in rawFeatures)
                {
                    log.Debug("get_features_from_file() feature"+rawFeature);
                    MultiSetFeatureEnum feature;
                    // The match is by the raw feature's ToString text against the enum member
                    // names.
                    if (Enum.TryParse<MultiSetFeatureEnum>(rawFeature.ToString(),out feature)) {
                        log.Debug("get_features_from_file() feature"+feature);
                        features.Add(feature);
                    }
                }
            }

            return features;
        }
        #endregion
    }
}
