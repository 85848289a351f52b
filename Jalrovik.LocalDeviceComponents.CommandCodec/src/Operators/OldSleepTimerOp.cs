namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves sleep time of current device.
    /// </summary>
    public class OldSleepTimerOp : BaseParseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public OldSleepTimerOp()
            : base("POWERSAVETIME", 0, "0")
        {
            // The value ends before " [" and one character after the key is skipped. "0" is the
            // default when the key is missing.
            leftDeltaSkip = 1;
            splitString = " [";
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            // Logic type 10 in SleepTimerOp relies on this same variables query.
            return "@PJL INFO VARIABLES";
        }
    }
}
