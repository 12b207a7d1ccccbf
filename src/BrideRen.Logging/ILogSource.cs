/*
 * Contract for named, colored objects that raise log events to subscribers.
 */
using System;
using System.Drawing;

namespace BrideRen.Logging
{
    public interface ILogSource
    {
        string Source { get; }
        Color DefaultColor { get; }
        event EventHandler<LogEventArgs>? LogEvent;
    }
}
