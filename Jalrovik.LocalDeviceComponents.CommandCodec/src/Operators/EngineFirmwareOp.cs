using System;
using System.Collections.Generic;
namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieve engine firmware.
    /// </summary>    
    public class EngineFirmwareOp : BaseOperator
    {
        /// <summary>
        /// Key looked up in the map built from the reply; if it is absent, GetValue throws instead
        /// of returning an empty string.
        /// </summary>
        private const string FIRMWARE_KEY = "ENGINE VERSION";
        private const string PREFIX_SEPARATOR = "/";
        private const string SUFFIX_SEPARATOR = "-";

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO KCONFIG";
        }

        /// <summary>
        /// Returns the parsed value from the device response.
        /// </summary>
        /// <param name="response">The device response.</param>
        /// <param name="index">Not applicable for this oparation.</param>
        /// <returns>The value from device.</returns>
        public override string GetValue(string response, int index)
        {
            Dictionary<string, string> responseMap = GetResponseMap(response);

            string engineFirmware = "";

            // Trimming runs in this order: first drop everything up to the first slash, then cut
            // at the first dash in what remains. For "AB/1234-56" the result is "1234".
            if (responseMap.TryGetValue(FIRMWARE_KEY, out engineFirmware))
            {
                if (engineFirmware.IndexOf(PREFIX_SEPARATOR) >= 0)
                {
                    engineFirmware = engineFirmware.Substring(engineFirmware.IndexOf(PREFIX_SEPARATOR) + 1);
                }
                if (engineFirmware.IndexOf(SUFFIX_SEPARATOR) >= 0)
                {
                    engineFirmware = engineFirmware.Substring(0, engineFirmware.IndexOf(SUFFIX_SEPARATOR));
                }

                return engineFirmware;
            }
            else
            {
                // A reply without the engine version key is treated as malformed rather than as an
                // unknown value.
                throw new CommandCodecException("Unexpected response from device");
            }
        }
    }
}
