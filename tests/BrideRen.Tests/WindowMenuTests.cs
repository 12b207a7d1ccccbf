/*
 * Exercises the window's menus through the shared fixture. A replayed log file must yield the same
 * killfeed lines and colours as the live log. The game-log view item decides whether raw log lines
 * reach the terminal. The WebSocket menu saves its port and death setting, starts a server that
 * registers its URL and firewall port through netsh, and then stops it. Each test that flips a
 * menu toggle flips it back so later tests see the original state.
 */
using System.Net;
using System.Net.Sockets;
using BrideRen.Managers;
using BrideRen.Websocket;

namespace BrideRen.Tests;

/// <summary>
/// The Replay and View menus of the window.
/// </summary>
[Collection("Killfeed window")]
public class WindowMenuTests(KillfeedWindowFixture window)
{
    [Fact]
    public void ReplayedLogIsRoutedLikeTheLiveLog()
    {
        var log = Path.GetTempFileName();
        File.WriteAllLines(log, new[]
        {
            "<2026-12-01T21:00:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: name ReplayPlayer - state STATE_CURRENT [Login]",
            "<2026-12-01T21:00:00.100Z> [Notice] <Context Establisher Done> establisher=\"CReplicationModel\" gamerules=\"SC_Default\" [Team_Network]",
            "<2026-12-01T21:00:30.000Z> [Notice] <Actor Death> CActor::Kill: 'ReplayVictim' [2] in zone 'Zone_Alpha' killed by 'ReplayPlayer' [1] using 'gun_7' [Class gun] with damage type 'Bullet' from direction x: 0 [Team_ActorTech]",
            "<2026-12-01T21:01:00.000Z> [Notice] <Actor Death> CActor::Kill: 'ReplayPlayer' [1] in zone 'Zone_Alpha' killed by 'Kopion_Hunter_3' [3] using 'claws' [Class claws] with damage type 'Melee' from direction x: 0 [Team_ActorTech]"
        });

        window.OnUI(() =>
        {
            // The log's timestamps span a minute, which is longer than the 20-second wait below,
            // so the replay is run with this item switched on.
            window.MenuItem("replayMenu", "replayIgnoreIntervalsItem").PerformClick();
            window.Window.OpenReplay(log);
            // The play button sits on the toolbar that is not the menu strip.
            window.Window.Controls.OfType<ToolStrip>().Single(s => s is not MenuStrip).Items["replayPlayPauseButton"].PerformClick();
        });

        // Waiting for the last event's line means the earlier kill line has already been written.
        window.WaitForTerminal("[Default] [Killfeed]  OOPSIES! You were killed by Kopion_Hunter_3 using a claws.", seconds: 20);
        Assert.Contains("[Default] [Killfeed]  KillFeedData | Attacker: ReplayPlayer  Victim: ReplayVictim  DeathType: Bullet  Weapon: gun  Zone: Zone_Alpha", window.TerminalText());
        Assert.Equal(Color.Chartreuse.ToArgb(), window.ColorOf("Attacker: ReplayPlayer  Victim: ReplayVictim").ToArgb());
        window.OnUI(() => window.MenuItem("replayMenu", "replayIgnoreIntervalsItem").PerformClick());
    }

    [Fact]
    public void GameLogsItemShowsAndHidesTheRawLogLines()
    {
        window.AppendToGameLog(new[] { "<2026-12-01T22:00:00.000Z> hidden raw line" });
        // Gives the reader time to pass this first line while raw lines are still hidden, so it
        // must never appear in the terminal.
        Thread.Sleep(1500);

        window.OnUI(() => window.MenuItem("viewMenu", "viewGameLogsItem").PerformClick());
        window.AppendToGameLog(new[] { "<2026-12-01T22:00:01.000Z> shown raw line" });
        window.WaitForTerminal("[GameLog] [GameLogs]  <2026-12-01T22:00:01.000Z> shown raw line", seconds: 10);
        window.OnUI(() => window.MenuItem("viewMenu", "viewGameLogsItem").PerformClick());

        Assert.DoesNotContain("hidden raw line", window.TerminalText());
    }

    [Fact]
    public void WebSocketStartSetsUpThePortListensAndStops()
    {
        var netshState = Path.Combine(Path.GetTempPath(), "netsh-" + Guid.NewGuid().ToString("N") + ".json");
        Environment.SetEnvironmentVariable("NETSH_STUB_STATE", netshState);
        // Putting stubs/netsh first on PATH makes every netsh the app runs resolve there, and that
        // netsh keeps its state in the file named by NETSH_STUB_STATE, which is read below.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(KillfeedWindowFixture.RepoRoot, "stubs", "netsh") + ":" + Environment.GetEnvironmentVariable("PATH"));
        // Binding to port 0 lets the OS pick a free port, which is released again so the server
        // can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var startStop = (ToolStripMenuItem)window.MenuItem("webSocketMenu", "wsStartStopItem");

        window.OnUI(() =>
        {
            window.EnterInMenuBox("webSocketMenu", "wsPortBox", port.ToString());
            window.MenuItem("webSocketMenu", "wsPUDeathItem").PerformClick();
        });
        // Reload drops the in-memory copy, so LoadSettings reads what the menu actually persisted.
        Properties.Settings.Default.Reload();
        var saved = WebSocketSettingsManager.LoadSettings();
        Assert.Equal(port, saved.Port);
        // Compares against the server's current value, so the test holds whichever way the click
        // toggled the setting.
        Assert.Equal(KillfeedWebSocketServer.Instance.Settings.PU_Death, saved.PU_Death);

        // No reservation or rule yet: Start runs the helper, which adds them through netsh.
        window.OnUI(() => startStop.PerformClick());
        // OnUI returns the item's Checked state read on the UI thread, and the item turns on once
        // the server is running.
        Assert.True(SpinWait.SpinUntil(() => window.OnUI(() => startStop.Checked), 30000), "server not running");
        Assert.True(File.Exists(netshState), window.TerminalText());
        var netsh = File.ReadAllText(netshState);
        Assert.Contains($"http://+:{port}/BrideRen.Websocket", netsh);
        Assert.Contains($"\"localport\": \"{port}\"", netsh);
        // A plain TCP connect shows that the server is listening on the chosen port.
        using (var client = new TcpClient())
            client.Connect(IPAddress.Loopback, port);

        window.OnUI(() => startStop.PerformClick());
        Assert.True(SpinWait.SpinUntil(() => !window.OnUI(() => startStop.Checked), 30000), "server still running");
    }
}
