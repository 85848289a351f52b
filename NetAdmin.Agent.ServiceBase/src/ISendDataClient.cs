namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// Interface ISendDataClient.
    /// </summary>
    public interface ISendDataClient
    {
        /// <summary>
        /// Method RunSendData.
        /// </summary>
        /// <param name="state">state.</param>
        void RunSendData(object state);        
    }
}
