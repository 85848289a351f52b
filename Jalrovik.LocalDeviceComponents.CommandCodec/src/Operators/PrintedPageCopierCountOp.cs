namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves a count of copid pages of current device.
    /// </summary>
    public class PrintedPageCopierCountOp : BaseCounterOp
    {        
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // Always a single object query, with no switch on logic type.
            return "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.1.1.1.2\"";
        }
    }
}
