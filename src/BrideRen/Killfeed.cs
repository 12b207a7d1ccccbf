/*
 * Joins the game-log pipeline to the window. Lines from the live monitor or from a replay go into
 * the message queue controller, which sends game-state lines to the game-state processor and kill
 * lines to the orchestrator along with a game-state snapshot. The kill handler waits for the
 * game-state queue to drain, and the session-end handler waits for the orchestrator queue, so each
 * kill and each summary sees the state of every line queued before it. Menu handlers apply and
 * persist the install GUID, the WebSocket settings, the replay controls and the terminal filters.
 * Closing stops the producers first, then disposes the queues.
 */
using BrideRen.KFO;
using BrideRen.Logging;
using BrideRen.Managers;
using BrideRen.Managers.GameStateMgmt;
using BrideRen.Managers.RealmSettings;
using BrideRen.Monitors;
using BrideRen.Processors;
using BrideRen.Properties;
using BrideRen.Security;
using BrideRen.Websocket;
using VelmeRex;

namespace BrideRen
{
    /// <summary>
    /// The killfeed window. It creates the watcher, the log monitor, the queues and the processors,
    /// joins them, and writes every log event to the Terminal.
    /// </summary>
    public partial class Killfeed : Form
    {
        /// <summary>
        /// The window's own log source, used for errors from the GUID box, the port box and the
        /// realm-settings calls.
        /// </summary>
        private readonly LogSource _log = new LogSource("Terminal", TerminalColors.GetColor(TerminalColor.Default));

        private readonly GameStateManager gameStateManager = new GameStateManager();
        private readonly GameStateProcessor gameStateProcessor;
        private readonly MessageQueueController messageQueueController = new MessageQueueController();
        private readonly KillfeedOrchestrator killfeedOrchestrator = new KillfeedOrchestrator();
        /// <summary>
        /// Not readonly because UpdateRealmSettings takes it by ref.
        /// </summary>
        private RealmSettingsManager realmSettingsManager = new RealmSettingsManager();
        private readonly SCexeWatcher scExeWatcher = new SCexeWatcher();
        /// <summary>
        /// Cancelled in FormClosing to end the executable watcher loop started in Killfeed_Shown.
        /// </summary>
        private readonly CancellationTokenSource watcherCts = new CancellationTokenSource();
        /// <summary>
        /// Null until the first replay is opened, and replaced by each later OpenReplay.
        /// </summary>
        private ReplayManager? replayManager;

        public Killfeed()
        {
            // The server raises this while it is built, before Instance can be read.
            KillfeedWebSocketServer.OnInstanceCreated += server => server.LogEvent += OnLogEvent;

            InitializeComponent();

            // Assigned here rather than inline because it needs the gameStateManager instance.
            gameStateProcessor = new GameStateProcessor(gameStateManager);
            // Must run before GameLog_Monitor.Instance is read below.
            GameLog_Monitor.Initialize();

            // Each component's log events go through OnLogEvent to the terminal.
            _log.LogEvent += OnLogEvent;
            gameStateManager.LogEvent += OnLogEvent;
            gameStateProcessor.LogEvent += OnLogEvent;
            messageQueueController.LogEvent += OnLogEvent;
            killfeedOrchestrator.LogEvent += OnLogEvent;
            scExeWatcher.LogEvent += OnLogEvent;
            GameLog_Monitor.Instance.LogEvent += OnLogEvent;
            realmSettingsManager.SettingsFetchFailed += (s, message) => _log.Error("Realm settings fetch failed: " + message);
            realmSettingsManager.AuthorizationChanged += (s, realms) => _log.Warning("Realm no longer authorized: " + string.Join(", ", realms));

            // The watcher reports the executable's folder (LIVE\Bin64); Game.log is one folder up.
            scExeWatcher.RootPathChanged += (s, e) => GameLog_Monitor.Instance.SetRootPath(Path.GetDirectoryName(e.RootPath));
            // Live lines enter the same queue as replay lines, so both take the same path from
            // here on.
            GameLog_Monitor.Instance.LogEntryReported += (s, e) => messageQueueController.EnqueueMessage(e.LogMessage);

            // Game-state lines go to the processor's own queue, and kill lines are handled by
            // MessageQueueController_OnActorKillMessage.
            messageQueueController.OnGameStateMessage += (s, e) => gameStateProcessor.EnqueueItem(e.GameStateMessage);
            messageQueueController.OnActorKillMessage += MessageQueueController_OnActorKillMessage;

            gameStateManager.RSIHandleFound += GameStateManager_RSIHandleFound;
            gameStateManager.LeavingActiveSession += GameStateManager_LeavingActiveSession;
            killfeedOrchestrator.NeedRealmSettingsUpdate += KillfeedOrchestrator_NeedRealmSettingsUpdate;
        }

