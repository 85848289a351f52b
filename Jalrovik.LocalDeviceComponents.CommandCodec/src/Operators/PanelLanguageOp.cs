namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves panel language of current device.
    /// </summary>
    public class PanelLanguageOp : BaseParseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PanelLanguageOp()
            : base("LANG", 0, "")
        {
            // The value ends before " [" and one leading character after the key is skipped, so
            // only the bare language word is kept.
            splitString = " [";
            leftDeltaSkip = 1;
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO VARIABLES";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            string modelName = base.GetValue(response, index);

            // Devices report the language in capitals, and the result is normalised to first
            // letter upper, rest lower, for display.
            modelName = BaseOperator.ToFirstUpperRestLower(modelName);

            return modelName;
        }
    }
}
