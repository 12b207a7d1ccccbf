/*
 * Defines compile-time name strings for the manufacturer and the application.
 */
namespace BrideRen.Websocket
{
    public static class BuildConstants
    {
        public const string Manufacturer    = "ZenbeRix";
        public const string AppName         = "BRIREREN Killfeed";
    }
}
