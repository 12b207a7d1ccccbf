/*
 * Holds two user-scoped strings, the serialized WebSocket server settings and the install GUID,
 * behind one shared instance. A change lives in memory until Save is called, as Killfeed does
 * after storing a GUID.
 */
namespace BrideRen.Properties {
    /// <summary>
    ///   User-scoped settings, kept by the .NET settings provider in the user's profile.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the single instance so it can be read and written from more than one
        /// thread.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string WebSocketServerSettings {
            get {
                return ((string)(this["WebSocketServerSettings"]));
            }
            set {
                this["WebSocketServerSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string InstallGuid {
            get {
                return ((string)(this["InstallGuid"]));
            }
            set {
                this["InstallGuid"] = value;
            }
        }
    }
}
