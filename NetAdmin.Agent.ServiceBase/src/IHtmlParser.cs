namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// Interface IHtmlParser.
    /// </summary>
    public interface IHtmlParser
    {
        /// <summary>
        /// Gets or sets content length.
        /// </summary>    
        int ContentLength { get; set; }

        /// <summary>
        /// GetHeaderLength.
        /// </summary>    
        int GetHeaderLength();

        /// <summary>
        /// Method GetContentType.
        /// </summary>   
        string GetContentType();     
    }
}
