/*
 * Turns game log lines into kill-feed records and routes them to discordProcessor,
 * webSocketProcessor and killfeedDBProcessor. Lines are queued through EnqueueMessage and parsed
 * in TryProcessItem. That method extracts fields with regexes, lets KillFeedClassifier choose a
 * destination feed, and forwards the record to the sub-processors tied to that feed. Records on
 * the ac_kf feed are also held in a list until ReportACKillFeed folds them into one summary
 * record. Realm, realm settings, embed color and author or avatar images are pushed into
 * discordProcessor by separate calls, and UpdateRealm must run before GetAuthorIconURL so the
 * server-icon fallback has a realm to read.
 */
using BrideRen.Logging;
using BrideRen.Managers.GameStateMgmt;
using BrideRen.Managers.RealmSettings;
using BrideRen.Processors;
using BrideRen.RegexStrings;
using BrideRen.Security;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static BrideRen.Processors.DiscordProcessor;

namespace BrideRen.KFO
{
    /// <summary>
    /// Queued items pair a raw log line with the game state captured when the line was read.
    /// </summary>
    internal class KillfeedOrchestrator : LowPriorityQueueProcessor<(string, GameStateData)>
    {
        /// <summary>
        /// Stays null until the first UpdateRealm call. It is used to skip repeated realm updates
        /// and as the source of the server thumbnail fallback.
        /// </summary>
        public GuidRealm? CurrentGuidRealm { get; private set; }

        private DiscordProcessor discordProcessor = new DiscordProcessor();
        private WebSocketProcessor webSocketProcessor = new WebSocketProcessor();
        private KillfeedDBProcessor killfeedDBProcessor = new KillfeedDBProcessor();

        /// <summary>
        /// Holds the ac_kf records of the current match. Null means nothing has been recorded since
        /// the last ReportACKillFeed.
        /// </summary>
        private List<KillFeedData>? acCollection;

        // Compiled regex for performance
        private Regex ActorKillRegex = new Regex(KillFeedRegex.ActorDeathPattern, RegexOptions.Compiled);
        /// <summary>
        /// Every match of this pattern is removed from weapon and zone names before they are
        /// stored.
        /// </summary>
        private Regex serialStripperRegex = new Regex(KillFeedRegex.SerialNumberPattern, RegexOptions.Compiled);
        /// <summary>
        /// Capture group 1 must hold the image source taken from the citizen profile page.
        /// </summary>
        private Regex RsiHandleAvatarRegex = new Regex(KillFeedRegex.RSIHandleAvatarPattern, RegexOptions.Compiled);

        private RealmSettingsManager? realmSettingsManager;
        /// <summary>
        /// Keeps the last settings found for the current realm. A failed lookup leaves the earlier
        /// value in place.
        /// </summary>
        private RealmSettings? currentRealmSettings;

        /// <summary>
        /// Re-raised with discordProcessor's sender and arguments whenever that processor asks for
        /// realm settings.
        /// </summary>
        public EventHandler? NeedRealmSettingsUpdate;

        /// <summary>
        /// Log output from the three sub-processors is bubbled up through this orchestrator.
        /// </summary>
        public KillfeedOrchestrator() : base("Killfeed", TerminalColors.GetColor(TerminalColor.KFO))
        {
            BubbleLogsFrom(killfeedDBProcessor);
            BubbleLogsFrom(discordProcessor);
            BubbleLogsFrom(webSocketProcessor);

            discordProcessor.NeedRealmSettings += (s, e) => NeedRealmSettingsUpdate?.Invoke(s, e);
        }


        /// <summary>
        /// Stores the manager for later realm changes. If a realm is already set, it also re-reads
        /// that realm's settings and hands them to discordProcessor right away.
        /// </summary>
        public void UpdateRealmSettings(ref RealmSettingsManager realmSettingsManager)
        {
            this.realmSettingsManager = realmSettingsManager;
            if (CurrentGuidRealm != null)
            {
                // UpdateRealm ignores the realm already set, so the new settings are passed on here.
                UpdateRealmSettings(CurrentGuidRealm);
                discordProcessor.currentRealmSettings = currentRealmSettings;
            }
        }
        /// <summary>
        /// Looks up settings by realm id cast to ulong. Nothing changes when no manager is stored
        /// or the id is unknown.
        /// </summary>
        public void UpdateRealmSettings(GuidRealm guidRealm)
        {
            if (realmSettingsManager != null && realmSettingsManager.TryGet((ulong)guidRealm.Realm, out var newSettings))
            {
                currentRealmSettings = newSettings;
                LogTrace($"Updated RealmSettings for {guidRealm.Name} ({guidRealm.Realm})");
            }
        }

