/*
 * Exposes SNMP network discovery as a per-call WCF service, where a caller starts a scan, asks
 * whether it is still running, collects the devices found and stops it, all keyed by a network id.
 * Found devices arrive as events from the event manager. The static handler registers an unset
 * ManualResetEvent for each one and queues a job on a shared thread pool, where the device record
 * is normalised, polled for a caller-supplied property list when one exists, and appended to the
 * results store. All shared state lives in static dictionaries guarded by locks, because each call
 * gets a fresh service instance. A scan counts as active while the scanner reports it running or
 * any queued device job has not yet set its event; identify_device is a separate one-shot path
 * that connects to a single device and returns the same kind of normalised record.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using System.Net;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using log4net;
using System.Xml;

using Fenvevo.Device.Services.SnmpDiscovery;
using Fenvevo.Device.Services.SnmpDiscovery.Api;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Controllers.DeviceController;

using Fenvevo.Core.Services.Messaging;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Snmp;

namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// PerCall gives each WCF call its own instance, so anything that must outlive a call is kept
    /// in the static fields below rather than in instance fields.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceDiscoveryService : IDeviceDiscoveryService
    {
		/// <summary>
		/// Two loggers: log gets general diagnostics, while logm gets the discovery-progress lines
		/// tagged INFO, FINISH or ERROR.
		/// </summary>
		internal static ILog log = LogManager.GetLogger("agent.log");
		internal static ILog logm = LogManager.GetLogger("agent_devicediscovery.log");

        /// <summary>
        /// Event name under which the constructor subscribes HandleNewDeviceEvent; the subscription
        /// only receives events published under this exact string.
        /// </summary>
        private static string NEW_DEVICE_EVENT =   "NEW_DEVICE_DEVENT";

        /// <summary>
        /// Single scanner shared by every call; start, stop and activity checks all go through it,
        /// and each public method skips scanner work when it is null.
        /// </summary>
        private static SnmpDiscovery discovery = new SnmpDiscovery();
        
        /// <remarks> stores databases with discovered devices </summary>
        private static Dictionary<string, List<DiscoveryData>> results;

        /// <remarks> stores list of properties for each discovery </summary>
        private static readonly Dictionary<string, Property[]> propertiesForPolling = new Dictionary<string, Property[]>();
        
        /// <remarks> stores list of discoveries and each event for each discovery </summary>
        private static readonly Dictionary<string, List<ManualResetEvent>> threadsForDiscovery = new Dictionary<string, List<ManualResetEvent>>();

        /// <summary>
        /// Shared worker pool for device jobs: idle threads are released after 60 * 1000 ms, at
        /// most GetProcessingThreadNumber() workers run at once, and 5 are kept as a minimum.
        /// Static initializers run in textual order, so the log fields above already exist when
        /// GetProcessingThreadNumber logs.
        /// </summary>
        private static Amib.Threading.SmartThreadPool smartThreadPool = new Amib.Threading.SmartThreadPool(60 * 1000, GetProcessingThreadNumber(), 5);

        /// <summary>
        /// Runs for every call because of PerCall; it assigns a new empty dictionary to the shared
        /// results field and subscribes the static handler to device events.
        /// </summary>
        public DeviceDiscoveryService()
        {
            results = new Dictionary<string, List<DiscoveryData>>();
            EventManagerFactory.GetEventManager().AddHandler(NEW_DEVICE_EVENT, HandleNewDeviceEvent);
        }

        /// <summary>
        /// Builds the scanner's attribute table from the request, widens it to an explicit IPv6
        /// range when that applies, adds the local broadcast addresses and starts the scan. Returns
        /// the scanner's handle, or null when the scanner is null or any step throws; the exception
        /// is only logged.
        /// </summary>
        public string start_device_discovery(SnmpDiscoveryInfo snmpDiscoveryInfo)
        {
            logm.DebugFormat("INFO   |Web server call start_device_discovery() for: {0}", snmpDiscoveryInfo.NetworkId);
            log.DebugFormat("DeviceDiscoveryService: start_device_discovery for: {0}", snmpDiscoveryInfo.Address);

            string networkHandle = null;
            try
            {
                // StartNetworkDiscovery consumes this table; the steps below add entries to it
                // under "snmp-discovery:" and "broadcast-addresses:" keys.
                Hashtable attributes = snmpDiscoveryInfo.ConvertToDiscoveryAttributes();

                //Modify address to IPv6 format if IPv6 protocol is supported
				string networkAddress = snmpDiscoveryInfo.Address;
				string netmask = snmpDiscoveryInfo.Netmask;

                if (Inet6Address.IsIPv6Supported() && !netmask.Equals("255.255.255.255", StringComparison.OrdinalIgnoreCase))
				{
                    string firstAddressIpv6 = null;
                    string lastAddressIpv6 = null;

					IPAddress ipAddress = null;
					// Only a non-empty, parsable address can yield a range; otherwise both bounds
					// stay null and the table goes on without range keys.
					if (!string.IsNullOrEmpty(networkAddress) && IPAddress.TryParse(networkAddress, out ipAddress))
					{
						log.Info("Discovery by IPv6 network.");
						// Careful: The address might be a v4-mapped IPv6 address!
						if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
						{
                            log.Info("IPv6 address determined.");
                            // The network-address attribute is rewritten in place with
                            // AddPrefixForXP, while the range below is computed from the
                            // unprefixed request address.
                            attributes["snmp-discovery:network-address"] = Inet6Address.AddPrefixForXP(
                                (string)attributes["snmp-discovery:network-address"]);

                            Inet6Address networkInfoIpv6 = new Inet6Address(networkAddress, netmask);
                            firstAddressIpv6 = networkInfoIpv6.GetFirstIP();
                            lastAddressIpv6 = networkInfoIpv6.GetLastIP();
						}
					}

                    // Range keys are added only when both bounds were computed, which happens only
                    // for an IPv6 address; IPv4 addresses leave both null.
                    if (firstAddressIpv6 != null && lastAddressIpv6 != null)
                    {
                        log.Info("Use FENVEVO discovery by IPv6 range between " + firstAddressIpv6 + " and " + lastAddressIpv6);
                        attributes.Add("snmp-discovery:range-start", firstAddressIpv6);
                        attributes.Add("snmp-discovery:range-end", lastAddressIpv6);
                    }
                }

                if (discovery != null)
                {
                    #region Add broadcast ip list
                    // If broadcast addresses cannot be obtained the scan still starts, just
                    // without the "broadcast-addresses:" entry.
                    List<IPAddress> broadcastList = SnmpDiscovery.ObtainBroadCastAddresses();
                    if (broadcastList == null)
                    {
                        log.Error("start_device_discovery: BroadcastAddresses cannot be obtained");
                    }
                    else
                    {
                        foreach (var ipAddress in broadcastList)
                        {
                            log.InfoFormat("start_device_discovery: BroadcastAddress: {0}", ipAddress);
                        }
                        attributes.Add("broadcast-addresses:", broadcastList);
                    }
                    #endregion

                    // These reads only feed the log line. The Hashtable indexer returns null for
                    // missing keys, so for IPv4 scans rangeStart and rangeEnd print as empty.
                    string discoveryNetworkAddress = (string)attributes["snmp-discovery:network-address"];
                    string discoveryNetmask = (string)attributes["snmp-discovery:netmask"];
                    string rangeStart = (string)attributes["snmp-discovery:range-start"];
                    string rangeEnd = (string)attributes["snmp-discovery:range-end"];

                    log.InfoFormat("start_device_discovery: networkAddress: {0}, networkMask: {1}, rangeStart: {2}, rangeEnd: {3}", discoveryNetworkAddress, discoveryNetmask, rangeStart, rangeEnd);
                    // The handle returned here is the id callers later pass to
                    // is_discovery_active, collect_discovery_data and stop_device_discovery.
                    networkHandle = discovery.StartNetworkDiscovery(attributes);
                }
            }
            catch (Exception e)
            {
                logm.Error("ERROR  ServiceBase.DevicePropertyService.start_device_discovery.Exception.Message: " + e.Message);
                logm.Error("ERROR  ServiceBase.DevicePropertyService.start_device_discovery.Exception.StackTrace: " + e.StackTrace);
                log.Error("ServiceBase.DevicePropertyService.start_device_discovery.Exception.Message: " + e.Message);
                log.Error("ServiceBase.DevicePropertyService.start_device_discovery.Exception.StackTrace: " + e.StackTrace);
            }

            log.DebugFormat("DeviceDiscoveryService: start_device_discovery networkHandle: {0}", networkHandle);
            
            return networkHandle;
        }

        /// <summary>
        /// Variant that also polls each discovered device for the given properties. Both stores are
        /// overwritten for the id, replacing any earlier property list or event list, and then the
        /// plain start path runs.
        /// </summary>
        public string start_device_discovery_Advanced(SnmpDiscoveryInfo snmpDiscoveryInfo, Property[] properties)
        {
            // The network id is the handle the device events carry, so both stores are keyed by it
            // before the scan starts.
            if (string.IsNullOrEmpty(snmpDiscoveryInfo.NetworkId))
                snmpDiscoveryInfo.NetworkId = Guid.NewGuid().ToString();
            // DoDevicePolling reads this entry; without it, found devices are stored with no
            // property values.
            lock (propertiesForPolling)
                propertiesForPolling[snmpDiscoveryInfo.NetworkId] = properties;
            lock (threadsForDiscovery)
                threadsForDiscovery[snmpDiscoveryInfo.NetworkId] = new List<ManualResetEvent>();
            return start_device_discovery(snmpDiscoveryInfo);
        }

        /// <summary>
        /// Method for connecting to the device and receiving information from it.
        /// </summary>
        /// <param name="communicationInfo">Information for connecting to the device.</param>
        /// <returns>Some information from the device.</returns>
        public DiscoveryData identify_device(CommunicationInfo communicationInfo)
        {
			try
			{
                #region Connect
                // Connection check: a controller is chosen by the caller's BaseModelName and one
                // property is read only to prove the device answers; its value is discarded.
                try
				{
					AdaptorParams adaptorParams = ServiceBaseHelper.GetAdaptorParams(communicationInfo);

					IDeviceController controller = DeviceController.GetController(
						communicationInfo.AdditionalParams.BaseModelName, adaptorParams);
					controller.GetProperty(10997, null);
				}
				catch (Exception e)
				{
					logm.Error("ERROR  ServiceBase.DevicePropertyService.identify_device: !!!Cannot connect to the device. " + communicationInfo.IPAddress + e);
					DeviceConnection.logger.Error("identify_device: !!!Cannot connect to the device. " + communicationInfo.IPAddress, e);
					// The outer catch below also catches this exception, so the caller receives
					// null, the same as for every other failure.
					throw new ConnectException("Cannot connect to the device. \r\n", null);
				}
                #endregion

                #region Get SnmpDiscoveryData
                // The adaptor parameters are built a second time and passed as a hashtable to the
                // static identification call; a null result is logged and returned as null.
                SnmpDiscoveryData discoveryFenvevo = 
                    SnmpDiscovery.IdentifyDevice(ServiceBaseHelper.GetAdaptorParams(communicationInfo).ToHashtable());
                if (discoveryFenvevo == null)
                {
					logm.Error("ERROR  ServiceBase.DevicePropertyService.identify_device: SnmpDiscoveryData is NULL.");
					log.Error("ServiceBase.DevicePropertyService.identify_device: SnmpDiscoveryData is NULL.");
					return null;
                }
                #endregion

                // Copies the identification fields into the service's data contract; MoType is
                // copied but, unlike the other strings, is not stripped of NUL characters below.
                var discoveryData = new DiscoveryData();
                discoveryData.BaseModelName = discoveryFenvevo.BaseModelName;
                discoveryData.BrandName = discoveryFenvevo.BrandName;
                discoveryData.MacAddress = discoveryFenvevo.MacAddress;
                discoveryData.ModelName = discoveryFenvevo.ModelName;
                discoveryData.MoId = discoveryFenvevo.MOID;
                discoveryData.SerialNumber = discoveryFenvevo.SerialNumber;
                discoveryData.MoType = discoveryFenvevo.MOType;
                discoveryData.MoName = discoveryFenvevo.MOName;

                // NUL characters are removed from each non-null string, e.g. a model name
                // "M100\0\0" becomes "M100".
                if (discoveryData.BaseModelName != null)
                {
                    discoveryData.BaseModelName = discoveryData.BaseModelName.Replace("\0", "");
                }
                if (discoveryData.BrandName != null)
                {
                    discoveryData.BrandName = discoveryData.BrandName.Replace("\0", "");
                }
                if (discoveryData.MacAddress != null)
                {
                    discoveryData.MacAddress = discoveryData.MacAddress.Replace("\0", "");
                }
                if (discoveryData.ModelName != null)
                {
                    discoveryData.ModelName = discoveryData.ModelName.Replace("\0", "");
                }
                if (discoveryData.MoId != null)
                {
                    discoveryData.MoId = discoveryData.MoId.Replace("\0", "");
                }
                if (discoveryData.SerialNumber != null)
                {
                    discoveryData.SerialNumber = discoveryData.SerialNumber.Replace("\0", "");
                }
                if (discoveryData.MoName != null)
                {
                    discoveryData.MoName = discoveryData.MoName.Replace("\0", "");
                }

                log.DebugFormat("ServiceBase.DevicePropertyService.identify_device discoveryData.BaseModelName: \"{0}\", discoveryData.ModelName: \"{1}\", discoveryData.MoName: \"{2}\"",
                    discoveryData.BaseModelName, discoveryData.ModelName, discoveryData.MoName);

                // A "GENERIC" MoName (any case) is kept; otherwise a non-empty BaseModelName
                // replaces it, and an empty MoName falls back to ModelName. E.g. MoName "X" with
                // BaseModelName "B" gives "B"; MoName null, BaseModelName "" and ModelName "M"
                // give "M". DoDevicePolling later uses this MoName as the base model name.
                if (!"GENERIC".Equals(discoveryData.MoName, StringComparison.OrdinalIgnoreCase))
                {
                    if (!String.IsNullOrEmpty(discoveryData.BaseModelName))
                    {
                        discoveryData.MoName = discoveryData.BaseModelName;
                    }
                    else if (String.IsNullOrEmpty(discoveryData.MoName))
                    {
                        discoveryData.MoName = discoveryData.ModelName;
                    }
                }
                
                // Carries the scanner's target settings, so the record holds what is needed to
                // reach the device again, as DoDevicePolling does for discovered devices.
                discoveryData.SnmpDiscoveryInfo = new SnmpDiscoveryInfo(discoveryFenvevo.TargetInfo);

                return discoveryData;
			}
			catch (Exception e)
			{
				logm.Error("ERROR  ServiceBase.DevicePropertyService.identify_device.Exception.Message: " + e.Message);
				logm.Error("ERROR  ServiceBase.DevicePropertyService.identify_device.Exception.StackTrace: " + e.StackTrace);
				log.Error("ServiceBase.DevicePropertyService.identify_device.Exception.Message: " + e.Message);
				log.Error("ServiceBase.DevicePropertyService.identify_device.Exception.StackTrace: " + e.StackTrace);
			}
            // Reached only after an exception was logged.
            return null;
        }

        /// <summary>
        /// Stops the scan and drops the property list and job-event list for the id, but leaves
        /// collected results in place for collect_discovery_data. Jobs already queued then find no
        /// property list and store their devices unpolled.
        /// </summary>
        public void stop_device_discovery(string networkId)
        {
            logm.DebugFormat("INFO   |Web server call stop_device_discovery() for: {0}", networkId);

            try
            {
                if (discovery != null)
                {
                    discovery.StopNetworkDiscovery(networkId);
                    logm.DebugFormat("FINISH |      Device discovery finished for: {0}", networkId);
                }
                lock (propertiesForPolling)
                    if (propertiesForPolling.ContainsKey(networkId))
                        propertiesForPolling.Remove(networkId);
                lock (threadsForDiscovery)
                    if (threadsForDiscovery.ContainsKey(networkId))
                        threadsForDiscovery.Remove(networkId);
            }
            catch (Exception e)
            {
				logm.Error("ERROR |ServiceBase.DevicePropertyService.stop_device_discovery.Exception.Message: " + e.Message);
				logm.Error("ERROR |ServiceBase.DevicePropertyService.stop_device_discovery.Exception.StackTrace: " + e.StackTrace);
				log.Error("ServiceBase.DevicePropertyService.stop_device_discovery.Exception.Message: " + e.Message);
				log.Error("ServiceBase.DevicePropertyService.stop_device_discovery.Exception.StackTrace: " + e.StackTrace);
            }
        }

        /// <summary>
        /// Returns true while the scanner says the scan runs or any queued device job is
        /// unfinished. Unknown ids, a null scanner and exceptions all yield false.
        /// </summary>
        public bool is_discovery_active(string networkId)
        {
            bool networkActive = false;
            try
            {
                log.DebugFormat("DeviceDiscoveryService: is_discovery_active networkHandle: {0}", networkId);
                if (discovery != null)
                {
                    // Short-circuit: the job-event check runs only after the scanner reports the
                    // scan finished, so a scan counts as done only once its last queued device has
                    // been polled and stored.
                    networkActive = discovery.IsDiscoveryActive(networkId) || IsDiscoveryActive(networkId);
                }

                if (!networkActive)
                {
                    // Cleanup runs on the first inactive check. The finish line is logged only if
                    // a property list was still present, and later calls for this id find nothing
                    // to remove. Results are not touched here.
                    lock (propertiesForPolling)
                        if (propertiesForPolling.ContainsKey(networkId))
                        {
                            logm.DebugFormat("INFO   |Discovery is inactive for: {0}", networkId);
                            logm.DebugFormat("FINISH |      Device discovery finished for: {0}", networkId);
                            propertiesForPolling.Remove(networkId);
                        }
                    lock (threadsForDiscovery)
                        if (threadsForDiscovery.ContainsKey(networkId))
                            threadsForDiscovery.Remove(networkId);
                }

                if (networkActive)
                {
                    logm.DebugFormat("INFO   Discovery is active for: {0}", networkId);
                }
            }
            catch (Exception e)
            {
				logm.Error("ERROR ServiceBase.DevicePropertyService.is_discovery_active.Exception.Message: " + e.Message);
				logm.Error("ERROR ServiceBase.DevicePropertyService.is_discovery_active.Exception.StackTrace: " + e.StackTrace);
				log.Error("ServiceBase.DevicePropertyService.is_discovery_active.Exception.Message: " + e.Message);
				log.Error("ServiceBase.DevicePropertyService.is_discovery_active.Exception.StackTrace: " + e.StackTrace);
            }

            return networkActive;
        }

        /// <summary>
        /// Returns and removes everything gathered so far for the id, so a second call returns null
        /// unless more devices were stored in between. Devices still being polled at snapshot time
        /// appear in a later call. Null also means nothing was stored yet or the scanner is null.
        /// </summary>
        public DiscoveryData[] collect_discovery_data(string networkId)
        {
            log.DebugFormat("DeviceDiscoveryService: collect_discovery_data networkHandle: {0}", networkId);

            DiscoveryData[] data = null;
            try
            {
                if (discovery != null)
                {
                    lock (results)
                        if (results.ContainsKey(networkId))
                        {
                            // ToArray copies under the lock, so workers that later add to a fresh
                            // list for this id do not affect the returned array.
                            data = results[networkId].ToArray();
                            results.Remove(networkId);
                        }
                }
            }
            catch (Exception e)
            {
			    log.Error("ServiceBase.DevicePropertyService.collect_discovery_data.Exception.Message: " + e.Message);
			    log.Error("ServiceBase.DevicePropertyService.collect_discovery_data.Exception.StackTrace: " + e.StackTrace);
            }

            log.DebugFormat("DeviceDiscoveryService: collect_discovery_data data.Count: {0}", (data == null) ? "null" : data.Length.ToString());

            return data;
        }
                
        /// <summary>
        /// Runs on the thread raising the event. It only registers an unset finish event for the
        /// device and hands the rest of the work to the thread pool.
        /// </summary>
        public static void HandleNewDeviceEvent(object sender, GlobalEventArgs e)
        {
            // Get data from event
            Hashtable properties = (Hashtable)e.GetProperties();
            string networkHandle = (string)properties["network-id"];

            // The event is put in the same hashtable the worker receives, so the worker can set it
            // when done.
            ManualResetEvent manualFinishEvent = new ManualResetEvent(false);
            properties["manualFinishEvent"] = manualFinishEvent;
            // The event is added before the job is queued, so IsDiscoveryActive sees the device as
            // pending even before a worker picks it up. A missing list, for a plain scan or one
            // already cleaned up, is created here.
            lock (threadsForDiscovery)
            {
                if (!threadsForDiscovery.ContainsKey(networkHandle))
                    threadsForDiscovery[networkHandle] = new List<ManualResetEvent>();
                threadsForDiscovery[networkHandle].Add(manualFinishEvent);
            }
            
            // The same properties table is queued, and HandleNewDeviceEventAsync receives it as
            // threadData.
            smartThreadPool.QueueWorkItem(new Amib.Threading.WorkItemCallback(HandleNewDeviceEventAsync), properties);              
        }

        /// <summary>
        /// Pool job: turns the event data into a DiscoveryData, polls it when a property list
        /// exists, and appends it to results. The returned empty string carries no result.
        /// </summary>
        private static object HandleNewDeviceEventAsync(object threadData) 
        {
			log.Debug("DeviceDiscoveryService.HandleNewDeviceEventAsync() begin");

            // Get data from event
            Hashtable properties = (Hashtable)threadData;
            // "discovery-data" may carry a complete record, and "manualFinishEvent" was added by
            // HandleNewDeviceEvent before queuing.
            DiscoveryData discoveryData = (DiscoveryData)properties["discovery-data"];
            string networkHandle = (string)properties["network-id"];
            ManualResetEvent manualFinishEvent = (ManualResetEvent)properties["manualFinishEvent"];

            try
            {
                // A ready-made record is used as is. Only a flat event is converted, with MoType
                // fixed to "DEVICE".
                if (discoveryData == null)
                {
                    discoveryData = new DiscoveryData();
                    discoveryData.BaseModelName = (string)properties["based-model-name"];
                    discoveryData.BrandName = (string)properties["brand-name"];
                    discoveryData.MacAddress = (string)properties["mac-address"];
                    discoveryData.ModelName = (string)properties["model-name"];
                    discoveryData.MoId = (string)properties["device-id"];
                    discoveryData.SerialNumber = (string)properties["serial-number"];
                    discoveryData.MoName = (string)properties["mo-name"];
                    discoveryData.MoType = "DEVICE";

                    if (discoveryData.BaseModelName != null)
                    {
                        discoveryData.BaseModelName = discoveryData.BaseModelName.Replace("\0", "");
                    }
                    if (discoveryData.BrandName != null)
                    {
                        discoveryData.BrandName = discoveryData.BrandName.Replace("\0", "");
                    }
                    if (discoveryData.MacAddress != null)
                    {
                        discoveryData.MacAddress = discoveryData.MacAddress.Replace("\0", "");
                    }
                    if (discoveryData.ModelName != null)
                    {
                        discoveryData.ModelName = discoveryData.ModelName.Replace("\0", "");
                    }
                    if (discoveryData.MoId != null)
                    {
                        discoveryData.MoId = discoveryData.MoId.Replace("\0", "");
                    }
                    if (discoveryData.SerialNumber != null)
                    {
                        discoveryData.SerialNumber = discoveryData.SerialNumber.Replace("\0", "");
                    }
                    if (discoveryData.MoName != null)
                    {
                        discoveryData.MoName = discoveryData.MoName.Replace("\0", "");
                    }

                    log.DebugFormat("ServiceBase.DevicePropertyService.HandleNewDeviceEvent discoveryData.BaseModelName: \"{0}\", discoveryData.ModelName: \"{1}\", discoveryData.MoName: \"{2}\"",
                        discoveryData.BaseModelName, discoveryData.ModelName, discoveryData.MoName);
                    logm.DebugFormat("INFO   Device discovered from {0} BaseModelName: \"{1}\", ModelName: \"{2}\", MoName: \"{3}\"",
                        networkHandle, discoveryData.BaseModelName, discoveryData.ModelName, discoveryData.MoName);

                    // Same MoName rule as identify_device: "GENERIC" is kept, otherwise
                    // BaseModelName wins, and ModelName fills an empty MoName.
                    if (!"GENERIC".Equals(discoveryData.MoName, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!String.IsNullOrEmpty(discoveryData.BaseModelName))
                        {
                            discoveryData.MoName = discoveryData.BaseModelName;
                        }
                        else if (String.IsNullOrEmpty(discoveryData.MoName))
                        {
                            discoveryData.MoName = discoveryData.ModelName;
                        }
                    }

                    // "target-info" becomes the record's SNMP settings, which DoDevicePolling
                    // reads to reach the device.
                    discoveryData.SnmpDiscoveryInfo = new SnmpDiscoveryInfo((Hashtable)properties["target-info"]);
                }

                // Polling runs before the record is stored, so collect_discovery_data never
                // returns a device whose Properties are still being filled.
                DoDevicePolling(networkHandle, discoveryData);

                // A missing list is created here, since collect_discovery_data removes the entry
                // on every call that finds it.
                lock (results)
                {
                    if (!results.ContainsKey(networkHandle))
                        results[networkHandle] = new List<DiscoveryData>();
                    results[networkHandle].Add(discoveryData);
                }
			}
			catch (Exception ex)
			{
				logm.Error("ERROR ServiceBase.DevicePropertyService.HandleNewDeviceEvent.Exception.Message: " + ex.Message);
				logm.Error("ERROR ServiceBase.DevicePropertyService.HandleNewDeviceEvent.Exception.StackTrace: " + ex.StackTrace);
				log.Error("ServiceBase.DevicePropertyService.HandleNewDeviceEvent.Exception.Message: " + ex.Message);
				log.Error("ServiceBase.DevicePropertyService.HandleNewDeviceEvent.Exception.StackTrace: " + ex.StackTrace);
			}
            finally
            {
                // Set in finally so a failed job also stops counting as pending; without it
                // is_discovery_active would keep reporting the scan as active.
                manualFinishEvent.Set();
            }

			log.Debug("DeviceDiscoveryService.HandleNewDeviceEventAsync() end");
			return String.Empty;
        }

        /// <summary>
        /// Reads property values from a discovered device through DevicePropertyService, using the
        /// list stored by start_device_discovery_Advanced. Without a stored list it returns at once
        /// and the record keeps no Properties.
        /// </summary>
        internal static void DoDevicePolling(string networkId, DiscoveryData discoveryData) 
        {
            log.DebugFormat("ServiceBase.DevicePropertyService.DoDevicePolling: Called for IP = {0}, model = {1}", discoveryData.SnmpDiscoveryInfo.Address, discoveryData.MoName);

            // Get list of properties from store
            Property[] properties = null;
            lock (propertiesForPolling)
            {
                if (!propertiesForPolling.ContainsKey(networkId))
                {
                    log.DebugFormat("ServiceBase.DevicePropertyService.DoDevicePolling: no properties for polling for IP = {0}, model = {1}", discoveryData.SnmpDiscoveryInfo.Address, discoveryData.MoName);
                    return;
                }
                properties = propertiesForPolling[networkId];
            }

            // A new DevicePropertyService is created for each device, so concurrent polling jobs
            // share no service instance.
            DevicePropertyService service = new DevicePropertyService();
            CommunicationInfo communicationInfo = new CommunicationInfo();
            // The target is rebuilt from the discovered SNMP settings, and its timeout is
            // multiplied by 1000 before polling, e.g. 5 becomes 5000.
            communicationInfo.SnmpTarget = new SnmpTarget(discoveryData.SnmpDiscoveryInfo.ConvertToHashtable());
            communicationInfo.SnmpTarget.Timeout *= 1000;
            communicationInfo.IPAddress = discoveryData.SnmpDiscoveryInfo.Address;
            communicationInfo.LoginParams = new LoginParams();
            communicationInfo.AdditionalParams = new AdditionalParams();
            // The normalised MoName, not the raw base model name, selects the device model for
            // polling. Only BaseModelName and SerialNumber are filled on the otherwise empty
            // parameter objects.
            communicationInfo.AdditionalParams.BaseModelName = discoveryData.MoName;
            communicationInfo.AdditionalParams.SerialNumber = discoveryData.SerialNumber;
			log.Debug("ServiceBase.DevicePropertyService.DoDevicePolling: get properties");
            discoveryData.Properties = service.get_properties_all_protocols_support(communicationInfo, properties);

            log.DebugFormat("ServiceBase.DevicePropertyService.DoDevicePolling: End for IP = {0}, model = {1}", discoveryData.SnmpDiscoveryInfo.Address, discoveryData.MoName);
        }

        /// <summary>
        /// Checks whether the discovery is active. 
        /// Discovery is active if at least one of devices polling is active 
        /// </summary>
        /// <param name="networkId"></param>
        /// <returns></returns>
        private static bool IsDiscoveryActive(string networkId)
        {
            lock(threadsForDiscovery)
            {
                if (!threadsForDiscovery.ContainsKey(networkId))
                    return false;
                // WaitOne(0) tests an event without blocking, and the first unset one returns
                // true. E.g. three jobs with two finished gives true; all three finished gives
                // false, as does an id with no list.
                foreach(ManualResetEvent ev in threadsForDiscovery[networkId])
                {
                    if (!ev.WaitOne(0))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the pool's maximum worker count from conf\DeviceServiceSettings.xml beside the
        /// executing assembly, defaulting to 50. A missing file, a missing attribute or an
        /// unparsable value all leave 50, because the exception is caught before any assignment
        /// takes place.
        /// </summary>
        private static int GetProcessingThreadNumber()
        {
            int numberOfThreads = 50;
            try
            {
                FileInfo assemblyFile = new FileInfo(Assembly.GetExecutingAssembly().Location);
                FileInfo deviceServiceSettingsFile = new FileInfo(Path.Combine(assemblyFile.Directory.FullName, @"conf\DeviceServiceSettings.xml"));

                if (!deviceServiceSettingsFile.Exists)
                {
                    string err = "GetProcessingThreadNumber() Error: Cannnot find config file. Using default values.";
                    logm.Debug(err);
                    log.Debug(err);
                }
                else
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(deviceServiceSettingsFile.FullName);

                    // Only the first DeviceDiscoveryService element counts, since the loop breaks
                    // after it. With no such element the default stays.
                    foreach (XmlNode deviceDiscoveryServiceXmlNode in xDoc.SelectNodes(@"/DeviceServiceSettings/DeviceDiscoveryService"))
                    {
                        numberOfThreads = Int32.Parse(deviceDiscoveryServiceXmlNode.Attributes["processingThreadNumber"].Value);
                        break;
                    }

                    log.Debug("GetProcessingThreadNumber() After Foreach Thread Number used for DeviceDiscoveryService SmartThreadPool: " + numberOfThreads);
                }

                string debugMessage = "GetProcessingThreadNumber() " + "Thread Number used for DeviceDiscoveryService SmartThreadPool: " + numberOfThreads;
                logm.Debug(debugMessage);
            }
            catch (Exception e)
            {
                string errmsg = "GetProcessingThreadNumber() Exception: ";
                logm.Error(errmsg, e);
                log.Error(errmsg, e);
            }

            string endMessage = "GetProcessingThreadNumber() ProcessingThreadNumber: " + numberOfThreads;
            logm.Debug(endMessage);
            log.Debug(endMessage);

            return numberOfThreads;
        }
    }
}
