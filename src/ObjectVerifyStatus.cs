/*
 * Object verification outcomes; UNKNOWN is -1, set apart from 0–3.
 */
namespace pdrcmd
{
public enum ObjectVerifyStatus
    {
        MATCHED = 0,
        NOT_MATCHED = 1,
        MISSING = 2,
        FAILED = 3,
        UNKNOWN = -1
    }
}
