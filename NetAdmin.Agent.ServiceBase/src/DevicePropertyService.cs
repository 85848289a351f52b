/*
 * Reads and writes device properties through a device controller chosen by model name, and turns
 * each controller outcome into a flat Result whose Value is a string. The plain get/set methods
 * handle the properties one at a time on the calling thread. The all-protocols read passes the
 * whole list to a shared static pool; that work item gives each property its own thread in an
 * inner pool, and the replies are filtered before they are returned. The all-protocols write sends
 * every property to the controller as one batch. The _ex methods run a device check first and wrap
 * the outcome in a response object, and thread counts come from a settings file read once during
 * static initialization.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using log4net;
using log4net.Config;
using Amib.Threading;
using Amib.Threading.Internal;
using Fenvevo.Core.Adaptors;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Core.Security.Protection;

namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// PerCall gives every call a fresh instance, so the static loggers and the static general pool
    /// are the only state shared between concurrent requests.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DevicePropertyService : IDevicePropertyService
    {
        internal static ILog log = LogManager.GetLogger("agent.log");
        internal static ILog logDevProp = LogManager.GetLogger("agent_deviceproperty.log");

        /// <summary>
        /// Runs once, when the type is first initialized. It can log because log is declared above
        /// it and so is assigned first.
        /// </summary>
        private static int THREAD_NUMBER_ALL = GetProcessingThreadNumber();
        /// <summary>
        /// With the default of 150 this gives 150 / 15 = 10 threads for the general pool.
        /// </summary>
        private static int THREAD_NUMBER_GENERAL = GetGeneralThreadNumber(THREAD_NUMBER_ALL, MAX_WORKER_THREADS_IN_GROUP);
        /// <summary>
        /// Being a const, this is already 15 while the static fields above are initialized, even
        /// though it is declared after them. It is also the maximum thread count of each inner
        /// per-request pool.
        /// </summary>
        private const int MAX_WORKER_THREADS_IN_GROUP = 15; // Currently, the default group equals to 15 threads

        /// <summary>
        /// Each all-protocols read holds one thread of this pool until its whole batch is done.
        /// With 10 threads, an eleventh concurrent request waits in the queue. Arguments are the
        /// idle timeout in milliseconds, the maximum thread count and a minimum of one thread.
        /// </summary>
        private static SmartThreadPool generalPollingPool = new SmartThreadPool(60 * 1000 /*Idle timeout*/, THREAD_NUMBER_GENERAL, 1);


        /// <summary>
        /// Reads the properties one after another on the calling thread. The output holds one
        /// Result per input property, in input order: CopyResult for a success,
        /// CreateExceptionResult for a failure. Errors from building the controller are not caught
        /// here.
        /// </summary>
        public Result[] get_properties(string modelName, SnmpParams snmpParams, Property[] properties)
        {
            log.Debug("ServiceBase.DevicePropertyService.get_properties Called");

            log.Debug("ServiceBase.DevicePropertyService.get_properties: Properties Count = " + properties.Length);
            
            DateTime start = System.DateTime.Now;
            List<Result> resultsList = new List<Result>();

            // The SNMP settings become the adaptor parameters that GetController uses to reach the
            // device. All properties in the call share this one controller.
            var adaptorParams = new AdaptorParams(snmpParams.ConvertToHashtable());
            var controller = DeviceController.GetController(modelName, adaptorParams);
            foreach (Property prop in properties)
            {
                log.Debug("ServiceBase.DevicePropertyService.get_properties.prop.Id: " + prop.Id);

                if (prop.Parameters == null)
                    log.Debug("ServiceBase.DevicePropertyService.get_properties.prop.Parameters: Null");

                RequestResult requestResult = new RequestResult();
                try
                {            
                    // A throw here affects only this property: the catch records an exception
                    // result and the loop moves on to the next property.
                    requestResult = (RequestResult)controller.GetProperty(prop.Id, prop.ConvertParametersToHashtable());
                }
                catch (Exception e)
                {
                    resultsList.Add(CreateExceptionResult(prop.Id, e));

                    log.Error("ServiceBase.DevicePropertyService.get_properties.Exception.Message: " + e.Message);
                    log.Error("ServiceBase.DevicePropertyService.get_properties.Exception.StackTrace: " + e.StackTrace);

                    continue;
                }

                log.Debug("ServiceBase.DevicePropertyService.get_properties.End.prop.Id: " + prop.Id);
                resultsList.Add(CopyResult(prop.Id, requestResult));

            }

            // The elapsed ticks are read as a DateTime, so Minute, Second and Millisecond are the
            // parts of the elapsed span. For example, 75.5 s elapsed logs 1 minute, 15 seconds and
            // 500 ms.
            DateTime end = new DateTime((System.DateTime.Now).Ticks - start.Ticks);
            log.DebugFormat("ServiceBase.DevicePropertyService.get_properties: End. Work time: minutes: {0}, seconds {1}, miliseconds {2}",
                end.Minute, end.Second, end.Millisecond);

            return resultsList.ToArray();
        }

        public Result get_property(string modelName, SnmpParams snmpParams, Property property)
        {
            // get_properties adds exactly one result per property, so First() is the result for
            // this one property.
            return this.get_properties(modelName, snmpParams, new Property[] { property }).First();
        }
              

        /// <summary>
        /// Writes the properties one at a time and returns one Result per property, in input order.
        /// A controller failure becomes an exception result for that property only.
        /// </summary>
        public Result[] set_properties(string modelName, SnmpParams snmpParams, Property[] properties)
        {
            log.Debug("ServiceBase.DevicePropertyService.set_properties Called");

            log.Debug("ServiceBase.DevicePropertyService.set_properties: PropertiesCount = " + properties.Length);

            DateTime start = System.DateTime.Now;
            List<Result> resultsList = new List<Result>();

            var adaptorParams = new AdaptorParams(snmpParams.ConvertToHashtable());
            var controller = DeviceController.GetController(modelName, adaptorParams);
            foreach (Property prop in properties)
            {
                log.Debug("ServiceBase.DevicePropertyService.set_properties.prop.Id: " + prop.Id);       

                if (prop.Parameters == null)
                    log.Debug("ServiceBase.DevicePropertyService.set_properties.prop.Parameters: Null");

                RequestResult requestResult = new RequestResult();

                // Runs outside the try, so a value that fails to parse ends the whole call with
                // that exception instead of producing an exception result for this property.
                object propValue = GetPropertyValue(prop.Value);

                log.Debug("ServiceBase.DevicePropertyService.set_properties.prop.Value: " + propValue);

                try
                {
                    // The parsed value goes to the controller with the property's own parameters.
                    // What comes back is converted by the same CopyResult path that reads use.
                    requestResult = (RequestResult)controller.SetProperty(prop.Id, propValue, prop.ConvertParametersToHashtable());
                }
                catch (Exception e)
                {
                    log.Error("ServiceBase.DevicePropertyService.set_properties.Exception.Message: " + e.Message);
                    log.Error("ServiceBase.DevicePropertyService.set_properties.Exception.StackTrace: " + e.StackTrace);

                    resultsList.Add(CreateExceptionResult(prop.Id, e));

                    continue;
                }

                log.Debug("ServiceBase.DevicePropertyService.set_properties.End.prop.Id: " + prop.Id);
                resultsList.Add(CopyResult(prop.Id, requestResult));

            }

            DateTime end = new DateTime((System.DateTime.Now).Ticks - start.Ticks);
            log.DebugFormat("ServiceBase.DevicePropertyService.set_properties: End. Work time: minutes: {0}, seconds {1}, miliseconds {2}", 
                end.Minute, end.Second, end.Millisecond);

            return resultsList.ToArray();
        }

        public Result set_property(string modelName, SnmpParams snmpParams, Property property)
        {
            // set_properties adds one result per property, so First() is the result of this single
            // write.
            return this.set_properties(modelName, snmpParams, new Property[] { property }).First();
        }

        /// <summary>
        /// Returns null when the batch read filtered out this property's result.
        /// </summary>
        public Result get_property_all_protocols_support(CommunicationInfo communicationInfo, Property property)
        {
            var results = this.get_properties_all_protocols_support(communicationInfo, new Property[] { property });
            if(results.Length > 0)
            {
                return results[0];
            }
            return null;
        }

        /// <summary>
        /// Reads through the controller for the device's base model, running on the shared general
        /// pool. Only results in the accepted categories (see below) are returned, so the array can
        /// be shorter than the input. Every result, accepted or not, is written to one debug entry.
        /// </summary>
        public Result[] get_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties)
        {
            List<Result> resultsList = new List<Result>();
            
            DateTime start = System.DateTime.Now;
            StringBuilder propertyValues = new StringBuilder();

            try
            {
                // The adaptor parameters are built from the full communication info, not from SNMP
                // settings alone, and the controller is picked by the base model name.
                AdaptorParams adaptorParams = ServiceBaseHelper.GetAdaptorParams(communicationInfo);
                var controller = DeviceController.GetController(communicationInfo.AdditionalParams.BaseModelName, adaptorParams);

                foreach (Property prop in properties)
                {
                    if (prop.Parameters == null)
                    {
                        // Lines like this collect in propertyValues and are logged together with
                        // the results once the batch ends.
                        propertyValues.Append(prop.Id).Append("@NullParameters").Append(Environment.NewLine);
                    }
                }

                /* Parallel work with pre-created pool, 
                   for concurrent supporting when more than 1 request received */

                Hashtable propertyEquipment = new Hashtable();
                // The pool callback takes a single object, so the controller and the property
                // array travel in this hashtable. ProcessPropertiesAsync reads them back under the
                // same keys.
                propertyEquipment.Add("device-controller", controller);
                propertyEquipment.Add("properties", properties);
 
                // GetResult blocks this request thread until ProcessPropertiesAsync has finished.
                // The list it returns is in input order, with nulls already removed.
                foreach (Result item in (List<Result>)generalPollingPool.QueueWorkItem(new WorkItemCallback(ProcessPropertiesAsync), propertyEquipment).GetResult())
                {
                    if (item != null)
                    {
                        propertyValues.Append(item.PropertyId.ToString()).Append("= ");
                        // An exception result always has Type -2, so the Type <= 0 test sends it
                        // down this branch even when its ErrorString is empty.
                        if (!String.IsNullOrEmpty(item.ErrorString) || item.Type <= 0 || item.ExceptionType > 0)
                        {
                            propertyValues.Append("Exception: ").Append(item.ExceptionType).Append(", Type: ").Append(item.Type).Append(", Error: ").Append(item.Error).Append(" - ").Append(item.ErrorString);
                        }
                        else
                        {
                            // The index is written as a comma list inside brackets, for example
                            // "42 [1,3] 2" for value 42, index 1 and 3, and type 2.
                            propertyValues.Append(item.Value).Append(" [")
                                .Append(((item.Index == null) ? "" : string.Join(",", item.Index))).Append("] ")
                                .Append(item.Type);
                        }
                        // A result is returned only if it is an authentication or timeout
                        // exception, has error 8002, or has no exception and a type other than
                        // TYPE_NOSUCI. Every other result shows up only in the log.
                        if (item.ExceptionType == (int)ExceptionTypeCommonEnum.AUTHENTICATION_EXCEPTION || item.ExceptionType == (int)ExceptionTypeCommonEnum.TIMEOUT_EXCEPTION || item.Error == 8002 || ((item.ExceptionType == (int)ExceptionTypeCommonEnum.NO_EXCEPTION) && (item.Type != (int)TypeCommonEnum.TYPE_NOSUCI)))
                        {
                            // Clears the index of returned results; the index stays visible in the
                            // log line built above.
                            item.Index = null;
                            resultsList.Add(item);
                        }

                        propertyValues.Append(Environment.NewLine);
                    }
                }
     
            }
            catch (Exception err)
            {
                // A failure here is only logged: results accepted before it are still returned,
                // and the caller gets no exception.
                log.Error("get_properties_all_protocols_support: " + err.Message, err);
            }

            // A TimeSpan this time, so Minutes, Seconds and Milliseconds are the parts of the
            // elapsed duration.
            TimeSpan end = new TimeSpan((System.DateTime.Now).Ticks - start.Ticks);
            var infoMsg = new StringBuilder();
            infoMsg.Append("get_properties_all_protocols_support: ")
                .Append(communicationInfo.IPAddress).Append(" ")
                .Append(communicationInfo.AdditionalParams.SerialNumber).Append(" ")
                .Append(communicationInfo.AdditionalParams.BaseModelName)
                .Append(" -- ").Append(end.Minutes).Append("min ")
                .Append(end.Seconds).Append("sec ")
                .Append(end.Milliseconds).Append("ms")
                .Append(Environment.NewLine)
                .Append(LogProtector.Protect(propertyValues.ToString()));
            
            log.Debug(infoMsg.ToString());
            
            return resultsList.ToArray();
        }

        /// <summary>
        /// Runs on a thread of the general pool for one request. It queues one work item per
        /// property on a private inner pool, waits for all of them, and returns the non-null
        /// results as a List&lt;Result&gt; in input order. On any failure it logs the error and
        /// returns what it has gathered so far.
        /// </summary>
        private Object ProcessPropertiesAsync(object hashPollingDataAll)
        {
            List<Result> values = new List<Result>();
            try
            {
                    // A new inner pool for each request: at most 15 threads, at least 8, with a 10
                    // s idle timeout. All of its work items share one controller, so that
                    // controller's GetProperty can run on several threads at the same time.
                    SmartThreadPool innerRequestsPool = new SmartThreadPool(10000 /*Idle timeout*/, MAX_WORKER_THREADS_IN_GROUP, 8);
                    List<IWorkItemResult> wiState = new List<IWorkItemResult>();
                    Hashtable pollingTaskData = (Hashtable)hashPollingDataAll;

                    IDeviceController controller = (IDeviceController)pollingTaskData["device-controller"];
                    Property[] properties = (Property[])pollingTaskData["properties"];

                    foreach (Property property in properties)
                    {
                        Hashtable prop = new Hashtable();
                        prop.Add("device-controller", controller);
                        prop.Add("property", property);

                        // Help to handle item group results in foreach below
                        wiState.Add(innerRequestsPool.QueueWorkItem(new WorkItemCallback(ProcessOnePropertyAsync), prop));
                    }

                    // Results are gathered only when WaitAll reports that every item finished;
                    // otherwise the returned list stays empty.
                    if (SmartThreadPool.WaitAll(wiState.ToArray()))
                    {
                        foreach (Amib.Threading.IWorkItemResult workItemResult in wiState)
                        {
                            Result resultItem = (Result)workItemResult.Result;
                            if (resultItem != null)
                            {
                                values.Add(resultItem);
                            }
                        }
                    }
                    // Stops this request's inner pool so its threads do not outlive the call. The
                    // pool is never reused.
                    innerRequestsPool.Shutdown();
            }
            catch (Exception err)
            {
                log.Error("ProcessPropertiesAsync: " + err.Message, err);
            }
            return values;
        }

        /// <summary>
        /// Reads one property on an inner pool thread. Every outcome, including a failure inside
        /// CopyResult, becomes a Result instead of an exception.
        /// </summary>
        private Object ProcessOnePropertyAsync(object hashPollingData)
        {
            Hashtable pollingTaskData = (Hashtable)hashPollingData;
            // Get the controller
            IDeviceController controller = (IDeviceController)pollingTaskData["device-controller"];
            // Help to check what poll item we are work on
            Property prop = (Property)pollingTaskData["property"];

            Result resultItem;
            try
            {
                RequestResult requestResult = (RequestResult)controller.GetProperty(prop.Id, prop.ConvertParametersToHashtable());
                resultItem = CopyResult(prop.Id, requestResult);
            }
            catch (DeviceControllerTimeoutException te)
            {
                // Timeouts become an exception result without being logged. Any other exception is
                // logged before it is converted.
                resultItem = CreateExceptionResult(prop.Id, te);
            }
            catch (Exception e)
            {
                log.Error("ProcessOnePropertyAsync: ", e);
                resultItem = CreateExceptionResult(prop.Id, e);
            }
            return resultItem;
        }

        /// <summary>
        /// Returns null when the controller returned no result entries.
        /// </summary>
        public Result set_property_all_protocols_support(CommunicationInfo communicationInfo, Property property)
        {
            var results = this.set_properties_all_protocols_support(communicationInfo, new Property[] { property });
            if (results.Length > 0)
            {
                return results[0];
            }

            return null;
        }

        /// <summary>
        /// Collects all values into one dictionary and sends them to the controller in a single
        /// SetProperties call. The controller's result list is then mapped to Results that carry
        /// only an id, a reason and an OK/FAIL code.
        /// </summary>
        public Result[] set_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties)
        {
            log.Debug("ServiceBase.DevicePropertyService.set_properties_all_protocols_support Called");

            log.Debug("ServiceBase.DevicePropertyService.set_properties_all_protocols_support: PropertiesCount = " + properties.Length);

            DateTime start = System.DateTime.Now;
            List<Result> resultsList = new List<Result>();

            try
            {
                AdaptorParams adaptorParams = ServiceBaseHelper.GetAdaptorParams(communicationInfo);

                var controller = DeviceController.GetController(communicationInfo.AdditionalParams.BaseModelName, adaptorParams);

                Dictionary<int, object> propertiesDictionary = new Dictionary<int, object>();

                foreach (Property prop in properties)
                {
                    log.Debug("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.prop.Id: " + prop.Id);

                    if (prop.Parameters == null)
                        log.Debug("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.prop.Parameters: Null");

                    // Parsing is inside the outer try: a value that fails to parse makes the outer
                    // catch give every input property an exception result.
                    object propValue = GetPropertyValue(prop.Value);

                    log.Debug("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.prop.Value: " + propValue);

                    // Keyed by property id, so when an id appears twice only the later value is
                    // sent.
                    propertiesDictionary[prop.Id] = propValue;
                }

                List<object> list = new List<object>();
                try
                {
                    // When SetProperties throws, the list stays empty and each property gets an
                    // exception result instead.
                    list = controller.SetProperties(propertiesDictionary);
                }
                catch (Exception e)
                {
                    log.Error("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.Exception.Message: " + e.Message);
                    log.Error("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.Exception.StackTrace: " + e.StackTrace);

                    foreach (int propertyId in propertiesDictionary.Keys)
                        resultsList.Add(CreateExceptionResult(propertyId, e));
                }

                // The controller decides the count and order of these entries; each one maps to
                // one Result.
                foreach (ResultEventArgs item in list)
                {
                    Result requestResult = new Result();
                    requestResult.PropertyId = item.ProperyID;
                    requestResult.ErrorString = item.Reason;
                    // The boolean outcome becomes the numeric OK or FAIL code. Value, Type and
                    // Index are left at their defaults.
                    requestResult.Error = item.Result ? (int)ResultEventArgsResult.OK : (int)ResultEventArgsResult.FAIL;

                    resultsList.Add(requestResult);
                }

            }
            catch (Exception e)
            {
                log.Error("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.Exception.Message: " + e.Message);
                log.Error("ServiceBase.DevicePropertyService.set_properties_all_protocols_support.Exception.StackTrace: " + e.StackTrace);

                // Results added before the failure stay in the list, and one exception result per
                // input property is appended after them.
                foreach (Property prop in properties)
                    resultsList.Add(CreateExceptionResult(prop.Id, e));
            }

            DateTime end = new DateTime((System.DateTime.Now).Ticks - start.Ticks);

            log.DebugFormat("ServiceBase.DevicePropertyService.set_properties_all_protocols_support: End. Work time: minutes: {0}, seconds {1}, miliseconds {2}",
                end.Minute, end.Second, end.Millisecond);

            return resultsList.ToArray();
        }

        /// <summary>
        /// Runs the device check first. A non-OK check returns at once with Results unset, while
        /// the finally block still logs the end. Any exception becomes GENERAL_ERROR with its
        /// message.
        /// </summary>
        public PropertyServiceResponse get_property_ex(CommunicationInfo communicationInfo, Property property)
        {
            log.Debug("ServiceBase.DevicePropertyService.get_property_ex Called");
            var response = new PropertyServiceResponse();

            try
            {
                log.Debug("ServiceBase.DevicePropertyService.get_property_ex MOID: " + communicationInfo.AdditionalParams.MOID);
                response.OperationResult = ServiceBaseHelper.CheckDevice(communicationInfo);
                if(response.OperationResult != OperationResultEnum.OK)
                {
                    return response;
                }
                log.Debug("ServiceBase.DevicePropertyService.get_property_ex: Device checking passed");

                // The single element can be null when the all-protocols read filtered this
                // property out.
                response.Results = new Result[] { this.get_property_all_protocols_support(communicationInfo, property) };
            }
            catch (Exception exception)
            {
                log.Error("ServiceBase.DevicePropertyService.get_property_ex: Exception: ", exception);
                response.OperationResult = OperationResultEnum.GENERAL_ERROR;
                response.ErrorDescription = exception.Message;
            }
            finally
            {
                log.Debug("ServiceBase.DevicePropertyService.get_property_ex End");
            }

            return response;
        }

        /// <summary>
        /// The same check-then-read flow as get_property_ex for a list of properties, without the
        /// debug trace.
        /// </summary>
        public PropertyServiceResponse get_properties_ex(CommunicationInfo communicationInfo, Property[] properties)
        {
            var response = new PropertyServiceResponse();

            try
            {
                response.OperationResult = ServiceBaseHelper.CheckDevice(communicationInfo);
                if (response.OperationResult != OperationResultEnum.OK)
                {
                    return response;
                }

                // The returned array holds only the accepted results, so it can have fewer entries
                // than properties.
                response.Results = this.get_properties_all_protocols_support(communicationInfo, properties);
            }
            catch (Exception exception)
            {
                log.Error("get_properties_ex: ", exception);
                response.OperationResult = OperationResultEnum.GENERAL_ERROR;
                response.ErrorDescription = exception.Message;
            }
            return response;
        }

        public PropertyServiceResponse set_property_ex(CommunicationInfo communicationInfo, Property property)
        {
            log.Debug("ServiceBase.DevicePropertyService.set_property_ex Called");
            var response = new PropertyServiceResponse();

            try
            {
                log.Debug("ServiceBase.DevicePropertyService.set_property_ex MOID: " + communicationInfo.AdditionalParams.MOID);
                response.OperationResult = ServiceBaseHelper.CheckDevice(communicationInfo);
                if (response.OperationResult != OperationResultEnum.OK)
                {
                    return response;
                }
                log.Debug("ServiceBase.DevicePropertyService.set_property_ex: Device checking passed");

                // The element can be null when the controller returned no result entries.
                response.Results = new Result[] { this.set_property_all_protocols_support(communicationInfo, property) };
            }
            catch (Exception exception)
            {
                log.Error("ServiceBase.DevicePropertyService.set_property_ex: Exception: ", exception);
                response.OperationResult = OperationResultEnum.GENERAL_ERROR;
                response.ErrorDescription = exception.Message;
            }
            finally
            {
                log.Debug("ServiceBase.DevicePropertyService.set_property_ex End");
            }

            return response;
        }

        /// <summary>
        /// Runs the device check, then the batched all-protocols write; a non-OK check returns with
        /// no results.
        /// </summary>
        public PropertyServiceResponse set_properties_ex(CommunicationInfo communicationInfo, Property[] properties)
        {
            log.Debug("ServiceBase.DevicePropertyService.set_properties_ex Called");
            var response = new PropertyServiceResponse();

            try
            {
                log.Debug("ServiceBase.DevicePropertyService.set_properties_ex MOID: " + communicationInfo.AdditionalParams.MOID);
                response.OperationResult = ServiceBaseHelper.CheckDevice(communicationInfo);
                if (response.OperationResult != OperationResultEnum.OK)
                {
                    return response;
                }
                log.Debug("ServiceBase.DevicePropertyService.set_properties_ex: Device checking passed");

                response.Results = this.set_properties_all_protocols_support(communicationInfo, properties);
            }
            catch (Exception exception)
            {
                log.Error("ServiceBase.DevicePropertyService.set_properties_ex: Exception: ", exception);
                response.OperationResult = OperationResultEnum.GENERAL_ERROR;
                response.ErrorDescription = exception.Message;
            }
            finally
            {
                log.Debug("ServiceBase.DevicePropertyService.set_properties_ex End");
            }

            return response;
        }

        /// <summary>
        /// Reports the outcome as UTF-8 text, not as an exception: "Success", or "Fail: " followed
        /// by the reason.
        /// </summary>
        public byte[] wake_up(CommunicationInfo communicationInfo)
        {
            if (communicationInfo == null)
            {
                log.Debug("ServiceBase: DevicePropertyService: WakeUp: ERROR: CommunicationInfo is NULL");
                return Encoding.UTF8.GetBytes("Fail: CommunicationInfo is NULL");
            }

            // These reads are outside the try, so an exception thrown here reaches the caller.
            string baseModelName = communicationInfo.AdditionalParams.BaseModelName;
            string moid = communicationInfo.AdditionalParams.MOID;

            log.Debug("ServiceBase: DevicePropertyService: WakeUp: " + moid + ", " + baseModelName);

            try
            {
                AdaptorParams parameters = ServiceBaseHelper.GetAdaptorParams(communicationInfo);
                var controller = DeviceController.GetController(baseModelName, parameters);

                controller.WakeUp();

                return Encoding.UTF8.GetBytes("Success");
            }
            catch (Exception ex)
            {
                log.Debug("ServiceBase: DevicePropertyService: WakeUp: " + moid + ", " + baseModelName + " ERROR: ", ex);

                // Concatenating the exception calls its ToString(), so the returned text includes
                // the exception type, message and stack trace.
                return Encoding.UTF8.GetBytes("Fail: " + ex);
            }
        }

        /// <summary>
        /// Turns a controller RequestResult into a Result. The error code comes from ErrorObject
        /// when one is present, and Value is the result rendered as a string, chosen by its type.
        /// </summary>
        private Result CopyResult(int prop, RequestResult requestResult)
        {
            Result result = new Result();

            result.PropertyId = prop;
            if (requestResult.ErrorObject != null)
            {
                ErrorObject errObj = (ErrorObject)requestResult.ErrorObject;
                result.Error = errObj.Code;
            }
            else
            {
                result.Error = requestResult.getError();
            }

            result.ErrorString = requestResult.ErrorString;
            result.Type = requestResult.Type;

            switch (requestResult.Type)
            {
                case (int)TypeCommonEnum.TYPE_NULL:
                    result.Value = null;
                    break;
                case (int)TypeCommonEnum.TYPE_INT:
                    result.Value = requestResult.IntegerValue.ToString();
                    break;
                case (int)TypeCommonEnum.TYPE_STR:
                    result.Value = requestResult.StringValue;
                    break;
                // List types are flattened into one string: items joined by "~", and items that
                // are themselves lists joined by ":". For example, [[1,2],3] becomes "1:2~3".
                // GetPropertyValue splits "~" the same way for writes.
                case (int)TypeCommonEnum.TYPE_INT_ARRAY:
                case (int)TypeCommonEnum.TYPE_STR_ARRAY:
                case (int)TypeCommonEnum.TYPE_HASTABLE:
                    {
                
                        // The cast needs VectorValue to be an ArrayList for these three types.
                        ArrayList arrayList = (ArrayList)requestResult.VectorValue;

                        StringBuilder stringBuilder = new StringBuilder();

                        for (int i = 0; i < arrayList.Count; i++)
                        {
                            if (arrayList[i] is ArrayList)
                            {
                                ArrayList itemList = (ArrayList)arrayList[i];
                                for (int k = 0; k < itemList.Count; k++)
                                {
                                    stringBuilder.Append(itemList[k]);
                                    if (k + 1 != itemList.Count) stringBuilder.Append(":");
                                }
                            }
                            else
                            {
                                stringBuilder.Append(arrayList[i]);
                            }

                            if (i + 1 != arrayList.Count) stringBuilder.Append("~");

                        }

                        result.Value = stringBuilder.ToString();
           
                    }
                    break;

                case (int)TypeCommonEnum.TYPE_NOSUCI:
                    // This one property and error pair is turned into a null-typed result. In the
                    // all-protocols read that lets it be returned, while other TYPE_NOSUCI results
                    // are dropped.
                    if (prop == 5311 && result.Error == 33751042)
                    {
                        result.Value = null;
                        result.Type = (int)TypeCommonEnum.TYPE_NULL;
                    }
                    else
                    {
                        result.Value = requestResult.StringValue;
                    }

                    break;
                case (int)TypeCommonEnum.TYPE_ERROR:
                    if (requestResult.StringValue != null)
                    {
                        result.Value = requestResult.StringValue;
                    }
                    else
                    {
                        // For PJL DEVICE STATUS ONLY!!!
                        if (prop == 60005)
                        {
                            // The entries are written as "key:value" pairs joined by "~", in the
                            // hashtable's own enumeration order.
                            Hashtable hashTableValue = (Hashtable)requestResult.getValue();
                            StringBuilder sb = new StringBuilder();
                            Boolean first = true;
                            foreach (DictionaryEntry item in hashTableValue)
                            {
                                if (!first) sb.Append("~");
                                if (first) first = false;
                                sb.Append(item.Key);
                                sb.Append(":");
                                sb.Append(item.Value);
                            }
                            result.Value = sb.ToString();
                        }
                    }
                    break;
                default:
                    break;
            }

            // Each index element is unboxed straight to int, so the list has to hold boxed int
            // values.
            if (requestResult.Index != null)
            {
                int[] index = new int[requestResult.Index.Count];
                for (int i = 0; i < requestResult.Index.Count; i++)
                {
                    index[i] = (int)requestResult.Index[i];
                }
                result.Index = index;
            }

            if (result.Value != null)
            {
                // NUL characters are removed from Value and ErrorString; ErrorString also has CRLF
                // turned into LF. CreateExceptionResult cleans its ErrorString the same way.
                result.Value = result.Value.Replace("\0", "");
            }
            if (result.ErrorString != null)
            {
                result.ErrorString = result.ErrorString.Replace("\0", "");
                result.ErrorString = result.ErrorString.Replace("\r\n", "\n");
            }

            return result;
        }

        /// <summary>
        /// Builds the result for a failed property: Type -2, no value and no index. The error text
        /// and category come from the exception.
        /// </summary>
        private Result CreateExceptionResult(int prop, Exception e)
        {
            Result result = new Result();

            result.PropertyId = prop;
            result.Type = -2;
            result.Value = null;
            result.Index = null;

            if (e is DeviceControllerException)
            {
                DeviceControllerException dex = (DeviceControllerException)e;
                // Device controller errors are reported as "address:operator:cause". Any other
                // exception uses its message.
                result.ErrorString = String.Format("{0}:{1}:{2}", dex.IpAddress, dex.OperatorName, dex.Cause);
            }
            else
            {
                result.ErrorString = e.Message;
            }

            if (result.ErrorString != null)
            {
                result.ErrorString = result.ErrorString.Replace("\0", "");
                result.ErrorString = result.ErrorString.Replace("\r\n", "\n");
            }

            // The first matching test wins, and the general DeviceControllerException test comes
            // after the three specific ones. Anything that is not a device controller exception is
            // COMMON_EXCEPTION.
            if (e is DeviceControllerAuthenticationException)
            {
                result.ExceptionType = (int)ExceptionTypeCommonEnum.AUTHENTICATION_EXCEPTION;
            }
            else if (e is DeviceControllerSystemErrorException)
            {
                result.ExceptionType = (int)ExceptionTypeCommonEnum.SYSTEM_ERROR_EXCEPTION;
            }
            else if (e is DeviceControllerTimeoutException)
            {
                result.ExceptionType = (int)ExceptionTypeCommonEnum.TIMEOUT_EXCEPTION;
            }
            else if (e is DeviceControllerException)
            {
                result.ExceptionType = (int)ExceptionTypeCommonEnum.DEVICE_ERROR_EXCEPTION;
            }
            else
            {
                result.ExceptionType = (int)ExceptionTypeCommonEnum.COMMON_EXCEPTION;
            }

            return result;
        }

        /// <summary>
        /// Parses the wire value by its type name, ignoring case, and falls back to the raw string
        /// for types it does not know. A null value or a null type name throws.
        /// </summary>
        private object GetPropertyValue(Parameter value)
        {
            if (value.Type.Equals("string", StringComparison.OrdinalIgnoreCase))
            {
                return value.Value;
            }
            else if (value.Type.Equals("string-array", StringComparison.OrdinalIgnoreCase))
            {
                char[] seps = new char[] { '~' };
                // Uses the "~" separator that CopyResult uses when it joins lists.
                return value.Value.Split(seps);
            }
            else if (value.Type.Equals("integer", StringComparison.OrdinalIgnoreCase))
            {
                // A malformed or out-of-range number throws, and the caller's try decides whether
                // that ends the call or only this property.
                return int.Parse(value.Value);
            }
            else if (value.Type.Equals("integer-array", StringComparison.OrdinalIgnoreCase))
            {
                char[] seps = new char[] { '~' };
                // For example, "1~2~3" gives {1, 2, 3}. An empty string splits into one empty
                // segment, so int.Parse throws.
                var segments = value.Value.Split(seps);

                int[] convertedValues = new int[segments.Length];

                for (int i = 0; i < segments.Length; ++i)
                {
                    convertedValues[i] = int.Parse(segments[i]);
                }

                return convertedValues;
            }
            else if (value.Type.Equals("long", StringComparison.OrdinalIgnoreCase))
            {
                return long.Parse(value.Value);
            }
            else if (value.Type.Equals("float", StringComparison.OrdinalIgnoreCase))
            {
                // float and double are parsed with the current culture's number format.
                return float.Parse(value.Value);
            }
            else if (value.Type.Equals("double", StringComparison.OrdinalIgnoreCase))
            {
                return double.Parse(value.Value);
            }

            return value.Value;
        }

        /// <summary>
        /// Reads processingThreadNumber from the first DevicePropertyService element of
        /// conf\DeviceServiceSettings.xml, next to the executing assembly. A missing file, a
        /// missing attribute or a parse error keeps 150.
        /// </summary>
        private static int GetProcessingThreadNumber()
        {
            int result = 150; //old default

            try
            {
                FileInfo executingAssemblyInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);

                // Read config file
                FileInfo file = new FileInfo(Path.Combine(executingAssemblyInfo.Directory.FullName, @"conf\DeviceServiceSettings.xml"));
                if (!file.Exists)
                {
                    log.Debug("GetProcessingThreadNumber: ERROR: Cannnot find DeviceServiceSettings.xml file. Using default values.");
                }
                else
                {
                    // Read data
                    System.Xml.XmlDocument dom = new System.Xml.XmlDocument();
                    // With no resolver, the XmlDocument fetches no external DTDs or entities while
                    // loading.
                    dom.XmlResolver = null;
                    dom.Load(file.FullName);

                    System.Xml.XmlNodeList xmlElements = dom.SelectNodes(@"/DeviceServiceSettings/DevicePropertyService");
                    foreach (System.Xml.XmlNode node in xmlElements)
                    {
                        result = Int32.Parse(node.Attributes["processingThreadNumber"].Value);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("GetProcessingThreadNumber: ", ex);
            }

            log.Debug("GetProcessingThreadNumber: " + result);
            return result;
        }

        /// <summary>
        /// Divides the overall thread budget by the group size to get the general pool's thread
        /// count.
        /// </summary>
        private static int GetGeneralThreadNumber(int threadNumber, int numberInGroup)
        {
            int result = MAX_WORKER_THREADS_IN_GROUP;
            try
            {
                // Integer division, at least one thread: 0 as numberInGroup would throw and fall
                // back to 15.
                result = Math.Max(1, threadNumber / numberInGroup);
            }
            catch (Exception ex)
            {
                log.Error("GetGeneralThreadNumber: ", ex);
            }
            log.Debug("GetGeneralThreadNumber: " + result);
            return result;
        }

    }
}
