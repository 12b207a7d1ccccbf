/*
 * Keeps the live game state (state, mode, map, network type and player handle) and turns the
 * sink's Apply calls into logging plus change events. Each public property has a private setter
 * that raises its event only when the new value differs from the backing field, so subscribers see
 * transitions, not repeats. Logging is gated separately by the `_previous*` trackers, so a log
 * line and an event can disagree. ApplyGameMode also derives GameState from the mode before
 * storing the mode itself. Reset writes most backing fields directly, so no change events fire for
 * them.
 */
using BrideRen.Logging;

namespace BrideRen.Managers.GameStateMgmt
{
    /// <summary>
    /// Holds the current game state (GameState, GameMode, Map, NetworkType,
    /// RSIHandle), logs transitions and raises change events for subscribers.
    /// </summary>
    internal class GameStateManager : IGameStateSink
    {

        /// <summary>
        /// Backing field for RSIHandle; both this and the tracker start empty, so a first
        /// ApplyRSIHandle(string.Empty) logs at Verbose and raises no RSIHandleFound.
        /// </summary>
        private string   _rsiHandle         = string.Empty;
        /// <summary>
        /// Only chooses which log line ApplyRSIHandle writes; it never gates the event.
        /// </summary>
        private string   _previousRsiHandle  = string.Empty;

        // Sentinel for GameMode is 'unknown' (-2147483648).
        private GameModes _previousGameMode = GameModes.unknown;

        // Sentinel for Map is Maps.UNDEFINED.
        private Maps _previousMap = Maps.UNDEFINED;

        /// <summary>
        /// These backing fields start at their enum's default value until an Apply call or Reset
        /// sets them.
        /// </summary>
        private GameStates   _gameState;
        private GameModes    _gameMode;
        private Maps         _map;
        private NetworkTypes _networkType;

        // Previous-value trackers for diff-gated logging.
        private GameStates   _previousGameState;
        /// <summary>
        /// Compared in ApplyNetworkType only to suppress duplicate "NetworkType set to" lines.
        /// </summary>
        private NetworkTypes _previousNetworkType;

        /// <summary>
        /// Owns the log events; LogEvent below forwards subscriptions straight to it.
        /// </summary>
        private LogSource _log = new("GmState", TerminalColors.GetColor(TerminalColor.GameState));

        // -------------------------------------------------------------------------
        // Public read-only properties — authoritative current state.
        // -------------------------------------------------------------------------

        public NetworkTypes NetworkType
        {
            get => _networkType;
            private set
            {
                // Equal values are dropped here, so repeated ApplyNetworkType calls with the same
                // value raise NetworkTypeChanged once.
                if (value != _networkType)
                {
                    _networkType = value;
                    // The field is written before the event fires, so handlers reading NetworkType
                    // already see the new value.
                    NetworkTypeChanged?.Invoke(this, new NetworkTypeChangedEventArgs(value));
                }
            }
        }

        public GameStates GameState
        {
            get => _gameState;
            private set
            {
                if (value != _gameState)
                {
                    _gameState = value;
                    GameStateChanged?.Invoke(this, new GameStateChangedEventArgs(value));
                }
            }
        }

        public GameModes GameMode
        {
            get => _gameMode;
            private set
            {
                if (value != _gameMode)
                {
                    _gameMode = value;
                    GameModeChanged?.Invoke(this, new GameModeChangedEventArgs(value));
                }
            }
        }

        public Maps Map
        {
            get => _map;
            private set
            {
                if (value != _map)
                {
                    _map = value;
                    MapChanged?.Invoke(this, new MapChangedEventArgs(value));
                }
            }
        }

