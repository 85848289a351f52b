/*
 * Reports "Yes" or "No" for a hard disk, choosing both the command and the parsing by the
 * inherited _logicType. For logic 1, two OID walks are sent in one command string and their
 * replies are matched against each other. For other logic types, the option status text is
 * searched for "HARDDISK". The index argument is never read.
 */
using System;
using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
	/// <summary>
	/// Retrieves availability of Hard Disk.
	/// </summary>
	public class HardDiskOp : BaseOperator
	{
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
		public override string GetCommand(string initResponse)
        {
            if (_logicType == 1)
            {
                return "" +
                    "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.20.1.1.2\"" + BaseOperator.COMMANDS_SEPARATOR +
                    "@PJL KGETNEXTOBJ OBJ=\"#1.3.6.1.4.1.1347.43.20.1.1.3\""
                    ;
            }

			return "@PJL INFO KOPTIONSTATUS";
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
                string[] responseItems = BaseOperator.SeparateResponses(response);

                int scope = -1;
                int i = -1;

                string oidValue = string.Empty;
                string type = string.Empty;

                List<string> names = new List<string>();
                List<string> services = new List<string>();

                for (int counter = 0; counter < responseItems.Length; counter++)
                {
                    // The same ref variables are reused for every item, so each iteration
                    // overwrites the previous item's type and value.
                    SplitResponse(responseItems[counter], ref i, ref scope, ref oidValue, ref type);
                    // names - "#1.3.6.1.4.1.1347.43.20.1.1.2"
                    // services - "#1.3.6.1.4.1.1347.43.20.1.1.3"
                    if (type.StartsWith("\"#1.3.6.1.4.1.1347.43.20.1.1.2") && (oidValue == "5" || oidValue == "7" || oidValue == "8"))
                    {
                        names.Add(type.Substring("\"#1.3.6.1.4.1.1347.43.20.1.1.2".Length));                            
                    }
                    else if (type.StartsWith("\"#1.3.6.1.4.1.1347.43.20.1.1.3") && oidValue == "4")
                    {
                        services.Add(type.Substring("\"#1.3.6.1.4.1.1347.43.20.1.1.3".Length));
                    }
                }

                // Any key present in both lists gives "Yes". For example, a name entry ending ".3"
                // with value 7 matches a service entry ending ".3" with value 4.
                for (int counter = 0; counter < names.Count; counter++)
                {
                    for (int j = 0; j < services.Count; j++)                        
                    {
                        if (names[counter] == services[j])
                        {
                            return "Yes";
                        }                        
                    }                    
                    
                }

            }
            else
                if (response.Contains("HARDDISK"))
                {
                    return "Yes";
                }

            return "No";
		}
    }
}
