namespace pdrcmd
{
    /// <summary>
    /// Each level adds messages to those of the level below.
    /// </summary>
    public enum LogLevels
    {
        /// <summary>
        /// Errors only
        /// </summary>
        NONE = 0,
        /// <summary>
        /// Warnings of retried operations too
        /// </summary>
        INFO = 1
    }
}
