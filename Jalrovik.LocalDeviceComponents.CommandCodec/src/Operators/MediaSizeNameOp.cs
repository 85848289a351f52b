/*
 * Reads media size names from an OID walk. Index 0 returns every reply item joined with ';'. Index
 * k returns item k with its quotes removed and decoded by ParseHexStringToNormal.
 */
using System;

using Jalrovik.LocalDeviceComponents.CommandCodec.Operators;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    public class MediaSizeNameOp : BaseOperator
    {
        public override string GetCommand(string initResponse)
        {
            return "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.42.2.1.1.1.2\"";
        }

        public override string GetValue(string response, int index)
        {
            string value = String.Empty;

            string[] responseSet = BaseOperator.SeparateResponses(response);

            int pageAmount = -1;
            int scope = -1;

            string oidValue = String.Empty;
            string type = String.Empty;

            // The index is 1-based over the reply items, so a reply of 3 items accepts 0 to 3.
            if (index > responseSet.Length)
            {
                throw new CommandCodecException(String.Format("Index {0} not supported.", index));
            }
            else if (index == 0)
            {
                for (int counter = 1; counter <= responseSet.Length; counter++)
                {
                    // Each part goes through the single-index branch, so parts arrive already
                    // decoded. An empty part returns that empty string in place of a partial list.
                    string intermediateValue = GetValue(response, counter);
                    if (String.IsNullOrEmpty(intermediateValue))
                    {
                        return intermediateValue;
                    }

                    value += intermediateValue;
                    if (counter != responseSet.Length)
                    {
                        value += ";";
                    }
                }

                ClearError();
                return value;
            }
            else
            {
                SplitResponse(responseSet[index - 1], ref scope, ref pageAmount, ref oidValue, ref type);
                value = oidValue.Replace("\"", "");
            }
            ClearError();

            return BaseOperator.ParseHexStringToNormal(value);
        }
    }
}
