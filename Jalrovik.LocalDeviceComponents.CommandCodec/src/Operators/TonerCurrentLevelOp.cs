/*
 * Reports toner and waste toner levels from the key/value map that GetResponseMap builds from an
 * INFO KCONFIG reply. A model counts as color when any cyan, magenta or yellow level or coverage
 * key is present. Color models expose positions 1 to 5 as cyan, magenta, yellow, black and waste;
 * monochrome models expose 1 and 2 as black and waste. Index 0 gathers all positions of the
 * detected kind by calling GetValue once per position. ParseTonerValue then turns each raw entry,
 * a percentage or a status word, into display text.
 */
using System;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves curren level of toner of current device.
    /// </summary>
    public class TonerCurrentLevelOp : BaseOperator
    {
        /// <summary>
        /// Keys looked up in the response map. The three color level keys also take part in the
        /// color test.
        /// </summary>
        private const string BLACK_TONER_LEVEL_MARKER = "BLACK TONER LEVEL";
        private const string CYAN_TONER_LEVEL_MARKER = "CYAN TONER LEVEL";
        private const string MAGENTA_TONER_LEVEL_MARKER = "MAGENTA TONER LEVEL";
        private const string YELLOW_TONER_LEVEL_MARKER = "YELLOW TONER LEVEL";
        private const string WASTE_TONER_LEVEL_MARKER = "WASTE TONER LEVEL";

        /// <summary>
        /// Coverage keys are never read for a value; their presence alone marks a model as color.
        /// </summary>
        private const string CYAN_COVERAGE = "CYAN COVERAGE";
        private const string MAGENTA_COVERAGE = "MAGENTA COVERAGE";
        private const string YELLOW_COVERAGE = "YELLOW COVERAGE";

        /// <summary>
        /// Status words that ParseTonerValue accepts. UNKNOWN also stands in for a missing cyan,
        /// magenta, yellow or black entry, so that gap shows as "Unknown" instead of failing.
        /// </summary>
        private const string TONER_LOW = "TONERLOW";
        private const string NOT_EMPTY = "NOTEMPTY";
        private const string UNKNOWN = "UNKNOWN";
        private const string EMPTY = "EMPTY";
        private const string NOT_FULL = "NOTFULL";
        private const string FULL = "FULL";
        private const string NEARFULL = "NEARFULL";

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO KCONFIG";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">1. - Cyan (color/monochrome), 2. - Magenta(color)/Waste Toner(monochrome), 
        /// 3. - Yellow(color), 4. - Black(color).
        /// If index = 0, then retrieves value for all positions at once.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            string value = String.Empty;
            System.Collections.Generic.Dictionary<string, string> responseMap = GetResponseMap(response);

            // A reply carrying only black and waste keys falls to the monochrome branch, where
            // index 3 or higher is rejected.
            bool isColor = responseMap.ContainsKey(YELLOW_TONER_LEVEL_MARKER) ||
                           responseMap.ContainsKey(MAGENTA_TONER_LEVEL_MARKER) ||
                           responseMap.ContainsKey(CYAN_TONER_LEVEL_MARKER) ||
                           responseMap.ContainsKey(YELLOW_COVERAGE) ||
                           responseMap.ContainsKey(MAGENTA_COVERAGE) ||
                           responseMap.ContainsKey(CYAN_COVERAGE);
            
            if (isColor)
            {
                int i;
                switch (index)
                {
                    case 0:
                        // Loops over positions 1 to 5 and joins them with ';', for example
                        // "80;75;60;90;Not full". An empty part returns that empty string in place
                        // of a partial list.
                        for (i = 1; i < 6; i++)
                        {                            
                            string intermediateValue = GetValue(response, i);
                            
                            if (String.IsNullOrEmpty(intermediateValue))
                            {
                                return intermediateValue;
                            }
                            value += intermediateValue;

                            if (i != 5)
                            {
                                value += ";";
                            }
                        }
                        ClearError();
                        return value;

                    case 1:
                        value = responseMap.ContainsKey(CYAN_TONER_LEVEL_MARKER) ? responseMap[CYAN_TONER_LEVEL_MARKER] : UNKNOWN;
                        break;
                    case 2:
                        value = responseMap.ContainsKey(MAGENTA_TONER_LEVEL_MARKER) ? responseMap[MAGENTA_TONER_LEVEL_MARKER] : UNKNOWN;
                        break;
                    case 3:
                        value = responseMap.ContainsKey(YELLOW_TONER_LEVEL_MARKER) ? responseMap[YELLOW_TONER_LEVEL_MARKER] : UNKNOWN;
                        break;
                    case 4:
                        value = responseMap.ContainsKey(BLACK_TONER_LEVEL_MARKER) ? responseMap[BLACK_TONER_LEVEL_MARKER] : UNKNOWN;
                        break;
                    case 5:
                        value = responseMap.ContainsKey(WASTE_TONER_LEVEL_MARKER) ? responseMap[WASTE_TONER_LEVEL_MARKER] : String.Empty;
                        break;
                    default:
                        // Color models accept index 0 to 5.
                        throw new CommandCodecException(String.Format("Index {0} not supported by color models.", index));
                }
            }
            else
            {
                int i;
                switch (index)
                {
                    case 0:
                        // The same gathering for monochrome over positions 1 and 2, giving for
                        // example "40;Not full".
                        for (i = 1; i < 3; i++)
                        {         
                            string intermediateValue = GetValue(response, i);
                            
                            if (String.IsNullOrEmpty(intermediateValue))
                            {
                                return intermediateValue;
                            }
                            value += intermediateValue;

                            if (i != 2)
                            {
                                value += ";";
                            }
                        }
                        ClearError();                        
                        return value;

                    case 1:
                        value = responseMap.ContainsKey(BLACK_TONER_LEVEL_MARKER) ? responseMap[BLACK_TONER_LEVEL_MARKER] : UNKNOWN;
                        break;
                    case 2:
                        value = responseMap.ContainsKey(WASTE_TONER_LEVEL_MARKER) ? responseMap[WASTE_TONER_LEVEL_MARKER] : String.Empty;
                        break;
                    default:
                        // Monochrome models accept index 0 to 2.
                        throw new CommandCodecException(string.Format("Index {0} isn't supported by monochrome models.", index));
                }     
            }

            // Only single positions reach this line; index 0 has already returned above with parts
            // that were parsed one by one.
            return ParseTonerValue(value);
        }

        private string ParseTonerValue(string value)
        {
            string resultValue = String.Empty;
            // Any value containing '%' keeps only the text before its first '%', so "75%" gives
            // "75".
            int index = value.IndexOf("%");
            if (index < 0)
            {
                // Without '%', the value must exactly match one of the upper-case status words.
                // "TONERLOW" gives "Toner low", and an unrecognised word throws
                // CommandCodecException.
                if (value == TONER_LOW)
                {
                    resultValue = "Toner low";
                }
                else if (value == NOT_EMPTY)
                {
                    resultValue = "Not empty";
                }
                else if (value == UNKNOWN)
                {
                    resultValue = "Unknown";
                }
                else if (value == EMPTY)
                {
                    resultValue = "Empty";
                }
                else if (value == NOT_FULL)
                {
                    resultValue = "Not full";
                }
                else if (value == FULL)
                {
                    resultValue = "Full";
                }
                else if (value == NEARFULL)
                {
                    resultValue = "Near full";
                }
                else
                {
                    throw new CommandCodecException(string.Format("Returned value \"{0}\" cannot be parced.", value));
                }
            }
            else
            {
                resultValue = value.Substring(0, index);
            }

            ClearError();
            return resultValue;
        }
    }
}