        /// <summary>
        /// Log events can arrive from worker threads during or after closing, so nothing is written
        /// once the terminal control is disposed.
        /// </summary>
        private void OnLogEvent(object? sender, LogEventArgs e)
        {
            if (!terminal.IsDisposed)
                Terminal.WriteLog(e);
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting. It is dropped before the handle
        /// exists or after disposal.
        /// </summary>
        private void OnUI(Action action)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(action);
        }

        #region Live path

        private void Killfeed_Shown(object sender, EventArgs e)
        {
            // Terminal output is enabled only once the window is shown.
            terminal.CanDisplayLogs = true;

            // IsRunningChanged can be raised from the worker thread that runs Start or Stop, so
            // the check mark is updated through OnUI.
            KillfeedWebSocketServer.Instance.IsRunningChanged += (s, args) => OnUI(() => wsStartStopItem.Checked = KillfeedWebSocketServer.IsRunning);
            KillfeedWebSocketServer.Instance.Settings = WebSocketSettingsManager.LoadSettings();
            ShowWebSocketSettings();

            // A saved value that does not parse skips the realm lookup until a GUID is entered.
            if (Guid.TryParse(Settings.Default.InstallGuid, out var installGuid))
            {
                installGuidBox.Text = installGuid.ToString();
                // Not awaited. Failures are reported through _log inside ApplyInstallGuidAsync.
                _ = ApplyInstallGuidAsync(installGuid);
            }

            // Runs on the thread pool until watcherCts is cancelled.
            _ = Task.Run(() => scExeWatcher.WatchForGameEXEAsync("StarCitizen.exe", watcherCts.Token));
        }

        /// <summary>
        /// A kill is classified with the game state of every line before it, so the snapshot is
        /// taken once the game-state queue has drained.
        /// </summary>
        private void MessageQueueController_OnActorKillMessage(object? sender, ActorKillMessageEventArgs e)
        {
            // Busy-waits on the thread that raised the event, not the game-state thread.
            SpinWait.SpinUntil(() => !gameStateProcessor.isWorkRemaining);
            killfeedOrchestrator.EnqueueMessage(e.ActorKillMessage, CurrentGameState());
        }

        private GameStateData CurrentGameState()
        {
            // Builds a new object with the values read at this moment, so later state changes do
            // not alter what the queued kill carries.
            return new GameStateData
            {
                GameState = gameStateManager.GameState,
                NetworkType = gameStateManager.NetworkType,
                GameMode = gameStateManager.GameMode,
                Map = gameStateManager.Map,
                RSIHandle = gameStateManager.RSIHandle
            };
        }

        private void GameStateManager_LeavingActiveSession(object? sender, LeavingActiveSessionEventArgs e)
        {
            // The summary covers every kill queued before the match ended.
            SpinWait.SpinUntil(() => !killfeedOrchestrator.isWorkRemaining);
            // Called only after the orchestrator queue has emptied.
            killfeedOrchestrator.ReportACKillFeed(e.RSIHandle);
        }

        private void GameStateManager_RSIHandleFound(object? sender, RSIHandleFoundEventArgs e)
        {
            // An empty handle is ignored, so no colour, realm or avatar lookup runs for it.
            if (string.IsNullOrEmpty(e.RSIHandle))
                return;

            killfeedOrchestrator.SetEmbedColor(e.RSIHandle);
            // With a linked realm, UpdateRealm is called with the new handle. Without one, only
            // the author icon is fetched.
            Task authorIcon = killfeedOrchestrator.CurrentGuidRealm is GuidRealm realm
                ? killfeedOrchestrator.UpdateRealm(realm, e.RSIHandle)
                : killfeedOrchestrator.GetAuthorIconURL(e.RSIHandle);
            // Waited for on the game-state thread, so kills after the login line carry the avatar.
            Task.WaitAll(killfeedOrchestrator.GetRSIAvatarLink(e.RSIHandle), authorIcon);
        }

        private void Killfeed_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Producers stop first (watcher, log monitor, server, replay), so nothing new is
            // queued while the queues are disposed.
            watcherCts.Cancel();
            GameLog_Monitor.Instance.StopMonitoringGameLog();
            if (KillfeedWebSocketServer.IsRunning)
                KillfeedWebSocketServer.Instance.Stop();
            replayManager?.Stop();

            // Disposed in pipeline order, from the message queue through game state to the
            // orchestrator.
            messageQueueController.Dispose();
            gameStateProcessor.Dispose();
            killfeedOrchestrator.Dispose();
        }

