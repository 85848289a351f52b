namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieve system firmware.
    /// </summary>
    public class SystemFirmwareOp : BaseParseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public SystemFirmwareOp()
            : base("FIRMWARE DATECODE=", 0, "")
        {
            // Keeps only the last 16 characters of the matched value, so the firmware string is
            // taken from the right end of the line after the key.
            fromRightReturn = 16;
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // The value is read from the reply to this configuration query, so the key passed to
            // the base constructor must appear in that reply.
            return "@PJL INFO CONFIG";
        }
    }
}
