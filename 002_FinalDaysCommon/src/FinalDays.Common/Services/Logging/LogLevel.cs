/*
 * Log severity levels ordered Debug 0 to Fatal 4, so levels can be compared numerically.
 */
namespace FinalDays.Common.Services.Logging
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
