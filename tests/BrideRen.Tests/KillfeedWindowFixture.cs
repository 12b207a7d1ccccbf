using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BrideRen.Tests;

/// <summary>
/// One Killfeed window for the whole test run (the Terminal and the log monitor are
/// process-wide), watching the game stand-in started in a temporary folder.
/// </summary>
public sealed class KillfeedWindowFixture : IDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();
    public static readonly string SampleLog = Path.Combine(RepoRoot, "stubs", "game", "Game.sample.log");

    public Killfeed Window { get; private set; } = null!;
    public string GameDir { get; } = Path.Combine(Path.GetTempPath(), "kf-game-" + Guid.NewGuid().ToString("N"));
    public string GameLogPath => Path.Combine(GameDir, "LIVE", "Game.log");
    private readonly int gamePid;

    public KillfeedWindowFixture()
    {
        var start = new ProcessStartInfo("bash", $"\"{RepoRoot}/stubs/game/start\" \"{GameDir}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var game = Process.Start(start)!)
        {
            gamePid = int.Parse(Regex.Match(game.StandardOutput.ReadToEnd(), @"pid (\d+)").Groups[1].Value);
            game.WaitForExit();
        }

        // The window links the install saved in the settings when it starts.
        Properties.Settings.Default.InstallGuid = ServiceRecords.TestSquadron;
        Properties.Settings.Default.Save();

        var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            Window = new Killfeed();
            Window.Shown += (s, e) => shown.Set();
            Application.Run(Window);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Assert.True(shown.Wait(30000), "window not shown");

        // The watcher polls every 5 s; the monitor then reads from the end of Game.log.
        WaitForTerminal("Monitoring log file...");
        WaitForTerminal("Discord Server Identifier Set: Test Squadron");
        Thread.Sleep(1000);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(typeof(KillfeedWindowFixture).Assembly.Location)!);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("repository root");
        return dir.FullName;
    }

    public RichTextBox TerminalBox => Window.Controls.OfType<Terminal>().Single().Controls.OfType<RichTextBox>().Single();

    public T OnUI<T>(Func<T> func) => (T)Window.Invoke(func);

    public void OnUI(Action action) => Window.Invoke(action);

    public string TerminalText() => OnUI(() => TerminalBox.Text);

    public ToolStripItem MenuItem(string menu, string item) =>
        ((ToolStripMenuItem)Window.MainMenuStrip.Items[menu]).DropDownItems[item];

    /// <summary>
    /// Types text into a menu text box and presses Enter in it; call on the UI thread.
    /// </summary>
    public void EnterInMenuBox(string menu, string box, string text)
    {
        var textBox = (ToolStripTextBox)MenuItem(menu, box);
        textBox.Text = text;
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(textBox.TextBox, new object[] { new KeyEventArgs(Keys.Enter) });
    }

    public int CountInTerminal(string text)
    {
        var all = TerminalText();
        int count = 0;
        for (int i = all.IndexOf(text); i >= 0; i = all.IndexOf(text, i + text.Length))
            count++;
        return count;
    }

    public void WaitForTerminal(string text, int count = 1, int seconds = 60)
    {
        Assert.True(SpinWait.SpinUntil(() => CountInTerminal(text) >= count, seconds * 1000),
            $"terminal never showed '{text}' {count} time(s):\n{TerminalText()}");
    }

    /// <summary>
    /// Colour of the last occurrence of text in the terminal.
    /// </summary>
    public Color ColorOf(string text) => OnUI(() =>
    {
        var box = TerminalBox;
        box.Select(box.Text.LastIndexOf(text), text.Length);
        var color = box.SelectionColor;
        box.Select(box.TextLength, 0);
        return color;
    });

    public void AppendToGameLog(IEnumerable<string> lines) => File.AppendAllLines(GameLogPath, lines);

    public void Dispose()
    {
        try { OnUI(() => Window.Close()); } catch { }
        try { Process.GetProcessById(gamePid).Kill(); } catch { }
    }
}

[CollectionDefinition("Killfeed window")]
public class KillfeedWindowCollection : ICollectionFixture<KillfeedWindowFixture> { }
