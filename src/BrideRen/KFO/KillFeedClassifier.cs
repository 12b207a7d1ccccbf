using BrideRen.Logging;
using BrideRen.Managers.GameStateMgmt;
using BrideRen.Strings;
using static BrideRen.RegexStrings.KillFeedRegex;

namespace BrideRen.KFO;

/// <summary>
/// Decides which feed a kill goes to from the kill data and the game state captured with it. It
/// only writes the destination and, for oopsies, the comment.
/// </summary>
public static class KillFeedClassifier
{
    // Game modes that produce AC kill feed events.
    private static readonly HashSet<GameModes> AllowedACGameModes = new()
    {
        GameModes.EA_Control,
        GameModes.EA_FPSGunGame,
        GameModes.EA_SquadronBattle,
        GameModes.EA_Elimination,
        GameModes.EA_TeamElimination,
        GameModes.EA_FPSKillConfirmed,
        GameModes.EA_VehicleKillConfirmed,
        GameModes.EA_Duel_Wingman,
        GameModes.EA_BattleRoyale,
    };

    /// <summary>
    /// Classifies the destination feed for a kill entry.
    /// Pure logic — no HTTP, no I/O, no side effects on <paramref name="killData"/>
    /// beyond setting destinationfeed (and killFeedComment for PU oopsies).
    ///
    /// RSIHandle / NetworkType / GameMode are read from
    /// <c>killData.gameStateData</c>.
    /// </summary>
    public static void ClassifyKillFeed(ref KillFeedData killData, Action<LogLevel, string> _log)
    {
        // ------------------------------------------------------------------ --
        // Shared pre-filter — applies to both ArenaCommander and PersistentUniverse.
        // ------------------------------------------------------------------ --
        if (killData.deathType == KillFeedData.DeathType.Suicide ||
            killData.deathType == KillFeedData.DeathType.SelfDestruct)
        {
            // Suicide and self-destruct are dropped before any game-state check. They never reach
            // a feed, even when the local player is involved.
            _log(LogLevel.Trace, "DeathType.Suicide || DeathType.SelfDestruct -> backspace fast travel");
            killData.destinationfeed = KillFeedData.DestinationFeed.ignore;
            return;
        }

        // NPC victims are dropped in every game state, before the attacker is looked at.
        if (IsNPC(killData.victim))
        {
            killData.destinationfeed = KillFeedData.DestinationFeed.ignore;
            return;
        }

        // ------------------------------------------------------------------ --
        // Branch on game state.
        // ------------------------------------------------------------------ --
        switch (killData.gameStateData.GameState)
        {
            case GameStates.ArenaCommander:
                ClassifyArenaCommander(ref killData, (level, message) => _log(level, "[AC] " + message));
                break;

            case GameStates.PersistentUniverse:
                ClassifyPersistentUniverse(ref killData, (level, message) => _log(level, "[PU] " + message));
                break;

            // Any other state, such as MainMenu, routes to other_terminal rather than being
            // ignored.
            default:
                _log(LogLevel.Default, "WTF? Some how you got a kill when not in the game? hacker...");
                killData.destinationfeed = KillFeedData.DestinationFeed.other_terminal;
                break;
        }
    }

