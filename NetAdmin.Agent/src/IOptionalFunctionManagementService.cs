/*
 * Defines a WCF contract for applying optional functions to devices. initi_operation takes the
 * work and returns a session ID, and the start, completion, log, result, cancel and close calls
 * all take that ID. get_optional_function_status queries one device directly, without a session.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{ 
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IOptionalFunctionManagementService
    {
        /// <summary>
        /// The dictionary maps each device's CommunicationInfo to the functions it should get, so
        /// one device can receive several functions. It travels as a collection of key/value pairs,
        /// so both CommunicationInfo and OptionFunction must be serializable as data contracts.
        /// </summary>
        [OperationContract]
        String initi_operation(Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> parameters);

        [OperationContract]
        void start_operation(string sessionId);

        [OperationContract]
        bool is_operation_completed(String sessionId);

        [OperationContract]
        void close_operation(String sessionId);

        [OperationContract]
        void cancel_operation(String sessionId);

        [OperationContract]
        byte[] get_operation_log(String sessionId);

        [OperationContract]
        OperationResult get_operation_result(String sessionId);

        [OperationContract]
        OptionFunctionStatusResult get_optional_function_status(CommunicationInfo communicationInfo);
    }
}

# endregion
