/*
 * Runs a generic background queue. Any thread may call EnqueueItem, while a single lowest-priority
 * background thread per instance takes items off under a monitor lock. Each item is passed to the
 * overridable TryProcessItem outside the lock. The constructors start the worker at once. Stop
 * signals and joins it, Start rebuilds it if it has died, and Dispose stops it and detaches any
 * child processors. Logging goes through the non-generic base, which raises LogEvent carrying the
 * queue name and colours and can pass on events raised by child processors. isWorkRemaining and
 * workCompletedEvent let outside code see when the queue has drained.
 */
using System.Drawing;
using System.Text.Json;
using BrideRen.KFO;
using BrideRen.Logging;
using BrideRen.Websocket;

namespace BrideRen.Processors
{
	public class LowPriorityQueueProcessor<T> : LowPriorityQueueProcessorBase, IDisposable
	{
		private bool _isRunning;
		public bool isWorkRemaining;
		private readonly object _lockObject = new();
		private readonly Queue<T> _itemQueue = new();
		/// <summary>
		/// Holds an empty, never-started thread until Initialize replaces it, so the field is not
		/// null after construction.
		/// </summary>
		private Thread _workerThread = new(() => { });
		/// <summary>
		/// An auto-reset event releases one waiter per Set and then resets itself.
		/// </summary>
		protected readonly AutoResetEvent workCompletedEvent = new(false);

		public LowPriorityQueueProcessor() : base("LPQP", Color.LimeGreen) {
			Initialize();
		}
		public LowPriorityQueueProcessor(string queueName) : base(queueName, Color.LimeGreen) {
			Initialize();
		}
		public LowPriorityQueueProcessor(string queueName, Color defaultColor) : base(queueName, defaultColor) {
			Initialize();
		}

		/// <summary>
		/// For Trace and GameLog, any colour the caller passes is replaced by a darkened default
		/// colour.
		/// </summary>
		protected void OnLogEvent(LogLevel level, string message, Color? customColor = null) {
			if (level == LogLevel.Trace) {
				customColor = LogSource.DarkenColor(DefaultColor, LogSource.TraceDarken);
			} else if (level == LogLevel.GameLog) {
				customColor = LogSource.DarkenColor(DefaultColor, LogSource.GameLogDarken);
			}
			Emit(level, message, customColor);
		}

		protected void Log(string message, Color? customColor = null) => OnLogEvent(LogLevel.Default, message, customColor);
		protected void LogDefault(string message, Color? customColor = null) => OnLogEvent(LogLevel.Default, message, customColor);
		protected void LogError(string message) => OnLogEvent(LogLevel.Error, message);
		protected void LogWarning(string message) => OnLogEvent(LogLevel.Warning, message);
		protected void LogInfo(string message, Color? customColor = null) => OnLogEvent(LogLevel.Info, message, customColor);
		protected void LogVerbose(string message) => OnLogEvent(LogLevel.Verbose, message);
		protected void LogTrace(string message) => OnLogEvent(LogLevel.Trace, message);

		private void Initialize() {
			_isRunning = true;
			isWorkRemaining = false;
			_workerThread = new Thread(ProcessQueue) {
				Priority = ThreadPriority.Lowest,
				IsBackground = true
			};
			_workerThread.Start();
		}

