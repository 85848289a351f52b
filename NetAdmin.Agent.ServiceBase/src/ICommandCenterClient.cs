namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// ICommandCenterClient interface.
    /// </summary>
    public interface ICommandCenterClient
    {
        /// <summary>
        /// StartSendReceive.
        /// </summary>
        byte[] StartSendReceive();
    }
}
