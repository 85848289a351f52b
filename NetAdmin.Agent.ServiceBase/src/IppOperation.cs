namespace NetAdmin.Agent.ServiceBase
{
    using System;

    /// <summary>
    /// Enum type IppOperation.
    /// </summary>
    public enum IppOperation : int
    {
        /// <summary>
        /// IppOperation GetPrinterAttributes.
        /// </summary>
        GetPrinterAttributes = 0x000B,

        /// <summary>
        /// IppOperation PrintJob.
        /// </summary>
        PrintJob = 0x0002
    }    
}
