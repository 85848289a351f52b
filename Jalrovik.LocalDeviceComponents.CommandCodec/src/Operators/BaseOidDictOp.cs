namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Base class for operators that map OID values by dictionary.
    /// </summary>
    public abstract class BaseOidDictOp : BaseOperator
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        protected BaseOidDictOp()
        {
        }
    }
}
