/*
 * Runs a single, lazily created WebSocket server on HttpListener that accepts WebSocket upgrades
 * and pushes JSON broadcasts to every connected client. Start checks the URL ACL and firewall
 * prerequisites through NetshUtils, may run an elevated helper, builds the listener prefix from
 * the port setting and queues ListenForConnections, which starts the listener and accepts clients
 * in a loop. Each accepted socket gets its own receive loop and a one-slot semaphore that
 * SendMessageAsync uses to serialize sends during broadcasts. The socket list and the semaphore
 * dictionary are shared between these tasks and guarded by _lock. Stop closes clients
 * concurrently, aborts the rest and replaces the disposed listener, and assigning Settings can
 * stop and restart the server on a new port.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using BrideRen.Logging;
using BraneZa;



namespace BrideRen.Websocket
{
    [SupportedOSPlatform("windows")]
    public sealed class KillfeedWebSocketServer
    {
        #region Logging
        /// <summary>
        /// Subscriptions are forwarded to the private LogSource, so a handler receives every
        /// message written through OnWsEvent at any level.
        /// </summary>
        public event EventHandler<LogEventArgs> LogEvent
        {
            add { _log.LogEvent += value; }
            remove { _log.LogEvent -= value; }
        }

        LogSource _log = new LogSource("wsServer", Color.FromArgb(255, 0, 14, 238));
        /// <summary>
        /// Builds an Action in a switch expression that calls the LogSource method matching the
        /// level, then invokes it at once; a value outside the declared members throws
        /// ArgumentOutOfRangeException from inside that action.
        /// </summary>
        private void OnWsEvent(wsEventType t, string message)
        {
            (t switch
            {
                wsEventType.Default => new Action(() => _log.Default(message)),
                wsEventType.Error =>   new Action(() =>   _log.Error(message)),
                wsEventType.Warning => new Action(() => _log.Warning(message)),
                wsEventType.Info =>    new Action(() =>    _log.Info(message)),
                wsEventType.Verbose => new Action(() => _log.Verbose(message)),
                wsEventType.Trace =>   new Action(() =>   _log.Trace(message)),
                _ => new Action(() => throw new ArgumentOutOfRangeException(nameof(t), t, "Welp, Casey is a fucking idiot. Forgot to add the wsEventType to OnWsvent()")),
            }).Invoke();
        }
        #endregion

        #region Singleton Instance

        // Static field to hold the instance
        readonly static Lazy<KillfeedWebSocketServer> _instance = new Lazy<KillfeedWebSocketServer>(() => new KillfeedWebSocketServer());

        // Public property to access the instance
        public static KillfeedWebSocketServer Instance => _instance.Value;
        #endregion
        #region Settings
        /// <summary>
        /// Raised from inside the private constructor before any of its body runs, so a handler
        /// must be attached before the first Instance access, and it receives an object whose
        /// listener, settings and socket list are still null.
        /// </summary>
        public static event Action<KillfeedWebSocketServer> OnInstanceCreated;
        /// <summary>
        /// Assigning a new object reacts to two changes only: a different Port, and AutoStart
        /// turning from false to true while the server is stopped. A null value throws
        /// NullReferenceException when Port is read, after _settings has already been replaced.
        /// </summary>
        public WebSocketServerSettings Settings
        {
            get => _settings;
            set
            {
                var old = _settings;
                _settings = value;

                bool portChanged = (old.Port != _settings.Port);
                // Example: old AutoStart false, new AutoStart true, server stopped gives true and
                // leads to Start; the same change while running, or true to true, gives false.
                bool startChanged = !_isRunning && (!old.AutoStart && _settings.AutoStart);

                // A running server is stopped first because UpdatePrefixes swaps _httpListener for
                // a new object, and the old listener must be shut down while Stop can still reach
                // it.
                if (portChanged && _isRunning)
                    Stop();
                // Also runs while stopped, so the next Start binds the new port; since this sets
                // _webSocketPrefix, Start's own prefix step is then skipped.
                if(portChanged)
                    UpdatePrefixes(_settings.Port);
                
                if((portChanged && old.AutoStart) || startChanged)
                    Start();
                
            }
        }
        #endregion

        #region Network Stuffs
        private HttpListener _httpListener;                 // Local remote server
        private List<WebSocket> _connectedSockets;          // List of connected client sockets
        /// <summary>
        /// Set true only by ListenForConnections once HttpListener.Start succeeds, so it stays
        /// false for a short time after Start returns.
        /// </summary>
        private bool _isRunning = false;                    // Is this server running

        /// <summary>
        /// Guards the Start and Stop bodies, _connectedSockets and _socketSems; the accept loop,
        /// the receive loops and the send path all take it before touching the collections.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Holds one SemaphoreSlim(1, 1) per accepted socket so that at most one SendAsync runs on
        /// a socket at a time; the socket's receive loop removes and disposes its entry when the
        /// client leaves.
        /// </summary>
        private Dictionary<WebSocket, SemaphoreSlim> _socketSems = new Dictionary<WebSocket, SemaphoreSlim>();

        /// <summary>
        /// Reads IsValueCreated first so that checking the flag never creates the instance; it is
        /// false until Instance has been accessed.
        /// </summary>
        public static bool IsRunning => _instance.IsValueCreated && _instance.Value._isRunning;
        /// <summary>
        /// Raised after the listener starts, when the accept loop exits and at the end of Stop, so
        /// one Stop usually raises it twice, once from Stop and once from the loop ending on its
        /// own thread.
        /// </summary>
        public event EventHandler? IsRunningChanged;

        private string _webSocketPrefix = string.Empty;                 // http://+:8081/BrideRen.Websocket/
        /// <summary>
        /// {0} is filled with the port; the + host makes HttpListener accept requests for any host
        /// name on that port.
        /// </summary>
        private string _webSocketPrefixTemplate = "http://+:{0}/BrideRen.Websocket/";       // Template for Prefix
        #endregion
        #region Settings
        private WebSocketServerSettings _settings;
        #endregion

        /// <summary>
        /// Uses the static IsRunning, so it is false until the listener has started even if the
        /// list holds sockets; Count is read without taking _lock.
        /// </summary>
        public bool ClientsConnected => IsRunning && _connectedSockets.Count > 0;

        // Constructor
        private KillfeedWebSocketServer()
        {
            OnInstanceCreated?.Invoke(this);

            OnWsEvent(wsEventType.Default, "Initializing KillfeedWebSocketServer");
            
            // Created with no prefix; Start adds one through UpdatePrefixes because
            // _webSocketPrefix is empty at this point.
            _httpListener = new HttpListener();
            OnWsEvent(wsEventType.Trace, "  Initialized HttpListener");

            // An empty prefix is the marker Start checks to decide whether the prefix still needs
            // building.
            _webSocketPrefix = string.Empty;

            // Default settings before Settings are loaded from file
            _settings = WebSocketServerSettings.Default;
            OnWsEvent(wsEventType.Trace, "  Initialized _settings with WebSocketServerSettings.Default");
            
            // Created here so that ClientsConnected and Stop can read Count before the first
            // Start.
            _connectedSockets = new List<WebSocket>();
            OnWsEvent(wsEventType.Trace, "  Iniialized _connectedSockets list");
        }

        /// <summary>
        /// Runs under _lock and returns as soon as the accept loop is queued; the server counts as
        /// running only after that loop starts the listener.
        /// </summary>
        public void Start()
        {
            OnWsEvent(wsEventType.Trace, "KillfeedWebSocketServer.Start() called");
            lock (_lock)
            {
                if (_isRunning)
                {
                    OnWsEvent(wsEventType.Warning, $"On .Start(); already running.");
                    return;
                }
                // Sockets left from a previous run block a new start; Stop clears the list, so
                // this only trips if that clearing did not happen.
                if (_connectedSockets?.Count > 0)
                {
                    OnWsEvent(wsEventType.Error, "Connected sockets is not empty");
                    return;
                }
                OnWsEvent(wsEventType.Verbose, "Checking AdvFirewall and UrlAcl Pre-Reqs");
                // Both checks run for the configured port before either result is acted on, so
                // each missing rule is logged on its own.
                var netshArgs = new NetshArgs(_settings.Port);
                
                bool hasUrlAcl = NetshUtils.TryCheckForUrlAcl(netshArgs);
                OnWsEvent(wsEventType.Trace, $"NetshUtils.TryCheckForUrlAcl(netshArgs) -> {hasUrlAcl}");
                
                bool hasAdvFir = NetshUtils.TryCheckForAdvFir(netshArgs);
                OnWsEvent(wsEventType.Trace, $"NetshUtils.TryCheckForAdvFir(netshArgs) -> {hasAdvFir}");
                
                if(!hasUrlAcl) 
                    OnWsEvent(wsEventType.Error, "Missing UrlAcl rule. ");
                
                if(!hasAdvFir) 
                    OnWsEvent(wsEventType.Error, "Missing AdvFirewall rule. ");
                
                // Start waits for the helper while holding _lock, which blocks Stop, new client
                // registration and semaphore lookups until it exits. Start continues whatever the
                // helper returns; if the listener then cannot start, ListenForConnections logs it.
                if (!hasUrlAcl || !hasAdvFir)
                {
                    OnWsEvent(wsEventType.Warning, "Prompting for elevated context to resolve.");
                    LaunchECHelper(_settings.Port);
                }

                // Dynamically update the prefix to include -> http://+:8081/BrideRen.Websocket/
                if (string.IsNullOrWhiteSpace(_webSocketPrefix)) // Only run onece, prevents potential multiple runs
                {
                    // Skipped when a Settings port change or an earlier Stop has already set the
                    // prefix, since both leave a listener that carries it.
                    OnWsEvent(wsEventType.Trace, "No existing _webSocketPrefix.");
                    OnWsEvent(wsEventType.Trace, $"Calling UpdatePrefixes(_settings.Port) -> UpdatePrefixes({_settings.Port})");
                    UpdatePrefixes(_settings.Port);
                }

                // A fresh list for this run; the check above has shown the old one is empty.
                _connectedSockets = new List<WebSocket>();

                OnWsEvent(wsEventType.Verbose, "Re-initialized the connected sockets list");
                OnWsEvent(wsEventType.Trace, $"Task.Run(() => ListenForConnections())");
                // Not awaited: Start returns before the listener starts, and ListenForConnections
                // reports its own failures through the log.
                _ = Task.Run(() => ListenForConnections());
            }
        }
        /// <summary>
        /// Runs the helper executable from the application folder with --newport=&lt;port&gt; under
        /// the runas verb, which through shell execute shows the UAC prompt, and blocks until it
        /// exits. Returns true only for exit code 0; a missing file, a declined prompt, a start
        /// failure or any nonzero code gives false.
        /// </summary>
        bool LaunchECHelper(ushort port)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BraneZa.BuildConstants.HelperExeFileName);

            if (!File.Exists(exe))
            {
                OnWsEvent(wsEventType.Error, "Elevated helper not found at: " + exe);
                
                return false;
            }

            string args = $"--newport={port}";
            // CreateNoWindow is ignored when UseShellExecute is true; WindowStyle is what asks for
            // a hidden window.
            var psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas",        // 👈 This triggers the UAC prompt
                UseShellExecute = true // Required to use Verb
            };

            try
            {
                using var p = Process.Start(psi);
                
                // Shell execute can return null when no new process is started; throwing here
                // sends that case to the generic catch, which logs it and returns false.
                if (p == null) throw new ApplicationException("ECHelper returned null process");
                
                // No timeout: when called from Start, the caller's thread and _lock stay held
                // until the helper exits.
                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    // Only listed codes are logged; any other nonzero code, such as 20 or 21, logs
                    // nothing here but still returns false, and code 10 is logged only at Verbose
                    // though it also returns false.
                    switch (p.ExitCode)
                    {
                        case 1: // Generic exception
                            OnWsEvent(wsEventType.Error, "ECHelper failed with generic error");
                            break;
                        case 2: // Failed to launch as admin
                            OnWsEvent(wsEventType.Error, "ECHelper failed launching as admin");
                            break;
                        case 3: // Invalid arguments
                            OnWsEvent(wsEventType.Error, "ECHelper fed bad arguments");
                            break;
                        case 4: // Non english windows
                            OnWsEvent(wsEventType.Error, "ECHelper requires English windows");
                            break;
                        case 10: // Elevated, but ECHelper was launched from a user account, and fell to back to putting userget on account
                            OnWsEvent(wsEventType.Verbose, "ECHelper process was not an admin, relaunched");
                            break;
                            // 20 is windows firewall api exception, 21 is http api exception
                    }
                    return false;
                }
                return true;
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED
            {
                // User canceled the UAC prompt or UAC was blocked
                OnWsEvent(wsEventType.Warning, "User likely canceled the UAC prompt or it was blocked.");
                // A declined UAC prompt is logged as a warning rather than an error.
                return false;
            }
            catch (Exception ex)
            {
                // Any other start failure, including the null-process case above, is logged with
                // its message.
                OnWsEvent(wsEventType.Error, "Failed to spawn elevated helper: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Order matters: confirm the listener is running, close clients concurrently within 10
        /// seconds, abort the rest, clear the list, then stop, close and replace the listener, and
        /// raise IsRunningChanged after leaving _lock. Either early return skips the event.
        /// </summary>
        public void Stop()
        {
            OnWsEvent(wsEventType.Trace, "KillfeedWebSocketServer.Stop() called");
            lock (_lock)
            {
                try
                {
                    // IsListening on a closed listener can throw ObjectDisposedException, hence
                    // the try around this check.
                    if (!_isRunning || !_httpListener.IsListening)
                    {
                        OnWsEvent(wsEventType.Warning, "On .Stop(); It's not running; you can't kill what's already dead...");
                        return;
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    OnWsEvent(wsEventType.Error, "_httpListener is disposed on Stop(): " + ex.Message);
                    return;
                }

                try
                {
                    OnWsEvent(wsEventType.Verbose, "Checking for Connected clients");
                    if (_connectedSockets != null && _connectedSockets.Count > 0)
                    {
                        // Start and set close event for each connected socket - for later concurrent execution, speeds up closure of window.
                        //  If not concurrent, if you push the close button at least 10 seconds elapse before it actually closes - because
                        //  the .Close() function doesn't stop/close until the client sends the event back - so 10s later the timeout trigger happens.
                        // Basically forces closure state which bypasses the client awknowledging the close. This was causing issues previously
                        //  when the dashboard app this WS server related to wouldn't close for 10s and instead blocked the UI feedback on closing.
                        var closeTasks = new List<Task>();

                        OnWsEvent(wsEventType.Trace, "Building List<Task> for closing sockets");
                        // Enumerating the live list works because the receive loops remove sockets
                        // only under _lock, which Stop holds, so their cleanup waits until Stop
                        // finishes.
                        foreach (var socket in _connectedSockets)
                        {
                            // Sockets not Open are skipped here; the abort pass below handles any
                            // that are not yet Closed.
                            if (socket == null || socket.State != WebSocketState.Open)
                                continue;

                            OnWsEvent(wsEventType.Trace, $"Initiating Socket Closure");
                            // Each CloseAsync runs in its own task so all close handshakes proceed
                            // together and the 10-second wait covers them all at once.
                            var task = Task.Run(async () =>
                            {
                                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Server is being stopped", CancellationToken.None);
                            });
                            
                            closeTasks.Add(task);
                            
                        }
                        
                        // Wait for all close tasks to complete, or we timeout after 10 seconds
                        Task.WaitAll(closeTasks.ToArray(), TimeSpan.FromSeconds(10));
                        // Logged even after a timeout, since WaitAll's result is discarded;
                        // sockets still waiting on their client are handled by the abort pass.
                        OnWsEvent(wsEventType.Verbose, "All connected sockets issued close.");
                    }

                    // Abort any sockets that didn't close cleanly
                    if (_connectedSockets != null && _connectedSockets.Count > 0)
                    {
                        OnWsEvent(wsEventType.Trace, "Aborting remaining connected sockets");
                        foreach (var socket in _connectedSockets)
                        {
                            // Sockets not Closed by now, including those still waiting for the
                            // client's close reply, are aborted here.
                            if (socket != null && socket.State != WebSocketState.Closed)
                            {
                                // Abort moves the socket to Aborted; its receive loop's pending
                                // ReceiveAsync then ends, and that loop's cleanup runs once Stop
                                // releases _lock.
                                socket.Abort(); // Forceful cleanup
                            }
                        }
                    }

                    // Finally, clear the connected client list
                    OnWsEvent(wsEventType.Trace, "Clearing _connectedSockets");
                    // Only the list is cleared; each socket's semaphore stays in _socketSems until
                    // that socket's receive loop removes and disposes it.
                    _connectedSockets?.Clear();
                }
                // Ideally we never reach here; Just a failsafe if we do.
                catch (Exception ex)
                {
                    // A faulted close task makes WaitAll throw AggregateException and lands here,
                    // skipping the abort pass and the Clear; the listener is still stopped below.
                    OnWsEvent(wsEventType.Error, "unable to close all sockets " + ex.Message);
                }


                // Stop listener
                try
                {
                    // The flag is cleared before the listener stops so the accept loop's while
                    // condition is false when its pending GetContextAsync fails.
                    _isRunning = false;

                    // Stopping makes a pending GetContextAsync fail, which the accept loop treats
                    // as the signal to exit.
                    _httpListener.Stop();
                    OnWsEvent(wsEventType.Trace, "_httpListener stopped");

                    // Close disposes this listener and it cannot be started again, hence the new
                    // instance, bound to the same prefix because Start only adds one when none is set.
                    _httpListener.Close();
                    OnWsEvent(wsEventType.Trace, "_httpListener closed");

                    _httpListener = new HttpListener();
                    _httpListener.Prefixes.Add(_webSocketPrefix);
                    OnWsEvent(wsEventType.Trace, "_httpListener re-initialized");

                    OnWsEvent(wsEventType.Default, $"Stopped.");
                }
                catch (Exception ex)
                {
                    OnWsEvent(wsEventType.Error, $"Error stopping WebSocket server: {ex.Message}");
                }
            }
            OnWsEvent(wsEventType.Trace, "Calling IsRunningChanged?.Invoke();");
            // Raised outside _lock, after the listener step whether it succeeded or logged an
            // error.
            IsRunningChanged?.Invoke(this, EventArgs.Empty);
        }
        private void UpdatePrefixes(ushort port)
        {
            _httpListener = new HttpListener();

            _webSocketPrefix = string.Format(_webSocketPrefixTemplate, port);
            _httpListener.Prefixes.Add(_webSocketPrefix);
            OnWsEvent(wsEventType.Info, $"Updated prefix: {_webSocketPrefix}");
        }
        private async Task ListenForConnections()
        {
            // The listener is captured at entry so the exit check can tell whether Stop or a port
            // change has since put a different one in the field.
            var listener = _httpListener;
            try
            {
                OnWsEvent(wsEventType.Trace, "Calling HttpListener.Start()");
                _httpListener.Start();
            }
            catch (ObjectDisposedException ex)
            {
                OnWsEvent(wsEventType.Error, "_httpListener.Start() failed - Listener was already disposed: " + ex.Message);
                // Only the disposed case clears the flag; other start failures, such as an
                // HttpListenerException, return with the flag untouched and without raising
                // IsRunningChanged.
                _isRunning = false;
                return;
            }
            catch (Exception ex)
            {
                OnWsEvent(wsEventType.Error, "_httpListener.Start() threw exception: " + ex.Message);
                return;
            }

            // The only place the flag becomes true, so IsRunning reflects a listener that actually
            // started.
            _isRunning = true;
            OnWsEvent(wsEventType.Default, "Started and listening");

            OnWsEvent(wsEventType.Trace, "Calling IsRunningChanged?.Invoke();");
            IsRunningChanged?.Invoke(this, EventArgs.Empty);

            while (_isRunning)
            {
                try
                {
                    OnWsEvent(wsEventType.Verbose, "Waiting for client connection...");

                    var context = await _httpListener.GetContextAsync();
                    OnWsEvent(wsEventType.Verbose, "Incoming Client Connection");
                    OnWsEvent(wsEventType.Trace, $"context.Request.IsWebSocketRequest = {context.Request.IsWebSocketRequest}");
                    if (context.Request.IsWebSocketRequest)
                    {
                        WebSocket socket;
                        OnWsEvent(wsEventType.Trace, $"Accepting WebSocket context");
                        // Passing null accepts the upgrade without negotiating a subprotocol.
                        var wsContext = await context.AcceptWebSocketAsync(null);
                        // The socket and its semaphore are added in one locked step, so any socket
                        // a broadcast copies from the list has a semaphore until its receive loop
                        // removes both together.
                        lock (_lock)
                        {
                            OnWsEvent(wsEventType.Trace, $"Adding Socket to _connectedSockets");
                            socket = wsContext.WebSocket;
                            _connectedSockets.Add(socket);

                            OnWsEvent(wsEventType.Trace, $"Added SemaphorSlim for socket");
                            _socketSems[socket] = new SemaphoreSlim(1, 1);
                            OnWsEvent(wsEventType.Trace, $"Socket count: {_connectedSockets.Count} Semaphore count: {_socketSems.Count}");
                        }

                        OnWsEvent(wsEventType.Info, $"Client connected.");
                        // One receive task per client, not awaited, so the accept loop goes
                        // straight back to waiting.
                        _ = Task.Run(() => HandleClientMessages(socket)); // Start a new task to handle messages from this client
                    }
                    else
                    {
                        // Plain HTTP requests get 400 and a closed response; the loop keeps
                        // listening.
                        context.Response.StatusCode = 400;
                        context.Response.Close();
                    }
                }
                catch (OperationCanceledException)
                {
                    OnWsEvent(wsEventType.Trace, "ListenForConnections() canceled - Server shutting down.");
                    break;
                }
                catch (ObjectDisposedException ex)
                {
                    OnWsEvent(wsEventType.Trace, "Listener disposed during operation: " + ex.Message);
                    break;
                }
                catch (HttpListenerException ex) when (ex.ErrorCode == 995)
                {
                    // Thrown when _httpListener.GetContextAsync() is pending and _httpListener.Stop() is called
                    OnWsEvent(wsEventType.Trace, "HttpListener was closed while waiting for a connection.");
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error is logged and the loop waits for the next connection while
                    // the flag stays set.
                    OnWsEvent(wsEventType.Error, "Error: " + ex.Message);
                }
            }

            // Runs on every exit from the loop, including the breaks caused by Stop. A loop whose
            // listener was replaced leaves the flag to the server that was started again.
            if (listener == _httpListener)
                _isRunning = false;
            // Raised on every exit from the loop, including when a replaced listener left the flag
            // unchanged.
            IsRunningChanged?.Invoke(this, EventArgs.Empty);
            OnWsEvent(wsEventType.Trace, "ListenForConnections() has exited.");
        }
        /// <summary>
        /// Reads from one client until its state leaves Open; incoming data is only logged. Cleanup
        /// sits in finally, runs after every receive and acts only once the socket is no longer
        /// Open.
        /// </summary>
        private async Task HandleClientMessages(WebSocket socket)
        {
            // IndexOf is read without _lock and serves only this log line; it gives -1 if the
            // socket is already gone.
            OnWsEvent(wsEventType.Trace, $"Handling Connections for socket ID {_connectedSockets.IndexOf(socket)}");
            // Messages longer than 1024 bytes arrive over several receives, each decoded and
            // logged on its own; a 2000-byte text arrives as 1024 then 976 bytes, and a UTF-8
            // character split at that boundary decodes as replacement characters.
            var buffer = new byte[1024];

            while (socket != null && socket.State == WebSocketState.Open)
            {
                try
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        OnWsEvent(wsEventType.Trace, "Socket has asked to Close Connection");
                        // Answering the client's Close frame completes the handshake, leaving the
                        // socket Closed, so the finally block below then removes it.
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                        break;
                    }
                    else
                    {
                        // Incoming messages are ignored
                        var message = Encoding.UTF8.GetString(buffer, 0, result.Count);
                        OnWsEvent(wsEventType.Verbose, "Not handling incoming messages. Received: " + message);

                    }
                }
                catch (Exception ex)
                {
                    OnWsEvent(wsEventType.Error, "Error in message handling: " + ex.Message);
                    // finally still runs before the next iteration; if the error left the socket
                    // not Open the while ends, otherwise receiving is retried.
                    continue;
                }
                finally
                {
                    // Removes the list entry and the semaphore under _lock, then disposes the
                    // semaphore; a SendMessageAsync already holding a reference catches
                    // ObjectDisposedException on wait or release.
                    if(socket != null && socket.State != WebSocketState.Open)
                    {
                        try
                        {
                            OnWsEvent(wsEventType.Trace, "Locking on closing socket");
                            lock (_lock)
                            {
                                OnWsEvent(wsEventType.Trace, "Removing socket from _connectedSockets");
                                _connectedSockets.Remove(socket);
                                
                                if (_socketSems.TryGetValue(socket, out var sem))
                                {
                                    OnWsEvent(wsEventType.Trace, "Removing SemaphoreSlim on socket");
                                    _socketSems.Remove(socket);
                                    sem.Dispose();
                                }
                            }

                            OnWsEvent(wsEventType.Verbose, $"Closing Socket");
                            // Errors from closing an already Closed or Aborted socket are
                            // swallowed by the empty catch.
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None); // Close the server side
                        }
                        catch { } // We don't really care about anything else at this point...
                    }
                    // Disposes any socket no longer Open; the while condition then ends the loop.
                    if (socket == null || socket.State != WebSocketState.Open)
                    {
                        socket?.Dispose();

                        OnWsEvent(wsEventType.Info, $"Client disconnected.");
                    }
                }
            }
        }


        /// <summary>
        /// Snapshots the socket list under _lock, serializes the JSON once and sends it to every
        /// socket concurrently, waiting for all sends before logging the result.
        /// </summary>
        public async Task BroadcastMessageAsync(JsonObject message)
        {
            List<WebSocket> copy;
            OnWsEvent(wsEventType.Trace, "Broadcasting message to all connected sockets");
            OnWsEvent(wsEventType.Trace, "Locking on _lock for array copy");
            lock (_lock)
            {
                // Sending from a copy keeps _lock free during the awaits, so sockets can connect
                // or leave mid-broadcast.
                copy = _connectedSockets.ToList();
            }

            var tasks = new List<Task>(copy.Count);
            
            // Okay, here's the important stuff
            // 'message' should by ["SendType"] and whether this is for "oopsies" or "all_ac" or likewise
            // JSON is not passed, but it can beser'd from the JsonObject which contains ALL of the needed info
            var jsonString = message.ToJsonString();

            OnWsEvent(wsEventType.Trace, "Building List<Task> for SendMessageAsync(WebSocket, message)");
            // The index in the snapshot serves as a socket ID for log lines only; each IndexOf
            // scans the copy, so building the tasks grows with the square of the client count.
            tasks.AddRange(copy.Select(ws => SendMessageAsync(ws, jsonString, copy.IndexOf(ws))));

            try
            {
                OnWsEvent(wsEventType.Trace, "Executing all SendMessageAsync() tasks");
                // SendMessageAsync catches its own send errors, so this mostly completes and the
                // success line is logged even when some sockets were skipped or failed; with no
                // clients it completes at once.
                await Task.WhenAll(tasks);
                // A message without a SendType key logs an empty name; a null message throws
                // earlier from ToJsonString, outside this try, to the caller.
                OnWsEvent(wsEventType.Verbose, "Broadcast Sent: " + message["SendType"]?.ToString());
            }
            catch (Exception ex)
            {
                OnWsEvent(wsEventType.Error, "Failed to broadcast message to all clients: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one text frame to a socket, holding that socket's semaphore for the SendAsync so
        /// concurrent broadcasts never overlap on it.
        /// </summary>
        private async Task SendMessageAsync(WebSocket socket, string message, int socketID)
        {
            // Sockets that are closing, closed or aborted are skipped with a warning rather than
            // an exception.
            if (socket == null || socket.State != WebSocketState.Open)
            {
                OnWsEvent(wsEventType.Warning, $"In .SendMessageAsync(); No active WebSocket connection - socket {socketID}.");
                return;
            }

            OnWsEvent(wsEventType.Trace, $"Locking socket {socketID} on SemaphoreSlim");
            // Use per-socket semaphore to serialize sends
            SemaphoreSlim sem;
            lock (_lock)
            {
                // A missing entry means the receive loop has already cleaned the socket up, so
                // there is nothing to send to.
                if (!_socketSems.TryGetValue(socket, out sem))
                {
                    OnWsEvent(wsEventType.Warning, $"No semaphore found for socket {socketID}. Possibly already closed?");
                    return;
                }
            }
            OnWsEvent(wsEventType.Trace, $"Waiting on all Semaphores for socket {socketID}");
            // The client's handler disposes the semaphore when the client leaves; then there is
            // nothing to send to.
            try { await sem.WaitAsync(); }
            catch (ObjectDisposedException) { return; }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(message);
                OnWsEvent(wsEventType.Trace, $"Sending message to socket {socketID}");
                // The whole payload is sent as one frame with endOfMessage set.
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so one failing client does not fault the
                // broadcast.
                OnWsEvent(wsEventType.Error, $"SendAsync error (socket {socketID}): {ex.Message}");
            }
            finally
            {
                OnWsEvent(wsEventType.Trace, $"Releasing SemaphorSlim on socket {socketID}");
                // Released in finally so a failed send never leaves the socket blocked for later
                // broadcasts. A semaphore disposed meanwhile has no one left to release.
                try { sem.Release(); }
                catch (ObjectDisposedException) { }
            }
        }
    }

}
