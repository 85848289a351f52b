namespace Jalrovik.LocalDeviceComponents.CommandCodec
{
    /// <summary>
    /// Which logic table a model uses: always the standard one, always the extended one, or the
    /// extended one only from the model's minimum firmware version on.
    /// </summary>
    public enum SupportLevel
    {
        Standard,
        Extended,
        ByFirmware
    }
}
