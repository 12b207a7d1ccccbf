/*
 * Maps TerminalColor values to fixed System.Drawing.Color values through one switch that keeps no
 * state, so callers need no setup and can call it in any order.
 */
using System.Drawing;

namespace BrideRen;

public static class TerminalColors
{
    /// <summary>
    /// Builds the result on each call: named cases return a Color property, and the rest use the
    /// three-argument FromArgb, which sets alpha to 255, so every result is fully opaque.
    /// </summary>
    public static Color GetColor(TerminalColor terminalColor)
    {
        switch (terminalColor)
        {
            case TerminalColor.Default:
                return Color.FromArgb(0, 176, 0);
            
            case TerminalColor.Error:
                return Color.Red;
            
            case TerminalColor.Warning:
                return Color.Yellow;
            
            case TerminalColor.Info:
                return Color.LightBlue;
            
            case TerminalColor.Verbose:
                return Color.DarkOrange;
            
            case TerminalColor.Trace:
                // Trace gets a very dark gray, with each channel at 45 out of 255.
                return Color.FromArgb(45, 45, 45);
            
            case TerminalColor.Kill:
                return Color.Chartreuse;
            
            case TerminalColor.OtherKill:
                return Color.FromArgb(102, 51, 153); // RebeccaPurple
            
            case TerminalColor.Oopsies:
                return Color.Violet;
            
            case TerminalColor.WebSocketDefault:
                return Color.FromArgb(0, 14, 238);
            
            case TerminalColor.WebSocketInfo:
                return Color.FromArgb(128, 78, 0);
            
            case TerminalColor.GameLogs:
                return Color.DimGray;
            
            case TerminalColor.SCWatcher:
                return Color.DarkOliveGreen;
            
            case TerminalColor.Discord:
                return Color.FromArgb(88, 101, 242);
            
            case TerminalColor.KFO:
                return Color.Gold;
            
            case TerminalColor.GameState:
                return Color.FromArgb(160, 0, 100);
            
            case TerminalColor.KillfeedDB:
                return Color.Teal;
            
            // Any value without a case, including an integer cast to TerminalColor, falls back to
            // white instead of throwing.
            default:
                return Color.White;
        }
    }
}
