using System;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves sleep time of current device.
    /// </summary>
    public class SleepTimerOp : BaseOperator
    {        
        /// <summary>
        /// Default constructor
        /// </summary>
        public SleepTimerOp()
        {
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // for machines with logic "10" powersaveTime OID is not supported.
            //it sends CK-060 response, so use other command and other parsing method this time
            if (_logicType == 10)
            {
                return "@PJL INFO VARIABLES";
            }
            // The last part of the query is a table identifier; the reply value is in minutes.
            return "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.5.1.1.23\"";            
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            // Some machines does not support oid. Use another way.
            if (_logicType == 10)
            {
                // For logic type 10, the value is parsed from the variables listing by the old
                // operator.
                OldSleepTimerOp op = new OldSleepTimerOp();
                string value = op.GetValue(response, index);
                int val;

                // If oldmethod will return empty wrong result - return "128".
                if (!Int32.TryParse(value, out val) || val < 0)
                {
                    // A value that is not numeric or is negative falls back to the constant "128".
                    return "128";
                }
                return value;
            }

            
            string[] responseItems = BaseOperator.SeparateResponses(response);
            if (responseItems.Length < 1)
            {
                throw new UnexpectedResponseException(CleanUpResponse(response));
            }

            int scope = 0;
            int i = 0;

            string oidValue = "";
            string type = "";

            SplitResponse(responseItems[0], ref i, ref scope, ref oidValue, ref type);

            int timerValue;
            // An empty or non-integer object value throws, with the cleaned reply included in the
            // message.
            if (string.IsNullOrEmpty(oidValue) || !int.TryParse(oidValue, out timerValue))
            {
                throw new UnexpectedResponseException(CleanUpResponse(responseItems[0]));
            }
            if (_logicType == 1)
            {
                // Logic type 1 reports in steps of five, so a raw 3 becomes 15.
                timerValue *= 5;
            }

            return timerValue.ToString();            
        }
	}
}
