/*
 * Checks how ReplayManager splits a log into timed events and plays them back, both with
 * IgnoreIntervals set and with the real gaps between timestamps. Each test writes its lines to a
 * temporary file, and Record collects every line raised through OnReplayLogLineReported into a
 * list that is locked on each add.
 */
using VelmeRex;

namespace BrideRen.Tests;

public class ReplayManagerTests
{
    private const string Kill = "[Notice] <Actor Death> CActor::Kill: 'VictimGuy' [2] in zone 'Zone_1' killed by 'PlayerOne' [1] using 'gun_7' [Class gun] with damage type 'Bullet' from direction x: 0 [Team_ActorTech]";

    /// <summary>
    /// Writes the lines to a new temporary file and returns its path.
    /// </summary>
    private static string WriteLog(params string[] lines)
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return path;
    }

    private static List<string> Record(ReplayManager manager)
    {
        var lines = new List<string>();
        manager.OnReplayLogLineReported += (s, e) => { lock (lines) lines.Add(e.ReplayLogLine); };
        return lines;
    }

    [Fact]
    public async Task EveryTimestampedLineIsReportedInOrderWithTheGapBeforeIt()
    {
        var path = WriteLog(
            "<2026-12-01T20:00:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: name PlayerOne [Login]",
            "a continuation line without a timestamp",
            "",
            "<2026-12-01T20:00:00.250Z> [Notice] an ordinary line",
            "<2026-12-01T20:00:01.000Z> " + Kill);

        // Lines without a timestamp are dropped, so five lines give three events; each gap counts
        // from the event before: 0, then 250 ms, then 1000 − 250 = 750 ms.
        var events = new ReplayManager.LogLoader(path).GetReplayEvents().ToList();
        Assert.Equal(new[] { 0.0, 250, 750 }, events.Select(e => e.ReplayDuration.TotalMilliseconds));
        // The login line is a game-state event and the kill line an actor kill; the plain line is
        // neither.
        Assert.Equal(new[] { true, false, false }, events.Select(e => e.IsGameStateEvent));
        Assert.Equal(new[] { false, false, true }, events.Select(e => e.IsActorKillEvent));

        // With IgnoreIntervals set no gaps are waited out, and the reported lines must equal the
        // loaded events in order.
        var manager = new ReplayManager(path) { IgnoreIntervals = true };
        var reported = Record(manager);
        await manager.Start();
        Assert.Equal(events.Select(e => e.LogLine), reported);
    }

    [Fact]
    public async Task ReplayFromAnEventPlaysTheEarlierGameStateLinesFirst()
    {
        var path = WriteLog(
            "<2026-12-01T20:00:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: name PlayerOne [Login]",
            "<2026-12-01T20:00:00.010Z> " + Kill,
            "<2026-12-01T20:00:00.020Z> Mode[EA_Duel][36]",
            "<2026-12-01T20:00:00.030Z> [Notice] the chosen line",
            "<2026-12-01T20:00:00.040Z> " + Kill);
        var events = new ReplayManager.LogLoader(path).GetReplayEvents().ToList();

        var manager = new ReplayManager(path) { IgnoreIntervals = true };
        var reported = Record(manager);
        // Starting at index 3 first replays the earlier game-state lines (login and mode) and
        // skips the earlier kill, then plays from the chosen line to the end.
        manager.InitializeReplayFromEvent(events[3]);
        await manager.Start();

        Assert.Equal(new[] { events[0], events[2], events[3], events[4] }.Select(e => e.LogLine), reported);
        // An event whose line is not in the log is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => manager.InitializeReplayFromEvent(events[0] with { LogLine = "not in the log" }));
    }

    [Fact]
    public async Task PauseHoldsNextStepsOneLinePlayAfterStopStartsOver()
    {
        // Six lines one second apart, so when gaps are honoured each line after the first waits
        // one second.
        var path = WriteLog(Enumerable.Range(0, 6).Select(i => $"<2026-12-01T20:00:0{i}.000Z> [Notice] line {i}").ToArray());
        var manager = new ReplayManager(path);
        var reported = Record(manager);

        var playing = manager.PausePlay();
        // The second line waits for its own one-second gap.
        Assert.Single(reported);
        Assert.True(SpinWait.SpinUntil(() => reported.Count == 2, 5000));
        // The second PausePlay pauses, and 1.5 s later still no third line has come.
        await manager.PausePlay();
        await playing;
        await Task.Delay(1500);
        Assert.Equal(2, reported.Count);

        var next = manager.Next();
        Assert.Equal(3, reported.Count);
        await next;

        manager.Stop();
        playing = manager.PausePlay();
        manager.Stop();
        await playing;
        // Each line ends in "line N", six characters, so its last six characters identify it.
        Assert.Equal(new[] { "line 0", "line 1", "line 2", "line 0" }, reported.Select(l => l.Substring(l.Length - 6)));
    }
}
