/*
 * Named log emitter: each helper wraps a message with its level and this source's name and color,
 * then raises LogEvent synchronously to any subscribers. Trace and GameLog also attach a custom
 * color scaled down from the default by DarkenColor, using the shared static percentages.
 */
using System;
using System.Drawing;

namespace BrideRen.Logging
{
    public sealed class LogSource : ILogSource
    {
        /// <summary>
        /// Percent of each RGB channel kept for Trace and GameLog colors, shared by every instance.
        /// </summary>
        public static int TraceDarken { get; private set; } = 45;
        public static int GameLogDarken { get; private set; } = 65;

        public string Source { get; }
        public Color DefaultColor { get; }

        public event EventHandler<LogEventArgs>? LogEvent;

        public LogSource(string source, Color defaultColor)
        {
            Source = source;
            DefaultColor = defaultColor;
        }

        /// <summary>
        /// With no subscribers the event is null and the message is dropped.
        /// </summary>
        public void Fire(LogLevel level, string message, Color? customColor = null)
        {
            var args = new LogEventArgs(level, message, Source, DefaultColor, customColor);
            LogEvent?.Invoke(this, args);
        }

        public void Error(string message) => Fire(LogLevel.Error, message);
        public void Warning(string message) => Fire(LogLevel.Warning, message);
        public void Info(string message) => Fire(LogLevel.Info, message);
        public void Verbose(string message) => Fire(LogLevel.Verbose, message);
        public void Default(string message) => Fire(LogLevel.Default, message);

        public void Trace(string message)
        {
            Fire(LogLevel.Trace, message, DarkenColor(DefaultColor, TraceDarken));
        }

        public void GameLog(string message)
        {
            Fire(LogLevel.GameLog, message, DarkenColor(DefaultColor, GameLogDarken));
        }

        /// <summary>
        /// Clamps percentage to 0–100, then multiplies each channel by percentage/100 and keeps
        /// alpha; e.g. R=200 at 45 gives (int)90, and 100 leaves the color unchanged.
        /// </summary>
        public static Color? DarkenColor(Color original, int percentage)
        {
            if (percentage < 0) percentage = 0;
            if (percentage > 100) percentage = 100;

            double factor = percentage / 100.0;

            int r = (int)(original.R * factor);
            int g = (int)(original.G * factor);
            int b = (int)(original.B * factor);

            return Color.FromArgb(original.A, r, g, b);
        }
    }
}
