using System;
using System.Text.RegularExpressions;

namespace BrideRen.RegexStrings
{
    /// <summary>
    /// Class to contain all important info, regex transforms and extraction methods.
    /// </summary>
    public static class KillFeedRegex
    {// Constants for string literals
        /// <summary>
        /// Round-trip pattern for log timestamps: 'T' and 'Z' are literals and milliseconds are
        /// always three digits, e.g. 2024-01-02T03:04:05.678Z.
        /// </summary>
        public const string FormatTimeStamp = "yyyy-MM-ddTHH:mm:ss.fffZ";

        // General log strings
        public const string Identifier_AccountLogin = "AccountLoginCharacterStatus_Character";
        public const string Identifier_GameModeLaunch = "<Context Establisher Done> establisher=\"Network\"";
        public const string Identifier_GameRulesDestroyed = "<[GameRules] GameRulesActionEvent_GameModeDestroyed>";
        public const string Identifier_MainMenuLoaded = "CEntityComponentFrontendPUUIProvider::AddAccessibleDestinations";

        // 3.22 PU PATCH CHANGES
        public const string Identifier_GameModeChange = "<Context Establisher Done> establisher=\"CReplicationModel\"";

        // AC Mode Strings
        public const string Identifier_ACGameRules = "EA_";
        public const string Identifier_CreateACLobby = "<[EALobby] EALobbyCreate>";
        public const string Identifier_ACMode = "> Mode[";
        public const string Identifier_ACMap = "> Map[";
        public const string Identifier_InventoryComplete1 = "<RequestInventory>";
        public const string Identifier_InventoryComplete2 = "completed for Player[";
        public const string Identifier_NetworkType = "<[EALobby] SettingMatchNetworkType> [EALobby]";

        public const string Identifier_KillFeed = "[Notice] <Actor Death>";

        public const string RSIHandlePattern = @"Name\s+([^\s]+)";
        public const string RSIHandleFromPUUIPattern = @"player \[([^\]]+)\]";
        /// <summary>
        /// Lazy gaps let the text between "&lt;RequestInventory&gt;" and "completed" vary; the
        /// handle ends at the first ']'.
        /// </summary>
        public const string RSIHandleFromInventoryPattern = @"<RequestInventory>.*?completed.*?Player\[([^\]]+)\]";
        public const string RSIHandleAvatarPattern = "<div\\s+class\\s*=\\s*\"thumb\".*?>\\s*<img\\s+src\\s*=\\s*\"(.*?)\"";
        /// <summary>
        /// {0} takes the player handle found by the handle patterns.
        /// </summary>
        public const string RSIHandleCitizenUrlFormat = "https://robertsspaceindustries.com/en/citizens/{0}";
        
        public const string GameModePattern = @"gamerules=""([^""]+)""";

        // AC Mode strings
        public const string ACModeMapPattern = @"^<.*?> (Mode|Map)\[([^\[\]]+)\]\[\d+\]$";
        /// <summary>
        /// The negative lookahead keeps only the last change on a line: a match is dropped when the
        /// same "to" value appears again later as a "from".
        /// </summary>
        public const string ACNetworkTypePattern = @"<\[EALobby\] SettingMatchNetworkType>.*?from (\w+)\[\d+\] to (\w+)\[\d+\](?!.*from \2)";


