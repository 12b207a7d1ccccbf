/*
 * Feeds log lines through a GameStateProcessor into a GameStateManager and checks the handle,
 * state, network, mode and map it derives, and the event it raises when a session ends. The same
 * manager can be passed to Apply again, so later lines build on the state left by earlier ones.
 */
using BrideRen.Managers.GameStateMgmt;
using BrideRen.Processors;

namespace BrideRen.Tests;

/// <summary>
/// Log lines through GameStateProcessor into GameStateManager, as the window joins them.
/// </summary>
public class GameStateTests
{
    private static GameStateManager Apply(GameStateManager manager, params string[] lines)
    {
        // A new processor each call; it is disposed when Apply returns, while the manager keeps
        // the state.
        using var processor = new GameStateProcessor(manager);
        foreach (var line in lines)
            processor.EnqueueItem(line);
        // EnqueueItem only queues, so the assertions wait until isWorkRemaining turns false, for
        // at most five seconds.
        Assert.True(SpinWait.SpinUntil(() => !processor.isWorkRemaining, 5000));
        return manager;
    }

    /// <summary>
    /// Only the main-menu line moves the state, to MainMenu; the login and inventory lines set the
    /// handle and leave the state at Default.
    /// </summary>
    [Theory]
    [InlineData("<2026-12-01T20:00:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: geid 1 - accountId 2 - name PlayerOne - state STATE_CURRENT [Team_GameServices][Login]", "PlayerOne", GameStates.Default)]
    [InlineData("<2026-12-01T20:00:02.000Z> [Notice] <CEntityComponentFrontendPUUIProvider::AddAccessibleDestinations> Added accessible destinations for player [PlayerTwo] [Team_Frontend]", "PlayerTwo", GameStates.MainMenu)]
    [InlineData("<2026-12-01T20:00:07.000Z> [Notice] <RequestInventory> Request Inventory for location 1 completed for Player[PlayerThree] [Team_Inventory]", "PlayerThree", GameStates.Default)]
    public void HandleComesFromLoginMainMenuAndInventoryLines(string line, string handle, GameStates state)
    {
        var manager = Apply(new GameStateManager(), line);

        Assert.Equal(handle, manager.RSIHandle);
        Assert.Equal(state, manager.GameState);
    }

    [Fact]
    public void ArenaLobbyModeMapAndNetworkLinesSetTheArenaState()
    {
        // Lobby, network, mode and map lines in this order; the network line names two changes,
        // and the last target, Custom, is what the manager keeps.
        var manager = Apply(new GameStateManager(),
            "<2026-12-01T20:04:00.000Z> [Notice] <[EALobby] EALobbyCreate> [EALobby] Lobby created [Team_ArenaCommander]",
            "<2026-12-01T20:04:02.000Z> [Notice] <[EALobby] SettingMatchNetworkType> [EALobby] Changing network type from Offline[0] to Online[1] and then from Online[1] to Custom[2] [Team_ArenaCommander]",
            "<2026-12-01T20:04:03.000Z> Mode[EA_Duel][36]",
            "<2026-12-01T20:04:04.000Z> Map[EA_Kareah][19]");

        Assert.Equal(GameStates.ArenaCommander, manager.GameState);
        Assert.Equal(NetworkTypes.Custom, manager.NetworkType);
        Assert.Equal(GameModes.EA_Duel, manager.GameMode);
        Assert.Equal(Maps.EA_Kareah, manager.Map);
    }

    [Fact]
    public void GameRulesLineSetsTheModeOnlyWhenItEndsWithItsTags()
    {
        // The same line twice: with text after its closing tags it is ignored and the state stays
        // Default; ending on the tags it sets PersistentUniverse and SC_Default.
        const string launch = "<2026-12-01T20:00:05.000Z> [Notice] <Context Establisher Done> establisher=\"CReplicationModel\" map=\"megamap\" gamerules=\"SC_Default\" [Team_Network][Network]";
        var manager = Apply(new GameStateManager(), launch + " trailing text");
        Assert.Equal(GameStates.Default, manager.GameState);

        // The manager is reused, so this line is applied to the state the first call left.
        Apply(manager, launch);
        Assert.Equal(GameStates.PersistentUniverse, manager.GameState);
        Assert.Equal(GameModes.SC_Default, manager.GameMode);
    }

    [Fact]
    public void GameModeDestroyedRaisesLeavingActiveSessionWithTheHandle()
    {
        var manager = new GameStateManager();
        var left = new List<string>();
        // The event carries the handle the earlier login line set; one GameModeDestroyed line
        // raises it exactly once.
        manager.LeavingActiveSession += (s, e) => left.Add(e.RSIHandle);

        Apply(manager,
            "<2026-12-01T20:00:00.000Z> [Notice] <AccountLoginCharacterStatus_Character> Character: name PlayerOne - state STATE_CURRENT [Team_GameServices][Login]",
            "<2026-12-01T20:07:00.000Z> [Notice] <[GameRules] GameRulesActionEvent_GameModeDestroyed> [Team_ArenaCommander][GameRules]");

        Assert.Equal(new[] { "PlayerOne" }, left);
    }
}
