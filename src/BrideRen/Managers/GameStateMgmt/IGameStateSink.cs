namespace BrideRen.Managers.GameStateMgmt
{
   /// <summary>
   /// IGameState defines a basic interface that is intended 
   /// be implemented by game states observed by IGameStateSource implementations.
   /// </summary>
   public interface IGameStateSink
   {
      /// <summary>
      /// Updates the game state in IGameStateSource implementations.
      /// </summary>
      public void ApplyGameState(GameStates state);

      /// <summary>
      /// Updates the game mode in IGameStateSource implementations.
      /// </summary>
      public void ApplyGameMode(GameModes mode);

      /// <summary>
      /// Updates the map in IGameStateSource implementations.
      /// </summary>
      public void ApplyMap(Maps map);

      /// <summary>
      /// Updates the network type in IGameStateSource implementations.
      /// </summary>
      public void ApplyNetworkType(NetworkTypes networkType);

      /// <summary>
      /// Updates the RSI Handle seen in kill logs for correct source (player) identification
      /// for IGameStateSource implementations.
      /// </summary>
      public void ApplyRSIHandle(string rsiHandle);
      /// <summary>
      /// If a player is detected as being in the process of leaving a session.
      /// (e.g. UninitializeInstance, UninitializeDriver), IGameStateSource implementations
      /// are notified.
      /// </summary>
      public void ApplyLeavingActiveSession();
   }



}
