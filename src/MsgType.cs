/*
 * Log message severity: information, warning or error, in rising numeric order.
 */
namespace pdrcmd
{
public enum MsgType
    {
        LOG_INFO = 0,
        LOG_WARNING = 1,
        LOG_ERROR = 2
    }
}
