/*
 * Holds fixed names shared by the helper, including the AppName prefix of the firewall rule name.
 */
namespace BraneZa
{
    public static class BuildConstants
    {
        public const string Manufacturer = "ZenbeRix";
        public const string AppName = "BRIREREN Killfeed";
        public const string HelperExeFileName = "BRIREREN Killfeed ECHelper.exe";
    }
}
