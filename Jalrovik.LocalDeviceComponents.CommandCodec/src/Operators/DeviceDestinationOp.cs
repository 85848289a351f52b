/*
 * Maps a device region code to a region name. GetCommand asks for one OID with KGETNEXTOBJ, and
 * GetValue looks up the value of the first reply item in the static indexToDestination table.
 */
using System.Collections.Generic;

using Jalrovik.LocalDeviceComponents.CommandCodec.Operators;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// For future release.
    /// </summary>
    class DeviceDestinationOp : BaseOperator
    {
        public override string GetCommand(string initResponse)
        {
            return "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.42.5.1.1.28\"";
        }

        public override string GetValue(string response, int index)
        {
            string[] responseSet =  BaseOperator.SeparateResponses(response);
            if (responseSet.Length < 1)
            {
                throw new UnexpectedResponseException(CleanUpResponse(response));
            }

            // Only oidValue is read after SplitResponse; i, scope and type just receive its other
            // outputs.
            int scope = -1;
            int i = -1;

            string oidValue = string.Empty;
            string type = string.Empty;
            SplitResponse(responseSet[0], ref i, ref scope, ref oidValue, ref type);

            string brandName = string.Empty;
            // A code that is not an integer throws. Unknown integer codes give "JALROVIK" rather
            // than a region name.
            if (!indexToDestination.TryGetValue(int.Parse(oidValue), out brandName))
            {
                brandName = "JALROVIK";
            }

            return brandName;
        }

        /// <summary>
        /// Static and built once, so every instance reads the same table of codes 1 through 6.
        /// </summary>
        private static Dictionary<int, string> indexToDestination = new Dictionary<int, string> 
        {
            {1, "Europe"},
            {2, "North America"},
            {3, "Asia"},
            {4, "Japan"},
            {5, "Australia"},
            {6, "China"}
        };
    }
}
