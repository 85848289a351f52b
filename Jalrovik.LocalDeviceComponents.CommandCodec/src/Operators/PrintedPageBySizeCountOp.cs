using System;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves a count of printed pages by paper size of current device.
    /// </summary>
    public class PrintedPageBySizeCountOp : BaseOperator
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.42.2.1.1.1.6\"";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">For this oparation is optionsl. If 0 the method returns printed page  counts 
        /// summurized over all media types.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            string value = String.Empty;

            string[] responseSet = BaseOperator.SeparateResponses(response);

            int pageAmount = -1;
            int scope = -1;

            string oidValue = String.Empty;
            string type = String.Empty;

            // The index is 1-based. 0 means all replies joined with ';'. An index equal to the
            // count is allowed, and a larger one throws.
            if (index > responseSet.Length)
            {
                throw new CommandCodecException(String.Format("Index {0} not supported.", index));
            }
            else if (index == 0)
            {
                // Recursing with index 1 to N gives, for three replies, "a;b;c".
                for (int counter = 1; counter <= responseSet.Length; counter++)
                {
                    string intermediateValue = GetValue(response, counter);
                    if (String.IsNullOrEmpty(intermediateValue))
                    {
                        // One empty element makes the whole result empty, not a partial list.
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
                // Scope and page amount are passed in swapped order compared with other operators;
                // only oidValue and type are used afterwards.
                SplitResponse(responseSet[index - 1], ref scope, ref pageAmount, ref oidValue, ref type);
                value = oidValue;
            }
            ClearError();

            return value;
        }
    }
}
