using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrideRen.Processors;
using BrideRen.RegexStrings;

namespace BrideRen.Managers
{
    /// <summary>
    /// MessageQueueController manages a queue of log messages to be processed in sequenced and vitualized fashion.
    /// </summary>
    public class MessageQueueController : LowPriorityQueueProcessor<string>
    {
        private const string traceCategory = "mQControl";
        private Regex gameStateRegex = new Regex(KillFeedRegex.GameStatePattern, RegexOptions.Compiled);
        private Regex actorKillRegex = new Regex(KillFeedRegex.KillFeedPattern, RegexOptions.Compiled);

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageQueueController"/> class.
        /// </summary>
        public MessageQueueController() : base(traceCategory, TerminalColors.GetColor(TerminalColor.GameLogs)) { }

        /// <summary>
        /// Event triggered when a message is processed.
        /// </summary>
        public event EventHandler<MessageProcessedEventArgs>? MessageProcessed;

        /// <summary>
        /// Event triggered when a Game State Message is processed.
        /// </summary>
        public event EventHandler<GameStateMessageEventArgs>? OnGameStateMessage;

        /// <summary>
        /// Event triggered when an Actor Kill Message is processed.
        /// </summary>
        public event EventHandler<ActorKillMessageEventArgs>? OnActorKillMessage;

        /// <summary>
        /// Enqueues a message to be processed.
        /// </summary>
        /// <param name="logLine">The message to be processed.</param>
        public void EnqueueMessage(string logLine)
        {
            // Blank lines are dropped here, so the queue never holds one.
            if (string.IsNullOrWhiteSpace(logLine))
                return;

            // Enqueue the messages using the base method
            EnqueueItem(logLine);
        }

        /// <summary>
        /// Abstract method implementation for processing a queue item based on virtualized timing.
        /// </summary>
        /// <param name="item">The message to be processed.</param>
        protected override void TryProcessItem(string item)
        {
            // This check is repeated because items can reach the queue through the base class
            // without passing through EnqueueMessage.
            if (string.IsNullOrWhiteSpace(item))
                return;

            try
            {
                bool processed = false;

                // Dispatch
                if (gameStateRegex.Match(item).Success)
                {
                    OnGameStateMessage?.Invoke(this, new GameStateMessageEventArgs(item));
                    processed = true;
                }

                // The pattern is escaped, so this is a literal substring match on "[Notice] <Actor
                // Death>".
                if (actorKillRegex.Match(item).Success)
                {
                    OnActorKillMessage?.Invoke(this, new ActorKillMessageEventArgs(item));
                    processed = true;
                }

                if (processed)
                    OnMessageProcessed(new MessageProcessedEventArgs(item));
            }
            catch (Exception ex)
            {
                // An exception thrown by a handler is reported with the line that caused it, so
                // the queue keeps processing.
                ReportException(item, ex);
            }
        }

        /// <summary>
        /// Raises the MessageProcessed event.
        /// </summary>
        /// <param name="e">Event data containing the processed message.</param>
        protected virtual void OnMessageProcessed(MessageProcessedEventArgs e)
        {
            MessageProcessed?.Invoke(this, e);
        }
    }

    // Define the event args class for the MessageProcessed event
    public class MessageProcessedEventArgs : EventArgs
    {
        public string ProcessedMessage { get; }
        public MessageProcessedEventArgs(string processedMessage)
        {
            ProcessedMessage = processedMessage;
        }
    }

    public class GameStateMessageEventArgs : EventArgs
    {
        public string GameStateMessage { get; }
        public GameStateMessageEventArgs(string gameStateMessage)
        {
            GameStateMessage = gameStateMessage;
        }
    }

    public class ActorKillMessageEventArgs : EventArgs
    {
        public string ActorKillMessage { get; }
        public ActorKillMessageEventArgs(string actorKillMessage)
        {
            ActorKillMessage = actorKillMessage;
        }
    }

    public static class WebSocketSettingsManager
    {
        private const string SettingsKey = "WebSocketServerSettings";

        /// <summary>
        /// The settings are stored as one JSON string under a single key. Save writes them to the
        /// user configuration store.
        /// </summary>
        public static void SaveSettings(this Websocket.WebSocketServerSettings settings)
        {
            string json = JsonSerializer.Serialize(settings);
            Properties.Settings.Default[SettingsKey] = json;
            Properties.Settings.Default.Save();
        }

        public static Websocket.WebSocketServerSettings LoadSettings()
        {
            // A missing or empty value yields default settings. JSON that cannot be parsed throws
            // from Deserialize.
            string? json = Properties.Settings.Default[SettingsKey] as string;
            if (!string.IsNullOrEmpty(json))
            {
                return JsonSerializer.Deserialize<Websocket.WebSocketServerSettings>(json) ?? new Websocket.WebSocketServerSettings();
            }
            return new Websocket.WebSocketServerSettings();
        }
    }

}
