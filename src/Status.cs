namespace pdrcmd
{
/// <summary>
/// FAILED is 0, so an unassigned Status reads as a failure.
/// </summary>
public enum Status
    {
        /// <summary>
        /// Stopped with errors
        /// </summary>
        FAILED = 0,
        /// <summary>
        /// Successfully completed
        /// </summary>
        COMPLETED = 1,
        /// <summary>
        /// Not started/in-process
        /// </summary>
        PENDING = 2
    }
}
