namespace BrideRen.Tests;

/// <summary>
/// The live path as the window joins it: game stand-in → SCexeWatcher → GameLog_Monitor →
/// MessageQueueController → game state and KillfeedOrchestrator → Terminal.
/// </summary>
[Collection("Killfeed window")]
public class LiveKillfeedTests(KillfeedWindowFixture window)
{
    private static readonly Color OwnKill = Color.Chartreuse;
    private static readonly Color OtherKill = Color.FromArgb(102, 51, 153);

    [Fact]
    public void GameLogKillsReachTheirFeedsInTheTerminal()
    {
        const string summary = "[Default] [Killfeed]  Processing AC summary: GameMode: EA_FPSGunGame | Total Kills: 2 | K/D Ratio: 2.000";
        const string arenaKill = "[Info]    [Killfeed]  KillFeedData | Attacker: PlayerOne  Victim: ArenaFoe";
        int summaries = window.CountInTerminal(summary), arenaKills = window.CountInTerminal(arenaKill);

        window.AppendToGameLog(File.ReadAllLines(KillfeedWindowFixture.SampleLog));

        window.WaitForTerminal(summary, summaries + 1);
        string text = window.TerminalText();

        // PU kill by the player: pu_kf, logged at Default in the player's kill colour.
        Assert.Contains("[Default] [Killfeed]  KillFeedData | Attacker: PlayerOne  Victim: VictimGuy  DeathType: Bullet  Weapon: behr_rifle_ballistic_01  Zone: OOC_Stanton_1_Hurston", text);
        Assert.Equal(OwnKill.ToArgb(), window.ColorOf("Attacker: PlayerOne  Victim: VictimGuy").ToArgb());
        // Death of the player: pu_death.
        Assert.Contains("[Default] [Killfeed]  KillFeedData | Attacker: RivalPilot  Victim: PlayerOne  DeathType: VehicleDestruction", text);
        Assert.Equal(OtherKill.ToArgb(), window.ColorOf("Attacker: RivalPilot  Victim: PlayerOne").ToArgb());
        // An NPC kills the player: oopsies_kf.
        Assert.Contains("[Default] [Killfeed]  OOPSIES! You were killed by PU_Human_Enemy_GroundCombat_NPC_Pirate_1337 using a ksar_smg_energy_01.", text);
        Assert.Equal(Color.Violet.ToArgb(), window.ColorOf("OOPSIES! You were killed by PU_Human").ToArgb());
        // Arena kills: ac_kf at Info, then one summary when the game mode is destroyed.
        Assert.Equal(arenaKills + 2, window.CountInTerminal(arenaKill));
        Assert.Contains("[Info]    [Killfeed]  KillFeedData | Attacker: ArenaFoe  Victim: PlayerOne", text);
        Assert.Contains("[Info]    [GmState]   GameState is ArenaCommander", text);
    }

    [Fact]
    public void ALineTheGameWritesInTwoPartsIsReadAsOneLine()
    {
        window.OnUI(() => window.MenuItem("viewMenu", "viewGameLogsItem").PerformClick());
        try
        {
            File.AppendAllText(window.GameLogPath, "<2026-12-01T22:00:02.000Z> first half");
            Thread.Sleep(1000);
            window.AppendToGameLog(new[] { " and second half" });
            window.WaitForTerminal("[GameLog] [GameLogs]  <2026-12-01T22:00:02.000Z> first half and second half", seconds: 10);
        }
        finally
        {
            window.OnUI(() => window.MenuItem("viewMenu", "viewGameLogsItem").PerformClick());
        }
    }
}
