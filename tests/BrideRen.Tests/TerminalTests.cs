/*
 * Writes a line to the terminal, then sends left-button down and up messages at that line's
 * position, and checks that the first click selects the line and a second click there clears the
 * selection.
 */
using System.Reflection;
using BrideRen.Logging;

namespace BrideRen.Tests;

/// <summary>
/// The terminal box of the window: selecting whole lines with the mouse.
/// </summary>
[Collection("Killfeed window")]
public class TerminalTests(KillfeedWindowFixture window)
{
    private static void Write(string message) => Terminal.WriteLog(new LogEventArgs(LogLevel.Default, message, "Terminal", Color.White));

    [Fact]
    public void ClickSelectsALineAndASecondClickInsideClearsIt()
    {
        Write("line to click");
        window.WaitForTerminal("line to click");

        window.OnUI(() =>
        {
            var box = window.TerminalBox;
            // LastIndexOf aims at the newest copy of the text, since the shared window may already
            // show it from earlier writes.
            var point = box.GetPositionFromCharIndex(box.Text.LastIndexOf("line to click"));
            Click(box, point);
            Assert.Contains("line to click", box.SelectedText);
            Click(box, point);
            Assert.Equal(0, box.SelectionLength);
        });
    }

    private static void Click(RichTextBox box, Point point)
    {
        var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Packs Y into the high 16 bits and X into the low 16 bits, so the point (10, 3) gives
        // 0x3000A.
        var lParam = (IntPtr)((point.Y << 16) | (point.X & 0xFFFF));
        foreach (int message in new[] { 0x0201, 0x0202 }) // WM_LBUTTONDOWN, WM_LBUTTONUP
            wndProc.Invoke(box, new object[] { Message.Create(box.Handle, message, (IntPtr)1, lParam) });
    }
}
