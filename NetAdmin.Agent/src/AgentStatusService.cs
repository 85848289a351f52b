/*
 * Exposes agent status operations as a per-call WCF service. Every call is passed unchanged to the
 * first IAgentStatusService item built from the add-in tree path /Agent/AgentStatusService.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;

namespace NetAdmin.Agent
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class AgentStatusService : IAgentStatusService
    {
        private IAgentStatusService service;

        /// <summary>
        /// The service is per call, so this lookup runs again for every request. If the path yields
        /// no items, the [0] index throws and that request fails.
        /// </summary>
        public AgentStatusService()
        {
            List<IAgentStatusService> serviceStubs = AddInTree.BuildItems<IAgentStatusService>(
                "/Agent/AgentStatusService",
                null);
            this.service = serviceStubs[0];
        }

        public bool agent_alive()
        {
            return this.service.agent_alive();
        }

        public int get_model_support_revision()
        {
            return this.service.get_model_support_revision();
        }

        public string get_agent_version()
        {
            return this.service.get_agent_version();
        }

        public bool update_model_support(byte[] updateArchive)
        {
            return this.service.update_model_support(updateArchive);
        }
    }
}
