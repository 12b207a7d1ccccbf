/*
 * Turns kill-feed items into JSON messages for the local WebSocket server. Each item's destination
 * feed picks a send type, and that type decides which fields are copied into a JsonObject through
 * KillFeedData.ToJsonPropertyMap. The message is broadcast only when clients are connected and
 * that type is enabled in the server settings. The broadcast is started with Task.Run and never
 * awaited, so the worker moves straight on, and failures in the send never reach the worker's
 * exception handler.
 */
using BrideRen.KFO;
using BrideRen.Websocket;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace BrideRen.Processors
{
	internal class WebSocketProcessor : LowPriorityQueueProcessor<KillFeedData>
	{
		public WebSocketProcessor() : base("webSProc", TerminalColors.GetColor(TerminalColor.WebSocketInfo)) { }

		protected override void TryProcessItem(KillFeedData item) {
			// When the server is not running, the item is dropped without any log.
			if (KillfeedWebSocketServer.IsRunning) {
				// Any feed not listed maps to ignore, and ignore items return below without
				// being sent.
				WebSocketSendTypes thisSendType = item.destinationfeed switch {
					KillFeedData.DestinationFeed.ac_summary => WebSocketSendTypes.ac_summary,
					KillFeedData.DestinationFeed.ac_kf => WebSocketSendTypes.ac_kill,
					KillFeedData.DestinationFeed.pu_kf => WebSocketSendTypes.pu_kill,
					KillFeedData.DestinationFeed.pu_death => WebSocketSendTypes.pu_death,
					KillFeedData.DestinationFeed.oopsies_kf => WebSocketSendTypes.oopsies,
					_ => WebSocketSendTypes.ignore,
				};

				JsonObject jObj = new JsonObject();
				jObj["SendType"] = thisSendType.ToString();

				switch (thisSendType) {
					case WebSocketSendTypes.pu_kill:
					case WebSocketSendTypes.pu_death:
					case WebSocketSendTypes.ac_kill:
						BuildJson(jObj, item,
							"Attacker", "Victim", "DeathType", "Weapon", "Zone"
						);
						break;
					case WebSocketSendTypes.ac_summary:
						// The comment text is added under its own key with a fixed prefix, apart
						// from the mapped fields.
						jObj["MatchSummary"] = "Victim list:\n" + item.killFeedComment;
						BuildJson(jObj, item,
							"TotalKills", "KDRatio", "GameMode"
						);
						break;
					case WebSocketSendTypes.oopsies:
						BuildJson(jObj, item,
							"Comment", "DeathType", "Zone"
						);
						break;
					default:
						return;
				}

				// The JSON is built before this check, so items for disabled types or with no
				// clients are built and then discarded.
				if (KillfeedWebSocketServer.Instance.ClientsConnected && ShouldSend(thisSendType)) {
					LogTrace("Sending " + thisSendType.ToString() + " message to Websocket clients");
					// The lambda captures this item's own jObj, so later items cannot change what
					// this broadcast sends.
					_ = Task.Run(() => KillfeedWebSocketServer.Instance.BroadcastMessageAsync(jObj));
				}
			}
		}

		private void BuildJson(JsonObject jObj, in KillFeedData item, params string[] fieldNameArr) {
			foreach (string s in fieldNameArr) {
				// Each name must be a key in ToJsonPropertyMap. A missing key throws, and the
				// worker reports it and drops the item.
				jObj[s] = KillFeedData.ToJsonPropertyMap[s](item);
			}
		}

		/// <summary>
		/// Per-type opt-in flags from the server settings. ac_kill is controlled by the All_AC flag.
		/// </summary>
		private bool ShouldSend(WebSocketSendTypes sendType) {
			// Any type not listed, ignore included, returns false.
			return sendType switch {
				WebSocketSendTypes.pu_kill => KillfeedWebSocketServer.Instance.Settings.PU_Kill,
				WebSocketSendTypes.pu_death => KillfeedWebSocketServer.Instance.Settings.PU_Death,
				WebSocketSendTypes.ac_kill => KillfeedWebSocketServer.Instance.Settings.All_AC,
				WebSocketSendTypes.ac_summary => KillfeedWebSocketServer.Instance.Settings.AC_Summary,
				WebSocketSendTypes.oopsies => KillfeedWebSocketServer.Instance.Settings.Oopsies,
				_ => false,
			};
		}
	}
}
