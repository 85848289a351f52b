namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves panel message value of current device.
    /// </summary>
    public class PanelMessageOp : BaseOperator
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // The raw reply is returned unchanged, so any formatting comes from the device.
            return "#KM PANEL_MESSAGE";
        }
        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            // The reply is passed through as is, with no parsing and no error clearing.
            return response;
        }
    }
}