        public string RSIHandle
        {
            get => _rsiHandle;
            private set
            {
                // String inequality here is ordinal and case-sensitive, so "Pilot" then "pilot"
                // counts as a change and raises RSIHandleFound again.
                if (value != _rsiHandle)
                {
                    _rsiHandle = value;
                    RSIHandleFound?.Invoke(this, new RSIHandleFoundEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Subscribers attach to the LogSource's own event; this class never raises it itself.
        /// </summary>
        public event EventHandler<LogEventArgs> LogEvent
        {
            add => _log.LogEvent += value;
            remove => _log.LogEvent -= value;
        }

        // -------------------------------------------------------------------------
        // Public events — subscribe to authoritative state change notifications.
        // -------------------------------------------------------------------------

        public event EventHandler<RSIHandleFoundEventArgs>?     RSIHandleFound;
        public event EventHandler<GameStateChangedEventArgs>?   GameStateChanged;
        public event EventHandler<NetworkTypeChangedEventArgs>? NetworkTypeChanged;
        public event EventHandler<GameModeChangedEventArgs>?    GameModeChanged;
        public event EventHandler<MapChangedEventArgs>?         MapChanged;
        /// <summary>
        /// Raised only by ApplyLeavingActiveSession; no property change triggers it.
        /// </summary>
        public event EventHandler<LeavingActiveSessionEventArgs>? LeavingActiveSession;

        // -------------------------------------------------------------------------
        // Sink interface
        // -------------------------------------------------------------------------

        public void ApplyGameState(GameStates gameState)
        {
            // SetGameMode calls this for every ApplyGameMode, so each mode update also writes a
            // GameState log line, at Info on change or Trace otherwise.
            if (gameState != _previousGameState)
            {
                _log.Info($"GameState is {gameState}");
                _previousGameState = gameState;
            }
            else
            {
                _log.Trace($"GameState is unchanged: {gameState}");
            }
            // The setter raises GameStateChanged only if the value differs from `_gameState`,
            // which Reset can set without an event.
            GameState = gameState;
        }

        public void ApplyGameMode(GameModes mode)
        {
            // Besides storing the mode, this also updates GameState through SetGameStateFromMode.
            SetGameMode(mode);
        }

        public void ApplyMap(Maps map)
        {
            // UNDEFINED updates the tracker but is not logged; for example, going from a lobby map
            // to UNDEFINED is silent in the log yet still raises MapChanged below.
            if (map != _previousMap)
            {
                _previousMap = map;
                if (map != Maps.UNDEFINED)
                {
                    _log.Info($"[EA Lobby] map has changed to {map}");
                }
            }
            Map = map;
        }

        public void ApplyNetworkType(NetworkTypes networkType)
        {
            // The tracker is updated after this check whatever the outcome, so UNDEFINED also
            // resets the log comparison.
            if (networkType != _previousNetworkType && networkType != NetworkTypes.UNDEFINED)
            {
                _log.Info($"NetworkType set to: {networkType}");
            }
            _previousNetworkType = networkType;
            NetworkType          = networkType;
        }

        public void ApplyRSIHandle(string rsiHandle)
        {
            // Only the log level depends on this; RSIHandle below still decides on its own whether
            // to raise RSIHandleFound.
            if (rsiHandle != _previousRsiHandle)
            {
                _log.Default("RSI Handle located: " + rsiHandle);
                _previousRsiHandle = rsiHandle;
            }
            else
            {
                _log.Verbose("RSI Handle found and unchanged: " + rsiHandle);
            }
            RSIHandle = rsiHandle;
        }

        public void ApplyLeavingActiveSession()
        {
            // Carries the current RSIHandle but changes no state; the timestamp is taken when the
            // args are built.
            LeavingActiveSession?.Invoke(this, new LeavingActiveSessionEventArgs(RSIHandle));
        }

        // -------------------------------------------------------------------------
        // Private helpers
        // -------------------------------------------------------------------------

        /// <summary>
        /// Derives the appropriate GameState from a GameMode value.
        /// SC_Frontend → MainMenu, SC_Default → PersistentUniverse,
        /// all others → ArenaCommander.
        /// </summary>
        /// <param name="gameMode">The game mode to evaluate.</param>
        private void SetGameStateFromMode(GameModes gameMode)
        {
            // For example, SC_Default gives PersistentUniverse; any other mode, including unknown,
            // gives ArenaCommander.
            if (gameMode == GameModes.SC_Frontend)
            {
                ApplyGameState(GameStates.MainMenu);
            }
            else if (gameMode == GameModes.SC_Default)
            {
                ApplyGameState(GameStates.PersistentUniverse);
            }
            else
            {
                ApplyGameState(GameStates.ArenaCommander);
            }
        }

        /// <summary>
        /// Applies a new game mode, updates GameState to match, and logs on change.
        /// </summary>
        /// <param name="gameMode">The new game mode.</param>
        private void SetGameMode(GameModes gameMode)
        {
            // GameState is set before GameMode, so GameStateChanged handlers still read the
            // previous GameMode.
            SetGameStateFromMode(gameMode);
            // Only real session modes go through the GameMode setter and its event.
            if (gameMode != GameModes.SC_Frontend && gameMode != GameModes.SC_Default)
            {
                // Logs on change against the tracker, not the backing field, so a mode seen before
                // SC_Frontend is logged again when it returns.
                if (gameMode != _previousGameMode)
                {
                    _log.Info($"GameMode is {gameMode}");
                }
                _previousGameMode = gameMode;
                GameMode          = gameMode;
            }
            else
            {
                // SC_Frontend and SC_Default are stored directly, with no GameModeChanged event
                // and no log. For example, EA_Duel_Wingman, then SC_Frontend, then EA_Duel_Wingman
                // raises GameModeChanged again on the return, because the backing field now holds
                // SC_Frontend.
                _gameMode = _previousGameMode = gameMode;
            }
        }

        /// <summary>
        /// Resets all managed state to clean startup defaults.
        /// RSI Handle  → string.Empty
        /// Map         → Maps.UNDEFINED
        /// Game mode   → GameModes.unknown
        /// GameState   → GameStates.MainMenu
        /// NetworkType → NetworkTypes.UNDEFINED
        /// </summary>
        public void Reset()
        {
            // The handle goes through ApplyRSIHandle, so RSIHandleFound fires with an empty handle
            // if one was set; the fields below change with no events, so subscribers keep their
            // old values.
            ApplyRSIHandle(string.Empty);
            _networkType = _previousNetworkType = NetworkTypes.UNDEFINED;
            _gameMode    = _previousGameMode     = GameModes.unknown;
            _map         = _previousMap          = Maps.UNDEFINED;
            // Setting both field and tracker to MainMenu means a later ApplyGameState(MainMenu)
            // logs at Trace and raises no event.
            _gameState   = _previousGameState    = GameStates.MainMenu;
            _log.Trace("GameStateManager.Reset() has been comleted");
        }
    }

    // -------------------------------------------------------------------------
    // Event argument types
    // -------------------------------------------------------------------------

    public class LeavingActiveSessionEventArgs : EventArgs
    {
        /// <summary>
        /// A public mutable field, unlike the read-only LeaveTimeStamp, which is fixed in UTC when
        /// the args are built.
        /// </summary>
        public string RSIHandle;
        public DateTime LeaveTimeStamp { get; }

        public LeavingActiveSessionEventArgs(string rsiHandle)
        {
            RSIHandle = rsiHandle;
            LeaveTimeStamp = DateTime.UtcNow;
        }
    }

    public class RSIHandleFoundEventArgs : EventArgs
    {
        public string RSIHandle { get; }

        public RSIHandleFoundEventArgs(string rsiHandle)
        {
            RSIHandle = rsiHandle;
        }
    }

    public class GameStateChangedEventArgs : EventArgs
    {
        public GameStates GameState { get; }

        public GameStateChangedEventArgs(GameStates gameState)
        {
            GameState = gameState;
        }
    }

    public class GameModeChangedEventArgs : EventArgs
    {
        public GameModes GameMode { get; }

        public GameModeChangedEventArgs(GameModes gameMode)
        {
            GameMode = gameMode;
        }
    }

    public class MapChangedEventArgs : EventArgs
    {
        public Maps Map { get; }

        public MapChangedEventArgs(Maps map)
        {
            Map = map;
        }
    }

    public class ErrorProcessingEventArgs : EventArgs
    {
        public string ErrorMessage { get; }

        public ErrorProcessingEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }
    }

    public class NetworkTypeChangedEventArgs : EventArgs
    {
        public NetworkTypes NetworkType { get; }

        public NetworkTypeChangedEventArgs(NetworkTypes networkType)
        {
            NetworkType = networkType;
        }
    }
}
