/*
 * Supplies random one-line phrases about a player's death from three fixed pools: crashes, NPC
 * turrets and other NPCs. Each getter picks one entry from its own pool.
 */
using System;

namespace BrideRen.Strings;

public static class OopsiesStrings
{
    /// <summary>
    /// Each phrase starts with a verb, so it completes a sentence whose subject is the victim.
    /// </summary>
    static string[] CrashStrings = new string[]
    {
        "rolled their Freelancer into a ball and died",
        "played agility course with a landing pad and crashed to death",
        "died",
        "wasn't fast enough to run away from the explosion",
        "hurt themselves in their confusion",
        "flew into an asteroid",
        "forgot to bring a parachute",
        "was in the space when the boom happend",
        "focues and flew to space",
        "calculated the drop wrong",
        "turned off their ship's suicide valve",
        "had too good survivability score"
    };
    static string[] NPCTurretStrings = new string[]
    {
        "didn't deactived hostility to USA",
        "flew into NPC turret in low level system",
        "deserved it",
        "was too careless",
        "forgot to turn their anti-NPC system online",
        "thought they can lie to an ancient murder bot"
    };

    static string[] NPCStrings = new string[]
    {
        "got murdered by NPC pirates",
        "encountered NPC and lost",
        "was killed by hostile NPC police",
        "started a fight with NPCs and lost",
        "defended themselves from NPCs far too well",
        "was killed by OPR",
        "got hunted down by OPR soldiers",
        "thought they can kill NPC responsible for system security",
    };
    /// <summary>
    /// Next(Length) returns an index from 0 to Length - 1, so with 12 crash phrases any index from
    /// 0 to 11 can come back.
    /// </summary>
    public static string GetCrashString() => CrashStrings[new Random().Next(CrashStrings.Length)];

    /// <summary>
    /// The same pick over the 6 turret phrases, giving an index from 0 to 5.
    /// </summary>
    public static string GetNPCTurretString() => NPCTurretStrings[new Random().Next(NPCTurretStrings.Length)];

    /// <summary>
    /// The same pick over the 8 NPC phrases, giving an index from 0 to 7.
    /// </summary>
    public static string GetNPCString() => NPCStrings[new Random().Next(NPCStrings.Length)];
}
