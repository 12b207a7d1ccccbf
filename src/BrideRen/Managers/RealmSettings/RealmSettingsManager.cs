/*
 * Posts an access token and realm ids to a fixed HTTP endpoint, reads back per-realm property bags
 * plus a list of unauthorized realms, and caches typed settings per realm alongside the time they
 * were fetched. RefreshAsync picks only the ids that are missing from the cache or older than the
 * time-to-live. It fetches them in one request through BotRealmSettingsClient, then reports
 * unauthorized ids, caches each mapped realm and raises SettingsUpdated. Errors are reported
 * through SettingsFetchFailed rather than thrown, so earlier cache entries stay usable. TryGet
 * only reads the cache and never triggers a fetch.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BrideRen.Managers.RealmSettings
{
    /// <summary>
    /// Matches the bot payload shape:
    /// {
    ///   "RealmSettings": {
    ///     "1234567890123456789": {
    ///       "PublishKillFeed": true,
    ///       "SomeString": "hello",
    ///       "SomeNumber": 42,
    ///       "Obj": { "A": 1 }
    ///     }
    ///   },
    ///   "UnauthorizedRealms": [ "111", "222" ],
    ///   "NeedsRefresh": false
    /// }
    /// </summary>
    public sealed class RealmSettingsEnvelope
    {
        /// <summary>
        /// Realm ids arrive as JSON string keys compared ordinally, and each value stays a raw
        /// JsonElement until RealmSettingsRegistry.MapToTyped builds a RealmSettings from the bag.
        /// </summary>
        public Dictionary<string, Dictionary<string, JsonElement>> RealmSettings { get; set; }
            = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);

        public List<string> UnauthorizedRealms { get; set; } = new List<string>();
        public bool NeedsRefresh { get; set; }
    }

    public static class BotRealmSettingsClient
    {
        private const string Endpoint = "https://bot.example:8443/api/realmsettings";

        /// <summary>
        /// One shared client serves every call, and requests that run longer than 30 seconds are
        /// cancelled. The case-insensitive option lets response fields such as "realmSettings" bind
        /// to RealmSettings.
        /// </summary>
        private static readonly HttpClient s_http = CreateHttpClient();
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Only null arguments are rejected, so an empty token or an empty id list still sends a
        /// request. A non-success status throws from EnsureSuccessStatusCode, and a literal JSON
        /// null body yields an empty envelope.
        /// </summary>
        public static async Task<RealmSettingsEnvelope> FetchSettingsAsync(
            string accessToken,
            IEnumerable<ulong> realmIds,
            CancellationToken ct = default)
        {
            if (accessToken == null)
                throw new ArgumentNullException(nameof(accessToken));
            if (realmIds == null)
                throw new ArgumentNullException(nameof(realmIds));

            // realmIds are sent as an array of strings (e.g. ["1234567890123456789"])
            var realmIdStrings = new List<string>();
            foreach (var id in realmIds)
                realmIdStrings.Add(id.ToString());

            using (var resp = await s_http.PostAsJsonAsync(
                Endpoint,
                new { accessToken = accessToken, realmIds = realmIdStrings },
                s_json,
                ct))
            {
                resp.EnsureSuccessStatusCode();
                return await resp.Content.ReadFromJsonAsync<RealmSettingsEnvelope>(s_json, ct)
                       ?? new RealmSettingsEnvelope();
            }
        }

        public static Task<RealmSettingsEnvelope> FetchSettingsForRealmAsync(
            string accessToken,
            ulong realmId,
            CancellationToken ct = default)
        {
            return FetchSettingsAsync(accessToken, new List<ulong> { realmId }, ct);
        }
    }

    /// <summary>
    /// Caches realm settings fetched from the bot and refreshes them once they are older than the time-to-live.
    /// </summary>
    public sealed class RealmSettingsManager
    {
        private readonly TimeSpan _ttl;
        /// <summary>
        /// Entries are overwritten on each successful fetch and removed only by Clear.
        /// </summary>
        private readonly Dictionary<ulong, (RealmSettings settings, DateTime fetchedAtUtc)> _cache
            = new Dictionary<ulong, (RealmSettings, DateTime)>();

        public RealmSettingsManager(TimeSpan? ttl = null)
        {
            // With the default of 60 seconds, an entry fetched 59 s ago is kept, while one fetched
            // 60 s ago is fetched again because the check uses >=. A zero TTL makes every id stale
            // on every call.
            _ttl = ttl ?? TimeSpan.FromSeconds(60);
        }

        // Events for consumers of RealmSettingsManager
        public event EventHandler<Dictionary<ulong, RealmSettings>> SettingsUpdated;
        public event EventHandler<List<ulong>> AuthorizationChanged;
        public event EventHandler<string> SettingsFetchFailed;

        public async Task RefreshAsync(
            IEnumerable<ulong> realmIds,
            string accessToken,
            CancellationToken ct = default)
        {
            if (realmIds == null)
                throw new ArgumentNullException(nameof(realmIds));
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new ArgumentException("AccessToken is required.", nameof(accessToken));

            // Only fetch for realms that are missing/stale in cache (keeps bot traffic low)
            var now = DateTime.UtcNow;
            var toFetch = new List<ulong>();

            foreach (var id in realmIds)
            {
                (RealmSettings settings, DateTime fetchedAtUtc) tuple;
                // Duplicate ids in realmIds are added to toFetch once per occurrence.
                if (!_cache.TryGetValue(id, out tuple) || (now - tuple.fetchedAtUtc) >= _ttl)
                {
                    toFetch.Add(id);
                }
            }

            // When every id is fresh, no request is made and no event is raised.
            if (toFetch.Count == 0)
                return;

            // Anything thrown inside this block lands in the catch, including HTTP errors,
            // cancellation and exceptions from AuthorizationChanged or SettingsUpdated handlers.
            // Any events already raised and cache entries already written before the failure stay
            // in effect.
            try
            {
                RealmSettingsEnvelope env = await BotRealmSettingsClient
                    .FetchSettingsAsync(accessToken, toFetch, ct);

                // If bot tells us auth was removed server-side, map the IDs and notify
                if (env.UnauthorizedRealms.Count > 0 || env.NeedsRefresh)
                {
                    var unauthorizedIds = new List<ulong>();
                    foreach (var x in env.UnauthorizedRealms)
                    {
                        ulong tmp;
                        if (ulong.TryParse(x, out tmp))
                            unauthorizedIds.Add(tmp);
                    }

                    // NeedsRefresh without any parseable unauthorized id raises nothing, and ids
                    // that fail ulong parsing are dropped silently.
                    if (unauthorizedIds.Count > 0)
                    {
                        AuthorizationChanged?.Invoke(this, unauthorizedIds);
                    }
                }

                // Convert each realm's property bag into the typed RealmSettings object and cache it
                var updated = new Dictionary<ulong, RealmSettings>();

                // Realms the response omits keep their old, stale entries and are requested again
                // on the next refresh. Keys that are not numeric are skipped.
                foreach (var kvp in env.RealmSettings)
                {
                    ulong realmId;
                    if (!ulong.TryParse(kvp.Key, out realmId))
                        continue;

                    var mapped = RealmSettingsRegistry.MapToTyped(kvp.Value);
                    // The timestamp is taken after the response arrives, not from the earlier now,
                    // so the TTL counts from when the data was received.
                    _cache[realmId] = (mapped, DateTime.UtcNow);
                    updated[realmId] = mapped;
                }

                if (updated.Count > 0)
                {
                    SettingsUpdated?.Invoke(this, updated);
                }
            }
            catch (Exception ex)
            {
                // Do not throw; caller continues on last known settings
                SettingsFetchFailed?.Invoke(this, ex.Message);
            }
        }

        /// <summary>
        /// A cached entry is returned whatever its age. On a miss the caller gets a fresh
        /// RealmSettings with its defaults, and the method returns false.
        /// </summary>
        public bool TryGet(ulong realmId, out RealmSettings settings)
        {
            (RealmSettings settings, DateTime fetchedAtUtc) tuple;
            if (_cache.TryGetValue(realmId, out tuple))
            {
                settings = tuple.settings;
                return true;
            }

            settings = new RealmSettings();
            return false;
        }

        public void Clear()
        {
            _cache.Clear();
        }
    }

    // -------------------------
    // Concrete setting objects
    // -------------------------

    public sealed class RealmSettings
    {
        /// <summary>
        /// Defaults to true whenever the realm has no cached settings.
        /// </summary>
        public bool DiscordSuppressKillfeedNotifications { get; set; } = true;
    }
}
