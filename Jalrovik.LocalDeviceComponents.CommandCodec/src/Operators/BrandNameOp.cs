using System.Collections.Generic;

namespace Jalrovik.LocalDeviceComponents.CommandCodec.Operators
{
    /// <summary>
    /// Brands of the models that are sold under another name than the maker's, by model name as
    /// the ID reply gives it. A model not listed is the maker's own.
    /// </summary>
    internal static class BrandNameOp
    {
        internal static readonly Dictionary<string, string> ModelNameToBrandMap = new Dictionary<string, string>();
    }
}
