/*
 * Keeps a single process-wide SNMP trap receiver with one server for IPv4 and one for IPv6, both
 * delivering received traps to this object as their listener. Incoming traps are appended to a
 * buffer, and GetTraps hands them out and empties it, so each trap is returned once. One lock on
 * the SnmpTrap type guards both creation of the instance and every access to the buffer.
 * StartServer opens both servers on the same port and community, and StopServer closes whichever
 * ones are listening.
 */
namespace NetAdmin.Agent.ServiceBase.SnmpTrap
{
    using System;
    using System.Collections.Generic;
    using Fenvevo.Core.Adaptors;
    using Fenvevo.Core.Adaptors.Snmp;
    using static Fenvevo.Core.Adaptors.Snmp.SnmpWrapper;

    /// <summary>
    /// Classe SnmpTrap.
    /// </summary>
    public class SnmpTrap : Listener
    {
        private readonly log4net.ILog logger = log4net.LogManager.GetLogger("agent.log");
        private static SnmpTrap instance;
        private readonly SnmpTrapServer trapServer;
        private readonly SnmpTrapServer trapServer6;
        /// <summary>
        /// Traps received since the last GetTraps call.
        /// </summary>
        private List<Response> traps;

        public static SnmpTrap Instance
        {
            get
            {
                // The lock makes concurrent first accesses create only one instance.
                lock (typeof(SnmpTrap))
                {
                    if (instance == null)
                    {
                        instance = new SnmpTrap();
                    }

                    return instance;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the SnmpTrap class.
        /// </summary>
        private SnmpTrap()
        {
            this.trapServer = new SnmpTrapServer();
            this.trapServer6 = new SnmpTrapServer();
            this.traps = new List<Response>();
        }

        /// <summary>
        /// True when either server listens, so the receiver counts as listening even if one address
        /// family failed to start.
        /// </summary>
        public bool Listening
        {
            get
            {
                if(this.trapServer != null && this.trapServer.Listening)
                {
                    return true;
                }
                if(this.trapServer6 != null && this.trapServer6.Listening)
                {
                    return true;
                }
                return false;
            }
        }

        public bool StartServer(string trapCommunity, int port)
        {
            // A second start while either server listens returns false without touching them.
            if(this.Listening)
            {
                return false;
            }

            logger.Info("Starting SNMP Trap Server.");
            bool result;
            try
            {
                // The address is the transport prefix followed by the port; for port 162 the two
                // servers get udp:162 and udp6:162.
                string address = "udp:" + port;
                result = this.trapServer.Listen(this, address, trapCommunity);
            }
            catch(Exception ex)
            {
                logger.Error("Error starting SNMP Trap Server on IPv4.", ex);
                result = false;
            }

            // The IPv6 attempt runs even if IPv4 failed, and result ends true when at least one
            // server started.
            try
            {
                string address6 = "udp6:" + port;
                result |= this.trapServer6.Listen(this, address6, trapCommunity);
            }
            catch(Exception ex)
            {
                logger.Error("Error starting SNMP Trap Server on IPv6.", ex);
            }

            return result;
        }

        public bool StopServer()
        {
            logger.Info("Stopping SNMP Trap Server.");
            try
            {
                if(this.trapServer.Listening)
                {
                    this.trapServer.Close();
                }
                if(this.trapServer6.Listening)
                {
                    this.trapServer6.Close();
                }
                // Returns true even if neither server was listening.
                return true;
            }
            catch(Exception ex)
            {
                logger.Error("Error stopping SNMP Trap Server.", ex);
            }

            return false;
        }

        public void OnAsyncResponse(Response data)
        {
            // Null responses are dropped without logging.
            if(data == null)
            {
                return;
            }

            logger.Debug("SnmpTrap.OnAsyncResponse: " + data.RemoteAddress);
            lock(typeof(SnmpTrap))
            {
                this.traps.Add(data);
            }
        }

        public List<Response> GetTraps()
        {
            List<Response> retVal = null;
            lock(typeof(SnmpTrap))
            {
                // Copying and clearing happen inside one lock, so a trap arriving during the call
                // lands in this result or the next, never both and never neither.
                retVal = new List<Response>(traps);
                this.traps.Clear();
            }

            return retVal;
        }

        #region ISnmpListener Members

        /// <summary>
        /// Only logs; the trap buffer and the servers are left as they are.
        /// </summary>
        public void OnClose(int requestId)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Closing SNMP Trap Server.");
            }
        }

        #endregion
    }
}
