/*
 * Checks that an item whose processing throws is reported as an Error log event and does not stop
 * the queue from processing the next item.
 */
using BrideRen.Logging;
using BrideRen.Processors;

namespace BrideRen.Tests;

public class LowPriorityQueueProcessorTests
{
    /// <summary>
    /// Throws on "bad" and records every other item; the list is locked because items are processed
    /// off the test thread.
    /// </summary>
    private sealed class Recorder : LowPriorityQueueProcessor<string>
    {
        public readonly List<string> Processed = new();

        protected override void TryProcessItem(string item)
        {
            if (item == "bad")
                throw new FormatException("bad item");
            lock (Processed) Processed.Add(item);
        }
    }

    [Fact]
    public void AnItemThatThrowsIsReportedAndTheNextOneIsStillProcessed()
    {
        using var processor = new Recorder();
        var errors = new List<string>();
        processor.LogEvent += (s, e) => { if (e.Level == LogLevel.Error) lock (errors) errors.Add(e.Message); };

        processor.EnqueueItem("bad");
        processor.EnqueueItem("good");

        // Seeing "good" processed shows the worker went on after the failure; errors is read under
        // the same lock the handler takes.
        Assert.True(SpinWait.SpinUntil(() => { lock (processor.Processed) return processor.Processed.Contains("good"); }, 5000));
        lock (errors) Assert.Contains(errors, message => message.Contains("bad item"));
    }
}
