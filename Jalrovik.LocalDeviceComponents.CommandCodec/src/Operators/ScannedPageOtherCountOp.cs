namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves a counter for scanned pages for other functions of current device.
    /// </summary>
    public class ScannedPageOtherCountOp : BaseCounterOp
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // Single-object counter query; parsing comes from the counter base.
            return "@PJL KGETOBJ OBJ=\"#1.3.6.1.4.1.1347.42.3.1.4.1.1.1\"";
        }
    }
}
