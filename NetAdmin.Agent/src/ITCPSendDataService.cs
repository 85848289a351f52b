/*
 * Defines a stateless WCF contract that sends raw bytes to devices, either over plain TCP on a
 * given port or over IPPS to a URL. Each call takes many devices but returns a single
 * SessionResult.
 */
using System;
using System.ServiceModel;
using System.Net.Security;
using System.Net.Sockets;

using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface ITCPSendDataService
    {
        [OperationContract]
        SessionResult TCPSendData(CommunicationInfo[] communicationsParams, Int32 port, Byte[] data);

        [OperationContract]
        SessionResult IppsSendData(CommunicationInfo[] communicationsParams, String url, Byte[] data);
    }
}

# endregion
