using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for operators that read a "KEY=VALUE [n TYPE]" line and translate the value
    /// through a dictionary keyed by the value's upper-case form.
    /// </summary>
    public abstract class BaseDictOperator : BaseParseOperator
    {
        protected Dictionary<string, string> dict = new Dictionary<string, string>();

        private readonly string defaultValue;

        /// <param name="key">The variable's name.</param>
        /// <param name="defaultValue">The result for a value the dictionary lacks.</param>
        /// <param name="missingValue">The result when the reply lacks the key; null throws.</param>
        protected BaseDictOperator(string key, string defaultValue, string missingValue)
            : base(key, 0, missingValue)
        {
            this.defaultValue = defaultValue;
            leftDeltaSkip = 1;
            splitString = " [";
        }

        public override string GetValue(string response, int index)
        {
            string value = base.GetValue(response, index);
            if (Error != null)
            {
                return value;
            }
            string result;
            if (!dict.TryGetValue(value.ToUpper(), out result))
            {
                Error = "Unknown value " + value + ".";
                result = defaultValue;
            }
            return result;
        }
    }
}
