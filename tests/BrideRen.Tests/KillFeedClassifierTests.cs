/*
 * Checks which DestinationFeed KillFeedClassifier.ClassifyKillFeed picks for a kill, given the
 * game state, the network, the mode and the player's handle. Classify builds a KillFeedData with
 * PlayerOne as the player, passes it by ref with a logger that drops every message, and returns
 * the changed value.
 */
using BrideRen.KFO;
using BrideRen.Managers.GameStateMgmt;
using static BrideRen.KFO.KillFeedData;

namespace BrideRen.Tests;

public class KillFeedClassifierTests
{
    private const string Player = "PlayerOne";

    /// <summary>
    /// The defaults are an online EA_FPSGunGame with a bullet death, so each arena case varies only
    /// what it tests.
    /// </summary>
    private static KillFeedData Classify(GameStates state, string attacker, string victim, DeathType deathType = DeathType.Bullet,
        NetworkTypes network = NetworkTypes.Online, GameModes mode = GameModes.EA_FPSGunGame)
    {
        var data = new KillFeedData
        {
            attacker = attacker,
            victim = victim,
            deathType = deathType,
            gameStateData = new GameStateData { GameState = state, NetworkType = network, GameMode = mode, RSIHandle = Player }
        };
        // The result is written back into data through ref.
        KillFeedClassifier.ClassifyKillFeed(ref data, (level, message) => { });
        return data;
    }

    /// <summary>
    /// Self-kills, and victims with NPC-style names, are ignored in both the Persistent Universe
    /// and Arena Commander.
    /// </summary>
    [Theory]
    [InlineData(GameStates.PersistentUniverse, DeathType.Suicide, Player, Player)]
    [InlineData(GameStates.ArenaCommander, DeathType.SelfDestruct, Player, "ArenaFoe")]
    [InlineData(GameStates.PersistentUniverse, DeathType.Bullet, Player, "PU_Pilots_Human_Pirate_77")]
    [InlineData(GameStates.ArenaCommander, DeathType.Bullet, Player, "vlk_juvenile_sentry")]
    public void SuicidesAndNpcVictimsAreIgnoredInEveryState(GameStates state, DeathType deathType, string attacker, string victim)
    {
        Assert.Equal(DestinationFeed.ignore, Classify(state, attacker, victim, deathType).destinationfeed);
    }

    /// <summary>
    /// Arena kills reach ac_kf only online, in an allowed mode, with the player as attacker or
    /// victim; offline or EA_FreeFlight they go to the terminal, and a kill by "unknown" or between
    /// two others is ignored.
    /// </summary>
    [Theory]
    [InlineData(Player, "ArenaFoe", NetworkTypes.Online, GameModes.EA_FPSGunGame, DestinationFeed.ac_kf)]
    [InlineData("ArenaFoe", Player, NetworkTypes.Online, GameModes.EA_BattleRoyale, DestinationFeed.ac_kf)]
    [InlineData(Player, "ArenaFoe", NetworkTypes.Offline, GameModes.EA_FPSGunGame, DestinationFeed.other_terminal)]
    [InlineData(Player, "ArenaFoe", NetworkTypes.Online, GameModes.EA_FreeFlight, DestinationFeed.other_terminal)]
    [InlineData("unknown", Player, NetworkTypes.Online, GameModes.EA_FPSGunGame, DestinationFeed.ignore)]
    [InlineData("ArenaFoe", "OtherFoe", NetworkTypes.Online, GameModes.EA_FPSGunGame, DestinationFeed.ignore)]
    public void ArenaKillsNeedThePlayerAnOnlineNetworkAndAnAllowedMode(string attacker, string victim, NetworkTypes network, GameModes mode, DestinationFeed feed)
    {
        Assert.Equal(feed, Classify(GameStates.ArenaCommander, attacker, victim, network: network, mode: mode).destinationfeed);
    }

    /// <summary>
    /// The handle match ignores case, so "playerone" counts as the player; a player death goes to
    /// pu_death, but an NPC or turret killer, or a crash, sends it to oopsies_kf.
    /// </summary>
    [Theory]
    [InlineData("playerone", "VictimGuy", DeathType.Bullet, DestinationFeed.pu_kf)]
    [InlineData("RivalPilot", Player, DeathType.VehicleDestruction, DestinationFeed.pu_death)]
    [InlineData("PU_Human_Enemy_GroundCombat_NPC_1", Player, DeathType.Bullet, DestinationFeed.oopsies_kf)]
    [InlineData("PU_SecurityNetwork_Turret_2", Player, DeathType.Bullet, DestinationFeed.oopsies_kf)]
    [InlineData("RivalPilot", Player, DeathType.Crash, DestinationFeed.oopsies_kf)]
    [InlineData("RivalPilot", "VictimGuy", DeathType.Bullet, DestinationFeed.other_terminal)]
    public void PersistentUniverseKillsAreSeenFromThePlayersSide(string attacker, string victim, DeathType deathType, DestinationFeed feed)
    {
        var data = Classify(GameStates.PersistentUniverse, attacker, victim, deathType);

        Assert.Equal(feed, data.destinationfeed);
        // Only oopsies_kf results are required to carry a non-empty killFeedComment.
        if (feed == DestinationFeed.oopsies_kf)
            Assert.NotEmpty(data.killFeedComment);
    }

    [Fact]
    public void KillOutsideArenaAndUniverseGoesToTheTerminalOnly()
    {
        // MainMenu is neither arena nor universe, so even the player's own kill goes to the
        // terminal only.
        Assert.Equal(DestinationFeed.other_terminal, Classify(GameStates.MainMenu, Player, "VictimGuy").destinationfeed);
    }
}
