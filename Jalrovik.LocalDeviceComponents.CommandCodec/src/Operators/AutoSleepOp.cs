namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves auto sleep of current device.
    /// </summary>
    public class AutoSleepOp : BaseDictOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public AutoSleepOp()
            : base("POWERSAVE", "On", null)
        {
            // Device values are matched by their upper-case form; "On" is the base default when
            // the reply value is not in this dictionary.
            dict["OFF"] = "Off";
            dict["ON"] = "On";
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
    }
}
