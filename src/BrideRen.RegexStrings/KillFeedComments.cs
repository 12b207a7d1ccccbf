namespace BrideRen.RegexStrings
{
    /// <summary>
    /// Static Object that contains build constants to be used in the program and external projects/software such as assembly info. 
    /// </summary>
    public static class BuildConstants
    {
        /// <summary>
        /// Name of Creator and Company for Informational Assembly Purposes.
        /// </summary>
        public const string Manufacturer = "ZenbeRix";

        /// <summary>Name of the Application for File Version Information Assembly Purposes. </summary>
        public const string AppName = "BRIREREN Killfeed";
    }

    /// <summary>
    /// Class to predefine strings for killfeed bot as responses to certain actions from players.
    /// </summary>
    public static class KillFeedComments
    {
        /// <summary>
        /// {0} is the player name put into the chat message.
        /// </summary>
        public const string HitTheDeck = "Uh Oh. Looks like {0} hit the deck.";
        /// <summary>
        /// {0} is the victim and {1} is what they ran into.
        /// </summary>
        public const string DiedInShipCollision = "in the vast emptiness of space, {0} has run into {1}. Must've been asleep at the joysticks.";
        public const string ExplosiveDemise = "\"Worst Throw Ever... of All Time.\" [{0} blows themselves up] \"Not my fault. Someone put a wall in my way.\"";
        /// <summary>
        /// Placeholders go attacker, victim, death type, weapon, zone; the backticks turn each
        /// label into inline code in the chat message, and \r\n splits the lines.
        /// </summary>
        public const string KillInPU = "Kill recorded:\r\n`Atacker:   `{0}\r\n`Victim:    `{1}\r\n`DeathType: `{2}\r\n`Weapon:    `{3}\r\n`Zone:      `{4}";
        /// <summary>
        /// Same layout as KillInPU but without the weapon and zone lines, so it takes only three
        /// arguments.
        /// </summary>
        public const string KillInAC = "Kill recorded:\r\n`Atacker:   `{0}\r\n`Victim:    `{1}\r\n`DeathType: `{2}";
        public const string OopsiesString = "Mistakes were made... by {0}";
    }
}
