/*
 * Sends kill-feed records to a remote stats service. Persistent Universe kills and Arena Commander
 * match summaries take this path; other destinations are only logged and skipped. For each record,
 * a write token is fetched for the install GUID, every field is encrypted with it, and the result
 * is serialised with the lowercase GUID into a JSON body. PostJsonWithRetries then makes up to
 * three attempts. The token fetch, the HTTP calls and the back-off sleeps all block the worker
 * thread, so one slow server call delays every later item in the queue. Inserts stay disabled
 * until UpdateGuidRealm supplies a GuidRealm.
 */
using BrideRen.KFO;
using BrideRen.Security;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrideRen.Processors {
	internal class KillfeedDBProcessor : LowPriorityQueueProcessor<KillFeedData> {
		public KillfeedDBProcessor() : base("kfDBProc", TerminalColors.GetColor(TerminalColor.KillfeedDB)) { }

		/// <summary>
		/// Null until UpdateGuidRealm runs. UpdateGuidRealm writes this field directly rather than
		/// through the property, so the property's null check does not apply and the field can hold
		/// null.
		/// </summary>
		private GuidRealm _guidRealm;
		public GuidRealm GuidRealm {
			get => _guidRealm;
			private set => _guidRealm = value ?? throw new ArgumentNullException(nameof(value));
		}

		// Back-off between attempts.
		private static readonly HttpClient Http = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
		/// <summary>
		/// Read as BackoffSeconds[attempt - 1] only after failed attempts 1 and 2, giving pauses of
		/// 1 s and then 3 s.
		/// </summary>
		private static readonly int[] BackoffSeconds = { 1, 3, 7 };

		protected override void TryProcessItem(KillFeedData item) {
			// A null GuidRealm passes both of these checks. It is caught later, with an error,
			// inside the insert methods.
			if (_guidRealm is not null && _guidRealm.Guid == Guid.Empty) {
				LogWarning("GUID not set; skipping. Even chaos needs a GUID.");
				return;
			}

			if (_guidRealm is not null && _guidRealm.Realm <= 0) {
				LogWarning("Realm not set; skipping. The database is picky like that.");
				return;
			}
			// Only these two destinations reach the database. Every other feed is ignored here.
			switch (item.destinationfeed) {
				case KillFeedData.DestinationFeed.pu_kf:
					InsertPersistentUniverseKill(item);
					break;
				case KillFeedData.DestinationFeed.ac_summary:
					InsertArenaCommanderSummary(item);
					break;
				default:
					LogVerbose($"DB processor ignored destination: {item.destinationfeed}");
					break;
			}
		}

		#region Payloads

		/// <summary>
		/// Every property is a string because each one holds ciphertext, numbers included.
		/// System.Text.Json keeps the property names as they are, so the JSON keys are "Attacker",
		/// "Victim" and so on.
		/// </summary>
		private sealed class PUEncryptedPayload {
			public string Attacker { get; set; } = string.Empty;
			public string Victim { get; set; } = string.Empty;
			public string DeathType { get; set; } = string.Empty;
			public string Weapon { get; set; } = string.Empty;
			public string Zone { get; set; } = string.Empty;
			public string Realm { get; set; } = string.Empty;
		}

		private sealed class AcSummaryEncryptedPayload {
			public string RSIHandle { get; set; } = string.Empty;
			public string GameMode { get; set; } = string.Empty;
			public string Kills { get; set; } = string.Empty;
			public string Deaths { get; set; } = string.Empty;
			public string Realm { get; set; } = string.Empty;
		}

		/// <summary>
		/// The lowercase property names make the JSON keys "installGuid" and "payload" exactly.
		/// </summary>
		private sealed class PURequestBody {
			public string installGuid { get; set; } = string.Empty;
			public PUEncryptedPayload payload { get; set; } = new();
		}

		private sealed class AcSummaryRequestBody {
			public string installGuid { get; set; } = string.Empty;
			public AcSummaryEncryptedPayload payload { get; set; } = new();
		}
		#endregion

		#region Payload Senders

		private void InsertPersistentUniverseKill(KillFeedData item) {
			if (_guidRealm is null) {
				LogError("GUID/Realm not set; cannot insert PU kill.");
				return;
			}

			// A new token is fetched for every record, and all fields of that one record are
			// encrypted with the same token.
			string token = GetFreshToken(_guidRealm.Guid);

			var payload = new PUEncryptedPayload {
				Attacker = EphemeralTokenManager.EncryptWithToken(item.attacker, token),
				Victim = EphemeralTokenManager.EncryptWithToken(item.victim, token),
				DeathType = EphemeralTokenManager.EncryptWithToken(item.deathType.ToString(), token),
				Weapon = EphemeralTokenManager.EncryptWithToken(item.weapon, token),
				Zone = EphemeralTokenManager.EncryptWithToken(item.zone, token),
				Realm = EphemeralTokenManager.EncryptWithToken(_guidRealm.Realm.ToString(), token)
			};

			var requestBody = new PURequestBody {
				installGuid = _guidRealm.Guid.ToString().ToLower(),
				payload = payload
			};

			string json = JsonSerializer.Serialize(requestBody);

			// POST WITH BACK-OFF
			var success = PostJsonWithRetries(EndpointPu, json, "PU Kill insert");
			if (!success) {
				LogError("Persistent Universe Kill Record insert failed.");
			}
		}

		private void InsertArenaCommanderSummary(KillFeedData item) {
			if (_guidRealm is null) {
				LogError("GUID/Realm not set; cannot insert AC summary.");
				return;
			}

			// Summaries without a handle are skipped before any token is fetched.
			if (string.IsNullOrWhiteSpace(item.gameStateData.RSIHandle)) {
				LogWarning("AC summary missing RSIHandle; skipping.");
				return;
			}

			string token = GetFreshToken(_guidRealm.Guid);

			var payload = new AcSummaryEncryptedPayload {
				RSIHandle = EphemeralTokenManager.EncryptWithToken(item.gameStateData.RSIHandle, token),
				GameMode = EphemeralTokenManager.EncryptWithToken(item.gameStateData.GameMode.ToString(), token),
				Kills = EphemeralTokenManager.EncryptWithToken(item.acMatchKills.ToString(), token),
				Deaths = EphemeralTokenManager.EncryptWithToken(item.acMatchDeaths.ToString(), token),
				Realm = EphemeralTokenManager.EncryptWithToken(_guidRealm.Realm.ToString(), token)
			};

			var requestBody = new AcSummaryRequestBody {
				installGuid = _guidRealm.Guid.ToString().ToLower(),
				payload = payload
			};

			string json = JsonSerializer.Serialize(requestBody);

			// POST WITH BACK-OFF
			var success = PostJsonWithRetries(EndpointAc, json, "AC summary insert");
			if (!success) {
				LogError("AC summary insert failed.");
			}
		}
		#endregion

		private const string EndpointPu = "https://stats-tracker.example/app/insertKillData.php";
		private const string EndpointAc = "https://stats-tracker.example/app/insertACSummary.php";
		public void UpdateGuidRealm(GuidRealm guidRealm) {
			_guidRealm = guidRealm;
		}

		/// <summary>
		/// Blocks until the token arrives. Any exception it throws escapes the insert method and is
		/// reported by the worker loop, which then drops the item.
		/// </summary>
		private static string GetFreshToken(Guid guid) {
			return EphemeralTokenManager
				.GetWriteTokenAsync(guid)
				.GetAwaiter()
				.GetResult();
		}

		/// <summary>
		/// Returns true only when the server answers with a 2xx status and a JSON body whose "ok"
		/// is literally true. HTTP errors, non-JSON bodies, a missing or false "ok", and exceptions
		/// each count as one failed attempt.
		/// </summary>
		private bool PostJsonWithRetries(string endpoint, string json, string contextForLogs) {
			// Compute a 10-char trace id once and reuse it so every structured line
			// from this call stitches together neatly.
			string guid = Guid.NewGuid().ToString();
			// A GUID string ends in a 12-hex-digit group, so the last 10 characters never contain
			// a hyphen.
			string traceId = guid[^10..];
			for (int attempt = 1; attempt <= 3; attempt++) {
				try {
					using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
					req.Content = new StringContent(json, Encoding.UTF8, "application/json");

					using var response = Http.SendAsync(req).GetAwaiter().GetResult();
					var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

					// On an HTTP error, the body's "error" string is logged if the body is JSON.
					// Otherwise the raw body is logged.
					if (!response.IsSuccessStatusCode) {
						var bodyPreview = raw;
						try {
							using var errDoc = JsonDocument.Parse(raw);
							if (errDoc.RootElement.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String) {
								bodyPreview = errEl.GetString() ?? raw;
							}
						} catch {
							// not JSON; fine
						}
						LogError($"{contextForLogs} attempt {attempt}/3 ({traceId}): HTTP {(int)response.StatusCode}. Body: {bodyPreview}");
					}else {
						// A 2xx body that is not valid JSON throws here and is counted as a failed
						// attempt by the catch below.
						using var doc = JsonDocument.Parse(raw);
						if (doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True) {
							if (doc.RootElement.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String) {
								var serverMsg = msgEl.GetString() ?? string.Empty;
								// A success after a retry is logged at Info so it stands out. A
								// first-try success is logged only at Verbose.
								if (attempt > 1) {
									LogInfo($"{contextForLogs}: Success on attempt {attempt} for {traceId}: {serverMsg}");
								} else {
									LogVerbose($"{contextForLogs}: {serverMsg}");
								}
							} else {
								LogVerbose($"{contextForLogs}: server said ok.");
							}
							return true;
						} else {
							// 200 but not ok. Log the body so you can find out what actually happened.
							LogWarning($"{contextForLogs} attempt {attempt}/3: server didn’t say ok. Body: {raw}");
						}
					}
				} catch (Exception ex) {
					LogError($"{contextForLogs} attempt {attempt}/3 exploded: {ex.GetType().Name}: {ex.Message}");
				}
				// No sleep follows the third attempt, so the longest path waits 1 + 3 = 4 s, plus
				// up to three 10 s HTTP timeouts.
				if (attempt < 3) {
					Thread.Sleep(TimeSpan.FromSeconds(BackoffSeconds[attempt - 1]));
				}
			}
			LogTrace($"{contextForLogs}: all retries exhausted.");
			return false;
		}
	}
}