        /// <summary>
        /// A call with the same Realm id as the current one returns early. In that case the DB
        /// processor, Guid and settings are left exactly as they were.
        /// </summary>
        public void UpdateRealm(GuidRealm guidRealm)
        {
            if(CurrentGuidRealm != null && CurrentGuidRealm.Realm == guidRealm.Realm)
            {
                LogTrace("UpdateRealm called with same GuidRealm, ignoring");
                return;
            }

            CurrentGuidRealm = guidRealm;

            killfeedDBProcessor.UpdateGuidRealm(guidRealm);
            discordProcessor.Guid = guidRealm.Guid;

            if (realmSettingsManager != null)
            {
                UpdateRealmSettings(guidRealm);
            }
            // Runs even without a manager, so discordProcessor receives whatever settings are
            // current, possibly null.
            discordProcessor.currentRealmSettings = currentRealmSettings;

            Log("Discord Server Identifier Set: " + guidRealm.Name);
        }
        /// <summary>
        /// The icon lookup still runs when UpdateRealm ignored a repeated realm, so a new handle
        /// can refresh the icon.
        /// </summary>
        public async Task UpdateRealm(GuidRealm guidRealm, string rsiHandle = "")
        {
            UpdateRealm(guidRealm);
            await GetAuthorIconURL(rsiHandle);
        }

        /// <summary>
        /// The color is derived from the handle by UsernameEmbedColorGenerator.
        /// </summary>
        public void SetEmbedColor(string RSIHandle)
        {
            discordProcessor.EmbedColor = UsernameEmbedColorGenerator.HashToVibrantColor(RSIHandle);
        }

        /// <summary>
        /// With an empty or null handle, that same value becomes the avatar URL without any request
        /// being made.
        /// </summary>
        public async Task GetRSIAvatarLink(string RSIHandle)
        {
            if (string.IsNullOrEmpty(RSIHandle))
            {
                discordProcessor.RSIHandleAvatarUrl = RSIHandle;
                return;
            }

            Uri rsiHandleUri = new Uri(string.Format(KillFeedRegex.RSIHandleCitizenUrlFormat, RSIHandle));
            string imgUrl = string.Empty;
            // A failed request or a page without a match leaves imgUrl empty, which clears the
            // avatar URL at the end.
            try
            {
                using var client = new HttpClient();
                string html = await client.GetStringAsync(rsiHandleUri);

                Match avatarMatch = RsiHandleAvatarRegex.Match(html);
                if (avatarMatch.Success)
                {
                    //Something like: <div class="thumb"><img src="//robertsspaceindustries.com/media/w5mugk0fls7tgr/source/dsptcommunitygui.jpg"></div>

                    string imageSource = avatarMatch.Groups[1].Value;
                    // A source not starting with http gets the scheme and host of the profile URI
                    // put in front of it.
                    if (!imageSource.StartsWith("http"))
                    {
                        imageSource = rsiHandleUri.GetLeftPart(UriPartial.Authority) + imageSource;
                    }
                    imgUrl = imageSource;
                    LogInfo("Retrieved RSI Avatar");
                }

            }
            catch (Exception ex)
            {
                ReportException("Error attempting to get RSI Avatar URL", ex);
            }

            discordProcessor.RSIHandleAvatarUrl = imgUrl;
        }
        /// <summary>
        /// Prefers the player's primary org logo. It falls back to the realm's ThumbFile under the
        /// thumbnail base address, and sets an empty URL when neither exists.
        /// </summary>
        public async Task GetAuthorIconURL(string rsiHandle)
        {
            string url = string.Empty;            
            string imgApiBaseUrl = @"https://killfeed-thumbs.example/resources/guildthumbs/";
            string orgSid = string.Empty;

            // Determine org and thumbnail filepath
            if (string.IsNullOrEmpty(rsiHandle)){
                url = CurrentGuidRealm?.ThumbFile ?? string.Empty;
                // Continue using this as the AuthorIconUrl (instead of attempting RSI Org img)
                if (!string.IsNullOrEmpty(url))
                {
                    // The name is padded by one space, so a name of length 5 is padded to 6,
                    // leaving one space before the word Discord.
                    LogInfo("Retrieved " + CurrentGuidRealm?.Name.PadRight(CurrentGuidRealm?.Name.Length + 1 ?? 0) + "Discord Server Icon");                            
                    discordProcessor.AuthorIconUrl = imgApiBaseUrl + url;

                    return; 
                }
            }
            
            orgSid = await FetchOrgFromRSIHandleAsync(rsiHandle);

            // FetchOrgFromRSIHandleAsync marks failures with asterisks on both ends, such as *No
            // Org*, so only values wrapped that way or empty are rejected.
            bool validOrgResult = !string.IsNullOrEmpty(orgSid) && (!orgSid.StartsWith("*") || !orgSid.EndsWith("*"));

            url = string.Empty;
            if (validOrgResult)
            {
                // We have the SID of the player user, see if there's an image for it
                string imgApiSID = System.Web.HttpUtility.UrlEncode(orgSid);
                // The SID is URL-encoded before being appended as the orgsid query value.
                string apiUrl = $"https://killfeed.example/api/getOrgThumb.php?orgsid=" + imgApiSID;
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(10);
                        var response = await client.GetAsync(apiUrl);

                        if (response.IsSuccessStatusCode)
                        {
                            string API_Response = await response.Content.ReadAsStringAsync();

                            // Deserialize into JsonObject for easy iteration
                            url = JsonNode.Parse(API_Response)?.AsObject()["url"]?.ToString() ?? string.Empty;
                            if (!string.IsNullOrEmpty(url))
                            {
                                LogInfo("Retrieved " + orgSid + " logo");
                            }
                        }                       
                    }
                }
                catch (Exception) { 
                    // handle gracefully, falls back to the Discord server icon afterwards
                }
            }

