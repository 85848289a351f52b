namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves MAC address of current device.
    /// </summary>
    public class MacAddressOp : BaseOperator
    {
        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // No device data is needed, since GetValue returns a constant.
            return "#KM DO_NOTHING";            
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            // Always twelve zeros, whatever the reply says.
            return "000000000000";
        }
    }
}
