/*
 * Defines a WCF contract that runs device registration as a polled operation.
 * init_operation_session takes the target devices and returns a session ID string, and every other
 * call takes that ID. Because sessions are not allowed, that string is the only link between the
 * calls.
 */
using System;
using System.ServiceModel;

using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IDeviceRegistrationService
    {
        [OperationContract]
        String init_operation_session(CommunicationInfo[] commInfoList);

        [OperationContract]
        void register_device(String operationSessionID, String registrationBy, String url, String proxyUsername, String proxyPassword, String accessCode, String username, String password, String description);

        /// <summary>
        /// Reports whether the session's work has finished; get_operation_result and
        /// get_operation_log report on the same session.
        /// </summary>
        [OperationContract]
        Boolean is_operation_finished(String operationSessionID);

        [OperationContract]
        OperationResult get_operation_result(String operationSessionID);

        [OperationContract]
        Byte[] get_operation_log(String operationSessionID);

        [OperationContract]
        void close_operation(String operationSessionID);
    }
}

# endregion
