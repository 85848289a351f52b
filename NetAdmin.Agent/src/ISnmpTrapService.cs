/*
 * Defines a WCF contract for an SNMP trap receiver that is started with a community string and a
 * port, read through collect_trap_data as strings, and then stopped. No SessionMode is set, so
 * WCF's default applies.
 */
using System;
using System.ServiceModel;

using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{
    [ServiceContract]
    public interface ISnmpTrapService
    {
        [OperationContract]
        Boolean start_trap_server(String trapCommunity, Int32 port);

        [OperationContract]
        Boolean stop_trap_server();

        [OperationContract]
        String[] collect_trap_data();
    }
}

# endregion
