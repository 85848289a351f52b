namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for operators that read one "KEY=VALUE" line of an INFO reply.
    /// </summary>
    public abstract class BaseParseOperator : BaseOperator
    {
        private readonly string key;
        private readonly int maxLength;
        private readonly string defaultValue;

        /// <summary>
        /// Characters skipped between the key and the value (such as the '=').
        /// </summary>
        protected int leftDeltaSkip;

        /// <summary>
        /// The value ends before this text, when set.
        /// </summary>
        protected string splitString;

        /// <summary>
        /// Only this many characters from the right end of the value are kept, when set.
        /// </summary>
        protected int fromRightReturn;

        /// <param name="key">The text that starts the line.</param>
        /// <param name="maxLength">Only this many characters of the value are kept; 0 keeps all.</param>
        /// <param name="defaultValue">The value when the reply has no such line; null throws.</param>
        protected BaseParseOperator(string key, int maxLength, string defaultValue)
        {
            this.key = key;
            this.maxLength = maxLength;
            this.defaultValue = defaultValue;
        }

        public override string GetValue(string response, int index)
        {
            foreach (string rawLine in response.Split('\n'))
            {
                string line = rawLine.Trim();
                // The key must not run on into a longer name: "POWERSAVE" is not "POWERSAVETIME".
                if (!line.StartsWith(key) ||
                    (line.Length > key.Length && !key.EndsWith("=") && char.IsLetterOrDigit(line[key.Length])))
                {
                    continue;
                }
                string value = line.Substring(System.Math.Min(line.Length, key.Length + leftDeltaSkip));
                if (!string.IsNullOrEmpty(splitString) && value.IndexOf(splitString) >= 0)
                {
                    value = value.Substring(0, value.IndexOf(splitString));
                }
                value = value.Trim();
                if (maxLength > 0 && value.Length > maxLength)
                {
                    value = value.Substring(0, maxLength);
                }
                if (fromRightReturn > 0 && value.Length > fromRightReturn)
                {
                    value = value.Substring(value.Length - fromRightReturn);
                }
                ClearError();
                return value;
            }

            if (defaultValue == null)
            {
                throw new UnexpectedResponseException(CleanUpResponse(response));
            }
            Error = "No " + key + " in the reply.";
            return defaultValue;
        }
    }
}
