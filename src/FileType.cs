namespace pdrcmd
{
/// <summary>
/// FILE is 0, the default of any unassigned FileType field.
/// </summary>
public enum FileType
    {
        /// <summary>
        /// File
        /// </summary>
        FILE = 0,
        /// <summary>
        /// Directory
        /// </summary>
        DIR = 1
    }
}
