/*
 * Runs the agent as a Windows service. On start it configures log4net and writes agent, .NET
 * framework and, on a thread-pool thread, machine diagnostics to a separate log. It then rescales
 * thread-count settings in XML files to the machine's CPU, initializes the ICSharpCode.Core add-in
 * framework and opens fourteen WCF service hosts. Thread tuning passes through three methods:
 * UpdateThreadValues gathers WMI figures, GetThreadValuesFromConfig picks a category from
 * threadingconf.xml, and UpdateXmlValue writes the scaled values into settings files. Stop and
 * shutdown close whichever hosts exist and clear their fields, and Dispose ends the process with
 * exit code 0.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Globalization;
using log4net;
using ICSharpCode.Core;
using Fenvevo.Core.Extension;
using Fenvevo.Core.Services.Messaging;
using System.Management;
using System.Linq;
using System.Collections.Generic;
using System.Xml;

namespace NetAdmin.Agent.AgentServiceHost
{
    /// <summary>
    /// Agent Service Host
    /// </summary>
    public class AgentServiceHost : ServiceBase
    {
        /// <summary>
        /// Hosts for the fourteen WCF services. Each is created and opened in OnStart; StopServices
        /// closes the non-null ones and resets all of them to null, so null means never created or
        /// already stopped.
        /// </summary>
        private ServiceHost devicePropertyHost = null;
        private ServiceHost deviceDiscoveryHost = null;
        private ServiceHost snmpTrapHost = null;
        private ServiceHost commandCenterForwardingHost = null;
        private ServiceHost firmwareUpgradeHost = null;
        private ServiceHost deviceMultisetHost = null;
        private ServiceHost agentStatusHost = null;
        private ServiceHost tcpSendDataHost = null;
        private ServiceHost deviceRestartHost = null;
        private ServiceHost restartDeviceWizardHost = null;
        private ServiceHost deviceApplicationHost = null;
        private ServiceHost deviceCertificateSetupHost = null;
        private ServiceHost optionalFunctionManagementHost = null;
        private ServiceHost deviceRegistrationHost = null;

        /// <summary>
        /// Disposed in Dispose when non-null; nothing in this class adds to it.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// InitializeComponent sets the service name and the stop and shutdown flags, which must be
        /// in place before the instance is handed to ServiceBase.Run.
        /// </summary>
        public AgentServiceHost()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Start Agent Service
        /// </summary>
        /// <param name="args">Params</param>
        protected override void OnStart(string[] args)
        {
            // logger
            ILog log = null;
            // Both loggers stay null until log4net is configured, and the catch blocks below check
            // for that. A failure that early is reported only through the Windows event log.
            ILog sysInfoLogger = null;

            // Steps run in a fixed order: logging, diagnostics, thread tuning, extra start time,
            // core startup, then host creation and opening. Each diagnostic step has its own try,
            // so its failure is logged and start continues. Any failure in core startup or host
            // opening reaches the outer catches and fails the start.
            try
            {
                // create logger
                string confFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../conf/log4net.config");
                
                // The path is relative to the executable's directory, so the config is looked up
                // in a conf folder beside the executable's folder; with the executable in X\bin
                // this resolves to X\conf\log4net.config.
                FileInfo fileInfo = new FileInfo(confFilePath);
                
                // if not exist
                if (fileInfo.Exists == false)
                {
                    // The fallback is resolved against the process's current directory rather than
                    // the executable's directory.
                    fileInfo = new FileInfo("log4net.config");
                }

                // load conf file
                log4net.Config.XmlConfigurator.Configure(fileInfo);

                // get logger
                log = log4net.LogManager.GetLogger("agent.log");
                // agent.log takes startup and lifecycle messages. sysinfo.log takes the machine
                // and framework diagnostics written by the Check methods and by
                // UpdateThreadValues.
                sysInfoLogger = log4net.LogManager.GetLogger("sysinfo.log");

                // Separator lines mark the start of each run in both logs.
                log.Info("--------------------------------------------------------------------------");
                sysInfoLogger.Info("--------------------------------------------------------------------------");
                // log
                log.Info("Collect information...");

                // get start information
                try
                {
                    // get agent information
                    AgentServiceHost.CheckAgentInfo(sysInfoLogger);
                }
                catch (Exception exp)
                {
                    // Diagnostic failures go to agent.log, while the diagnostics themselves go to
                    // sysinfo.log.
                    log.Error("Cannot write Agent information.", exp);
                }

                try
                {
                    // get frameworks information
                    AgentServiceHost.CheckFramework(sysInfoLogger);
                }
                catch (Exception exp)
                {
                    log.Error("Cannot write installed Frameworks information.", exp);
                }

                try
                {					
					// The WMI queries run on a thread-pool thread so they do not hold up the
					// start, and they may still be writing to sysinfo.log while later steps run.
					// This try only covers queueing the work; errors during collection are caught
					// inside LogSysInfo.
					ThreadPool.QueueUserWorkItem(this.LogSysInfo);
                }
                catch (Exception exp)
                {
                    log.Error("Cannot collect System information.", exp);
                }

                log.Info("");

                log.Info("Update thread values based on pc resources...");

                // Runs before Start and before any host opens, so the rewritten settings files are
                // already on disk when those components start. Its own lookup and write errors are
                // logged inside and do not reach this catch.
                try
                {
                    // Update predefined values in thread config (threadingconf.xml)
                    UpdateThreadValues(sysInfoLogger);
                }
                catch (Exception exp)
                {
                    log.Error("Cannot update thread values.", exp);
                }

                log.Info("Starting Agent service...");

                try
                {
                    // request additional time to start service
                    log.Info("Request Additional time...");
                    // Asks the service control manager for 120000 ms more start time, giving core
                    // startup and the opening of fourteen hosts longer before the start is treated
                    // as hung. A failed request is only logged.
                    base.RequestAdditionalTime(120000); // 120s
                }
                catch (Exception exp)
                {
                    log.Error("Cannot request additional time to start service.", exp);
                }

                // start Agent core service
                log.Info("Init Agent...");
                // Creates the file repository folder, the event manager and the add-in framework.
                // An exception here skips host creation entirely and goes to the outer catches.
                AgentServiceHost.Start();
                log.Info("Start base...");
                base.OnStart(args);

                // open WCF services     
                log.Info("Try to create WCF services...");

                // No base addresses or endpoints are passed, so each host takes its endpoints and
                // bindings from the application configuration file. Creating a host does not yet
                // listen.
                devicePropertyHost = new ServiceHost(typeof(DevicePropertyService));
                deviceDiscoveryHost = new ServiceHost(typeof(DeviceDiscoveryService));
                snmpTrapHost = new ServiceHost(typeof(SnmpTrapService));
                commandCenterForwardingHost = new ServiceHost(typeof(CommandCenterForwardingService));
                firmwareUpgradeHost = new ServiceHost(typeof(FirmwareUpgradeService));
                deviceMultisetHost = new ServiceHost(typeof(DeviceMultiSetService));
                agentStatusHost = new ServiceHost(typeof(AgentStatusService));
                tcpSendDataHost = new ServiceHost(typeof(TCPSendDataService));
                deviceRestartHost = new ServiceHost(typeof(DeviceRestartService));
                restartDeviceWizardHost = new ServiceHost(typeof(RestartDeviceWizardService));
                deviceApplicationHost = new ServiceHost(typeof(DeviceApplicationService));
                deviceCertificateSetupHost = new ServiceHost(typeof(DeviceCertificateSetupService));
                optionalFunctionManagementHost = new ServiceHost(typeof(OptionalFunctionManagementService));
                deviceRegistrationHost = new ServiceHost(typeof(DeviceRegistrationService));

                // Hosts open one by one in this order. If one Open throws, the hosts opened before
                // it stay open, the later ones stay unopened, and the exception goes to the
                // catches below.
                log.Info("Try to start WCF services...");

                // start WCF services                
                devicePropertyHost.Open();
                log.Info("Device Property service started.");

                deviceDiscoveryHost.Open();
                log.Info("Device Discovery service started.");

                snmpTrapHost.Open();
                log.Info("SNMP Trap service started.");

                commandCenterForwardingHost.Open();
                log.Info("Command Center Forwarding service started.");

                firmwareUpgradeHost.Open();
                log.Info("Firmware Upgrade service started.");

                deviceMultisetHost.Open();
                log.Info("Device Multi-set service started.");				

                agentStatusHost.Open();
                log.Info("Agent Status service started.");

                tcpSendDataHost.Open();
                log.Info("TCP Send Data service started.");

                deviceRestartHost.Open();
                log.Info("Device Restart service started.");

                restartDeviceWizardHost.Open();
                log.Info("Restart Device Wizard service started.");

                deviceApplicationHost.Open();
                log.Info("Device Application service started.");

                deviceCertificateSetupHost.Open();
                log.Info("Device Certificate Setup service started.");

                optionalFunctionManagementHost.Open();
                log.Info("Option Function Managements service started.");

                deviceRegistrationHost.Open();
                log.Info("Device Registration service started.");

                log.Info("WCF services started.");
               
                log.Info("Agent Service is available for requests.");
                

                // write windows event
                this.WriteEventLog("AgentServiceHost is available for requests.");
            }
            catch (System.TimeoutException exp)
            {
                // log can be null if configuring log4net itself failed; the message then goes only
                // to the event log. The bare throw rethrows with the original stack trace.
                if (log != null)
                {
                    log.Info("Timeout exception is occurred.", exp);
                }
                this.WriteEventLog(exp.Message);
                throw;
            }
            catch (CommunicationException exp)
            {
                // CommunicationException is the WCF exception family ServiceHost.Open throws for
                // endpoint problems such as an address already in use. It is handled like the
                // timeout case.
                if (log != null)
                {
                    log.Info("Communication exception is occurred.", exp);
                }
                this.WriteEventLog(exp.Message);
                throw;
            }
            catch (Exception exp)
            {
                // Covers any other exception, including ones from core startup or from
                // constructing the hosts.
                if (log != null)
                {
                    log.Info("Unexpected exception is occurred.", exp);
                }
                this.WriteEventLog(exp.Message);
                // Rethrowing lets the service control manager see the start as failed, as in the
                // timeout and communication cases above.
                throw exp;
            }
        }

        /// <summary>
        /// Writes to the service's EventLog, which ServiceBase ties to the Application log with the
        /// service name as source. Any failure there, such as lacking rights to register that
        /// source, becomes a warning in agent.log, so the method does not throw for event log
        /// problems.
        /// </summary>
        private void WriteEventLog(string message)
        {
            try
            {
                EventLog.WriteEntry(message);
            }
            catch (Exception exp)
            {
                LogManager.GetLogger("agent.log").Warn("Cannot write entry in the Windows Event Log. " + exp.Message);
            }			
        }

        /// <summary>
        /// Thread-pool callback queued from OnStart. It catches every exception itself, because an
        /// unhandled exception on a pool thread would end the whole process.
        /// </summary>
        private void LogSysInfo(object o)
		{
			ILog sysInfoLogger = log4net.LogManager.GetLogger("sysinfo.log");
			
			try
            {
				// log OS information etc.
                AgentServiceHost.CheckSystemInfo(sysInfoLogger);
                sysInfoLogger.Info("");
            }
            catch (Exception exp)
            {
                sysInfoLogger.Error("Cannot write System information.", exp);
            }			
		}

        /// <summary>
        /// Shut down Agent Service
        /// </summary>
        protected override void OnShutdown()
        {
            // Called at system shutdown because CanShutdown is set. Unlike OnStop, it requests no
            // extra time before closing the hosts.
            ILog log = log4net.LogManager.GetLogger("agent.log");

            log.Info("Shutdown base...");
            base.OnShutdown();

            this.StopServices(log);

            // set exit code
            this.ExitCode = 0;

            log.Info("Shutdown Agent service.");
        }		

        /// <summary>
        /// Called when the service is stopped through the service control manager. It requests 120
        /// s extra before closing the hosts; a failed request is only logged and stopping
        /// continues.
        /// </summary>
        protected override void OnStop()
        {
            ILog log = log4net.LogManager.GetLogger("agent.log");

            log.Info("Stop base...");
            base.OnStop();

            try
            {
                log.Info("Request Additional time to stop services...");
                base.RequestAdditionalTime(120000); // 120s
            }
            catch (Exception exp)
            {
                log.Error("Cannot request additional time to stop service.", exp);
            }

            this.StopServices(log);

            // set exit code
            this.ExitCode = 0;

            log.Info("Stop Agent service.");
        }

        /// <summary>
        /// Closes the hosts in the order they were opened. Null fields are skipped, so this also
        /// works after a start that failed before some hosts existed. Afterwards every field is
        /// null, so a second call closes nothing and only logs and writes the event entry again.
        /// </summary>
        private void StopServices(ILog log)
        {
            log.Info("Try to stop WCF services...");

            // stop WCF services
            if (devicePropertyHost != null)
            {
                log.Info("Stop Device Property service...");
                devicePropertyHost.Close();
                // The logged state shows the outcome of Close for this host, normally Closed.
                log.Info("State: " + devicePropertyHost.State.ToString());
            }

            if (deviceDiscoveryHost != null)
            {
                log.Info("Stop Device Discovery service...");
                deviceDiscoveryHost.Close();
                log.Info("State: " + deviceDiscoveryHost.State.ToString());
            }

            if (snmpTrapHost != null)
            {
                log.Info("Stop SNMP Trap service...");
                snmpTrapHost.Close();
                log.Info("State: " + snmpTrapHost.State.ToString());
            }

            if (commandCenterForwardingHost != null)
            {
                log.Info("Stop Command Center Forwarding service...");
                commandCenterForwardingHost.Close();
                log.Info("State: " + commandCenterForwardingHost.State.ToString());
            }

            if (firmwareUpgradeHost != null)
            {
                log.Info("Stop Firmware Upgrade service...");
                firmwareUpgradeHost.Close();
                log.Info("State: " + firmwareUpgradeHost.State.ToString());
            }

            if (deviceMultisetHost != null)
            {
                log.Info("Stop Device Multi-set service...");
                deviceMultisetHost.Close();
                log.Info("State: " + deviceMultisetHost.State.ToString());
            }

            if (agentStatusHost != null)
            {
                log.Info("Stop Agent Status service...");
                agentStatusHost.Close();
                log.Info("State: " + agentStatusHost.State.ToString());
            }

            if (tcpSendDataHost != null)
            {
                log.Info("Stop TCP Send Data service...");
                tcpSendDataHost.Close();
                log.Info("State: " + tcpSendDataHost.State.ToString());
            }

            if (deviceRestartHost != null)
            {
                log.Info("Stop Device Restart service...");
                deviceRestartHost.Close();
                log.Info("State: " + deviceRestartHost.State.ToString());
            }

            if (restartDeviceWizardHost != null)
            {
                log.Info("Stop Restart Device Wizard service...");
                restartDeviceWizardHost.Close();
                log.Info("State: " + restartDeviceWizardHost.State.ToString());
            }

            if (deviceApplicationHost != null)
            {
                log.Info("Stop Device Application service...");
                deviceApplicationHost.Close();
                log.Info("State: " + deviceApplicationHost.State.ToString());
            }

            if (deviceCertificateSetupHost != null)
            {
                log.Info("Stop Device Certificate Setup service...");
                deviceCertificateSetupHost.Close();
                log.Info("State: " + deviceCertificateSetupHost.State.ToString());
            }

            if (optionalFunctionManagementHost != null)
            {
                log.Info("Stop Option Function Management service...");
                optionalFunctionManagementHost.Close();
                log.Info("State: " + optionalFunctionManagementHost.State.ToString());
            }

            if (deviceRegistrationHost != null)
            {
                log.Info("Stop Device Registration service...");
                deviceRegistrationHost.Close();
                log.Info("State: " + deviceRegistrationHost.State.ToString());
            }

            log.Info("Services were stopped.");

            this.devicePropertyHost = null;
            this.deviceDiscoveryHost = null;
            this.snmpTrapHost = null;
            this.commandCenterForwardingHost = null;
            this.firmwareUpgradeHost = null;
            this.deviceMultisetHost = null;
            this.agentStatusHost = null;
            this.tcpSendDataHost = null;
            this.deviceRestartHost = null;
            this.restartDeviceWizardHost = null;
            this.deviceApplicationHost = null;
            this.deviceCertificateSetupHost = null;
            this.optionalFunctionManagementHost = null;
            this.deviceRegistrationHost = null;

            // log
            log.Info("ServiceHosts set to null.");

            // write windows event
            this.WriteEventLog("AgentServiceHost is stopped.");
        }

        /// <summary>
        /// Check Agent information
        /// </summary>
        private static void CheckAgentInfo(ILog log)
        {
            // The blank line separates this block from the previous one in sysinfo.log.
            log.Info("");
            log.Info("Collect Agent information...");

            // get full Uri of executable file
            string fullpath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);

            // get version info of executable file
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(fullpath);

            // OriginalFilename, FileVersion and LegalCopyright come from the executable's Win32
            // version resource, so a field the resource lacks is logged as empty.
            log.Info(string.Format("Agent executable: {0}", versionInfo.OriginalFilename));
            log.Info(string.Format("Agent executable path: {0}", fullpath));
            log.Info(string.Format("Agent version: {0}", versionInfo.FileVersion));
            log.Info(string.Format("Agent copyright: {0}", versionInfo.LegalCopyright));
        }

        /// <summary>
        /// check framework
        /// </summary>		
        private static void CheckFramework(ILog log)
        {
            // Derives the Windows directory by cutting the system directory at its last backslash,
            // so C:\Windows\System32 becomes C:\Windows. It then checks which of the listed
            // version folders exist under that directory's Microsoft.NET folder; only existing
            // ones are logged.
            log.Info("");
            log.Info("Collect .NET information...");

            // get windows main directory
            string dir = System.Environment.SystemDirectory;

            // remove obsolate part
            dir = dir.Substring(0, dir.LastIndexOf('\\'));

            // find frameworks
            string netdir = Path.Combine(dir, "Microsoft.NET");

            // possible frameworks
            string[] nets = new string[] {	"Framework\\v1.0.3705", "Framework64\\v1.0.3705",
											"Framework\\v1.1.4322", "Framework64\\v1.1.4322",
											"Framework\\v2.0.50727", "Framework64\\v2.0.50727",
											"Framework\\v3.0", "Framework64\\v3.0",
											"Framework\\v3.5", "Framework64\\v3.5",
											"Framework\\v3.5\\Microsoft .NET Framework 3.5 SP1", "Framework64\\v3.5\\Microsoft .NET Framework 3.5 SP1",
											"Framework\\v4.0", "Framework64\\v4.0"};

            log.Info("Installed frameworks:");

            foreach (string fw in nets)
            {
                DirectoryInfo dinfo = new DirectoryInfo(Path.Combine(netdir, fw));
                if (dinfo.Exists)
                {
                    log.Info(fw);
                }
            }

            // additional chec for W7 and Windows2008
            log.Info("Additional registry check for Framework 3.5 SP 1 for W7 and W2008:");

            // GetValue returns null for a missing value, and calling ToString on it throws. That
            // ends this method, skips the remaining checks, and is logged by OnStart as a
            // framework information failure.
            RegistryKey reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5");
            if (reg != null)
            {
                // get framework information
                string version = reg.GetValue("Version").ToString();
                log.Info(string.Format("Version {0}", version));

                string install = reg.GetValue("Install").ToString();
                log.Info(string.Format("Installed {0}", install));

                string SP = reg.GetValue("SP").ToString();
                log.Info(string.Format("SP {0}", SP));
                reg.Close();
            }
            else
            {
                log.Info("Framework 3.5 is not installed");
            }

            // additional chec for W7 and Windows2008
            log.Info("Additional registry check for Framework 2.0 for W7 and W2008:");

            // Reads the same three values for the 2.0 key, with the same failure behavior.
            reg = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v2.0.50727");
            if (reg != null)
            {
                // get framework information
                string version = reg.GetValue("Version").ToString();
                log.Info(string.Format("Version {0}", version));

                string install = reg.GetValue("Install").ToString();
                log.Info(string.Format("Installed {0}", install));

                string SP = reg.GetValue("SP").ToString();
                log.Info(string.Format("SP {0}", SP));
                reg.Close();
            }
            else
            {
                log.Info("Framework 2.0 is not installed");
            }
        }

        /// <summary>
        /// log System information
        /// </summary>		
        private static void CheckSystemInfo(ILog log)
        {
            // Runs on the pool thread queued by OnStart. Each WMI section logs one block per
            // returned instance. A missing property in the OS, computer or processor sections
            // throws from ToString and ends the method; LogSysInfo catches it.
            log.Info("");
            log.Info("Collect System information...");

            // OS
            ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject queryObj in osSearcher.Get())
            {
                log.Info(string.Format("OS: {0}", queryObj["name"].ToString()));
                log.Info(string.Format("OS Version: {0}", queryObj["version"].ToString()));
                log.Info(string.Format("OS Manufacturer: {0}", queryObj["Manufacturer"].ToString()));
                log.Info(string.Format("OS PC Name: {0}", queryObj["csname"].ToString()));
                log.Info(string.Format("OS System directory: {0}", queryObj["WindowsDirectory"].ToString()));
            }

            log.Info("");

            // PC
            ManagementObjectSearcher pcSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementObject queryObj in pcSearcher.Get())
            {
                log.Info(string.Format("PC Manufacturer: {0}", queryObj["manufacturer"].ToString()));
                log.Info(string.Format("PC chipset model: {0}", queryObj["model"].ToString()));
                log.Info(string.Format("PC system type: {0}", queryObj["systemtype"].ToString()));
                log.Info(string.Format("PC Memory: {0}", queryObj["totalphysicalmemory"].ToString()));
            }

            log.Info("");

            // network
            ManagementObjectSearcher networkSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            foreach (ManagementObject queryObj in networkSearcher.Get())
            {
                // The address properties are arrays that can be null for an adapter, hence the
                // null checks below. Description and MACAddress are passed to Format directly,
                // which prints null as empty.
                string[] addresses = (string[])queryObj["IPAddress"];
                string[] subnetmask = (string[])queryObj["IPSubnet"];
                string[] gateway = (string[])queryObj["DefaultIPGateway"];

                log.Info(string.Format("Network Card: {0}", queryObj["Description"]));
                log.Info(string.Format("MAC Address: {0}", queryObj["MACAddress"]));

                if (addresses != null)
                {
                    foreach (string address in addresses)
                    {
                        log.Info(string.Format("IP Address: {0}", address));
                    }
                }

                if (subnetmask != null)
                {
                    foreach (string mask in subnetmask)
                    {
                        log.Info(string.Format("Subnet mask: {0}", mask));
                    }
                }

                if (gateway != null)
                {
                    foreach (string gw in gateway)
                    {
                        log.Info(string.Format("Gateway: {0}", gw));
                    }
                }
            }

            log.Info("");

            // processor
            ManagementObjectSearcher processorSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_processor");
            foreach (ManagementObject queryObj in processorSearcher.Get())
            {
                log.Info(string.Format("Processor: {0}", queryObj["caption"].ToString()));
            }

            // This counts logical processors, which can exceed the number of Win32_Processor rows
            // listed above, since those are per physical processor.
            log.Info(string.Format("Logical Processors: {0}", Environment.ProcessorCount));

            // The labels below are left-aligned in 30-character columns by the {0,-30} format, so
            // the values line up in the log.
            log.Info("");

            // time
            TimeZone zone = TimeZone.CurrentTimeZone;

            // current DateTime
            DateTime currentDate = DateTime.Now;

            // get year information
            int year = currentDate.Year;

            // Return the name of the current time zone's standard time name.
            log.Info(string.Format("{0,-30}{1}", "Standard time name:", zone.StandardName));

            // Return the name of the current time zone's daylight name.
            log.Info(string.Format("{0,-30}{1}", "Daylight saving time name:", zone.DaylightName));

            // Return currentDate.
            log.Info(string.Format("{0,-30}{1:yyyy-MM-dd HH:mm}", "Current date and time:", currentDate));

            // if the currentDate value is afected by daylight saving time
            log.Info(string.Format("{0,-30}{1}", "Daylight saving time?", zone.IsDaylightSavingTime(currentDate)));

            // current date in universal format
            DateTime utcDate = zone.ToUniversalTime(currentDate);

            // get Offset
            TimeSpan delta = zone.GetUtcOffset(currentDate);

            // UTC is derived with the current zone's rules; with an offset of 01:00, 14:00 local
            // is logged as 13:00 UTC.
            log.Info(string.Format("{0,-30}{1:yyyy-MM-dd HH:mm}", "Coordinated Universal Time:", utcDate));

            log.Info(string.Format("{0,-30}{1}", "UTC offset:", delta));

            // get changes by year
            DaylightTime changes = zone.GetDaylightChanges(year);

            log.Info(string.Format("Daylight saving time for year {0}:", year));

            log.Info(string.Format("{0:yyyy-MM-dd HH:mm} to {1:yyyy-MM-dd HH:mm}, delta: {2}", changes.Start, changes.End, changes.Delta));
        }

        /// <summary>
        /// Start
        /// </summary>
        private static void Start()
        {
            // Steps run in order: the repository folder and event manager come first, and core
            // services start before any add-in directory is registered. RunInitialization runs
            // only after all three directories are added, and the workspace properties are set up
            // last, under the name Agentpr.
            ILog log = log4net.LogManager.GetLogger("agent.log");

            log.Info("");
            log.Info("Create File Repository...");

            // create file repository directory
            AgentServiceHost.CreateFileRepository();

            log.Info("Start ICSharpCore services...");

            // create and init new EventManager
            EventManagerFactory.GetEventManager();

            // basic initialization of core services
            CoreStartup coreStartup = new CoreStartup("Agent");

            // workspace/application informations
            coreStartup.PropertiesName = "AgentProperties";

            // start core services
            coreStartup.StartCoreServices();

            // dir where assembly is located
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Add-ins are searched in the executable's directory and in the addins and system
            // folders beside it. These calls only register directories; the add-ins load during
            // RunInitialization.
            log.Info("Initialize addins...");

            // AddIn statup folder
            coreStartup.AddAddInsFromDirectory(dir);

            // AddIn folder
            coreStartup.AddAddInsFromDirectory(Path.Combine(dir, "../addins"));

            // system directory
            coreStartup.AddAddInsFromDirectory(Path.Combine(dir, "../system"));        

            // initialization of addins
            coreStartup.RunInitialization();
            ExtensionHandler.InitializeAddins(new Dictionary<string, string[]>());
            // workspace model
            Fenvevo.Core.Services.Configuration.Configuration.WorkspaceProperty = new Fenvevo.Core.Services.Configuration.PropertyXml();
            Fenvevo.Core.Services.Configuration.Configuration.WorkspaceProperty.Initialize(dir, "Agentpr");

            log.Info("Base and Addings are ininialized.");

            log.Info("");
        }

        /// <summary>
        /// Create file repository directory
        /// </summary>
        private static void CreateFileRepository()
        {
            // Creates a Repository folder beside the executable. On repeated starts the existence
            // check leaves an existing folder and its contents untouched.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            dir = Path.Combine(dir, "Repository");

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Update predefined values in thread config (threadingconf.xml) 
        /// </summary>        
        private static void UpdateThreadValues(ILog log)
        {
            // Reads CPU and memory figures via WMI, then picks per-processor thread counts from
            // conf\threadingconf.xml. Each count is multiplied by the logical processor count and
            // written into the matching attribute of three settings entries. A missing file or
            // failed lookup is logged and leaves the settings as they were.
            uint processors = (uint)Environment.ProcessorCount;
            log.Info(string.Format("UpdateThreadValues: Logical Processors: {0}", processors));

            // Agent root path
            var agentRootPath = Directory.GetParent(Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location))).FullName;
            // The root is the parent of the executable's folder: an executable in X\bin gives root
            // X and config X\conf\threadingconf.xml.
            var agentConfigXmlPath = Path.Combine(agentRootPath, @"conf\threadingconf.xml");

            // GetThreadValuesFromConfig reads AddressWidth and MaxClockSpeed from this dictionary.
            // If the WMI queries fail before adding them, that lookup throws and no values are
            // returned.
            var pcResources = new Dictionary<string, object>();
            if (File.Exists(agentConfigXmlPath))
            {
                log.Info(string.Format("Thread config path: {0}", agentConfigXmlPath));

                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                    {
                        foreach (var system in searcher.Get())
                        {
                            // Total memory
                            ulong TotalVisibleMemorySize = Convert.ToUInt64(system["TotalVisibleMemorySize"].ToString()) / 1024ul;
                            // WMI reports the size in kilobytes, so dividing by 1024 gives
                            // megabytes; 8388608 KB becomes 8192 MB.
                            pcResources.Add("TotalVisibleMemorySize", TotalVisibleMemorySize);
                            log.Info(string.Format("\tTotal Visible Memory Size: {0} MB", TotalVisibleMemorySize));
                        }
                    }

                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                    {
                        var processorList = searcher.Get();

                        // Defaults of 32-bit and 1.6 GHz are used when no processor row is
                        // returned. With several rows, the loop keeps the last row's values.
                        uint addressWidth = 32;
                        double MaxClockSpeed = 1.6; // in GHz

                        foreach (var processor in processorList)
                        {
                            // Current processor
                            addressWidth = Convert.ToUInt32(processor["AddressWidth"].ToString());
                            // WMI gives MaxClockSpeed in MHz, so 2400 becomes 2.4 GHz.
                            MaxClockSpeed = Convert.ToDouble(processor["MaxClockSpeed"]) / 1000.0;
                        }
                        pcResources.Add("AddressWidth", addressWidth);
                        log.Info(string.Format("\tAddress Width: {0}", addressWidth));

                        pcResources.Add("MaxClockSpeed", MaxClockSpeed);
                        log.Info(string.Format("\tMaxClockSpeed: {0} GHz", MaxClockSpeed));
                    }
                }
                catch (Exception exp)
                {
                    log.Error(string.Format("Error occurred while retrieving needed pc resources: {0}\r\n {1}", exp.Message, exp.StackTrace));
                }


                log.Info("Reading thread values from config file...");
                // If this returns an empty dictionary, nothing is updated and the method logs an
                // error and returns.
                var dictResult = GetThreadValuesFromConfig(log, agentConfigXmlPath, pcResources);
                if (dictResult.Count > 0)
                {
                    uint nodeValue;

                    // DeviceDiscoveryService
                    if (dictResult.TryGetValue("DeviceDiscoveryService", out nodeValue))
                    {
                        // Config values are per logical processor: a category value of 4 on a
                        // machine with 8 logical processors writes 32.
                        nodeValue = nodeValue * processors;
                        // Both service entries live in the same DeviceServiceSettings.xml. Each
                        // call loads and saves the file on its own, so the second call sees the
                        // first one's change. A false result is not logged here.
                        if (UpdateXmlValue(log, Path.Combine(agentRootPath, @"system\Device.Base\conf\DeviceServiceSettings.xml"), @"DeviceServiceSettings/DeviceDiscoveryService", @"processingThreadNumber", nodeValue))
                        {
                            log.Info(string.Format("\tUpdated DeviceDiscoveryService processingThreadNumber value to {0}", nodeValue));
                        }
                    }

                    // DevicePropertyService                        
                    if (dictResult.TryGetValue("DevicePropertyService", out nodeValue))
                    {
                        nodeValue = nodeValue * processors;
                        if (UpdateXmlValue(log, Path.Combine(agentRootPath, @"system\Device.Base\conf\DeviceServiceSettings.xml"), @"DeviceServiceSettings/DevicePropertyService", @"processingThreadNumber", nodeValue))
                        {
                            log.Info(string.Format("\tUpdated DevicePropertyService processingThreadNumber value to {0}", nodeValue));
                        }
                    }

                    // SnmpDiscovery
                    if (dictResult.TryGetValue("SnmpDiscovery", out nodeValue))
                    {
                        // The SNMP discovery count goes to the thread-count attribute of the
                        // unicast collector element in snmp-discovery.xml.
                        nodeValue = nodeValue * processors;
                        if (UpdateXmlValue(log, Path.Combine(agentRootPath, @"system\Device.Base\conf\snmp-discovery.xml"), @"snmp-discovery/collector/unicast", @"thread-count", nodeValue))
                        {
                            log.Info(string.Format("\tUpdated SnmpDiscovery thread-count value to {0}", nodeValue));
                        }
                    }

                }
                else { log.Error(string.Format("Error occurred while updating values from config file: {0}", agentConfigXmlPath)); return; }
            }
            else
            {
                // Without the config file no tuning happens, and the settings files keep their
                // current values.
                log.Error(string.Format("Cannot find thread config file: {0}", agentConfigXmlPath));
            }
        }

        /// <summary>
        /// Picks the first thread-category element, in document order, whose systemType equals the
        /// address width as text and whose inclusive minCPUGHz to maxCPUGHz range contains the
        /// clock speed. If none fits, it falls back to the nearest category at either end. The
        /// chosen category's values are returned in a name-to-count dictionary.
        /// </summary>
        private static Dictionary<string, uint> GetThreadValuesFromConfig(ILog log, string configXmlPath, Dictionary<string, object> pcResources)
        {
            // Created outside the try, so if reading child values fails partway, the entries added
            // before the failure are still returned.
            var result = new Dictionary<string, uint>();

            try
            {
                // Throws KeyNotFoundException when the WMI step did not add these keys; the catch
                // below then returns an empty result.
                var AddressWidth = pcResources["AddressWidth"].ToString();
                var MaxClockSpeed = Convert.ToDouble(pcResources["MaxClockSpeed"]);

                XmlNode nodeToload = null;


                // Find category
                XmlNode tmpMinNode = null;
                // Among categories with the right systemType but no fitting range, these track the
                // one with the lowest minCPUGHz and the one with the highest maxCPUGHz. They stay
                // null when no category has the right systemType, and reading them then throws
                // into the catch below, so no values are returned.
                XmlNode tmpMaxNode = null;
                var xmlDoc = new XmlDocument();
                // A null resolver stops external DTDs or entities referenced by the file from
                // being fetched while loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(configXmlPath);
                var nodes = xmlDoc.SelectNodes("default/thread-categories/thread-category");
                foreach (XmlNode node in nodes)
                {
                    // This compares strings, so systemType must read exactly like the WMI value,
                    // such as 64. An element without the attribute throws and ends the search
                    // through the catch.
                    if (node.Attributes["systemType"].Value == AddressWidth)
                    {
                        // Bounds are parsed with the invariant culture, so 2.5 reads as two and a
                        // half whatever the machine's locale; both ends are inclusive.
                        if ((Convert.ToDouble(node.Attributes["minCPUGHz"].Value, CultureInfo.InvariantCulture) <= MaxClockSpeed) && (MaxClockSpeed <= Convert.ToDouble(node.Attributes["maxCPUGHz"].Value, CultureInfo.InvariantCulture)))
                        {
                            nodeToload = node;
                            log.InfoFormat("Configuration based on resources belongs to {0}", nodeToload.Attributes["name"].Value);
                            break;
                        }
                        else
                        {
                            if ((tmpMinNode == null) || (Convert.ToDouble(node.Attributes["minCPUGHz"].Value, CultureInfo.InvariantCulture) < Convert.ToDouble(tmpMinNode.Attributes["minCPUGHz"].Value, CultureInfo.InvariantCulture)))
                            {
                                tmpMinNode = node;
                            }

                            if ((tmpMaxNode == null) || (Convert.ToDouble(node.Attributes["maxCPUGHz"].Value, CultureInfo.InvariantCulture) > Convert.ToDouble(tmpMaxNode.Attributes["maxCPUGHz"].Value, CultureInfo.InvariantCulture)))
                            {
                                tmpMaxNode = node;
                            }
                        }
                    }
                }

                // couldn't find configuration with correct sysType or hertz in range
                if (nodeToload == null)
                {
                    // let's find at least value that's closest to actual resources of given PC
                    if (MaxClockSpeed < Convert.ToDouble(tmpMinNode.Attributes["minCPUGHz"].Value, CultureInfo.InvariantCulture))
                    {
                        // Example: categories A (1.0 to 2.0) and B (2.2 to 3.5) share the right
                        // systemType. For 4.0 GHz, neither range fits, tmpMinNode is A, tmpMaxNode
                        // is B, and since 4.0 exceeds 3.5, B is used. For 0.8 GHz, A is used. For
                        // 2.1 GHz, the speed falls in the gap between the ranges and reaches the
                        // throw.
                        nodeToload = tmpMinNode;
                    }
                    else if (MaxClockSpeed > Convert.ToDouble(tmpMaxNode.Attributes["maxCPUGHz"].Value, CultureInfo.InvariantCulture))
                    {
                        nodeToload = tmpMaxNode;
                    }
                    else
                    {
                        // last option - return error - there's no configuration satisfying even sysType
                        throw new Exception("Cannot find thread category");
                    }

                    log.InfoFormat("Configuration based on resources belongs to {0}", nodeToload.Attributes["name"].Value);
                }


                // retrieve child nodes names and their values - e.g. DiscoveryResultEngine providerThreadNumber 4
                XmlNodeList childNodes = nodeToload.ChildNodes;
                // Only element children count, so comments and whitespace inside the category are
                // ignored. Each element name becomes a key, and its text must parse as a uint.
                var nodesToGet = Enumerable.Cast<XmlNode>(childNodes).Where(item => item.NodeType == XmlNodeType.Element);
                foreach (var node in nodesToGet)
                {
                    // A duplicate element name, or text that is not a non-negative integer, throws
                    // here and ends the loop with the earlier entries kept.
                    result.Add(node.Name, Convert.ToUInt32(node.InnerText));
                }
            }
            catch (Exception exp)
            {
                // Errors are only logged; callers detect failure by an empty or short dictionary.
                log.Error(string.Format("Error found while getting config values from {0}: {1}\r\n {2}", configXmlPath, exp.Message, exp.StackTrace));
            }

            return result;
        }

        /// <summary>
        /// Sets one existing attribute on the first node matched by an XPath and saves the file in
        /// place; it returns true only when the save happened. A missing file is logged. A missing
        /// node throws when its Attributes are read, and the catch logs it. A missing attribute
        /// returns false with no log entry, and no attribute is ever created.
        /// </summary>
        private static bool UpdateXmlValue(log4net.ILog log, string xmlFilePath, string xmlNodeName, string xmlAttribName, uint value)
        {
            bool updated = false;

            try
            {
                // check existense of critical threading config. file
                if (File.Exists(xmlFilePath))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(xmlFilePath);

                    XmlAttribute foundAttribute = Enumerable.Cast<XmlAttribute>(xmlDoc.SelectSingleNode(xmlNodeName).Attributes).FirstOrDefault(attrib => attrib.Name == xmlAttribName);

                    if (foundAttribute != null)
                    {
                        foundAttribute.Value = value.ToString();
                        // Save rewrites the whole document to the same path, so the rest of the
                        // file is written back as it was loaded.
                        xmlDoc.Save(xmlFilePath);
                        updated = true;
                    }
                }
                else
                {
                    log.Error(string.Format(" Error found while updating thread values: {0} cannot be found.", xmlFilePath));
                }
            }
            catch (Exception exp)
            {
                log.Error(string.Format(" Error found while editing {0}: {1}\r\n {2}", xmlFilePath, exp.Message, exp.StackTrace));
            }

            return updated;
        }

        /// <summary>
        /// After disposing the components and the base class, this logs and then calls
        /// Environment.Exit(0) in the finally block. The process therefore ends here with exit code
        /// 0 even if the log call throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);

            try
            {
                log4net.LogManager.GetLogger("agent.log").Info("Dispose() - Terminate service. Exit(0)");
            }
            finally
            {
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// CanShutdown makes the service control manager deliver the system-shutdown notification
        /// that calls OnShutdown, and CanStop allows OnStop. ServiceName is the name ServiceBase
        /// reports and uses as the event log source.
        /// </summary>
        private void InitializeComponent()
        {
            this.CanShutdown = true;
            this.CanStop = true;
            this.ServiceName = "Agent Service Host";
        }
    }
}
