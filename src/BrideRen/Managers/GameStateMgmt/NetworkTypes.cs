/*
 * Lists network types; Custom is pinned to 4, so UNDEFINED becomes 5.
 */
namespace BrideRen.Managers.GameStateMgmt
{
   public enum NetworkTypes
   {
      NONE,
      Offline,
      Online,
      Custom = 4,
      UNDEFINED,
   }
}
