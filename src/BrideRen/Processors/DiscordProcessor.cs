/*
 * Turns queued kill feed items into Discord webhook messages. The base low-priority queue hands
 * each item to TryProcessItem, which picks a webhook from the item's destination feed, fetches
 * that webhook's URL as a SecureString and builds an embed payload with one of three builders. The
 * builders share the JsonTemplate helpers and the caller-set avatar and icon URLs. Sending applies
 * mention and notification suppression from currentRealmSettings, then posts up to three times on
 * one static HttpClient, pausing with jitter between attempts. A nested static class turns a
 * handle into a stable embed colour.
 */
using BrideRen.Logging;
using BrideRen.Webhooks;
using BrideRen.KFO;
using System.Reflection;
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrideRen.RegexStrings;
using BrideRen.Managers.RealmSettings;
using System.Security;
namespace BrideRen.Processors
{
    internal class DiscordProcessor : LowPriorityQueueProcessor<KillFeedData>
    {
        /// <summary>
        /// Read on every send to decide notification suppression; if it is still null at that
        /// point, a default RealmSettings is created and kept here.
        /// </summary>
        public RealmSettings? currentRealmSettings;
        /// <summary>
        /// Created in the constructor and never reassigned in this class, which is what the
        /// null-forgiving dereferences below rely on.
        /// </summary>
        private protected DiscordWebhooks? dSecrets;
        public int? EmbedColor;
        public EventHandler? NeedRealmSettings;
        // One socket + connection pool shared by all instances. Pooled idle connections are reused across
        // webhook calls.
        private static readonly HttpClientHandler s_httpHandler = new HttpClientHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
            MaxConnectionsPerServer = 8,
        };
        /// <summary>
        /// The handler is kept alive independently of the client (disposeHandler false). The
        /// 10-second timeout surfaces as an exception that the retry loop catches and counts as a
        /// failed attempt.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient(s_httpHandler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(10),
        };
        public DiscordProcessor() : base("discProc", TerminalColors.GetColor(TerminalColor.Discord))
        {            
            dSecrets = new DiscordWebhooks(DefaultColor, QueueName);
            // Re-raises the webhook store's log events through this processor's own logging,
            // keeping their level, message and colour.
            dSecrets.LogEvent += (s, e) => base.OnLogEvent(e.Level, e.Message, e.CustomColor);
        }
        public Guid Guid
        {
            set
            {
                // Write-only: the value is only forwarded to the webhook store and is not kept on
                // this processor.
                dSecrets!.guid = value;
            }
        }

        protected override void TryProcessItem(KillFeedData item)
        {
            // Summary items go to the ac_kf webhook; any feed not listed maps to null.
            DiscordWebhookURLs? currentWebhook = item.destinationfeed switch
            {
                KillFeedData.DestinationFeed.pu_kf => DiscordWebhookURLs.pu_kf,
                KillFeedData.DestinationFeed.ac_summary => DiscordWebhookURLs.ac_kf,
                KillFeedData.DestinationFeed.oopsies_kf => DiscordWebhookURLs.oopsies_kf,
                _ => null,
            };
            if (currentWebhook == null)
            {
                // Items for unmapped feeds are dropped here without any log entry.
                return;
            }
            // Blocks this queue thread until the webhook secret has been fetched, so items are
            // handled one at a time.
            SecureString webhookUrl = Task.Run(async () => await dSecrets!.FetchWebhookSecret((DiscordWebhookURLs)currentWebhook)).Result;
            // Build the Discord payload for the current webhook; each builder returns a
            // JsonObject (embeds path), the default case a plain string.
            object discordPayload = currentWebhook switch
            {
                DiscordWebhookURLs.pu_kf => BuildPUEmbedJson(item, RSIHandleAvatarUrl, AuthorIconUrl),
                DiscordWebhookURLs.ac_kf => BuildACEmbedJson(item, RSIHandleAvatarUrl, AuthorIconUrl),
                DiscordWebhookURLs.oopsies_kf => BuildOopsiesEmbedJson(item, RSIHandleAvatarUrl, AuthorIconUrl),
                _ => "Welp, looks like Devon didn't account for something and it fell through the default case on the switch statement",
            };
            // The builders return JsonObject, so the string branch is only reached through the
            // default arm above.
            if (discordPayload is JsonObject json)
                SendMessageToDiscord(webhookUrl, json);
            else if (discordPayload is string str)
                SendMessageToDiscord(webhookUrl, str);
            // The JsonObject overload is async void, so this line runs once the post has started,
            // not after Discord has accepted it.
            string logMessage = $"Sent KillFeedData to Discord: {item.destinationfeed}";
            if (currentWebhook != DiscordWebhookURLs.ac_kf) // Summary events don't have Attacker/Victim/DeathType.
                logMessage += $" | Attacker: {item.attacker} Victim: {item.victim} DeathType: {item.deathType}";
            base.LogVerbose(logMessage);
        }


        /// <summary>
        /// When left empty, embeds get no thumbnail.
        /// </summary>
        public string RSIHandleAvatarUrl = String.Empty;
        /// <summary>
        /// When left empty, the author block falls back to a default icon.
        /// </summary>
        public string AuthorIconUrl = String.Empty;

        private void SendMessageToDiscord(SecureString webhookUrl, string message)
        {
            // Null or whitespace-only text sends nothing at all.
            if (string.IsNullOrWhiteSpace(message))
                return;
            JsonObject simpleMessageJson = new JsonObject
            {
                ["content"] = message
            };
            SendMessageToDiscord(webhookUrl, simpleMessageJson);
        }




        /// <summary>
        /// Callers cannot await this, so a failure is only visible in the log lines written by the
        /// retry loop.
        /// </summary>
        private async void SendMessageToDiscord(SecureString webhookUrl, JsonObject jsonPayload)
        {
            if (currentRealmSettings == null)
            {
                LogWarning("Realm settings not set, cannot determine if Discord notifications are suppressed. Using Defaults.");
                // Storing the default means the warning is logged only once, not on every message.
                currentRealmSettings = new RealmSettings();
            }
            bool suppressMentions = currentRealmSettings.DiscordSuppressKillfeedNotifications;
            // Empty parse, roles and users arrays stop Discord from pinging anyone named in the
            // text. A payload that already carries its own allowed_mentions keeps it.
            if (!jsonPayload.ContainsKey("allowed_mentions"))
            {
                var allowedMentions = new JsonObject
                {
                    ["parse"] = new JsonArray(),
                    ["roles"] = new JsonArray(),
                    ["users"] = new JsonArray()
                };
                jsonPayload["allowed_mentions"] = allowedMentions;
            }
            // This shouldn't be necessary if we're handling the flags properly, but we want to reinforce our suppression in the JSON payload.
            if (suppressMentions)
            {
                jsonPayload["flags"] = 4096; // SUPPRESS_NOTIFICATIONS
            }
            else if (jsonPayload.ContainsKey("flags"))
            {
                // Clearing flags when suppression is off keeps a flag set earlier on the payload
                // from silencing this message.
                jsonPayload.Remove("flags");
            }
            int[] backoff = [10, 30, 60];
            var messageID = Guid.NewGuid().ToString();
            // The last 10 characters of a fresh GUID tag every log line of this one message, so
            // its retries can be matched up.
            messageID = messageID.Substring(messageID.Length - 10, 10); 
            // Each attempt builds new content, because the request content is disposed at the end
            // of every try.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using var content = new StringContent(jsonPayload.ToJsonString(), Encoding.UTF8, "application/json");
                    using var response = await s_httpClient.PostAsync(DiscordWebhooks.ConvertSecureStringToString(webhookUrl), content);
                    if (!response.IsSuccessStatusCode)
                    {
                        LogError($"Attempt {attempt}/3 ({messageID}): Failed to send Discord message: {response.StatusCode} - {response.ReasonPhrase}");
                    }
                    else
                    {
                        if (attempt > 1)
                            base.LogInfo($"Success on attempt {attempt} for {messageID}");
                        // Success ends the loop; a non-success status falls through to the pause
                        // and the next attempt.
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Timeouts, network errors and URL conversion failures all land here and count
                    // against the three attempts.
                    LogError($"Attempt {attempt}/3 ({messageID}) blew up: {ex.GetType().Name}: {ex.Message}");
                }
                // The pause is the backoff value plus a random -5 to +5 seconds: 5–15 s after
                // attempt 1, 25–35 s after attempt 2, and none after attempt 3.
                if (attempt < 3)
                    Thread.Sleep(TimeSpan.FromSeconds(backoff[attempt - 1] + new Random().Next(-5, 6)));
            }
        }

        public static class UsernameEmbedColorGenerator
        {
            /// <summary>
            /// Example with hash 1000: hue 1000 % 360 = 280, saturation 0.75 + 0/100 = 0.75,
            /// lightness 0.30 + (3 % 40)/100 = 0.33. HslToRgb gives (105, 21, 147), packed as
            /// 0x691593. Saturation always stays within 0.75–0.99 and lightness within 0.30–0.69,
            /// so colours are never grey or near black or white.
            /// </summary>
            public static int HashToVibrantColor(string input)
            {
                uint hash = MurmurHash3(input);
                uint hue = hash % 360;
                double saturation = 0.75 + ((hash % 25) / 100.0);
                double lightness = 0.3 + ((hash >> 8) % 40) / 100.0;

                var (r, g, b) = HslToRgb((int)hue, saturation, lightness);
                return (r << 16) | (g << 8) | b;
            }

            /// <summary>
            /// Standard HSL conversion: c is the chroma, x the second-largest channel, and m the
            /// offset added to all three channels. For h=280, s=0.75, l=0.33: c=0.495, x=0.33,
            /// m=0.0825.
            /// </summary>
            private static (int r, int g, int b) HslToRgb(int h, double s, double l)
            {
                double c = (1 - Math.Abs(2 * l - 1)) * s;
                double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
                double m = l - c / 2;
                double r = 0, g = 0, b = 0;

                // The 60-degree hue bands choose which channel gets c, x or 0. Every hue from 0 to
                // 359 lands in exactly one band.
                if (h < 60)
                {
                    r = c; g = x; b = 0;
                }
                else if (h < 120)
                {
                    r = x; g = c; b = 0;
                }
                else if (h < 180)
                {
                    r = 0; g = c; b = x;
                }
                else if (h < 240)
                {
                    r = 0; g = x; b = c;
                }
                else if (h < 300)
                {
                    r = x; g = 0; b = c;
                }
                else // 300-359
                {
                    r = c; g = 0; b = x;
                }

                // Casting truncates instead of rounding, so 0.5775 × 255 = 147.26 becomes 147.
                return (
                    (int)((r + m) * 255),
                    (int)((g + m) * 255),
                    (int)((b + m) * 255)
                );
            }

            // Fast 32-bit hash function (MurmurHash3 variant)
            private static uint MurmurHash3(string input)
            {
                const uint seed = 0x9747b28c;
                // The input is mixed one UTF-8 byte per round, so the same handle always yields
                // the same hash and the same colour.
                byte[] data = Encoding.UTF8.GetBytes(input);
                int length = data.Length;

                uint h1 = seed;
                const uint c1 = 0xcc9e2d51;
                const uint c2 = 0x1b873593;

                for (int i = 0; i < length; i++)
                {
                    uint k1 = data[i];
                    k1 *= c1;
                    k1 = (k1 << 15) | (k1 >> 17);
                    k1 *= c2;

                    h1 ^= k1;
                    h1 = (h1 << 13) | (h1 >> 19);
                    h1 = h1 * 5 + 0xe6546b64;
                }

                // Folding in the length and then the shift–multiply rounds spreads every input bit
                // across the whole result.
                h1 ^= (uint)length;
                h1 ^= h1 >> 16;
                h1 *= 0x85ebca6b;
                h1 ^= h1 >> 13;
                h1 *= 0xc2b2ae35;
                h1 ^= h1 >> 16;

                return h1;
            }
        }
    
        /// <summary>
        /// Sets description, handle-based colour, UTC timestamp and footer. The footer text is the
        /// running assembly's name and version.
        /// </summary>
        private static void JsonTemplate_HeaderFooter(ref JsonObject embed, ref KillFeedData item, string description)
        {
            embed["description"] = description;

            // Color derived from the RSI handle
            embed["color"] = UsernameEmbedColorGenerator.HashToVibrantColor(item.gameStateData.RSIHandle);

            // Timestamp (ISO 8601)
            embed["timestamp"] = item.timestamp.ToUniversalTime().ToString(KillFeedRegex.FormatTimeStamp);

            // Footer
            var footer = new JsonObject
            {
                ["icon_url"] = "https://killfeed.example/app/AppIcon.png",
                ["text"] = $"{Assembly.GetExecutingAssembly().GetName().Name} {Assembly.GetExecutingAssembly().GetName().Version}"
            };

            embed["footer"] = footer;
        }

        /// <summary>
        /// The thumbnail key is left out entirely when no avatar URL is set.
        /// </summary>
        private static void JsonTemplate_Thumbnail(ref JsonObject embed, string rsiHandleAvatarUrl)
        {
            // Thumbnail
            if (!string.IsNullOrEmpty(rsiHandleAvatarUrl))
            {
                var thumbnail = new JsonObject
                {
                    ["url"] = rsiHandleAvatarUrl
                };
                embed["thumbnail"] = thumbnail;
            }
        }
        /// <summary>
        /// The author name and profile link both come from the game-state handle; the icon uses the
        /// caller's URL when it is non-empty.
        /// </summary>
        private static void JsonTemplate_Author(ref JsonObject embed, ref KillFeedData item, string authorIconUrl)
        {
            // Author
            var author = new JsonObject
            {
                ["name"] = item.gameStateData.RSIHandle,
                ["url"] = string.Format(KillFeedRegex.RSIHandleCitizenUrlFormat, item.gameStateData.RSIHandle),
                ["icon_url"] = !string.IsNullOrEmpty(authorIconUrl) ? authorIconUrl : "https://killfeed.example/app/Author.png"
            };

            embed["author"] = author;
        }
        /// <summary>
        /// Each name is looked up in ToJsonPropertyMap to produce its value. Fields appear in array
        /// order and are all inline.
        /// </summary>
        private static void JsonTemplate_Fields(ref JsonObject embed, ref KillFeedData item, string[] fieldNameArr)
        {
            var fields = new JsonArray();
            foreach (var fieldName in fieldNameArr)
            {
                var field = new JsonObject
                {
                    ["name"] = fieldName,
                    ["value"] = KillFeedData.ToJsonPropertyMap[fieldName](item),
                    ["inline"] = true
                };
                fields.Add(field);
            }
            embed["fields"] = fields;
        }
        private static JsonObject BuildPUEmbedJson(KillFeedData item, string rsiHandleAvatarUrl, string authorIconUrl)
        {
            // Blocks on the organisation lookup and stores the result on item first, so it is
            // present before the fields are built from item.
            item.victimOrg = KillfeedOrchestrator.FetchOrgFromRSIHandleAsync(item.victim).GetAwaiter().GetResult();

            // Root node
            var root = new JsonObject();
            var embeds = new JsonArray();

            var embed = new JsonObject();

            JsonTemplate_HeaderFooter(ref embed, ref item, "*PERSISTENT UNIVERSE KILL RECORD*");
            JsonTemplate_Thumbnail(ref embed, rsiHandleAvatarUrl);
            JsonTemplate_Author(ref embed, ref item, authorIconUrl);

            // Fields
            JsonTemplate_Fields(ref embed, ref item, ["Attacker", "Victim", "Victim Org", "DeathType", "Weapon", "Zone"]);

            embeds.Add(embed);
            // Discord expects embeds as an array under the root, even though only one embed is
            // sent.
            root["embeds"] = embeds;
            return root;
        }

        private static JsonObject BuildACEmbedJson(KillFeedData item, string rsiHandleAvatarUrl, string authorIconUrl)
        {
            // Root node
            var root = new JsonObject();
            var embeds = new JsonArray();

            var embed = new JsonObject();

            // The victim list comes from killFeedComment and is placed after a fixed heading line.
            JsonTemplate_HeaderFooter(ref embed, ref item, $"*ARENA COMMANDER PERFORMANCE SUMMARY*\nVictim list:\n{item.killFeedComment}");
            JsonTemplate_Thumbnail(ref embed, rsiHandleAvatarUrl);
            JsonTemplate_Author(ref embed, ref item, authorIconUrl);

            // Fields
            JsonTemplate_Fields(ref embed, ref item, ["Total Kills", "K/D Ratio", "GameMode"]);

            embeds.Add(embed);
            root["embeds"] = embeds;
            return root;
        }
        private static JsonObject BuildOopsiesEmbedJson(KillFeedData item, string rsiHandleAvatarUrl, string authorIconUrl)
        {
            // Root node
            var root = new JsonObject();
            var embeds = new JsonArray();

            var embed = new JsonObject();
            // The embed description is the Comment value from the property map, not a fixed
            // heading.
            JsonTemplate_HeaderFooter(ref embed, ref item, KillFeedData.ToJsonPropertyMap["Comment"](item));
            JsonTemplate_Thumbnail(ref embed, rsiHandleAvatarUrl);
            JsonTemplate_Author(ref embed, ref item, authorIconUrl);

            // Fields
            JsonTemplate_Fields(ref embed, ref item, ["DeathType", "Zone"]);

            embeds.Add(embed);
            root["embeds"] = embeds;
            return root;
        }
    }
}