		public void EnqueueItem(T item) {
			try {
				lock (_lockObject) {
					_itemQueue.Enqueue(item);
					isWorkRemaining = true;
					// Wakes the worker if it is blocked in Monitor.Wait on this lock.
					Monitor.Pulse(_lockObject);
				}
			} catch (Exception ex) {
				LogError($@"
Error trying to Equeue log message to {QueueName} queue.
Error while monitoring log file: {ex.Message}
Source: {ex.Source}
Stack Trace: {ex.StackTrace}

Inner Message: {ex.InnerException?.Message}
Inner Source: {ex.InnerException?.Source}
Inner Stack Trace: {ex.InnerException?.StackTrace}");
			}
		}

		private void ProcessQueue() {
			while (_isRunning) {
				T item;
				lock (_lockObject) {
					// Waiting in a loop re-checks the condition after each wake-up.
					// isWorkRemaining is cleared before the worker sleeps.
					while (_itemQueue.Count == 0 && _isRunning) {
						isWorkRemaining = false;
						Monitor.Wait(_lockObject);
					}

					// On Stop, items still queued are left unprocessed.
					if (!_isRunning)
						break;

					item = _itemQueue.Dequeue();
				}

				// This runs outside the lock so that enqueuing never waits on slow work. An
				// exception thrown here is reported and the worker goes on with the next item.
				try {
					TryProcessItem(item);
				} catch (Exception ex) {
					// Only ex.Message reaches the log. The item text passed in is not used by
					// ReportException.
					ReportException(item?.ToString() ?? string.Empty, ex);
				}

				lock (_lockObject) {
					// The event is set only when an item has just been processed and the queue is
					// then empty. A worker that wakes to an empty queue never sets it.
					isWorkRemaining = _itemQueue.Count > 0;
					if (!isWorkRemaining) {
						workCompletedEvent.Set();  // Signal completion
					}
				}
			}
		}

		protected virtual void TryProcessItem(T item) { }

		public void Start() {
			// A live worker counts as already running, whether it is waiting or busy processing.
			if (_workerThread is not null && _workerThread.IsAlive && _isRunning) {
				LogTrace(QueueName + " Thread is already running or processing. Start() aborted.");
				return;
			}

			// This point means the flag says running but the thread is dead or missing.
			if (_isRunning) {
				LogError(QueueName + " _isRunning = true but thread is not actually running. We must have stepped into the Upside Down. Let's fix it.");
				_isRunning = false;
				// Reached only when the old thread is no longer alive, so two workers never share the
				// queue.
				if (_workerThread is not null && !_workerThread.Join(1000)) {
					LogError("Thread for " + QueueName + " is unresponsive, re-initiallizing.");
				}
			}

			LogTrace("Worker thread for [" + QueueName + "] is spooling up.");
			Initialize();
		}

		/// <summary>
		/// Must not be called from the worker thread, for example from inside TryProcessItem,
		/// because Join would then wait on its own thread. Join has no timeout, so it waits for the
		/// item currently being processed to finish.
		/// </summary>
		public void Stop() {
			lock (_lockObject) {
				_isRunning = false;
				Monitor.PulseAll(_lockObject);
			}
			// Wait for the worker thread to exit
			_workerThread.Join();
			LogTrace("Worker thread for [" + QueueName + "] stopped. Cue tiny violin.");
		}

		protected void ReportException(string logLine, Exception ex) {
			LogError("Could not process line. See Trace for details: " + ex.Message);
		}

		/// <summary>
		/// Exceptions from Stop are swallowed so that the children are always detached.
		/// </summary>
		public void Dispose() {
			try { Stop(); } catch { }
			UnbubbleAll();
		}
	}

	public abstract class LowPriorityQueueProcessorBase
	{
		public event EventHandler<LogEventArgs>? LogEvent;
		/// <summary>
		/// Virtual, so a subclass may supply a different colour. Both Emit and the darkened
		/// Trace/GameLog colours read it.
		/// </summary>
		public virtual Color DefaultColor => _defaultColor;
		public string QueueName { get; protected set; } = "LPQP";

		private Color _defaultColor = Color.LimeGreen;
		private readonly List<LowPriorityQueueProcessorBase> _children = new();

		protected LowPriorityQueueProcessorBase() { }

		protected LowPriorityQueueProcessorBase(string queueName, Color defaultColor) {
			QueueName = queueName;
			_defaultColor = defaultColor;
		}

		protected void Emit(LogLevel level, string message, Color? customColor = null) {
			var args = new LogEventArgs(level, message, QueueName, DefaultColor, customColor);
			LogEvent?.Invoke(this, args);
		}

		/// <summary>
		/// Adding the same child twice subscribes twice, and each of its events is then forwarded
		/// twice.
		/// </summary>
		protected void BubbleLogsFrom(LowPriorityQueueProcessorBase child) {
			if (child == null) return;
			child.LogEvent += Child_LogEvent;
			_children.Add(child);
		}

		private void Child_LogEvent(object? sender, LogEventArgs e) {
			// Forward up exactly as-is: preserves original level/message/color.
			LogEvent?.Invoke(sender, e);
		}

		/// <summary>
		/// Each handler removal is guarded individually, so one failure does not stop the rest from
		/// being detached.
		/// </summary>
		protected void UnbubbleAll() {
			foreach (var c in _children) {
				try { c.LogEvent -= Child_LogEvent; } catch { }
			}
			_children.Clear();
		}
	}
}