            // Fall back to the Discord server icon when no org logo was found
            if (string.IsNullOrEmpty(url))
            {
                // Reached when the org lookup failed, timed out, threw, or returned no url.
                url = CurrentGuidRealm?.ThumbFile ?? string.Empty;
                if (!string.IsNullOrEmpty(url))
                {
                    LogInfo("Retrieved " + CurrentGuidRealm?.Name.PadRight(CurrentGuidRealm?.Name.Length + 1 ?? 0) + "Discord Server Icon");
                    discordProcessor.AuthorIconUrl = imgApiBaseUrl + url;
                    return;
                }
            }

            discordProcessor.AuthorIconUrl = url;
        }

        /// <summary>
        /// Returns the org SID, an empty string when no handle applies, or an asterisk-wrapped
        /// status text for every failure path. Callers tell these apart by the asterisks.
        /// </summary>
        public static async Task<string> FetchOrgFromRSIHandleAsync(string rsiHandle)
        {
            if (string.IsNullOrWhiteSpace(rsiHandle)) { return string.Empty; }

            string apiUrl = @"https://killfeed.example/api/getPlayerOrgs.php?app=true&handle=" + Uri.EscapeDataString(rsiHandle);

            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                var response = await client.GetAsync(apiUrl);

                // The status code is rendered by its enum name, so a 404 gives "*HTTP NotFound*".
                if (!response.IsSuccessStatusCode) { return "*HTTP " + response.StatusCode + "*"; }

                string body = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(body)) { return "*No Data*"; }

                // Parse into JsonNode
                var nodeRoot = JsonNode.Parse(body);
                if (nodeRoot == null) { return "*Parse Error*"; }

                // Convert to JsonObject for easy iteration
                var root = nodeRoot.AsObject();

                // An "error" field overrides everything else. A null or unrecognised error text
                // becomes *API Error*.
                if (root.ContainsKey("error"))
                {
                    string error = root["error"]?.ToString()!;
                    if (error == "*Missing handle*")
                    {
                        return string.Empty;    // Empty or unknown - no RSI Handle
                    }
                    else if (error == "HTTP 404")
                    {
                        return "*Invalid handle*";
                    }
                    else if (error?.StartsWith("No public organizations found") == true)
                    {
                        return "*No Org*";
                    }
                    else
                    {
                        return "*API Error*";
                    }
                }

                var orgsArray = root["orgs"]?.AsArray();
                if (orgsArray == null || orgsArray.Count == 0) { return "*No Org*"; }

                // Find primary org
                foreach (var item in orgsArray)
                {
                    var org = item?.AsObject();
                    // A "primary" value that is not a boolean throws here and is reported as
                    // *Error* by the last catch.
                    if (org != null && (org["primary"]?.GetValue<bool>() == true))
                    {
                        return org["sid"]?.ToString() ?? "*Unknown Org*";
                    }
                }

                // Fallback: return first available org sid
                return orgsArray[0]?.AsObject()["sid"]?.ToString() ?? "*Unknown Org*";
            }
            catch (TaskCanceledException) { return "*Timeout*"; }
            catch (HttpRequestException) { return "*Network Error*"; }
            catch (JsonException) { return "*Parse Error*"; }
            catch (Exception) { return "*Error*"; }
        }

        /// <summary>
        /// Blank lines are dropped before they take a queue slot.
        /// </summary>
        public void EnqueueMessage(string logLine, GameStateData gameStateData)
        {
            if (string.IsNullOrWhiteSpace(logLine)) { return; }
            EnqueueItem((logLine, gameStateData));
        }
        protected override void TryProcessItem((string, GameStateData) item)
        {
            if (string.IsNullOrWhiteSpace(item.Item1)) { return; }

            bool matchedRegex = false;
            // Fields stay at default until the regex matches. Unmatched lines are only logged.
            KillFeedData killData = default;
            try
            {
                // Compare with regex
                Match match = ActorKillRegex.Match(item.Item1);
                if (match.Success)
                {
                    killData.gameStateData = item.Item2;

                    killData.victim = match.Groups["victim"].Value;
                    killData.attacker = match.Groups["attacker"].Value;
                    // Serial parts are stripped so the same weapon or zone reads the same in every
                    // record.
                    killData.weapon = serialStripperRegex.Replace(match.Groups["weapon"].Value, string.Empty);
                    killData.zone = serialStripperRegex.Replace(match.Groups["zone"].Value, string.Empty);
                    // A timestamp that does not fit the expected format throws here. The line is
                    // then reported by the catch below and never routed.
                    killData.timestamp = ConvertLogTimestampToDateTime(match.Groups["timestamp"].Value);

                    // An unknown death type does not stop processing. The record continues with
                    // DeathType.NULL after the error is logged.
                    if (!Enum.TryParse<KillFeedData.DeathType>(match.Groups["deathType"].Value, out var dType))
                    {
                        dType = KillFeedData.DeathType.NULL;
                        LogError("Unknown DeathType value when asigning killData: " + match.Groups["deathType"].Value);
                    }
                    killData.deathType = dType;

                    // The classifier receives the record by ref and may set destinationfeed, which
                    // the switch below reads. Its log messages are tagged with a prefix.
                    KillFeedClassifier.ClassifyKillFeed(ref killData, (level, message) => OnLogEvent(level, "[kfClassifier] " + message));
                    Color? colorRoute;

                    // The kill color is used only when the local player is the attacker and not
                    // also the victim. Suicides and other players' kills get the other-kill color.
                    if (killData.attacker == killData.gameStateData.RSIHandle && killData.attacker != killData.victim)
                    {
                        colorRoute = TerminalColors.GetColor(TerminalColor.Kill);
                    }
                    else
                    {
                        colorRoute = TerminalColors.GetColor(TerminalColor.OtherKill);
                    }

                    // Routing: pu_kf goes to Discord, WebSocket and database. oopsies_kf goes to
                    // Discord and WebSocket. ac_kf goes to WebSocket and the match list. pu_death
                    // goes to WebSocket only. other_terminal is only logged, and ignore does
                    // nothing.
                    switch (killData.destinationfeed)
                    {
                        case KillFeedData.DestinationFeed.ignore:
                            matchedRegex = true;
                            break;
                        case KillFeedData.DestinationFeed.ac_kf:
                            LogInfo(killData.ToString(), colorRoute);

                            RecordACtoList(killData);

                            webSocketProcessor.EnqueueItem(killData);

                            matchedRegex = true;
                            break;
                        case KillFeedData.DestinationFeed.pu_kf:
                            Log(killData.ToString(), colorRoute);
                            discordProcessor.EnqueueItem(killData);

                            webSocketProcessor.EnqueueItem(killData);

                            killfeedDBProcessor.EnqueueItem(killData);

                            matchedRegex = true;
                            break;
                        case KillFeedData.DestinationFeed.oopsies_kf:
                            Log(killData.ToOopsiesString(), TerminalColors.GetColor(TerminalColor.Oopsies));
                            discordProcessor.EnqueueItem(killData);

                            webSocketProcessor.EnqueueItem(killData);

                            matchedRegex = true;
                            break;
                        case KillFeedData.DestinationFeed.other_terminal:
                            LogInfo(killData.ToString(), colorRoute);

                            // Intentionally not enqueueing to sub processors
                            matchedRegex = true;
                            break;
                        case KillFeedData.DestinationFeed.pu_death:
                            Log(killData.ToString(), colorRoute);
                            webSocketProcessor.EnqueueItem(killData);

                            matchedRegex = true;
                            break;
                        // Any other feed, ac_summary included, leaves matchedRegex false, so the
                        // line is logged as not matching even though the regex succeeded.
                        default:
                            break;
                    }
                }

                if (!matchedRegex)
                {
                    LogError("Line sent to KFO did not match ActorKillRegex: " + item.Item1);
                }
            }
            catch (Exception ex)
            {
                ReportException(item.Item1, ex);
            }
        }

        private DateTime ConvertLogTimestampToDateTime(string logTimeStamp)
        {
            // The text must match KillFeedRegex.FormatTimeStamp exactly. It is parsed with
            // invariant culture and treated as local time when it has no offset.
            return DateTime.ParseExact(logTimeStamp, KillFeedRegex.FormatTimeStamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
        }

        private void RecordACtoList(KillFeedData killData)
        {
            // The list is created on the first ac_kf record after each summary.
            acCollection ??= new List<KillFeedData>();
            acCollection.Add(killData);
        }
        /// <summary>
        /// Drains the stored ac_kf records and sends one summary record to Discord, WebSocket and
        /// the database. It does nothing when no records exist.
        /// </summary>
        public void ReportACKillFeed(string RSIHandle)
        {
            if(acCollection == null) { return; }
            if(acCollection.Count == 0) { acCollection = null; return; }

            List<KillFeedData> tempMatchHistory = acCollection.ToList();
            // The list is detached first, so records arriving later start a new match list.
            acCollection = null;

            // Kills exclude suicides, but deaths count every record where the handle is the
            // victim, suicides included.
            List<KillFeedData> acKills = tempMatchHistory.Where(kfd => kfd.attacker == RSIHandle && kfd.attacker != kfd.victim).ToList();
            var acDeaths = tempMatchHistory.Where(kfd => kfd.victim == RSIHandle).ToList().Count;

            float kdRatio;
            // With no deaths the ratio equals the kill count, so 3 kills give 3. Otherwise 6 kills
            // and 4 deaths give 1.5.
            if (acDeaths == 0)
            {
                kdRatio = acKills.Count;
            }
            else
            {
                kdRatio = (float)acKills.Count / acDeaths;
            }


            var sb = new StringBuilder();
            // Victims are grouped in first-seen order and padded to the longest name. With victims
            // Bo twice and Alice once, Bo becomes "Bo   " beside "Alice".
            var acGroup = acKills.GroupBy(kd => kd.victim).Select(g => new { Victim = g.Key, Count = g.Count() }).ToList();
            if (acGroup is not null && acGroup.Any())
            {
                var maxLength = acGroup.Max(g => g.Victim.Length);
                foreach (var entry in acGroup)
                {
                    sb.AppendLine($"`{entry.Victim.PadRight(maxLength)}`   Count: {entry.Count}");
                }
            }
            else if (acDeaths > 0)
            {
                sb.AppendLine($"## Only deaths...    #DoBetter");
            }

            // Game state comes from the last stored record, while the timestamp is the time of the
            // summary.
            KillFeedData kfdSummary = new KillFeedData()
            {
                gameStateData = tempMatchHistory.Last().gameStateData,
                killFeedComment = sb.ToString(),
                destinationfeed = KillFeedData.DestinationFeed.ac_summary,
                acMatchKills = acKills.Count,
                acMatchDeaths = acDeaths,
                kdRatio = kdRatio,
                timestamp = DateTime.Now
            };

            Log("Processing AC summary: " + kfdSummary.TerminalACSummary());
            discordProcessor.EnqueueItem(kfdSummary);
            webSocketProcessor.EnqueueItem(kfdSummary);

            killfeedDBProcessor.EnqueueItem(kfdSummary);
        }
    }
}