    /// <summary>
    /// AC-mode classifier. Posts to ac_kf when the local player is involved and
    /// the realm is Online in an allowed AC game mode; otherwise routes to
    /// other_terminal.
    /// </summary>
    private static void ClassifyArenaCommander(ref KillFeedData killData, Action<LogLevel, string> _log)
    {
        string rsiHandle       = killData.gameStateData.RSIHandle;
        // The comparison ignores case. An empty handle matches only an empty attacker or victim
        // name.
        bool   isAttackerActive = killData.attacker.Equals(rsiHandle, StringComparison.OrdinalIgnoreCase);
        bool   isVictimActive   = killData.victim.Equals  (rsiHandle, StringComparison.OrdinalIgnoreCase);

        // Kills that involve neither side as the local player are ignored in AC, whereas PU sends
        // them to other_terminal.
        if (!isAttackerActive && !isVictimActive)
        {
            killData.destinationfeed = KillFeedData.DestinationFeed.ignore;
            return;
        }

        // When both are true (player shot themselves) treat as victim perspective.
        if (isAttackerActive && isVictimActive)
        {
            _log(LogLevel.Trace, "isAttackerActive && isVictimActive -> true (Self-inserted bullet to foot at rapid velocity)");
            isAttackerActive = false;
        }

        // Both conditions must hold. Offline or UNDEFINED network, or an unlisted mode, sends
        // involved kills to other_terminal instead of ac_kf.
        bool isAllowedGameMode = killData.gameStateData.NetworkType == NetworkTypes.Online
                                 && AllowedACGameModes.Contains(killData.gameStateData.GameMode);

        if (isAttackerActive)
        {
            // isVictimActive is always false here; the self-shot case cleared
            // isAttackerActive above.
            if (isAllowedGameMode)
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.ac_kf;
            }
            else
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.other_terminal;
            }
        }
        else if (isVictimActive)
        {
            // The match is exact and case-sensitive, so "Unknown" is not ignored here and is
            // routed by game mode instead.
            if (killData.attacker.Equals("unknown", StringComparison.Ordinal))
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.ignore;
                return;
            }
            // victim-perspective kill for the local player (e.g.
            // another player kills them in AC).
            if (isAllowedGameMode)
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.ac_kf;
            }
            else
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.other_terminal;
            }
        }
    }

    /// <summary>
    /// PU-mode classifier. Active player wins as attacker → pu_kf; active
    /// player is victim with NPC/turret attacker or accidental deaths → oopsies;
    /// otherwise victim → pu_death.
    /// </summary>
    private static void ClassifyPersistentUniverse(ref KillFeedData killData, Action<LogLevel, string> _log)
    {
        string rsiHandle = killData.gameStateData.RSIHandle;
        bool isAttackerNPC = IsAttackerNPC(killData.attacker);
        if (isAttackerNPC)
        {
            _log(LogLevel.Trace, "isAttackerNPC -> true");
        }
        // Substring match, case-sensitive, anywhere in the attacker name.
        bool isAttackerTurret = killData.attacker.Contains(NPCStationTurretsPattern);
        if (isAttackerTurret)
        {
            _log(LogLevel.Trace, "isAttackerTurret -> true");
        }

        // Determine active-player perspective: attacker wins when it is the local player.
        if (killData.attacker.Equals(rsiHandle, StringComparison.OrdinalIgnoreCase) &&
            !killData.victim.Equals(rsiHandle, StringComparison.OrdinalIgnoreCase))
        {
            // Active player is the killer.
            killData.destinationfeed = KillFeedData.DestinationFeed.pu_kf;
            return;
        }

        // Also reached when attacker and victim are both the local player, because the branch
        // above requires the victim to differ. Every Explosion death lands in oopsies. Its own
        // clause excludes NPC and turret attackers, but those are already matched by the earlier
        // clauses.
        if (killData.victim.Equals(rsiHandle, StringComparison.OrdinalIgnoreCase))
        {
            // Active player is the victim — could be oopsies or a regular death.
            if (isAttackerNPC || isAttackerTurret ||
                killData.deathType == KillFeedData.DeathType.Crash ||
                (killData.deathType == KillFeedData.DeathType.Explosion &&
                (!isAttackerNPC && !isAttackerTurret)) ||
                killData.deathType == KillFeedData.DeathType.BoundaryViolation)
            {
                if (killData.attacker.Equals(rsiHandle, StringComparison.OrdinalIgnoreCase))
                {
                    _log(LogLevel.Trace, "activePlayer == attacker && victim -> true (Dead by own stupidity.)");
                }

                // The comment priority is NPC, then turret. The crash text covers every other
                // case, including explosions, boundary violations and the player's own kill.
                if (isAttackerNPC)
                {
                    killData.killFeedComment = string.Format(OopsiesStrings.GetNPCString(), killData.gameStateData.RSIHandle);
                }
                else if (isAttackerTurret)
                {
                    killData.killFeedComment = string.Format(OopsiesStrings.GetNPCTurretString(), killData.gameStateData.RSIHandle);
                }
                else
                {
                    killData.killFeedComment = string.Format(OopsiesStrings.GetCrashString(), killData.gameStateData.RSIHandle);
                }
                killData.destinationfeed = KillFeedData.DestinationFeed.oopsies_kf;
            }
            else
            {
                killData.destinationfeed = KillFeedData.DestinationFeed.pu_death;
            }
            return;
        }

        // Player not directly involved — relayed/other terminal.
        killData.destinationfeed = KillFeedData.DestinationFeed.other_terminal;
    }
}
