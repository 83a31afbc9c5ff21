namespace pdrcmd
{
/// <summary>
/// UNKNOWN is 0, the default, and later members are numbered 1 to 7 in declaration order, so
/// reordering changes their values.
/// </summary>
public enum OperationType
    {
        /// <summary>
        /// Undefined state.
        /// </summary>
        UNKNOWN = 0,

        /// <summary>
        /// Show job history
        /// </summary>
        SHOW,

        /// <summary>
        /// Migration
        /// </summary>
        COPY,

        /// <summary>
        /// Retry failures
        /// </summary>
        RETRY,

        /// <summary>
        /// Save protocol to file
        /// </summary>
        PROTOCOL,

        /// <summary>
        /// Delete files
        /// </summary>
        REMOVE,

        /// <summary>
        /// Verify data consistency between source and target
        /// </summary>
        VERIFY,

        /// <summary>
        /// Unidirectional copy every micro-second from source to target.
        /// </summary>
        REPLICATE
    }
}
