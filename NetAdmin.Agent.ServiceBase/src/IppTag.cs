namespace NetAdmin.Agent.ServiceBase
{
    using System;
    
    /// <summary>
    /// Enum type IppTag.
    /// </summary>
    /// <remarks>
    /// http://www.pwg.org/ipp/ippguide.html.
    /// </remarks>
    public enum IppTag : int
    {    
        /// <summary>   
        /// IppTag attribute "attributes-charset".     
        /// </summary>
        CharacterSet = 0x47,

        /// <summary>     
        /// IppTag attribute "printer-uri", "printer-more-info".     
        /// </summary>
        uri = 0x45,

        /// <summary>     
        /// IppTag attribute "job-name", "document-name".     
        /// </summary>
        NameWithoutLanguage = 0x42,

        /// <summary>     
        /// IppTag attribute "job-hold-until".     
        /// </summary>
        Keyword = 0x44,

        /// <summary>     
        /// IppTag attribute "attributes-natural-language".     
        /// </summary>
        NaturalLanguage = 0x48,
    } 
}
