namespace BrideRen.Webhooks
{
    using System.Security;
    using System.Runtime.InteropServices;

    using BrideRen.Logging;
    using BrideRen.Security;

    class DiscordWebhooks
    {
        private Guid _guid;
        private Color _color;
        private string _source;

        public event EventHandler<LogEventArgs>? LogEvent;

        /// <summary>
        /// Setting the guid, even to the same value, empties the webhook cache because cached
        /// secrets belong to the previous realm.
        /// </summary>
        public Guid guid
        {
            get => _guid;
            set
            {
                _guid = value;
                ClearCache();
            }
        }

        private Dictionary<DiscordWebhookURLs, SecureString> webhooksCache = [];

        public DiscordWebhooks(Color LoggingDefaultColor, string Source)
        {
            _color = LoggingDefaultColor;
            _source = Source;
        }

        public async Task<SecureString> FetchWebhookSecret(DiscordWebhookURLs requestedFeed)
        {
            // A cache miss fetches from the token service using the current guid; a failed fetch
            // gives an empty secret and nothing is cached.
            if (!webhooksCache.TryGetValue(requestedFeed, out var retVal))
            {
                var fetchGuid = guid;
                retVal = await EphemeralTokenManager.FetchKFWebhook(fetchGuid, requestedFeed.ToString());
                // Two overlapping fetches for the same feed both store their secret; one fetched
                // for a guid that has since changed is not cached under the new one.
                if (retVal.Length > 0 && fetchGuid == guid) webhooksCache[requestedFeed] = retVal;
            }
            return retVal;
        }

        private void ClearCache()
        {
            // Skipping an empty cache avoids logging a clear that did nothing.
            if (webhooksCache.Count > 0)
            {
                webhooksCache.Clear();
                LogEvent?.Invoke(this, new LogEventArgs(LogLevel.Info, "DiscordWebhooks cache cleared", _source, _color));
            }
        }

        internal static string ConvertSecureStringToString(SecureString secureString)
        {
            if (secureString == null)
            {
                throw new ArgumentNullException(nameof(secureString));
            }
            IntPtr unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                // Returns an empty string if the pointer conversion yields null.
                return Marshal.PtrToStringUni(unmanagedString) ?? string.Empty;
            }
            finally
            {
                // Zeroes the unmanaged copy before freeing so the secret does not linger in
                // memory.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
