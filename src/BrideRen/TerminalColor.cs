/*
 * Lists the colour categories for terminal output; Default is 0, so an unset TerminalColor value
 * is Default.
 */
namespace BrideRen
{
    public enum TerminalColor
    {
        Default,
        Error,
        Warning,
        Info,
        Debug,
        Verbose,
        Trace,
        Kill,
        OtherKill,
        Oopsies,
        WebSocketDefault,
        WebSocketInfo,
        GameLogs,
        SCWatcher,
        Discord,
        KFO,
        GameState,
        KillfeedDB
    }

}
