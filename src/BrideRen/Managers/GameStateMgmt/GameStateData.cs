/*
 * Bundles the current game state, network type, mode, map and player handle.
 */
namespace BrideRen.Managers.GameStateMgmt
{
   public struct GameStateData
   {
      public GameStates GameState;
      public NetworkTypes NetworkType;
      public GameModes GameMode;
      public Maps Map;
      public string RSIHandle;
   }
}
