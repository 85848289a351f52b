namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves memory size of current device.
    /// </summary>
    public class MemoryOp : BaseParseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public MemoryOp()
            : base("MEMORY=", 0, string.Empty)
        {
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO CONFIG";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            string memoryValue = base.GetValue(response, index);
            // A value that is not an integer throws.
            long memory = long.Parse(memoryValue);

            // Logic type 1 multiplies by 1024 and others divide with truncation. For example, 2048
            // becomes 2097152 or 2.
            return (_logicType == 1 ? memory * 1024 : memory / 1024).ToString();
        }
    }
}
