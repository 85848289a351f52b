/*
 * Reads and rewrites parts of a raw HTTP message held as text. A header value is found by
 * searching for the header name and then for the next line end after it. Static helpers work on
 * byte arrays by converting to and from ASCII: they rewrite the Host header value or inject
 * no-cache meta tags right after the first <head> tag. The search and rewrite members log and
 * swallow their exceptions, falling back to -1, an empty string or the unchanged input.
 */
namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.Text;
    using log4net;

    /// <summary>
    /// Summary description for HtmlParser.
    /// </summary>
    public class HtmlParser : IHtmlParser
    {
        internal static ILog log = LogManager.GetLogger("agent.log");

        #region ConstantStrings...

        /// <summary>
        /// Non cache tags.
        /// </summary>
        public const string nonCacheTags = "\r\n<meta http-equiv=\"Pragma\" content=\"no-cache\">\r\n<meta http-equiv=\"Cache-Control\" content=\"no-cache\">\r\n<meta http-equiv=\"Expires\" content=\"0\">";
        /// <summary>
        /// Header names include the colon; Content-Length is searched case-sensitively, while
        /// Content-Type and Host are searched case-insensitively.
        /// </summary>
        private const string contentLength = "Content-Length:";
        private const string contentType = "Content-Type:";
        private const string hostInfo = "Host:";
        /// <summary>
        /// Matches only a bare &lt;head&gt; tag (in any letter case); a head tag that has
        /// attributes is not found.
        /// </summary>
        private const string head = "<head>";

        #endregion

        /// <summary>
        /// The message text every instance member reads; the ContentLength setter rewrites it in
        /// place.
        /// </summary>
        private string packetData;

        /// <summary>
        /// Initialize new instance of the class
        /// </summary>
        /// <param name="packet">PacketData</param>
        public HtmlParser(string packet)
        {
            // Rejecting null here lets every later member search PacketData without its own null
            // check.
            if (packet == null)
            {
                throw new ArgumentNullException("The packet data can not be null");
            }
            PacketData = packet;
        }

        #region PropertiesSection...

        /// <summary>
        /// Get or seta conten lenght value
        /// </summary>
        public int ContentLength
        {
            get
            {
                // Example: for "Content-Length: 42\r\n", the text between the colon and '\n' is "
                // 42\r", which Trim turns into "42", so the getter returns 42.
                int index = PacketData.IndexOf(contentLength);
                if (index != -1)
                {
                    int endIndex = PacketData.IndexOf("\n", index + contentLength.Length);
                    if (endIndex != -1)
                    {
                        string cl = null;
                        try
                        {
                            cl = PacketData.Substring(index + contentLength.Length, endIndex - (index + contentLength.Length)).Trim();
                            return int.Parse(cl);
                        }
                        catch (FormatException fe)
                        {
                            log.Error("HtmlParser.GetContentLength(): " + cl, fe);
                        }
                        catch (Exception ex)
                        {
                            log.Error("HtmlParser.GetContentLength(): " + cl, ex);
                        }
                    }
                }
                // -1 means the header is missing, has no '\n' after it, or its value is not an
                // integer.
                return -1;
            }
            set
            {
                int index = PacketData.IndexOf(contentLength);
                if (index != -1)
                {
                    int endIndex = PacketData.IndexOf("\n", index + contentLength.Length);
                    if (endIndex != -1)
                    {
                        string cl = null;
                        try
                        {
                            // Takes the whole header line from the name up to '\n' and trims off
                            // '\r', e.g. "Content-Length: 42". Replace then swaps every identical
                            // occurrence in the packet for "Content-Length: " plus the new value,
                            // which keeps the original line ending.
                            cl = PacketData.Substring(index, endIndex - (index)).Trim();
                            PacketData = PacketData.Replace(cl, "Content-Length: " + value.ToString());
                        }
                        catch (ArgumentException ae)
                        {
                            log.ErrorFormat("HtmlParser.GetContentLength(): ", ae);
                        }
                        catch (Exception ex)
                        {
                            log.ErrorFormat("HtmlParser.GetContentLength(): ", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get the HTTP header lenght
        /// </summary>
        /// <returns></returns>
        public virtual int GetHeaderLength()
        {
            try
            {
                // Example: "GET / HTTP/1.1\r\nHost: a\r\n\r\nbody" splits into a header part "GET
                // / HTTP/1.1\r\nHost: a", which is 23 ASCII bytes; the blank-line separator is not
                // counted.
                string[] values = PacketData.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.None);
                if (values.Length > 0)
                {
                    // If there is no blank line, the single element is the whole packet, so its
                    // full length is returned.
                    return Encoding.ASCII.GetBytes(values[0]).Length;
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HtmlParser.GetHeaderLength(): ", ex);
            }
            // Split always returns at least one element, so -1 is reached only through an
            // exception.
            return -1;
        }

        /// <summary>
        /// Get content type
        /// </summary>
        /// <returns></returns>
        public virtual string GetContentType()
        {
            string type = string.Empty;
            try
            {
                int index = PacketData.IndexOf(contentType, StringComparison.InvariantCultureIgnoreCase);
                int endIndex = PacketData.IndexOf("\r\n", index + contentType.Length, StringComparison.InvariantCultureIgnoreCase);
                // The end search can start from a meaningless offset when the name is absent, so
                // both indexes are checked before the substring is taken.
                if (index != -1 && endIndex != -1)
                {
                    type = PacketData.Substring(index + contentType.Length, endIndex - (index + contentType.Length)).Trim();
                }
            }
            catch (ArgumentException ae)
            {
                log.ErrorFormat("HtmlParser.GetContentType(): ", ae);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HtmlParser.GetContentType(): ", ex);
            }
            return type;
        }

        /// <summary>
        /// Replace Host ip address
        /// </summary>
        /// <param name="packet">array bytes</param>
        /// <param name="ipAddress">IP address</param>
        /// <returns></returns>
        public static byte[] ReplaceHost(byte[] packet, string ipAddress)
        {
            try
            {
                // The whole packet goes through ASCII, so once a Host header is found, any
                // non-ASCII byte in the packet comes back as '?' in the rewritten array.
                string transValue = Encoding.ASCII.GetString(packet);
                int index = transValue.IndexOf(hostInfo, StringComparison.InvariantCultureIgnoreCase);
                int endIndex = transValue.IndexOf("\r\n", index + hostInfo.Length, StringComparison.InvariantCultureIgnoreCase);
                if (index != -1 && endIndex != -1)
                {
                    transValue = transValue.Remove(index + hostInfo.Length, endIndex - (index + hostInfo.Length));
                    transValue = transValue.Insert(index + hostInfo.Length, " " + ipAddress);
                    return Encoding.ASCII.GetBytes(transValue);
                }
            }
            catch (ArgumentException ae)
            {
                log.ErrorFormat("HtmlParser.ReplaceHost(): ", ae);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HtmlParser.ReplaceHost(): ", ex);
            }
            // Without a Host header that ends in "\r\n", the original array is returned untouched.
            return packet;
        }

        private static void LineBreak(string value, int startIndex)
        {
            if (value != null)
            {
                try
                {
                    value = value.Insert(startIndex, "\r\n");
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("HtmlParser.LineBreak(): ", ex);
                }
            }
        }

        public static int NonCacheTagsLength
        {
            get
            {
                // The number of bytes that InsertNonCacheTags adds when it finds a <head> tag,
                // which can be used to correct a Content-Length.
                return Encoding.ASCII.GetBytes(nonCacheTags).Length;
            }
        }

        /// <summary>
        /// Insert NonCacheTags into stream
        /// </summary>
        /// <param name="value">Stream value</param>
        /// <returns></returns>
        public static byte[] InsertNonCacheTags(byte[] value)
        {
            try
            {
                string stringValue = Encoding.ASCII.GetString(value);
                // Only the first <head> is used; the tags go directly after its closing '>'.
                int index = stringValue.IndexOf(head, StringComparison.InvariantCultureIgnoreCase);
                if (index != -1)
                {
                    stringValue = stringValue.Insert(index + head.Length, nonCacheTags);
                    return Encoding.ASCII.GetBytes(stringValue);
                }
            }
            catch (ArgumentException ae)
            {
                log.ErrorFormat("HtmlParser.InsetrNonCacheTags(): ", ae);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HtmlParser.InsetrNonCacheTags(): ", ex);
            }

            // With no <head> tag, the same array instance comes back unchanged.
            return value;
        }

        /// <summary>
        /// Inserts the non cache tags.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public static string InsertNonCacheTags(string value)
        {
            // Holds the original so that both the not-found path and the error path return it; a
            // null value fails inside the try and comes back as null.
            string retVal = value;
            try
            {
                int index = value.IndexOf(head, StringComparison.InvariantCultureIgnoreCase);
                if (index != -1)
                {
                    value = value.Insert(index + head.Length, nonCacheTags);
                    return value;
                }
            }
            catch (ArgumentException ae)
            {
                log.ErrorFormat("HtmlParser.InsetrNonCacheTags(): ", ae);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("HtmlParser.InsetrNonCacheTags(): ", ex);
            }

            return retVal;
        }

        public string PacketData
        {
            get
            {
                return packetData;
            }
            set
            {
                packetData = value;
            }
        }

        #endregion
    }
}
