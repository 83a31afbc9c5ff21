namespace pdrcmd
{
/// <summary>
/// UNKNOWN is -1, so default(NotificationDeviceType) is IBMCOS, not UNKNOWN.
/// </summary>
public enum NotificationDeviceType
    {
        /// <summary>
        /// Cloud Object Storage
        /// </summary>
        IBMCOS = 0,
        /// <summary>
        /// MINIO S3 Server
        /// </summary>
        MINIO = 1,

        /// <summary>
        /// Undefined state.
        /// </summary>
        UNKNOWN = -1,
    }
}
