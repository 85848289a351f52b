namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for operators whose value depends only on whether the reply names any of a list
    /// of keys.
    /// </summary>
    public abstract class BaseContainOp : BaseOperator
    {
        private readonly string[] keys;
        private readonly string containValue;
        private readonly string notContainValue;

        /// <param name="keys">The keys, each followed by ';'.</param>
        /// <param name="containValue">The result when the reply holds one of them.</param>
        /// <param name="notContainValue">The result when it holds none.</param>
        protected BaseContainOp(string keys, string containValue, string notContainValue)
        {
            this.keys = keys.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            this.containValue = containValue;
            this.notContainValue = notContainValue;
        }

        public override string GetValue(string response, int index)
        {
            foreach (string key in keys)
            {
                if (response.Contains(key))
                {
                    return containValue;
                }
            }
            return notContainValue;
        }
    }
}
