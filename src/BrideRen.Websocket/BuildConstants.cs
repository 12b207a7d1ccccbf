namespace BrideRen.Websocket
{
    /// <summary>
    /// The ECHelper path in KillfeedWebSocketServer repeats AppName's text literally.
    /// </summary>
    public static class BuildConstants
    {
        public const string Manufacturer    = "ZenbeRix";
        public const string AppName         = "BRIREREN Killfeed";
    }
}
