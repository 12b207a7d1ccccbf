/*
 * Immutable payload handed to log event handlers, carrying level, text, origin name and colors,
 * all set once in the constructor.
 */
using System;
using System.Drawing;

namespace BrideRen.Logging
{
    public sealed class LogEventArgs : EventArgs
    {
        public LogLevel Level { get; }
        public string Message { get; }
        public string Source { get; }
        public Color DefaultColor { get; }
        public Color? CustomColor { get; }

        public LogEventArgs(LogLevel level, string message, string source, Color defaultColor, Color? customColor = null)
        {
            Level = level;
            // A null message or source becomes an empty string, so handlers can read both without
            // null checks.
            Message = message ?? string.Empty;
            Source = source ?? string.Empty;
            DefaultColor = defaultColor;
            CustomColor = customColor;
        }
    }
}
