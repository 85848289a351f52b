namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves asset number of current device.
    /// </summary>
    public class AssetNumberOp : BaseParseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AssetNumberOp()
            : base("KASSETNUM", 11, "")
        {
            // Skips one character after the key; 11 is passed as the base's numeric argument.
            leftDeltaSkip = 1;
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // The asset number is read from this variables listing.
            return "@PJL INFO KVARIABLES";
        }
    }
}
