namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves a counter for total monochrome pages count.
    /// </summary>
    public class MonochromePageCountOp : BaseCounterOp
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // Logic type 1 sends four object queries joined by the command separator, one reply
            // per query; any other logic type sends a single query.
            if (_logicType == 1)
            {
                 return "" +
                    "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.2.1.1.1.1\"" + BaseOperator.COMMANDS_SEPARATOR +
                    "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.2.1.1.2.1\"" + BaseOperator.COMMANDS_SEPARATOR +
                    "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.2.1.1.3.1\"" + BaseOperator.COMMANDS_SEPARATOR +
                    "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.2.1.1.4.1\"" ;

            }            
            return "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.2.2.1.1.3.1.1\"";
        }
    }
}
