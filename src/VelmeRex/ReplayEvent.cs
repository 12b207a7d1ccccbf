/*
 * Positional record holding a log line, its timestamp, a replay duration and two event flags,
 * compared by value.
 */
namespace VelmeRex;

public record ReplayEvent(
    string LogLine,
    DateTime LogTimeStamp,
    TimeSpan ReplayDuration,
    bool IsGameStateEvent,
    bool IsActorKillEvent
)
{ }
