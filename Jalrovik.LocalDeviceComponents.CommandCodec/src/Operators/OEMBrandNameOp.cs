using System;
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves OEM brand name of current device.
    /// </summary>
    internal class OEMBrandNameOp : BaseOperator
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // Logic type 1 reads the model name from the ID reply and maps it to a brand; other
            // logic types query a numeric object.
            if (_logicType == 1)
            {
                return "@PJL INFO ID";
            }
            return "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.42.5.1.1.29\"";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            if (_logicType == 1)
            {
                string brandName = "JALROVIK";
                string[] lines = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    if (line.StartsWith("\""))
                    {
                        // The first line beginning with a quote holds the model; its first and
                        // last characters are dropped.
                        string modelName = line.Substring(1, line.Length - 2);
                        if (!BrandNameOp.ModelNameToBrandMap.TryGetValue(modelName, out brandName))
                        {
                            // TryGetValue sets brandName to null on a miss, so the default has to
                            // be assigned again.
                            brandName = "JALROVIK";
                        }
                        break;
                    }
                }

                return brandName;
            }

            string[] responseSet = BaseOperator.SeparateResponses(response);
            if (responseSet.Length < 1)
            {
                throw new UnexpectedResponseException(CleanUpResponse(response));
            }

            int scope = -1;
            int i = -1;

            string oidValue = string.Empty;
            string type = string.Empty;
            SplitResponse(responseSet[0], ref i, ref scope, ref oidValue, ref type);

            string oemBrandName = string.Empty;
            // A value that is not an integer throws; unlisted codes default to "JALROVIK".
            if (!indexToBrandName.TryGetValue(int.Parse(oidValue), out oemBrandName))
            {
                oemBrandName = "JALROVIK";
            }

            return oemBrandName;
        }

        /// <summary>
        /// Several codes map to the same brand, so this table cannot be used to look up a code from
        /// a brand.
        /// </summary>
        private static Dictionary<int, string> indexToBrandName = new Dictionary<int, string>
        {
            {1, "JALROVIK"},
            {16, "JALROVIK"},
            {17, "JALROVIK"},
            {18, "CALSANIA & TA"},
            {19, "TA"},
            {20, "Midetia"},
            {21, "Aurora"},
            {22, "Evvivik"},
            {23, "Ikon"}
        };
    }
}
