namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Retrieves whether current device is color or monochrome.
    /// </summary>
    public class ColorMonochromeOp : BaseContainOp
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ColorMonochromeOp()
            : base("YELLOW TONER LEVEL;MAGENTA TONER LEVEL;CYAN TONER LEVEL;YELLOW COVERAGE;MAGENTA COVERAGE;CYAN COVERAGE;", "Color", "Monochrome")
        {
        }

        /// <summary>
        /// Gets the requested command.
        /// </summary>
        /// <param name="initResponse">The response was send by device on initialization.</param>
        /// <returns>The command.</returns>
        public override string GetCommand(string initResponse)
        {
            return "@PJL INFO KCONFIG";
        }
    }
}
