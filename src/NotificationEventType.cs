namespace pdrcmd
{
/// <summary>
/// The default value 0 is OBJECT_WRITE, while UNKNOWN and ERROR use negative values.
/// </summary>
public enum NotificationEventType
    {
        /// <summary>
        /// Undefined state.
        /// </summary>
        UNKNOWN = -1,

        /// <summary>
        /// To Notify Object Write Event.
        /// </summary>
        OBJECT_WRITE = 0,

        /// <summary>
        /// To Notify Error event.
        /// </summary>
        ERROR = -2
    }
}
