/*
 * Sends the same data to many devices at once, over raw TCP or IPPS, and gathers the outcome in
 * one SessionResult. Both public operations go through SendData. It creates a client per device,
 * runs each on the thread pool with its own AutoResetEvent, waits for all the events and returns
 * the shared result. conParam carries the port for TCP and the URL path for IPPS.
 */
using System;
using System.ServiceModel;
using System.Threading;
using log4net;

namespace NetAdmin.Agent.ServiceBase
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class TCPSendDataService : ITCPSendDataService
    {
        #region Fields

        internal static ILog log = LogManager.GetLogger("agent.log");
        #endregion

        #region ITCPSendData Members

        #region TcpSendData
        /// <summary>
        /// TCP Sends the data.
        /// </summary>
        /// <param name="communicationsParams">
        /// The communications params.
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// 
        /// </returns>
        public SessionResult TCPSendData(CommunicationInfo[] communicationsParams, int port, byte[] data)
        {
            // The port is boxed into conParam and unboxed as Int32 in SendData.
            return SendData(ProtocolEnum.Tcp,communicationsParams, port, data);
        }
        #endregion

        #region SendData
        private SessionResult
        SendData(
        ProtocolEnum protocol,
        CommunicationInfo[] communicationsParams,
        object conParam,
        byte[] data)
        {


            // Every client gets the same SessionResult, so per-device results and the session
            // status are written into one object from pool threads.
            lock (this)
            {
                SessionResult result = new SessionResult();
                
                AutoResetEvent[] eventsArray = new AutoResetEvent[communicationsParams.Length];
                ISendDataClient client = null;
                for (int index = 0; index < eventsArray.Length; index++)
                {
                    string address = null;
                    try
                    {
                        address = communicationsParams[index].IPAddress;
                        log.Debug(string.Format("TCP sed data to {0} called.", address));
                        // conParam is cast to the type the chosen protocol needs. A wrong type
                        // throws here and is recorded as a failure for that device only.
                        if (protocol == ProtocolEnum.Ipps)
                        {
                            client = new IppsSendDataClient(communicationsParams[index], (string)conParam, data, result);
                        }
                        else
                        {
                            client = new TCPSendDataClient(communicationsParams[index], (Int32)conParam, data, result);
                        }
                        eventsArray[index] = new AutoResetEvent(false);
                        // The event is passed as the work item's state. WaitAll below returns only
                        // once every event is signaled, so each client must signal the event it is
                        // given.
                        ThreadPool.QueueUserWorkItem(
                          new WaitCallback(client.RunSendData), eventsArray[index]);
                    }
                    catch (Exception ex)
                    {
                        log.Error("TCPSendDataService.SendData:The following exception was occured: ", ex);
                        // A device without an address is answered for under an empty one.
                        result.ChangeDeviceResult(address ?? string.Empty, "Unexpected response");
                        result.SessionStatus = StatusEnum.Error;
                        // No work item runs for this device, so there is nothing to wait for.
                        eventsArray[index] = new AutoResetEvent(true);
                    }
                }
                // The events are closed only after the wait has seen every one of them signaled.
                WaitAll(eventsArray);
                foreach (AutoResetEvent finished in eventsArray)
                {
                    finished.Close();
                }
                return result;
            }
        }
        #endregion
        #region IppsSendData
        public SessionResult
            IppsSendData(
            CommunicationInfo[] communicationsParams,
            string url,
            byte[] data)
        {
            return SendData(ProtocolEnum.Ipps,communicationsParams, url, data);
        }
        #endregion
        #region WaitAll
        private void WaitAll(WaitHandle[] waitHandles)
        {
            //If current thread running as single-threaded apartment (STA), or there are more handles
            //than WaitAll takes, then wait for each handle
            if (Thread.CurrentThread.GetApartmentState() == System.Threading.ApartmentState.STA || waitHandles.Length > 64)
            {
                foreach (var handle in waitHandles)
                {
                    // Waiting on each handle in turn still waits for all of them, whatever order
                    // they finish in. With 100 devices, for example, this path is taken instead of
                    // WaitHandle.WaitAll.
                    WaitHandle.WaitAny(new[] { handle });
                }
            }
            else
            {
                // Otherwise use WaitAll method
                WaitHandle.WaitAll(waitHandles);
            }
        }
        #endregion
        #endregion
    }
}