        // Constants for regular expression patterns
        public const string ActorDeathPattern = @"^<(?<timestamp>\d{4}(?:-\d{2}){2}T(?:\d{2}:){2}\d{2}.\d{3}Z)> .* CActor::Kill: '(?<victim>.*?)' .*?\ in zone '(?<zone>.*?)' killed by '(?<attacker>.*?)' .*?\ using '(?<weapon>.*?)' .*?\ with damage type '(?<deathType>.*?)'";
        public const string NPCPattern = "PU_Human"; // Simple wildmen
        public const string NPCArchetypesPattern = "NPC_Archetypes"; // Cannibals, dual wield pirates, etc... weird wildmen.
        public const string NPCPilotPattern = "PU_Pilots"; // Pilot NPCs
        public const string NPCStationTurretsPattern = "PU_SecurityNetwork"; // Pilots that fly station defense turrets
        public const string NPCHellHoundPattern = "Kopion_"; // Hellhound
        public const string NPCSpaceCowPattern = "Quasigrazer"; // Quasigrazer
        public const string NPCShipJackerPattern = "Shipjacker_"; // Shipjacker
        public const string NPCValakarJuvePattern = "vlk_juvenile";
        public const string NPCValakarAdultPattern = "vlk_adult";
        public const string NPCValakarApexPattern = "vlk_apex";
        public const string NPCATLSGeoPattern = "ARGO_ATLS_"; // ATLS GEO MOLE
        public const string NPCYormandi = "yormandi_"; // Yormandii Combat Exos
        /// <summary>
        /// Matches a trailing underscore and digits, e.g. "_12345" at the end of an actor name.
        /// </summary>
        public const string SerialNumberPattern = @"_\d+$";
        public const string LoglineTimestampPattern = "^<(?<timestamp>\\d{4}(?:-\\d{2}){2}T(?:\\d{2}:){2}\\d{2}.\\d{3}Z)>";


        /// <summary>
        /// Method to check if kill feed event involves NPC parts and return negative value to be used in false positive killfeed
        /// </summary>
        /// <param name="value">Value of Actor Name to check</param>
        /// <returns>True if Actor is NPC, False is Actor is RSI User.</returns>
        public static bool IsNPC(string value)
        {
            // Valakar names count only as a prefix here, but IsAttackerNPC takes them anywhere in
            // the name; the turret pattern is also checked only here.
            return
                value.Contains(NPCPattern) || value.Contains(NPCPilotPattern) ||
                value.Contains(NPCArchetypesPattern) || value.Contains(NPCSpaceCowPattern) ||
                value.Contains(NPCHellHoundPattern) || value.Contains(NPCStationTurretsPattern) ||
                value.Contains(NPCShipJackerPattern) || value.StartsWith(NPCValakarJuvePattern) ||
                value.StartsWith(NPCValakarAdultPattern) || value.StartsWith(NPCValakarApexPattern) ||
                value.Contains(NPCATLSGeoPattern) || value.Contains(NPCYormandi);
        }

        /// <summary>
        /// Method to check if kill feed event involves NPC parts and return negative value to be used in false positive killfeed
        /// </summary>
        /// <param name="value">Value of Actor Name to check</param>
        /// <returns>True if Actor is NPC, False is Actor is RSI User.</returns>
        public static bool IsAttackerNPC(string value)
        {
            // Contains and StartsWith compare case-sensitively, so "PU_human" is not treated as an
            // NPC.
            return
                value.Contains(NPCPattern) || value.Contains(NPCPilotPattern) ||
                value.Contains(NPCArchetypesPattern) || value.Contains(NPCSpaceCowPattern) ||
                value.Contains(NPCHellHoundPattern) ||
                value.Contains(NPCShipJackerPattern) || value.Contains(NPCValakarJuvePattern) ||
                value.Contains(NPCValakarAdultPattern) || value.Contains(NPCValakarApexPattern) ||
                value.Contains(NPCYormandi) || value.Contains(NPCATLSGeoPattern);
        }

        /// <summary>
        /// Joined with '|' so one regex spots any game-state line; the plain markers are escaped
        /// because they hold '&lt;', '[' and quotes, while the last three entries stay raw regex.
        /// </summary>
        public static readonly string GameStatePattern = string.Join("|", new[] {
            Regex.Escape(Identifier_AccountLogin),
            Regex.Escape(Identifier_MainMenuLoaded),
            Regex.Escape(Identifier_CreateACLobby),
            Regex.Escape(Identifier_GameModeChange),
            Regex.Escape(Identifier_GameModeLaunch),
            Regex.Escape(Identifier_GameRulesDestroyed),
            ACModeMapPattern, RSIHandleFromInventoryPattern, ACNetworkTypePattern
        });

        /// <summary>
        /// Only one marker today; built with Join so more markers can be added and stay escaped.
        /// </summary>
        public static readonly string KillFeedPattern = string.Join("|", new[] { Regex.Escape(Identifier_KillFeed) });
    }
}
