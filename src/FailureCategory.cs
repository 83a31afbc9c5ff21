namespace pdrcmd
{
/// <summary>
/// UNKNOWN is 0 and the rest are numbered 1 to 4 in declaration order, so inserting a member
/// renumbers those after it.
/// </summary>
public enum FailureCategory
    {
        /// <summary>
        /// Undefined error state.
        /// </summary>
        UNKNOWN = 0,
        /// <summary>
        /// Failed at source side
        /// </summary>
        READ,
        /// <summary>
        /// Failed at target side
        /// </summary>
        WRITE,
        /// <summary>
        /// Illegal input name
        /// </summary>
        ILLEGALNAME,
        /// <summary>
        /// Other miscellaneous issue
        /// </summary>
        OTHER
    }
}
