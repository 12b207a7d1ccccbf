namespace BrideRen.Managers.GameStateMgmt
{
   /////////////////////////
   //// Game Mode Enums ////
   /////////////////////////
   public enum GameModes
   {
      //CIG
      SC_Frontend = -1,
      /// <summary>
      /// Zero, so a default GameStateData reports SC_Default as its mode.
      /// </summary>
      SC_Default = 0,

      // NULL
      unknown = int.MinValue,
      //Free Flight
      EA_FreeFlight = 1,
      //Pirate Swarm
      EA_PirateSwarm = 2,
      // Squadron Dogfights
      EA_SquadronBattle = 3,
      //Vanduul Swarm
      EA_VanduulSwarm = 4,
      // Race: Classic
      EA_ClassicRace = 5,
      // Arena Control
      EA_Control = 8,
      // Arena FPS Mode: Gun Game
      EA_FPSGunGame = 12,
      // Arena Duel & Wingman
      EA_Duel_Wingman = 24,
      // Arena Commander FPS - Team Elimination
      EA_TeamElimination = 25,

      // Pyro Sourced Game Modes
      EA_ExperimentalMode_3 = 26,
      /// <summary>
      /// The number suffix in these names is not tied to the enum value; for example, _5 is 27.
      /// </summary>
      EA_ExperimentalMode_5 = 27,
      EA_ExperimentalMode_10 = 28,
      EA_ExperimentalMode_12 = 29,
      // Missions & Events
      EA_Elimination = 30,
      /// <summary>
      /// Values skip some numbers, so these cannot be used as contiguous array indexes.
      /// </summary>
      EA_GravRace = 31,

      // UnderCroft Sourced Game Modes
      EA_FPSKillConfirmed = 32,
      EA_VehicleKillConfirmed = 33,
      EA_TonkRoyale_FreeForAll = 34,
      EA_BattleRoyale = 35,
      EA_Duel = 36
   }

}
