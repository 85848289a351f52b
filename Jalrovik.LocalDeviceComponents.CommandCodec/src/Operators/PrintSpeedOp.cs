using System;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves a print speed of current device.
    /// </summary>
    public class PrintSpeedOp : BaseOperator
    {
        /// <summary>
        /// Unit codes read from the first reply. Only these three are accepted; any other code
        /// throws.
        /// </summary>
        private const int UNIT_TENTHOUSAND_OF_INCHES = 3;
        private const int UNIT_IMPRESSIONS = 7;
        private const int UNIT_SHEETS = 8;

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL KGETOBJ OBJ=\"#1.3.6.1.2.1.43.13.4.1.2.1.1\"" + BaseOperator.COMMANDS_SEPARATOR +
                   "@PJL KGETOBJ OBJ=\"#1.3.6.1.2.1.43.13.4.1.4.1.1\"";   
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            string value = string.Empty;

            string[] responseItems = BaseOperator.SeparateResponses(response);

            int scope = -1;
            int i = -1;

            string oidValue = string.Empty;
            string type = string.Empty;

            // The first reply carries the unit code, and the second, parsed at line 259, carries
            // the speed. The command order must keep them in that order.
            SplitResponse(responseItems[0], ref i, ref scope, ref oidValue, ref type);
            int unit = UNIT_IMPRESSIONS;
            try
            {
                unit = int.Parse(oidValue);
            }
            catch (Exception e)
            {
                Log.Debug("Cannot parse unit value", e);
                // A unit that cannot be parsed falls back to impressions, so the speed is still
                // divided by 60.
                unit = UNIT_IMPRESSIONS;   //use default value (aka "impressions")
            }

            switch (unit)
            {
                case UNIT_TENTHOUSAND_OF_INCHES:
                case UNIT_SHEETS:
                case UNIT_IMPRESSIONS:
                        break;
                default:
                    throw new CommandCodecException("Unexpected response from device.");
            }

            SplitResponse(responseItems[1], ref i, ref scope, ref oidValue, ref type);
            // A speed reply that is not an integer throws here; this parse is not guarded the way
            // the unit parse is.
            int printerInterfaceSpeed = int.Parse(oidValue);
			
            if (unit == UNIT_TENTHOUSAND_OF_INCHES)
            {
                // Integer division by 7,500,000 truncates toward zero. For example, 15,000,000
                // gives 2, and anything below 7,500,000 gives 0.
                printerInterfaceSpeed = printerInterfaceSpeed / (10000 * 3 * 5 * 50);
            }
            else
            {
                // Impressions and sheets are both divided by 60 with truncation. For example, 3600
                // gives 60, and 59 gives 0.
                printerInterfaceSpeed = printerInterfaceSpeed / 60;
            }

            value = printerInterfaceSpeed.ToString();
			
            ClearError();
			
            return value;
        }
    }
}
