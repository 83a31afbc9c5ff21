namespace pdrcmd
{
/// <summary>
/// S3 takes the implicit value 1, and FILE_SYSTEM, at 0, is the default.
/// </summary>
public enum SystemType
    {
        /// <summary>
        /// Standard filesystem
        /// </summary>
        FILE_SYSTEM = 0,
        /// <summary>
        /// Object store, who have some AWS S3 like interface
        /// </summary>
        S3
    }
}
