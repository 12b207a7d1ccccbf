/*
 * Declares a set of send types, and the event levels that KillfeedWebSocketServer.OnWsEvent maps
 * onto LogSource calls.
 */
namespace BrideRen.Websocket
{
    public enum WebSocketSendTypes
    {
         pu_kill, pu_death, ac_kill,
         ac_summary, oopsies,
         ignore
    }
    public enum wsEventType
    {
         Default,
         Error,
         Warning,
         Verbose,
         Info,
         Trace
    }
}
