/*
 * Reads game log lines one at a time on the background worker and turns recognised lines into
 * calls on the injected sink: the player handle, game state, game mode, map, network type, and
 * leaving a session. Each line goes through one chain of substring checks in a fixed order, and
 * only the first branch whose identifiers match runs. A line carrying identifiers for two branches
 * is therefore handled only by the earlier one. Captured text is parsed into enums ignoring case.
 * Unknown values are logged and never reach the sink. The class keeps no state besides the sink.
 */
using BrideRen.Managers.GameStateMgmt;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using static BrideRen.RegexStrings.KillFeedRegex;

namespace BrideRen.Processors
{
	internal class GameStateProcessor(IGameStateSink sink) : LowPriorityQueueProcessor<string>
	{
		readonly IGameStateSink _sink = sink;

		protected override void TryProcessItem(string logLine) {
			if (string.IsNullOrEmpty(logLine)) {
				LogTrace("Ignored empty/whitespace log line.");
				return;
			}

			// This check must stay ahead of the others. A login line that also holds a later
			// identifier is handled here, and the later branches are skipped.
			if (logLine.Contains(Identifier_AccountLogin)) {
				var match = Regex.Match(logLine, RSIHandlePattern, RegexOptions.IgnoreCase);
				if (match.Success) {
					// Group 0 is always the whole match, so a count above 1 means the handle's
					// capture group exists.
					if (match.Groups.Count > 1) {
						SetRsiHandle(match.Groups[1].Value);
						return;
					} else { 
						LogError("Line matched RSIHandlePattern, but didn't return value: " + logLine); 
					}
				}
			} else if ((logLine.Contains(Identifier_GameModeChange)
				|| logLine.Contains(Identifier_GameModeLaunch))
				&& logLine.EndsWith("]")) {
				// Reached only when the line has a change or launch identifier and also ends with
				// "]". Otherwise the chain moves on to the Arena Commander map/mode check.
				var gMatch = Regex.Match(logLine, GameModePattern);
				if (gMatch.Success) {
					if (gMatch.Groups.Count > 1) {
						SetGameModeFromString(gMatch.Groups[1].Value);
						return;
					}
					LogError("GameModePattern regex matched nothing. The log is a liar: " + logLine);
				}
			} else if (logLine.Contains(Identifier_ACMap) || logLine.Contains(Identifier_ACMode)) {
				var match = Regex.Match(logLine, ACModeMapPattern);
				if (match.Success) {
					if (match.Groups.Count > 2) {
						string type = match.Groups[1].Value;     // "Mode" or "Map"
						string value = match.Groups[2].Value;
						// The comparison is case-sensitive. A captured "mode" matches neither
						// branch, so the line falls through without any call or log.
						if (type == "Mode") {
							SetGameModeFromString(value);
							return;
						} else if (type == "Map") {
							SetMapFromString(value);
							return;
						}
					} else {
						LogError("Line matched ACModeMapPattern, but didn't return enough values: " + logLine);
					}
				}
			} else if (logLine.Contains(Identifier_CreateACLobby)) {
				// Creating the lobby is enough to switch the state. No regex is run.
				SetGameState(GameStates.ArenaCommander);
				return;
			} else if (logLine.Contains(Identifier_NetworkType)) {
				var match = Regex.Match(logLine, ACNetworkTypePattern);
				if (match.Success) {
					if (match.Groups.Count > 2) {
						// The network type value is taken from the second capture group, not the
						// first.
						SetNetworkTypeFromString(match.Groups[2].Value);
						return;
					}
					LogError("Line matched ACNetworkTypePattern, but didn't return enough values: " + logLine);
				}
			} else if (logLine.Contains(Identifier_MainMenuLoaded)) {
				var match = Regex.Match(logLine, RSIHandleFromPUUIPattern);
				if (match.Success) {
					if (match.Groups.Count > 1) {
						SetRsiHandle(match.Groups[1].Value);
					} else {
						LogError("Line matched RSIHandleFromPUUIPattern, but didn't return value: " + logLine);
					}
				}
				// The main menu state is applied whether or not the handle was found on this line.
				SetGameState(GameStates.MainMenu);
				return;
			} else if (logLine.Contains(Identifier_InventoryComplete1) && logLine.Contains(Identifier_InventoryComplete2)) {
				var match = Regex.Match(logLine, RSIHandleFromInventoryPattern);

				if (match.Success) {
					if (match.Groups.Count > 1) {
						SetRsiHandle(match.Groups[1].Value);
						return;
					}
					LogError("Line matched RSIHandleFromInventoryPattern, but didn't return value: " + logLine);
				}
			} else if (logLine.Contains(Identifier_GameRulesDestroyed)) {
				// This branch does not return, but it is the last branch, so the method ends here
				// either way.
				_sink.ApplyLeavingActiveSession();
			}
		}

		private void SetRsiHandle(string rsiHandle) {
			_sink.ApplyRSIHandle(rsiHandle);
		}

		private void SetGameState(GameStates gameState) {
			_sink.ApplyGameState(gameState);
		}

		private void SetGameModeFromString(string gameModeString) {
			// Enum.TryParse also accepts numeric strings, so "3" succeeds even if no member has
			// the value 3.
			if (Enum.TryParse(gameModeString, ignoreCase: true, out GameModes parsedGameMode)) {
				SetGameMode(parsedGameMode);
			} else {
				LogError("Unknown gamerules value: " + gameModeString);
			}
		}

		private void SetGameMode(GameModes gameMode) {
			_sink.ApplyGameMode(gameMode);
		}

		private void SetMapFromString(string mapString) {
			if (Enum.TryParse(mapString, ignoreCase: true, out Maps parsedMap)) {
				_sink.ApplyMap(parsedMap);
			} else {
				LogError("Unknown map value: " + mapString);
			}
		}

		private void SetNetworkTypeFromString(string networkTypeString) {
			if (Enum.TryParse(networkTypeString, ignoreCase: true, out NetworkTypes parsedNetworkType)) {
				_sink.ApplyNetworkType(parsedNetworkType);
			} else {
				LogError("Unknown NetworkType value:" + networkTypeString);
			}
		}
	}
}
