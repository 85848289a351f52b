/*
 * Exposes a service endpoint that starts and stops an SNMP trap listener and reports which hosts
 * have sent traps. Each call gets a fresh service instance, so all listener state lives in the
 * shared SnmpTrap.SnmpTrap.Instance that every method delegates to.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Device.Controllers.DeviceController;
using log4net;
using NetAdmin.Agent.ServiceBase.SnmpTrap;

namespace NetAdmin.Agent.ServiceBase
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class SnmpTrapService : ISnmpTrapService
    {
        #region Class_Constructor

        /// <summary>
        /// Reads AdaptorFactory.Instance once, before the first service instance is used, so
        /// whatever that property sets up is done before any trap call.
        /// </summary>
        static SnmpTrapService()
        {
            AdaptorFactory adaptorFactory = AdaptorFactory.Instance;
        }

        #endregion


        #region ISnmpTrapService Members

        #region public bool start_trap_server(string trapCommunity, int port)
        /// <summary>
        /// Starts the trap server to collect SNMP trap messages
        /// </summary>
        /// <param name="trapCommunity">The trap community.</param>
        /// <param name="port">The port where the trap will be arriving.</param>
        /// <returns></returns>
        public bool start_trap_server(string trapCommunity, int port)
        {
            logger.Debug("SnmpTrapService: start_trap_server(): Called.");

            // The finally logs the end even when StartServer throws; the exception still reaches
            // the caller, and the server's own result is returned unchanged.
            try
            {
                return SnmpTrap.SnmpTrap.Instance.StartServer(trapCommunity, port);
            }
            finally
            {
                logger.Debug("SnmpTrapService: start_trap_server(): End.");
            }
        }
        #endregion

        #region public bool stop_trap_server()
        /// <summary>
        /// Stops the snmp trap server.
        /// </summary>
        /// <returns></returns>
        public bool stop_trap_server()
        {
            logger.Debug("SnmpTrapService: stop_trap_server(): Called.");

            try
            {
                return SnmpTrap.SnmpTrap.Instance.StopServer();
            }
            finally
            {
                logger.Debug("SnmpTrapService: stop_trap_server(): End.");
            }
        }
        #endregion

        #region collect_trap_data()
        /// <summary>
        /// Collects the snmp trap data.
        /// </summary>
        /// <returns>An array of ip address of stations that was sent trap messages</returns>
        public string[] collect_trap_data()
        {
            logger.Debug("SnmpTrapService: collect_trap_data(): Called.");

            // One address per trap, in the order GetTraps returns them, so a host that sent two
            // traps appears twice. No traps gives an empty array.
            List<SnmpWrapper.Response> traps = SnmpTrap.SnmpTrap.Instance.GetTraps();
            string[] addresses = new string[traps.Count];
            for (int i = 0; i < traps.Count; i++)
            {
                addresses[i] = traps[i].RemoteAddress.ToString();
            }
            logger.Debug("SnmpTrapService: collect_trap_data(): End.");

            return addresses;
        }
        #endregion
        #endregion

        #region Fields

        /// <summary>
        /// Created per instance, but it is the same agent.log logger the other services use.
        /// </summary>
        private readonly ILog logger = LogManager.GetLogger("agent.log");

        #endregion
    }
}
