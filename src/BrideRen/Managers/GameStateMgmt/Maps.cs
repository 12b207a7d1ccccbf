namespace BrideRen.Managers.GameStateMgmt
{
   /// <summary>
   /// No member is zero, so a default GameStateData holds a Map value that has no name here and
   /// prints as its number.
   /// </summary>
   public enum Maps
   {
      //Blood Shotridge
      EA_BloodshotRidge = 1,
      // Broke Moon
      EA_BrokenMoon = 2,
      // Caplan Circuit
      EA_CaplanCircuit = 3,
      // Demiem PU SC129
      EA_Demien = 9,
      // Demiem Comms Array
      EA_DemienComms = 10,
      // DunlowDerby
      EA_DunlowDerby = 12,
      // DyingStar
      EA_DyingStar = 13,
      // Echo 11
      EA_Echo11 = 14,
      // Euterpe
      EA_EuterpeIcebreaker = 15,
      // Jericho Station
      EA_JerichoStation = 18,
      // Kareah
      EA_Kareah = 19,
      // Lorville Outskirts
      EA_LorvilleOutskirts = 20,
      // Makers Point
      EA_MakersPoint = 22,
      // Miners Lament SC192
      EA_MinersLament = 24,
      // NHS Arena
      EA_NHS_Arena = 26,
      // NHS Defford Link
      EA_NHS_DeffordLink = 27,
      // NHS Halloran
      EA_NHS_HalloranCircuit = 28,
      // NHS Van Derval
      EA_NHS_OldVanderval = 29,
      // NHS Rikkord
      EA_NHS_Rikkord = 30,
      // PyroJump
      EA_PyroJump = 33,
      // TheGoodDr
      EA_TheGoodDr = 35,
      // TheSkyScraper
      EA_TheSkyScraper = 36,
      // The Snake Pit
      EA_TheSnakePit = 37,
      // YadarValley
      EA_YadarValley = 40,
      // O_ev12f9v3_AwThyDont
      UNDEFINED = 42,
      // TheSnessPit Reverse
      EA_TheSnakePit_Reverse = 43,
      // ClioIslands
      EA_ClioIslands = 44,
      // DaymarDunes
      EA_DaymarDunes = 45,
      // MicroTech River
      EA_MicroTechRiver = 46
   }
}
