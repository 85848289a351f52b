/// This program is the entry of agent application.
using System;
using System.ServiceModel;
using System.Reflection;
using System.IO;
using log4net;
using ICSharpCode.Core;
using Fenvevo.Core.Services.Configuration;
using Fenvevo.Core.Extension;
using Fenvevo.Core.Services.Messaging;

namespace NetAdmin.Agent.AgentConsoleHost
{
    /// <summary>
    /// Console host for the agent: it sets up logging, runs the core startup sequence, then hosts
    /// the WCF services until Enter is pressed.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared logger named "agent.log", used here for the ready messages; it takes effect once
        /// Main has configured log4net.
        /// </summary>
        internal static ILog log = LogManager.GetLogger("agent.log");

        static void Main(string[] args)
        {
            // configure logger
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../conf/log4net.config");
			// The preferred config sits in a conf folder beside the executable's parent directory,
			// e.g. bin/../conf/log4net.config.
			FileInfo fInfo = new FileInfo(path);
			if (!fInfo.Exists)
			{
				// A relative FileInfo resolves against the current working directory, so this
				// fallback depends on where the process was launched from.
				fInfo = new FileInfo("log4net.config");
			}
			log4net.Config.XmlConfigurator.Configure(fInfo);
            // Runs before any host is created, so core services, add-ins and workspace properties
            // are in place before the first endpoint opens.
            Start();
            
            // No base addresses are passed, so each host takes its addresses and bindings from the
            // application configuration.
            ServiceHost propertyServiceHost = new ServiceHost(typeof(DevicePropertyService));
            ServiceHost discoveryServiceHost = new ServiceHost(typeof(DeviceDiscoveryService));
            ServiceHost trapServiceHost = new ServiceHost(typeof(SnmpTrapService));
            ServiceHost dataForwardingServiceHost = new ServiceHost(typeof(CommandCenterForwardingService));
            ServiceHost firmwareUpgradeServiceHost = new ServiceHost(typeof(FirmwareUpgradeService));
            ServiceHost multiSetServiceHost = new ServiceHost(typeof(DeviceMultiSetService));
            ServiceHost tcpServiceHost = new ServiceHost(typeof(TCPSendDataService));
            ServiceHost statusServiceHost = new ServiceHost(typeof(AgentStatusService));
            ServiceHost restartServiceHost = new ServiceHost(typeof(DeviceRestartService));
            ServiceHost applicationServiceHost = new ServiceHost(typeof(DeviceApplicationService));
            ServiceHost certificateServiceHost = new ServiceHost(typeof(DeviceCertificateSetupService));

            // If any Open throws a timeout or communication error, the hosts after it stay
            // unopened, the message is printed, and the finally block still runs.
            try
            {
                propertyServiceHost.Open();
                discoveryServiceHost.Open();
                trapServiceHost.Open();
                dataForwardingServiceHost.Open();
                firmwareUpgradeServiceHost.Open();
                multiSetServiceHost.Open();
                tcpServiceHost.Open();
                statusServiceHost.Open();
                restartServiceHost.Open();
                applicationServiceHost.Open();
                certificateServiceHost.Open();

                log.Info("The service is ready.");
                log.Info("Press <ENTER> to terminate service.");

                Console.WriteLine("The service is ready.");
                Console.WriteLine("Press <ENTER> to terminate service.");
                // Blocks the main thread; the opened hosts keep serving requests on their own
                // threads until Enter is pressed.
                Console.ReadLine();

                // Close the ServiceHostBase to shutdown the service
                propertyServiceHost.Close();
                // The finally block below also runs after this and shuts down every host,
                // including those not closed here.
                discoveryServiceHost.Close();
                dataForwardingServiceHost.Close();
                firmwareUpgradeServiceHost.Close();
                multiSetServiceHost.Close();
                tcpServiceHost.Close();
                statusServiceHost.Close();
            }

            catch (TimeoutException timeoutException)
            {
                Console.WriteLine(timeoutException.Message);
                Console.ReadLine();
            }

            catch (CommunicationException communicationException)
            {
                Console.WriteLine(communicationException.Message);
                Console.ReadLine();
            }
            finally
            {
                propertyServiceHost.Close();
                discoveryServiceHost.Close();
                dataForwardingServiceHost.Close();
                // Abort tears the trap host down at once, without waiting for in-progress calls as
                // Close does.
                trapServiceHost.Abort();
                firmwareUpgradeServiceHost.Close();
                multiSetServiceHost.Close();
                tcpServiceHost.Close();
                statusServiceHost.Close();
                restartServiceHost.Close();
                applicationServiceHost.Close();
                certificateServiceHost.Close();
            }

        }


        /// <summary>
        /// Startup order: repository folder, event manager, core services, add-in registration,
        /// then initialization of paths, extensions and workspace properties.
        /// </summary>
        private static void Start()
        {
            // Create database repository for core service daemon
            CreateFileRepository();

            // Make sure EventManager loaded into process at startup to subscribe for events
            EventManagerFactory.GetEventManager();

            // 1) Create & Start CoreStartup and all CoreServices
            CoreStartup coreStartup = new CoreStartup("Agent");

            // Set Properties for Configuration in CoreService
            coreStartup.PropertiesName = "AgentProperties";

            // Start Core Service Daemon include Database Service
            coreStartup.StartCoreServices();

            // Register AddIn(s) for running operating system
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Add-ins are searched in three places: the executable's own directory and its sibling
            // addins and system folders.
            coreStartup.AddAddInsFromDirectory(rootPath);
            coreStartup.AddAddInsFromDirectory(Path.Combine(rootPath, "../addins"));
            coreStartup.AddAddInsFromDirectory(Path.Combine(rootPath, "../system"));

            // 2) Load all Path from AddIn ExtensionHandler Path and CoreStartup Section
            coreStartup.RunInitialization();

            // An empty dictionary is passed, so no per-add-in entries are supplied at this point.
            ExtensionHandler.InitializeAddins(new System.Collections.Generic.Dictionary<string, string[]>());

            // Assigned last, after add-ins are initialized; properties are loaded from the
            // executable directory under the name "Agentpr".
            Configuration.WorkspaceProperty = new PropertyXml();
            Configuration.WorkspaceProperty.Initialize(rootPath, "Agentpr");
        }

        /// <summary>
        /// Ensures a Repository folder exists beside the executable; an existing folder is left as
        /// it is.
        /// </summary>
        private static void CreateFileRepository()
        {
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            rootPath = Path.Combine(rootPath, "Repository");
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
            }
        }
    }

}
