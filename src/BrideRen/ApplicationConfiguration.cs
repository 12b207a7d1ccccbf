namespace BrideRen
{
    /// <summary>
    /// The application start-up settings that the .NET 8 template generates; net48 has no
    /// generator, so they are written out here.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
