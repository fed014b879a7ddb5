/*
 * Lists four log levels, numbered from zero in declaration order.
 */
namespace DRAROLIO.Core.Logging
{
    public enum LogType
    {
        Error,
        Debug,
        Info,
        Warning
    }
}
