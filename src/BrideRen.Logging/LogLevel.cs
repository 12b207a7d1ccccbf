/*
 * Kinds of log messages; the values after Default are distinct powers of two.
 */
namespace BrideRen.Logging
{
    public enum LogLevel
    {
        Error    = 0,
        Warning  = 1,
        Default  = 2,
        Info     = 4,
        Verbose  = 8,
        Trace    = 16,
        GameLog  = 32,
        NoLabel  = 64
    }
}
