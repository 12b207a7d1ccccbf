namespace BrideRen
{
    static class Program
    {
        private const string MutexName = "KillFeedMutex";

        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The named mutex is held for the life of Main, so a second launch sees createdNew
            // false and exits until this copy closes.
            using var mutex = new Mutex(true, MutexName, out bool createdNew);
            {
                // Initialization and the form run only when this process owns the mutex.
                if (!createdNew)
                {
                    MessageBox.Show("Only one instance of the BRIREREN Killfeed allowed.");
                    return;
                }

                ApplicationConfiguration.Initialize();
                Application.Run(new Killfeed());
            }
        }
    }
    // this is where values that /should/ be hard coded are. It allows us to change these widely in a single location,
    // e.g. when testing.
    public static class BuildConstants
    {
        /// <summary>
        /// Values here are compile-time constants, so changing one requires a rebuild of every
        /// user.
        /// </summary>
        public const string Manufacturer = "ZenbeRix";
        public const ulong DiscordClientID = 0UL; // placeholder: Discord application client id
        public static readonly Guid DiscordClientIDGuid = new Guid("00000000-0000-0000-0000-000000000000"); // placeholder
        public const string AppName = "BRIREREN Killfeed";
        public const string DiscordRealmSettingsEndpoint = "https://bot.killfeed.example:8443/api/realmsettings";
    }
}
