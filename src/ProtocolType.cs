namespace pdrcmd
{
/// <summary>
/// SUCCESS is 0, so an unset value reports only successful copies.
/// </summary>
public enum ProtocolType
    {
        /// <summary>
        /// Report successful copies only
        /// </summary>
        SUCCESS = 0,
        /// <summary>
        /// Report unsuccessful copies only
        /// </summary>
        FAILURES,
        /// <summary>
        /// Report all
        /// </summary>
        ALL
    }
}
