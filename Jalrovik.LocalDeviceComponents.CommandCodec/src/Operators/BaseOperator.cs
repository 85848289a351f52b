using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class of all operators: an operator builds the PJL command for one device value and
    /// decodes that value from the device's reply.
    /// </summary>
    /// <remarks>
    /// Replies are PJL answers: each starts with the echoed command line ("@PJL ...") and may end
    /// with a form feed. INFO answers hold "KEY=VALUE [n TYPE]" lines and tables (a marker line
    /// followed by indented rows); KGETOBJ / KGETNEXTOBJ answers hold object lines, one per row:
    /// "&quot;#oid&quot; index scope value".
    /// </remarks>
    public abstract class BaseOperator
    {
        /// <summary>
        /// Joins several commands sent together; the device answers each in turn.
        /// </summary>
        public const string COMMANDS_SEPARATOR = "\r\n";

        protected static readonly ILog Log = LogManager.GetLogger("agent.log");

        private static readonly Regex columnPattern = new Regex("\"([^\"]*)\"|(\\S+)");

        /// <summary>
        /// The model's logic type for this value; operators choose command and parsing by it.
        /// </summary>
        protected int _logicType;

        public int LogicType
        {
            get { return _logicType; }
            set { _logicType = value; }
        }

        /// <summary>
        /// Why the last decoding fell back to a default, or null.
        /// </summary>
        public string Error { get; protected set; }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public abstract string GetCommand(string initResponse);

        /// <summary>
        /// Decodes the value from the device's reply.
        /// </summary>
        /// <param name="response">The reply to the command.</param>
        /// <param name="index">1-based item of a multi-valued reply; 0 for all of them.</param>
        public abstract string GetValue(string response, int index);

        protected void ClearError()
        {
            Error = null;
        }

        /// <summary>
        /// Splits a reply to several commands into one reply each: a new one starts at every echoed
        /// "@PJL" line or after a form feed. A reply that walks a table (several object lines)
        /// gives one item per row.
        /// </summary>
        public static string[] SeparateResponses(string response)
        {
            List<string> responses = new List<string>();
            StringBuilder current = new StringBuilder();
            foreach (string line in response.Replace("\f", "\n\f\n").Split('\n'))
            {
                if (line == "\f" || line.StartsWith("@PJL"))
                {
                    AddResponse(responses, current);
                }
                if (line != "\f")
                {
                    current.Append(line).Append('\n');
                }
            }
            AddResponse(responses, current);
            return responses.ToArray();
        }

        private static void AddResponse(List<string> responses, StringBuilder current)
        {
            string response = current.ToString();
            current.Length = 0;
            List<string> rows = new List<string>();
            foreach (string line in response.Split('\n'))
            {
                if (line.TrimStart().StartsWith("\"#"))
                {
                    rows.Add(line + "\n");
                }
            }
            if (rows.Count > 1)
            {
                responses.AddRange(rows);
            }
            else if (response.Trim().Length > 0)
            {
                responses.Add(response);
            }
        }

        /// <summary>
        /// Reads the object line of one KGETOBJ / KGETNEXTOBJ reply: type gets the quoted object
        /// id, the two numbers go to first and second, oidValue gets the rest of the line.
        /// </summary>
        protected void SplitResponse(string response, ref int first, ref int second, ref string oidValue, ref string type)
        {
            foreach (string rawLine in response.Split('\n'))
            {
                string line = rawLine.Trim();
                if (!line.StartsWith("\"#"))
                {
                    continue;
                }
                string[] parts = line.Split(new char[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4 || !int.TryParse(parts[1], out first) || !int.TryParse(parts[2], out second))
                {
                    throw new UnexpectedResponseException(CleanUpResponse(response));
                }
                type = parts[0];
                oidValue = parts[3];
                return;
            }
            throw new UnexpectedResponseException(CleanUpResponse(response));
        }

        /// <summary>
        /// The "KEY=VALUE" lines of an INFO reply, keys and values trimmed; the first of a key wins.
        /// </summary>
        protected Dictionary<string, string> GetResponseMap(string response)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            foreach (string line in response.Split('\n'))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && !line.StartsWith("@PJL"))
                {
                    string key = line.Substring(0, separator).Trim();
                    if (!map.ContainsKey(key))
                    {
                        map[key] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// The rows of the table that follows the marker line: each indented line is a row, split
        /// into columns at white space, a quoted text counting as one column. No marker, no rows.
        /// </summary>
        protected List<string[]> ParseTable(string response, string startMarker)
        {
            List<string[]> rows = new List<string[]>();
            bool inTable = false;
            foreach (string rawLine in response.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r', '\f');
                if (!inTable)
                {
                    inTable = line.StartsWith(startMarker);
                    continue;
                }
                if (line.Length == 0 || !char.IsWhiteSpace(line[0]))
                {
                    break;
                }
                List<string> columns = new List<string>();
                foreach (Match column in columnPattern.Matches(line))
                {
                    columns.Add(column.Groups[1].Success ? column.Groups[1].Value : column.Groups[2].Value);
                }
                rows.Add(columns.ToArray());
            }
            return rows;
        }

        /// <summary>
        /// The reply on one line, without control characters, for messages.
        /// </summary>
        protected static string CleanUpResponse(string response)
        {
            return Regex.Replace(response ?? string.Empty, @"[\x00-\x1F]+", " ").Trim();
        }

        /// <summary>
        /// Decodes a text sent as hexadecimal byte pairs ("413420" is "A4 "); trailing NULs are
        /// dropped. Anything that is not such a text is returned as it is.
        /// </summary>
        public static string ParseHexStringToNormal(string value)
        {
            if (value.Length % 2 != 0 || !Regex.IsMatch(value, "^[0-9A-Fa-f]*$"))
            {
                return value;
            }
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < value.Length; i += 2)
            {
                text.Append((char)Convert.ToByte(value.Substring(i, 2), 16));
            }
            return text.ToString().TrimEnd('\0');
        }

        public static string ToFirstUpperRestLower(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Substring(0, 1).ToUpper() + value.Substring(1).ToLower();
        }
    }
}
