/*
 * Relays GetResponce and ChangePassword calls unchanged to the first
 * ICommandCenterForwardingService item built from the add-in tree path
 * /Agent/CommandCenterForwardingService. This class adds no logic of its own.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;

namespace NetAdmin.Agent
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class CommandCenterForwardingService : ICommandCenterForwardingService
    {
        private ICommandCenterForwardingService service;
        /// <summary>
        /// WCF creates a new instance for each request, so this add-in lookup repeats per call.
        /// Only the first built item is kept, and any others are ignored.
        /// </summary>
        public CommandCenterForwardingService()
        {
            List<ICommandCenterForwardingService> serviceStubs = AddInTree.BuildItems<ICommandCenterForwardingService>(
                "/Agent/CommandCenterForwardingService",
                null);
            service = serviceStubs[0];
        }


        public byte[] GetResponce(string ipAddress, int port, byte[] data)
        {
            return service.GetResponce(ipAddress, port, data);
        }

        public ChangePasswordResult[] ChangePassword(CommunicationInfo[] commInfoList, string newPassword)
        {
            return service.ChangePassword(commInfoList,newPassword);
        }
    }
}
