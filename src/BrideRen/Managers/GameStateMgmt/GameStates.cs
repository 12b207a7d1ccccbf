/*
 * Lists broad game states; Default is 0, the value of an unset field.
 */
namespace BrideRen.Managers.GameStateMgmt
{
   public enum GameStates
   {
      Default,
      ArenaCommander,
      PersistentUniverse,
      MainMenu
   }


}
