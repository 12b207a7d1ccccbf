/*
 * Holds one kill event as a mutable value struct: the participant names, weapon, zone, a death
 * type, a destination feed, a GameStateData value, and Arena Commander match counters. The three
 * formatting methods and the static ToJsonPropertyMap read only these fields. They turn them into
 * a console line, a taunt message, a match summary, or per-key string values. The map has two keys
 * each for kills and K/D ratio, so either spelling finds the same value. It formats the ratio the
 * same way TerminalACSummary does.
 */
using System;
using System.Collections.Generic;
using BrideRen.Managers.GameStateMgmt;

namespace BrideRen.KFO
{
   public struct KillFeedData
   {
      public string victim;
      public string zone;
      public string attacker;
      public string weapon;
      public DeathType deathType;
      public GameStateData gameStateData;
      public DestinationFeed destinationfeed;
      public string killFeedComment;
      public DateTime timestamp;
      public int acMatchKills;
      public int acMatchDeaths;
      public double kdRatio;
      public string victimOrg;

      /////////////////////
      //// To Strings ////
      ////////////////////

      // Override ToString
      public override readonly string ToString()
      {
         return $"KillFeedData | Attacker: {attacker}  Victim: {victim}  DeathType: {deathType}  Weapon: {weapon}  Zone: {zone}";
      }

      // Custom method for Oopsie formatted string
      public readonly string ToOopsiesString()
      {
         return $"OOPSIES! You were killed by {attacker} using a {weapon}. It was a slow, painful, and embarrassing {deathType}.";
      }

      public readonly string TerminalACSummary()
      {
         // The "#.000" format drops a zero integer part: a kdRatio of 0.5 gives ".500", 2 gives
         // "2.000" and 0 gives ".000".
         return string.Format("GameMode: {0} | Total Kills: {1} | K/D Ratio: {2}", gameStateData.GameMode.ToString(), acMatchKills.ToString(), kdRatio.ToString("#.000"));
      }

      ////////////////////////////
      /// DeathType Enumeration ///
      /////////////////////////////
      public enum DeathType
      {
         /// <summary>
         /// NULL is 0, the default, so a KillFeedData created without setting deathType reports
         /// NULL.
         /// </summary>
         NULL,
         VehicleDestruction,
         Crash,
         Bullet,
         Suicide,
         BleedOut,
         Melee,
         TakeDown,
         Explosion,
         BoundaryViolation,
         SelfDestruct,
         Collision,
         ElectricArc,
         Hazard
      };


      //Destination Feed
      public enum DestinationFeed
      {
         /// <summary>
         /// ignore is 0, so a default-initialised KillFeedData holds ignore until destinationfeed
         /// is set.
         /// </summary>
         ignore,
         pu_kf,
         ac_kf,
         oopsies_kf,
         other_terminal,
         pu_death,
         ac_summary
      }

      /////////////////////////////
      /// Serialization Mapping ///
      ////////////////////////////
      public static readonly Dictionary<string, Func<KillFeedData, string>> ToJsonPropertyMap
          = new()
          {
             {"Attacker", x => x.attacker },
             {"Victim", x => x.victim },
             {"DeathType", x => x.deathType.ToString() },
             {"Weapon", x => x.weapon},
             {"Zone", x => x.zone},
             {"Total Kills", x => x.acMatchKills.ToString() },
             {"TotalKills", x => x.acMatchKills.ToString() },
             {"K/D Ratio", x => x.kdRatio.ToString("#.000")},
             {"KDRatio", x => x.kdRatio.ToString("#.000")},
             {"GameMode", x => x.gameStateData.GameMode.ToString()},
             {"Map", x => x.gameStateData.Map.ToString()},
             {"Comment", x => x.killFeedComment},
             {"Victim Org", x => x.victimOrg}
          };
   }
}