        #endregion

        #region Discord

        private void installGuidBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Keeps the Enter key from reaching the text box.
            e.SuppressKeyPress = true;
            ApplyInstallGuidBox();
        }

        private void discordMenu_DropDownClosed(object sender, EventArgs e) => ApplyInstallGuidBox();

        /// <summary>
        /// Mono turns Enter in a menu text box into a click that closes the menu, so the box is
        /// also applied when its menu closes; an unchanged value is not applied again.
        /// </summary>
        private void ApplyInstallGuidBox()
        {
            // The trimmed text is compared with the stored string, which is in Guid.ToString()
            // form. The same GUID typed in upper case does not match, so it is parsed and saved
            // again.
            if (installGuidBox.Text.Trim() == Settings.Default.InstallGuid)
                return;

            if (!Guid.TryParse(installGuidBox.Text.Trim(), out var installGuid))
            {
                _log.Error("Install GUID is not a GUID: " + installGuidBox.Text);
                return;
            }

            // The box and the setting both get the normalized form, so the check above matches on
            // the next close.
            installGuidBox.Text = Settings.Default.InstallGuid = installGuid.ToString();
            Settings.Default.Save();
            _ = ApplyInstallGuidAsync(installGuid);
        }

        /// <summary>
        /// A null realm means the service refused the request, failed, or returned no realm.
        /// Otherwise settings are refreshed and passed to the orchestrator before the realm is
        /// updated with the current handle, which may still be empty before login.
        /// </summary>
        private async Task ApplyInstallGuidAsync(Guid installGuid)
        {
            GuidRealm? realm = await EphemeralTokenManager.FetchGuidRealm(installGuid);
            if (realm is null)
            {
                _log.Error("Install GUID " + installGuid + " is not linked to a Discord server.");
                return;
            }

            await RefreshRealmSettingsAsync(realm);
            killfeedOrchestrator.UpdateRealmSettings(ref realmSettingsManager);
            await killfeedOrchestrator.UpdateRealm(realm, gameStateManager.RSIHandle);
        }

        private async Task RefreshRealmSettingsAsync(GuidRealm realm)
        {
            // An empty token is how a failed or refused request shows up.
            string token = await EphemeralTokenManager.GetWriteTokenAsync(realm.Guid);
            if (string.IsNullOrEmpty(token))
            {
                _log.Error("No write token for " + realm.Name + "; realm settings not refreshed.");
                return;
            }
            // Refreshes only this one realm, with its id converted to ulong.
            await realmSettingsManager.RefreshAsync(new[] { (ulong)realm.Realm }, token);
        }

        /// <summary>
        /// Runs when the orchestrator asks for fresh realm settings. Without a current realm it
        /// does nothing.
        /// </summary>
        private async void KillfeedOrchestrator_NeedRealmSettingsUpdate(object? sender, EventArgs e)
        {
            if (killfeedOrchestrator.CurrentGuidRealm is not GuidRealm realm)
                return;

            await RefreshRealmSettingsAsync(realm);
            killfeedOrchestrator.UpdateRealmSettings(ref realmSettingsManager);
        }

        #endregion

        #region WebSocket

        /// <summary>
        /// Copies the server's current settings into the menu items and the port box.
        /// </summary>
        private void ShowWebSocketSettings()
        {
            var settings = KillfeedWebSocketServer.Instance.Settings;
            wsStartStopItem.Checked = KillfeedWebSocketServer.IsRunning;
            wsAutoStartItem.Checked = settings.AutoStart;
            wsPortBox.Text = settings.Port.ToString();
            wsPUKillItem.Checked = settings.PU_Kill;
            wsPUDeathItem.Checked = settings.PU_Death;
            wsAllACItem.Checked = settings.All_AC;
            wsACSummaryItem.Checked = settings.AC_Summary;
            wsOopsiesItem.Checked = settings.Oopsies;
        }

        /// <summary>
        /// Checked against IsRunning at click time. The check mark itself changes later through
        /// IsRunningChanged.
        /// </summary>
        private void wsStartStopItem_Click(object sender, EventArgs e)
        {
            // Start may run the helper and wait for it, so neither runs on the UI thread.
            if (KillfeedWebSocketServer.IsRunning)
                Task.Run(() => KillfeedWebSocketServer.Instance.Stop());
            else
                Task.Run(() => KillfeedWebSocketServer.Instance.Start());
        }

        private void wsSetting_Click(object sender, EventArgs e)
        {
            // Changes the existing settings object in place, so the port binding is left as is.
            // All six flags are written on every click, whichever item was clicked.
            var settings = KillfeedWebSocketServer.Instance.Settings;
            settings.AutoStart = wsAutoStartItem.Checked;
            settings.PU_Kill = wsPUKillItem.Checked;
            settings.PU_Death = wsPUDeathItem.Checked;
            settings.All_AC = wsAllACItem.Checked;
            settings.AC_Summary = wsACSummaryItem.Checked;
            settings.Oopsies = wsOopsiesItem.Checked;
            settings.SaveSettings();
        }

        private void wsPortBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            ApplyPortBox();
        }

        private void webSocketMenu_DropDownClosed(object sender, EventArgs e) => ApplyPortBox();

        private void ApplyPortBox()
        {
            // An unchanged port, compared as text, is not applied again, for the same reason as
            // the install GUID box.
            if (wsPortBox.Text.Trim() == KillfeedWebSocketServer.Instance.Settings.Port.ToString())
                return;

            // ushort limits the value to 0–65535, and 0 is rejected. For example, "70000" fails to
            // parse and "0" is refused.
            if (!ushort.TryParse(wsPortBox.Text.Trim(), out var port) || port == 0)
            {
                _log.Error("WebSocket port must be a number from 1 to 65535: " + wsPortBox.Text);
                return;
            }

            // Only a new Settings object makes the server rebind to the port.
            var settings = new WebSocketServerSettings(KillfeedWebSocketServer.Instance.Settings) { Port = port };
            KillfeedWebSocketServer.Instance.Settings = settings;
            settings.SaveSettings();
        }

        #endregion

        #region Replay

        private void replayOpenItem_Click(object sender, EventArgs e)
        {
            // Lists .log files first, with all files as the second choice.
            using var dialog = new OpenFileDialog { Filter = "Game log (*.log)|*.log|All files (*.*)|*.*" };
            if (dialog.ShowDialog(this) == DialogResult.OK)
                OpenReplay(dialog.FileName);
        }

        /// <summary>
        /// Stops any previous replay before building a new manager. The game state is reset so the
        /// replayed lines start from a clean state.
        /// </summary>
        internal void OpenReplay(string logFilePath)
        {
            replayManager?.Stop();
            replayManager = new ReplayManager(logFilePath) { IgnoreIntervals = replayIgnoreIntervalsItem.Checked };
            replayManager.OnReplayLogLineReported += (s, e) => messageQueueController.EnqueueMessage(e.ReplayLogLine);
            // The button shows Play while paused and Pause while playing, and is updated through
            // OnUI.
            replayManager.OnIsPauseChange += paused => OnUI(() => replayPlayPauseButton.Image = paused ? Resources.Replay_Play : Resources.Replay_Pause);
            gameStateManager.Reset();

            // The replay buttons stay disabled until here, which is why their handlers assume
            // replayManager is set.
            replayPlayPauseButton.Enabled = replayNextButton.Enabled = replayStopButton.Enabled = true;
            _log.Default("Replay opened: " + logFilePath);
        }

        private void replayIgnoreIntervalsItem_Click(object sender, EventArgs e)
        {
            // Before a replay is opened, the check mark is read only by OpenReplay.
            if (replayManager != null)
                replayManager.IgnoreIntervals = replayIgnoreIntervalsItem.Checked;
        }

        /// <summary>
        /// Not awaited by the caller. The ! relies on the button being enabled only after
        /// OpenReplay.
        /// </summary>
        private async void replayPlayPauseButton_Click(object sender, EventArgs e) => await replayManager!.PausePlay();

        private async void replayNextButton_Click(object sender, EventArgs e) => await replayManager!.Next();

        private void replayStopButton_Click(object sender, EventArgs e) => replayManager!.Stop();

        #endregion

        #region View

        /// <summary>
        /// Every filter item shares this handler and reapplies all four filters from their check
        /// marks.
        /// </summary>
        private void viewItem_Click(object sender, EventArgs e)
        {
            terminal.SetShowVerbose(viewVerboseItem.Checked);
            terminal.SetShowTrace(viewTraceItem.Checked);
            terminal.SetShowGameLogs(viewGameLogsItem.Checked);
            terminal.SetShowSCWatcher(viewSCWatcherItem.Checked);
        }

        private void lineLimitBox_TextChanged(object sender, EventArgs e)
        {
            // The label counts in units of 10,000 lines, so 3 means 30,000. Text that does not
            // parse, such as an empty box, is ignored.
            if (int.TryParse(lineLimitBox.Text, out var units))
                terminal.SetLineLimitUnits(units);
        }

        #endregion
    }
}
