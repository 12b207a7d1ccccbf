/*
 * Loads a log file into a list of timestamped events, then replays those lines one at a time
 * through OnReplayLogLineReported, waiting between lines for the gap recorded in the log. Start
 * drains a queue built either from the whole list or, through InitializeReplayFromEvent, from a
 * chosen event onward with earlier game-state events put first. All waits share one cancellation
 * source, _cts: PausePlay and Stop cancel it, and PausePlay or the initializers replace it before
 * the next run. The nested LogLoader reads the file lazily, skipping lines without a timestamp and
 * giving each event its gap from the previous kept line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeRex;

public class ReplayManager
{
    /// <summary>
    /// The constructor fills this list once, each queue is rebuilt from it, and IndexOf on it finds
    /// a chosen start point.
    /// </summary>
    private readonly List<ReplayEvent> allReplayEvents;
    
    /// <summary>
    /// These events will change once the replay starts, for the initial selected event may be a gamestate one which will move all connected events to the start.
    /// </summary>
    private Queue<ReplayEvent> currentReplayEvents;

    private bool isReplaying;

    #region Event Handlers
    public event EventHandler<ReplayLogLineReportArgs> OnReplayLogLineReported;
    public event Action<bool> OnIsPauseChange;
    private bool isPaused
    {
        get => _isPaused;
        set
        {
            _isPaused = value;
            OnIsPauseChange?.Invoke(value);
        }
    }
    private bool _isPaused;
    #endregion
    
    /// <summary>
    /// A cancelled source cannot be un-cancelled, so each new run replaces this field rather than
    /// resetting it.
    /// </summary>
    private CancellationTokenSource _cts = new();
    
    #region Replay State

    public bool IgnoreIntervals;

    public bool IgnoreNonEvents;

    #endregion

    public ReplayManager(string logFilePath)
    {
        // ToList forces the lazy reader to run now, so the whole file is read and closed during
        // construction.
        allReplayEvents = new LogLoader(logFilePath).GetReplayEvents().ToList();
    }

    private void InitializeNewReplay()
    {
        // Cancelling first ends any delay still waiting on the old token before the queue is
        // swapped.
        _cts.Cancel();
        currentReplayEvents = new Queue<ReplayEvent>(allReplayEvents);
        _cts = new CancellationTokenSource();
    }

    public void InitializeReplayFromEvent(ReplayEvent replayEvent)
    {
        _cts.Cancel();
        int lineIndex = allReplayEvents.IndexOf(replayEvent);

        if (lineIndex == -1) throw new ArgumentException("ReplayEvent not found in the full replay list. You broke it, now you own it.");

        // Example: choosing the event at index 5 queues the game-state events from indexes 0 to 4
        // first, in their original order, and then every event from index 5 onward.
        var ActiveGamestateEvents = allReplayEvents.Take(lineIndex).Where(x => x.IsGameStateEvent);
        var restEvents = allReplayEvents.Skip(lineIndex);
        currentReplayEvents = new Queue<ReplayEvent>(ActiveGamestateEvents.Concat(restEvents));
        _cts = new CancellationTokenSource();
    }

    private async Task DequeueNext(CancellationTokenSource cts)
    {
        // The event is dequeued and reported before the delay, so a cancelled wait leaves that
        // line consumed and a resume goes on with the next one.
        var replayEvent = currentReplayEvents.Dequeue();
        if (OnReplayLogLineReported is not null)
            OnReplayLogLineReported(this, new ReplayLogLineReportArgs(replayEvent.LogLine));
        var nextEvent = currentReplayEvents.Count > 0 ? currentReplayEvents.Peek() : null;
        // The gap before a game-state event is always waited, even with IgnoreIntervals set; other
        // gaps only when intervals are honoured and the gap is non-zero.
        if (nextEvent is not null && (nextEvent.IsGameStateEvent || (!IgnoreIntervals && nextEvent.ReplayDuration != TimeSpan.Zero)))
        {
            try
            {
                // Each event's ReplayDuration is the gap since the line before it, so once a line
                // is reported the delay is the next line's own gap.
                await Task.Delay(nextEvent.ReplayDuration, cts.Token);
            }
            catch (TaskCanceledException)
            {
                // Cancellation is absorbed here, so Start's loop ends through its
                // IsCancellationRequested check.
                return;
            }
        }
    }

    public async Task Start()
    {
        // A queue left non-empty by a pause is kept, so resuming goes on from where it stopped;
        // only an unset or empty queue restarts from the first event.
        if (currentReplayEvents is null || currentReplayEvents.Count == 0)
            InitializeNewReplay();
        
        isReplaying = true;
        while (currentReplayEvents.Count > 0 && !_cts.IsCancellationRequested)
        {
            try
            {
                await DequeueNext(_cts);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }

        // After a pause the queue still holds events, so isReplaying stays true and Next can step
        // through it.
        if (currentReplayEvents.Count == 0)
            isReplaying = false;
    }

    /// <summary>
    /// Dequeue the next event now. Useful only while paused.
    /// </summary>
    public async Task Next()
    {
        if (!isReplaying || !isPaused || currentReplayEvents.Count == 0)
            return;

        try
        {
            //3s timeout caps the wait for the gap after the dequeued event
            await DequeueNext(new CancellationTokenSource(3000));
        }
        catch (TaskCanceledException)
        {
            return;
        }
    }

    /// <summary>
    /// On resume the returned task completes only when Start finishes the queue or a later pause
    /// cancels it.
    /// </summary>
    public async Task PausePlay()
    {
        if (isReplaying && !isPaused)
        {
            _cts.Cancel();
            isPaused = true;
        }
        else
        {
            _cts = new CancellationTokenSource();
            isPaused = false;
            await Start();
        }
    }

    /// <summary>
    /// Clearing the queue makes the next Start rebuild it from the full list.
    /// </summary>
    public void Stop()
    {
        _cts.Cancel();
        currentReplayEvents?.Clear();
        isReplaying = false;
    }

    protected internal class LogLoader(string logFilePath)
    {
        private string _logPath = logFilePath;
        
        private Regex gameStateRegex = new Regex(BrideRen.RegexStrings.KillFeedRegex.GameStatePattern, RegexOptions.Compiled);
        private Regex actorKillRegex = new Regex(BrideRen.RegexStrings.KillFeedRegex.KillFeedPattern, RegexOptions.Compiled);
        private Regex timeStampRegex = new Regex(BrideRen.RegexStrings.KillFeedRegex.LoglineTimestampPattern, RegexOptions.Compiled);

        internal IEnumerable<ReplayEvent> GetReplayEvents()
        {
            // FileShare.ReadWrite lets the log be read while another process still has it open for
            // writing.
            using var fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.Default);

            string logLine;
            ReplayEvent previousEvent = null;
            while ((logLine = sr.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(logLine))
                    continue;

                Match findTimeStamp = timeStampRegex.Match(logLine);

                if (!findTimeStamp.Success)
                    continue;

                // A timestamp that does not fit the format throws a FormatException, and the
                // parsed value is taken as local time.
                var logTimeStamp = DateTime.ParseExact(findTimeStamp.Groups["timestamp"].Value, BrideRen.RegexStrings.KillFeedRegex.FormatTimeStamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

                // Example: lines stamped 12:00:01 and then 12:00:04 give the second event a
                // three-second gap, while the first kept line gets zero.
                TimeSpan eventDuration = previousEvent is not null ?
                    logTimeStamp - previousEvent.LogTimeStamp :
                    TimeSpan.Zero;

                var replayEvent = new ReplayEvent(logLine
                    , logTimeStamp
                    , eventDuration
                    , gameStateRegex.IsMatch(logLine)
                    , actorKillRegex.IsMatch(logLine));

                // Only lines with a timestamp become previousEvent, so the lines that are skipped
                // never break the chain of gaps.
                previousEvent = replayEvent;

                yield return replayEvent;
            }
        }
    }
}


/// <summary>
/// Carries one raw log line to OnReplayLogLineReported subscribers.
/// </summary>
public class ReplayLogLineReportArgs(string replayLogLine) : EventArgs
{
    public string ReplayLogLine = replayLogLine;
}
