using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace BrideRen.Monitors
{
    internal class SCexeWatcher
    {
        #region LoggingControl

            /// <summary>
            /// Event triggered when a terminal log message is reported.
            /// </summary>
            public event EventHandler<Logging.LogEventArgs> LogEvent
            {
                add => _log.LogEvent += value;
                remove => _log.LogEvent -= value;
            }
            private Logging.LogSource _log = new Logging.LogSource("SCWatcher", TerminalColors.GetColor(TerminalColor.SCWatcher));

            public event EventHandler<RootPathChangedEventArgs>? RootPathChanged;

            /// <summary>
            /// Event that is triggered when the IsFound property changes.
            /// </summary>
            public event Action? IsFoundChanged;

            /// <summary>
            /// Indicates whether the target process is found.
            /// </summary>
            public bool IsFound
            {
                get => _isFound;
                // The setter always raises IsFoundChanged, even when the value is unchanged. The
                // watch loop only assigns it when the value differs.
                set
                {
                    if (_isFound && !value) // If it was true and now set to false
                    {
                        _log.Default("Running process no longer found.");
                        // Clearing the path raises no RootPathChanged event, because the setter
                        // skips empty values.
                        RootPath = string.Empty;
                        // This makes the next loop pass log "Looking for StarCitizen process..."
                        // once more after the game exits.
                        IsSearching = true;
                    }

                    else if (value && !_isFound)
                    {
                        IsSearching = false;
                    }

                    _isFound = value;

                    _log.Verbose("SCexeWatcher._isFound changed to " + value.ToString());

                    _log.Trace("Invoking event SCexeWatcher.IsFoundChanged");
                    IsFoundChanged?.Invoke();
                }
            }
            private bool _isFound;
            private bool IsSearching;

            private string? _rootPath = string.Empty;
            public string? RootPath
            {
                get => _rootPath;
                private set
                {
                    // The event fires only on a real change, so finding the same install on each
                    // 5-second poll does not raise it again.
                    if (_rootPath != value)
                    {
                        _rootPath = value;
                        if (value != string.Empty)
                        {
                            _log.Info("SCexeWatcher_RootPath changed to " + value.ToString());

                            _log.Trace("Invoking event SCexeWatcher.RootPathChanged");
                            RootPathChanged?.Invoke(this, new RootPathChangedEventArgs(value));
                        }
                        else
                        {
                            _log.Trace("SCexeWatcher_RootPath value cleared");
                        }
                    }
                }
            }

        #endregion

        #region WatchForGameEXE
            /// <summary>
            /// Begins an infinite loop that checks for the Game Executable to be running using a variety of methods every 5 seconds until a call to cancellationToken is made.
            /// </summary>
            /// <param name="targetExecutable"></param>
            /// <param name="cancellationToken"></param>
            /// <returns></returns>
            public async Task WatchForGameEXEAsync(string targetExecutable, CancellationToken cancellationToken)
            {
                _log.Trace($"SCexeWatcher.WatchForGameEXEAsync(string {targetExecutable}, CancellationToken {cancellationToken}");
                // Process names are matched without the extension. For example, "StarCitizen.exe"
                // becomes "StarCitizen", and the WMI queries add ".exe" back.
                targetExecutable = System.Text.RegularExpressions.Regex.Replace(targetExecutable, @"\.exe", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                _log.Verbose("targetExecutable: " + targetExecutable);
                IsSearching = true;

                string processPath = string.Empty;

                while (!cancellationToken.IsCancellationRequested)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _log.Verbose("  Cancelling while loop in SCexeWatcher.WatchForGameEXEAsync");
                        break;
                    }

                    bool checkResult = false;

                    if (IsSearching)
                    {
                        _log.Default("Looking for StarCitizen process...");
                        IsSearching = false;
                    }
                    
                    // The path is reset on every pass, so a value from an earlier poll never
                    // counts as found.
                    processPath = string.Empty;
                    _log.Trace("  Calling GetExecutablePath1");
                    processPath = GetExecutablePath1(targetExecutable);
                    _log.Trace("  string processPath = GetExecutablePath1(targetExecutable) -> "
                        + ((processPath != string.Empty) ? processPath : "string.Empty"));
                    // Each lookup after this one runs only while nothing has been found, so the
                    // first lookup that succeeds decides the path.
                    checkResult |= processPath != string.Empty;
                    _log.Trace($"  checkResult -> {checkResult}");

                    _log.Trace("Checking OS Platform before WMI: RuntimeInformation.IsOSPlatform(OSPlatform.Windows) -> "
                        + ((RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) ? "true" : "false"));

                    // The two WMI lookups only run on Windows; other systems go straight to the
                    // last fallback.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        if (!checkResult)
                        {
                            _log.Trace("Entered if() block before GetExecutablePath2()");
                            _log.Trace("  Calling GetExecutablePath2");
                            processPath = GetExecutablePath2(targetExecutable);
                            _log.Trace("  string processPath = GetExecutablePath2(targetExecutable) -> "
                                + ((processPath != string.Empty) ? processPath : "string.Empty"));
                            checkResult |= processPath != string.Empty;
                            _log.Trace($"  checkResult -> {checkResult}");
                        }

                        if (!checkResult)
                        {
                            _log.Trace("Entered if() block before GetExecutablePath3()");
                            _log.Trace("  Calling GetExecutablePath3");
                            processPath = GetExecutablePath3(targetExecutable);
                            _log.Trace("  string processPath = GetExecutablePath3(targetExecutable) -> "
                                + ((processPath != string.Empty) ? processPath : "string.Empty"));
                            checkResult |= processPath != string.Empty;
                            _log.Trace($"  checkResult -> {checkResult}");
                        }
                    }

                    // This fallback runs on every platform when the earlier lookups found nothing.
                    if (!checkResult)
                    {
                        processPath = GetExecutablePath4(targetExecutable); // Use process Module.FileName
                        checkResult |= processPath != string.Empty;
                    }


                    // The comparison avoids calling the IsFound setter, which would raise
                    // IsFoundChanged on every poll.
                    if (IsFound != checkResult)
                    {
                        IsFound = checkResult;
                    }

                    // Wait for a specified interval before checking again
                    await Task.Delay(5000, cancellationToken);
                }
            }

        #endregion

        #region Find EXE Methods

            /// <summary>
            /// Using Systems.Process methods, we search for processes with the name of targetExecutable.<br />
            /// Returns path to process if found, or string.empty if not.
            /// </summary>
            /// <param name="targetExecutable">name of process to search for, this should remain 'StarCitizen'</param>
            /// <returns>string path of game executable, or string.Empty</returns>
            private string GetExecutablePath1(string targetExecutable)
            {
                _log.Trace("SCexeWatcher.GetExecutablePath1(" + targetExecutable + ")");

                Process[] matchingProcesses = [];
                try
                {
                    matchingProcesses = Process.GetProcessesByName(targetExecutable);

                    _log.Trace("Process[] matchingProcesses = Process.GetProcessesByName(" + targetExecutable + ");");
                    _log.Trace($"matchingProcesses.Length -> {matchingProcesses.Length}");

                    for (int i = 0; i < matchingProcesses.Length; i++)
                    {
                        _log.Trace($"  matchingProcesses[{i}].Id          =  {matchingProcesses[i].Id}");
                        _log.Trace($"  matchingProcesses[{i}].ProcessName =  {matchingProcesses[i].ProcessName}");
                    }
                    

                    if (matchingProcesses.Length > 0)
                    {
                        // Only the first match is used when several processes share the name.
                        Process targetProcess = matchingProcesses[0]; // This retrieves the first matching process by name, if it is found
                        string processPath;

                        try
                        {
                            // A null MainModule is turned into UnauthorizedAccessException so that
                            // the catch just below logs it and the method returns empty.
                            processPath = targetProcess.MainModule?.FileName ?? throw new UnauthorizedAccessException("Unable to retrieve executable path.");
                            _log.Trace("    targetProcess.MainModule? = " + targetProcess.MainModule?.ToString());
                            _log.Trace("    targetProcess.MainModule?.ModuleName = " + targetProcess.MainModule?.ModuleName);
                            _log.Trace("    TargetProcess.MainModule?.FileName = " + targetProcess.MainModule?.FileName);

                            if (!IsFound)
                                _log.Verbose("Process '" + targetExecutable +"' is running.");

                            // ProcessPath returns the executable's directory, not the file path,
                            // and updates RootPath as a side effect.
                            return ProcessPath(processPath);// This path is like "C:\Games\RSI\StarCitizen\LIVE\Bin64\StarCitizen.exe"
                        }
                        catch (UnauthorizedAccessException ex)
                        {
                            _log.Error("Error accessing process information: " + ex.Message);
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            _log.Error("Error accessing process information: " + ex.Message);
                        }
                        catch (InvalidOperationException ex) // The process exited after it was listed.
                        {
                            _log.Error("Error accessing process information: " + ex.Message);
                        }
                    }
                    else
                    {
                        _log.Trace($"  ! (matchingProcesses.Length > 0)  // No Processes found");
                        // Process not found
                        // No action needed here; returns empty string at the end of the function
                    }
                }

                catch (Exception ex)
                {
                    _log.Trace($"Threw an exception in GetExecutablePath1: {ex.GetType()} - {ex.Message}");
                    // Errors other than the three caught above are rethrown to the watch loop, which
                    // does not catch them.
                    throw;
                }
                finally
                {
                    // Each Process holds a native handle.
                    foreach (var process in matchingProcesses) process.Dispose();
                }

                return string.Empty; // Default return value or indication of process not found or error accessing it
            }

            /// <summary>
            /// Using System.Management, we use WMI Queries to search processes by Win32_Process.ExecutablePath.<br />
            /// This is only attempted after GetExecutablePath1() fails.
            /// Returns path to process if found, or string.empty if not.
            /// </summary>
            /// <param name="targetExecutable"></param>
            /// <returns>string path of game executable, or string.Empty</returns>
            private string GetExecutablePath2(string targetExecutable)
            {
                _log.Trace("GetExecutablePath2(string " + targetExecutable + ") // WMI Win32_Process.ExecutablePath filtered by ProcessName");
                try
                {
                    // The name is escaped so that a quote or backslash in it cannot end the WQL
                    // string literal early.
                    string query = $"SELECT ExecutablePath FROM Win32_Process WHERE Name = '{EscapeWql(targetExecutable)}.exe'";

                    _log.Trace("  string query = " + query);
                    using (var searcher = new ManagementObjectSearcher(query))
                    using (var results = searcher.Get())
                    {
                        _log.Trace($"  ManagementObjectCollection results.Count = {results.Count}");
                        foreach (var result in results.Cast<ManagementObject>())
                        {
                            string? exePath = result["ExecutablePath"]?.ToString();

                            if (!string.IsNullOrEmpty(exePath))
                            {
                                if (!IsFound)
                                    _log.Default("WMI found process '" + targetExecutable + "' ");

                                return ProcessPath(exePath); // This path is like "C:\Games\RSI\StarCitizen\LIVE\Bin64\StarCitizen.exe"
                            }
                        }
                    }
                
                }

                catch (PlatformNotSupportedException)
                {
                    // We expect to see this message on linux based systems and Windows 7 users, it's not a problem.
                }

                catch (Exception ex)
                {
                    // This will catch exceptions related to platform not supported, access denied, etc.
                    _log.Error($"WMI query failed: {ex.GetType()} - {ex.Message}");
                    _log.Error("Stack Trace: " + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        _log.Error($"Inner Exception: {ex.InnerException.GetType()} - {ex.InnerException.Message}");
                        _log.Error("Inner Stack Trace: " + ex.InnerException.StackTrace);
                    }
                    _log.Error($"Runtime: {RuntimeInformation.OSDescription}, {RuntimeInformation.OSArchitecture}");
                    _log.Error($".NET Version: {Environment.Version}");
                    _log.Error("Process Bitness: " + (Environment.Is64BitProcess ? "64-bit" : "32-bit"));
                    _log.Error("AppDomain: " + AppDomain.CurrentDomain.FriendlyName);

                }

                // Return string.Empty if the process doesn't exist or an error occurs
                return string.Empty;
            }

            /// <summary>
            /// Using System.Management, we use WMI Queries to search processes by Win32_Process.CommandLine. This executable seems to be called inside StarCitizen.exe, but this method may not be reliable after a certain distribution version.<br />
            /// This is only attempted after GetExecutablePath1() and GetExecutablePath2() fails.
            /// Returns path to process if found, or string.empty if not.
            /// </summary>
            /// <param name="targetExecutable"></param>
            /// <returns>string path of game executable, or string.Empty</returns>
            private string GetExecutablePath3(string targetExecutable)
            {
                _log.Trace("GetExecutablePath3(string " + targetExecutable + ") // Infer from WMI Win32_Process.CommandLine");
                try
                {
                    string query = $"SELECT CommandLine FROM Win32_Process WHERE Name = '{EscapeWql(targetExecutable)}.exe'";

                    _log.Trace("  string query = " + query);
                    using (var searcher = new ManagementObjectSearcher(query))
                    using (var results = searcher.Get())
                    {
                        _log.Trace($"  ManagementObjectCollection results.Count = {results.Count}");
                        foreach (var result in results.Cast<ManagementObject>())
                        {
                            string? commandLine = result["CommandLine"]?.ToString();
                            if (!string.IsNullOrEmpty(commandLine))
                            {
                                // Splitting on the double quote puts the first quoted text at
                                // index 1. For example, "\"C:\\x\\a.exe\" -arg" gives ["",
                                // "C:\\x\\a.exe", " -arg"].
                                string[] pathParts = commandLine.Split('\"');
                                // A command line with no quotes splits into a single part and is
                                // skipped.
                                if (pathParts.Length > 1)
                                {
                                    string exePath = pathParts[1]; // Assuming the first quoted string in the command line is the executable path
                                    
                                    if (!IsFound)
                                        _log.Default("Command-line inspection found process '" + targetExecutable + "'");

                                    return ProcessPath(exePath); // This path is like "C:\Games\RSI\StarCitizen\LIVE\Bin64\StarCitizen.exe"
                                }
                            }
                        }
                    }
                }

                catch (PlatformNotSupportedException)
                {
                    // We expect to see this message on linux based systems and Windows 7 users, it's not a problem.
                }

                catch (Exception ex)
                {
                    // This will catch exceptions related to platform not supported, access denied, etc.
                    _log.Error($"Command-line inspection failed: {ex.GetType()} - {ex.Message}");
                }

                // Return string.Empty if the process doesn't exist or an error occurs
                return string.Empty;
            }

            /// <summary>
            /// Using System.Diagnostics, we use PerformanceCounter methods to search processes by Process.ProcessName==targetExecutable <br />
            /// This is only attempted after GetExecutablePath1(), GetExecutablePath2(), and GetExecutablePath3() fails.
            /// Returns path to process if found, or string.empty if not.
            /// </summary>
            /// <param name="targetExecutable"></param>
            /// <returns>string path of game executable, or string.Empty</returns>
            private string GetExecutablePath4(string targetExecutable)
            {
                _log.Trace("GetExecutablePath4(string " + targetExecutable + ") // Use System.Diagnostics.PerformanceCounter");

                Process[] processes = [];
                try
                {
                    processes = Process.GetProcessesByName(targetExecutable);

                    foreach (var process in processes)
                    {
                        _log.Trace("  process.MainModule? = " + process.MainModule?.ToString());
                        _log.Trace("  process.MainModule?.ModuleName = " + process.MainModule?.ModuleName);
                        _log.Trace("  process.MainModule?.FileName = " + process.MainModule?.FileName);

                        // The counter instance is looked up by process name. When several
                        // processes share the name, its ID can belong to another one, so the ID
                        // check below rejects it.
                        using (var pc = new PerformanceCounter("Process", "ID Process", process.ProcessName))
                        {
                            int processId = (int)pc.RawValue;

                            _log.Trace($"    int processId  = (int)pc.RawValue -> {pc.RawValue}");
                            _log.Trace($"    int process.Id = {process.Id}");

                            if (processId == process.Id)
                            {
                                if (!IsFound)
                                    _log.Default($"PerformanceCounter found process '{targetExecutable}' with ID: {processId}");

                                string? exePath = process.MainModule?.FileName;

                                // A null MainModule reaches ProcessPath as null, which returns an
                                // empty string and counts as not found.
                                return ProcessPath(exePath);

                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    _log.Error($"PerformanceCounter failed: {ex.GetType()} - {ex.Message}");
                }
                finally
                {
                    foreach (var process in processes) process.Dispose();
                }

                // This line is also reached when processes existed but none matched, or when an
                // error was logged.
                _log.Trace("  Process.GetProcessesByName(targetExecutable) returned null");

                return string.Empty;
            }

            /// <summary>
            /// Using System.IO, we search common installation directories for the process name <br />
            /// Returns path to process if found, or string.empty if not.
            /// </summary>
            /// <param name="targetExecutable"></param>
            /// <returns>string path of game executable, or string.Empty</returns>
            private string GetExecutablePath5(string targetExecutable)
            {
                // This method is slow, so try to just use the known executable name, in the likely place last
                string[] commonPaths = [
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                ];

                foreach (var path in commonPaths)
                {
                    string filePath = Path.Combine(path, targetExecutable + ".exe");
                    if (File.Exists(filePath))
                    {
                        if (!IsFound)
                            _log.Default("File system search found '" + targetExecutable + "' at: " + filePath);

                        return ProcessPath(filePath);
                    }
                }

                return string.Empty;
            }

        #endregion

        #region Path Helpers
            /// <summary>
            /// ProcessPath invokes the RootPath setter with the new path.<br />
            /// This string will be the path to the parent directory of the game executable
            /// </summary>
            /// <param name="path">Path to the game executable, or null.</param>
            /// <returns></returns>
            private string? ProcessPath(string path)
            {
                _log.Trace("ProcessPath(path)");

                // The parameter is typed non-null, but GetExecutablePath4 can pass null, so this
                // check still takes effect.
                if (path == null)
                {
                    _log.Trace("  path == null // true");
                    return string.Empty;
                }

                _log.Trace("string? root = Path.GetDirectoryName(path);");
                string? root = Path.GetDirectoryName(path);

                if (root != null)
                {
                    _log.Trace("  Path.GetDirectoryName(" + path + ") -> " + root);
                }
                else
                {
                    _log.Trace("  Path.GetDirectoryName(" + path + ") -> null");
                }

                // A path with no parent directory clears RootPath instead of leaving it at the old
                // value.
                RootPath = root ?? string.Empty;

                return root ?? string.Empty;
            }

            /// <summary>
            /// Escapes a value for use inside a quoted WQL string literal.
            /// </summary>
            /// <param name="value">The value to escape.</param>
            /// <returns>The escaped value</returns>
            private static string EscapeWql(string value)
            {
                // Backslashes are doubled first, so the backslash added before each quote is not
                // doubled again.
                return value.Replace("\\", "\\\\").Replace("'", "\\'");
            }
        #endregion
    }

    public class RootPathChangedEventArgs : EventArgs
    {
        public string RootPath { get; }

        public RootPathChangedEventArgs(string rootPath)
        {
            RootPath = rootPath;
        }
    }
}
