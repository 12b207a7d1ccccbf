using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BrideRen.Monitors
{
    /// <summary>
    /// Singleton class responsible for monitoring the game log and raising events when new log entries are reported.
    /// </summary>
    internal class GameLog_Monitor
    {
        #region Singleton Services

            /// <summary>
            /// Holds the single instance of the GameLog_Monitor class.
            /// </summary>
            private static GameLog_Monitor? _instance;

            /// <summary>
            /// Lock object used to synchronize access to the singleton instance.
            /// </summary>
            private static readonly object _lock = new object();

        #endregion

        #region LoggingControl

            private string? _rootPath;

            /// <summary>
            /// Indicates whether the log file is currently being monitored.
            /// </summary>
            private volatile bool isMonitoring;

            /// <summary>
            /// Cancellation source for the current monitoring session.
            /// </summary>
            private CancellationTokenSource _cts;

            /// <summary>
            /// Event triggered when a terminal log message is reported.
            /// </summary>
            public event EventHandler<Logging.LogEventArgs> LogEvent
            {
                add => _log.LogEvent += value;
                remove => _log.LogEvent -= value;
            }
            private Logging.LogSource _log = new Logging.LogSource("GameLogs", TerminalColors.GetColor(TerminalColor.GameLogs));

            /// <summary>
            /// Event triggered when a new log entry is reported.
            /// </summary>
            public event EventHandler<LogEntryReportEventArgs>? LogEntryReported;

            /// <summary>
            /// Name of the game log file.
            /// </summary>
            private readonly string GameLogFileName = "Game.log";

            /// <summary>
            /// prevents external instatiation
            /// </summary>
            private GameLog_Monitor()
            {
                _cts = new CancellationTokenSource();
                _rootPath = string.Empty;
            }

            /// <summary>
            /// Returns the singleton instance of the GameLog_Monitor class.
            /// </summary>
            /// <returns>The singleton instance of the GameLog_Monitor class.</returns>
            /// <exception cref="InvalidOperationException">Thrown if the GameLog_Monitor class has not been initialized.</exception>
            public static GameLog_Monitor Instance
            {
                get
                {
                    if (_instance == null)
                    {
                        throw new InvalidOperationException("GameLog_Monitor has not been initialized. Call Initialize() first.");
                    }
                    return _instance;
                }
            }

            /// <summary>
            /// Gets the root path where the log file is located.
            /// </summary>
            /// <exception cref="InvalidOperationException">Thrown if the root path has not been set.</exception>
            public string RootPath
            {
                get
                {
                    // An empty path counts as unset; the constructor starts it as an empty string.
                    if (string.IsNullOrEmpty(_rootPath))
                    {
                        LogTrace("GameLog_Monitor.RootPath.get() - Root path has not been set.");
                        throw new InvalidOperationException("Root path has not been set.");
                    }
                    return _rootPath;
                }
            }

            /// <summary>
            /// Initializes the GameLog_Monitor instance.
            /// </summary>
            /// <exception cref="InvalidOperationException">Thrown if the GameLog_Monitor has already been initialized.</exception>
            public static void Initialize()
            {
                // The lock makes two threads calling Initialize at once create exactly one
                // instance. The loser gets an exception.
                lock (_lock)
                {
                    if (_instance != null)
                    {
                        throw new InvalidOperationException("GameLog_Monitor instance has already been initialized.");
                    }
                    _instance = new GameLog_Monitor();
                }
            }

            /// <summary>
            /// Set the root path and log file, the log file will be named Game.log.
            /// </summary>
            /// <param name="rootPath">The string path to verify.</param>
            public void SetRootPath(string rootPath)
            {
                lock (_lock)
                {
                    if (_rootPath != rootPath)
                    {
                        // The session is stopped before validation, so an empty path still ends
                        // the current session before the exception is thrown.
                        if (isMonitoring)
                        {
                            // If currently monitoring, stop monitoring before changing the root path
                            StopMonitoringGameLog();
                        }

                        if (string.IsNullOrEmpty(rootPath))
                        {
                            LogTrace("GameLog_Monitor.SetRootPath() - Root path setting value cannot be null or empty.");
                            string message = "Root path setting value cannot be null or empty.";
                            LogError(message);
                            throw new ArgumentException(message);
                        }

                        _rootPath = rootPath;

                        // Waits, with _lock held, until the monitoring task clears isMonitoring.
                        while (isMonitoring)
                        {
                            Thread.Sleep(250);
                        }
                        StartMonitoringGameLog(); // Attempt to resume monitoring.
                    }
                    else if (!isMonitoring && !string.IsNullOrEmpty(_rootPath))
                    {
                        StartMonitoringGameLog();
                    }
                }
            }

            /// <summary>
            /// Get the current root path
            /// </summary>
            /// <returns>string</returns>
            public string GetRootPath()
            {
                return _rootPath;
            }

            /// <summary>
            /// Starts monitoring the log file in the root path for changes
            /// </summary>
            public void StartMonitoringGameLog()
            {
                // This is a no-op when a session is running, so calling it again is harmless and
                // never starts a second reader.
                if (isMonitoring)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(_rootPath))
                {
                    string message = $"Root path is not set.";
                    LogError(message);
                    throw new InvalidOperationException(message);
                }

                // Initiate a new cancellation token for each monitoring session
                _cts = new CancellationTokenSource();

                // Start monitoring on a new thread
                Task.Run(() => MonitorLog(Path.Combine(_rootPath, GameLogFileName), _cts.Token));

                // The flag is set right after the task is queued and before it runs. Two quick
                // calls therefore still start only one session.
                isMonitoring = true;
            }

            /// <summary>
            /// Stops the monitoring of the log file
            /// </summary>
            public void StopMonitoringGameLog()
            {
                // This only signals cancellation. isMonitoring stays true until MonitorLog notices
                // the signal and returns.
                _cts.Cancel();
            }

            /// <summary>
            /// MonitorLog watches the specified log file for changes and raises events when new entries are reported.
            /// </summary>
            /// <param name="logFilePath"></param>
            /// <param name="cancellationToken"></param>
            /// <returns></returns>
            private async Task MonitorLog(string logFilePath, CancellationToken cancellationToken)
            {
                LogDefault("Monitoring log file...");

                while (!cancellationToken.IsCancellationRequested)
                {
                    if (!File.Exists(logFilePath))
                    {
                        LogError("Log file not found. Waiting for it to be recreated...");
                        try
                        {
                            await Task.Delay(1000, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        continue;
                    }

                    try
                    {
                        // FileShare.ReadWrite lets the game keep writing to the log while it is
                        // held open here; without it the open would fail while the game runs.
                        using (var fileStream = new FileStream(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var reader = new StreamReader(fileStream, Encoding.Default))
                        {
                            // Reading starts at the current end of the file, so lines already
                            // written before monitoring began are never raised as events.
                            long lastPosition = fileStream.Length;
                            // The start of a line the game has not finished writing yet.
                            string partialLine = string.Empty;

                            while (!cancellationToken.IsCancellationRequested)
                            {
                                // A length below the last read offset means the file was
                                // truncated. For example, with lastPosition at 5000 and a new
                                // length of 120, reading restarts from offset 0.
                                if (fileStream.Length < lastPosition)
                                {
                                    LogWarning("Log file was cleared. Restarting monitoring...");
                                    lastPosition = 0; // Reset to start of the file
                                    partialLine = string.Empty;
                                }

                                if (fileStream.Length > lastPosition)
                                {
                                    // The reader keeps its own buffer, so seeking the underlying
                                    // stream moves where the next read starts.
                                    fileStream.Seek(lastPosition, SeekOrigin.Begin);
                                    // Only whole lines are raised. Text after the last line break
                                    // is kept and completed by the next read.
                                    string[] lines = (partialLine + reader.ReadToEnd()).Split('\n');
                                    partialLine = lines[lines.Length - 1];
                                    for (int i = 0; i < lines.Length - 1; i++)
                                    {
                                        OnLogEntryReported(new LogEntryReportEventArgs(lines[i].TrimEnd('\r')));
                                    }
                                    // The stream position is now past everything read, the
                                    // unfinished line included.
                                    lastPosition = fileStream.Position;
                                }

                                // Polling every 250 ms sets the delay on new lines. Cancelling
                                // during this wait throws OperationCanceledException, which the
                                // filtered catch below handles.
                                await Task.Delay(250, cancellationToken); // update rate
                            }
                        }
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        LogTrace("MonitorLog Operation was requested to cancel");
                    }
                    catch (Exception ex)
                    {
                        string message = $"\r\nError while monitoring log file: {ex.Message}\r\n" +
                                         $"Source: {ex.Source}\r\nStack Trace: {ex.StackTrace}\r\n\r\n" +
                                         $"Inner Message: {ex.InnerException?.Message}\r\nInner Source: {ex.InnerException?.Source}" +
                                         $"\r\nInner Stack Trace: {ex.InnerException?.StackTrace}";
                        LogError(message);
                    }
                }
                LogWarning("GameLog Monitoring stopped.");
                // The flag is only cleared here, once the loop has exited. StartMonitoringGameLog
                // refuses to start a second session until then.
                isMonitoring = false;
            }

            /// <summary>
            /// Raises the LogEntryReported event.
            /// </summary>
            /// <param name="e">The event data.</param>
            protected virtual void OnLogEntryReported(LogEntryReportEventArgs e)
            {
                LogGameLog(e.LogMessage);

                // Handlers run on the monitoring task's thread, not the UI thread, and in the
                // order the lines were read.
                LogEntryReported?.Invoke(this, e);
            }

        #endregion

        #region Common Methods

            /// <summary>
            /// Dispose clears the GameLog_Monitor singleton instance.
            /// </summary>
            public void Dispose()
            {
                // The running monitor task is cancelled along with clearing the static reference.
                _cts.Cancel();
                _instance = null;
            }

            /// <summary>
            /// Resets the GameLog_Monitor instance and reinitializes it
            /// </summary>
            /// <returns>The reinitialized singleton</returns>
            public static GameLog_Monitor Reset()
            {
                // Dispose runs first so that Initialize finds no instance and does not throw.
                _instance?.Dispose();
                GameLog_Monitor.Initialize();
                return GameLog_Monitor.Instance;
            }

        #endregion

        #region Logging Methods
            private void LogError(string message) => _log.Error(message);
            private void LogWarning(string message) => _log.Warning(message);
            private void LogDefault(string message) => _log.Default(message);
            private void LogInfo(string message) => _log.Info(message);
            private void LogVerbose(string message) => _log.Verbose(message);
            private void LogTrace(string message) => _log.Trace(message);
            private void LogGameLog(string message) => _log.GameLog(message);
        #endregion
    }

    /// <summary>
    /// Event arguments for the LogEntryReported event.
    /// </summary>
    /// <param name="logMessage">The new log entry.</param>
    public class LogEntryReportEventArgs : EventArgs
    {
        public string LogMessage { get; }
        public LogEntryReportEventArgs(string logMessage)
        {
            LogMessage = logMessage;
        }
    }
}
