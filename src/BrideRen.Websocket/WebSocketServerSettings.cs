/*
 * Holds the server's options, an auto-start flag, the listening port and five feature flags, and
 * raises PropertyChanged whenever a setter stores a different value. Objects come from the
 * parameterless constructor with the field defaults, the JSON constructor used when deserializing,
 * or the copy constructor; KillfeedWebSocketServer reads only Port and AutoStart.
 */
using System;
using System.Text.Json.Serialization;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrideRen.Websocket
{
    [Serializable]
    public class WebSocketServerSettings : INotifyPropertyChanged
    {
        #region Settings
        private bool autoStart = false;

        ushort port = 8081;

        bool pu_Kill = true,
            pu_Death = false,
            all_AC = false;

        bool ac_Summary = true,
            oopsies = true;


        public bool AutoStart
        {
            get => autoStart;
            // Each setter compares before storing, so assigning the current value raises no event.
            set { if (autoStart != value) { autoStart = value; OnPropertyChanged(nameof(AutoStart)); } }
        }
        public ushort Port
        {
            get => port;
            set { if (port != value) { port = value; OnPropertyChanged(nameof(Port)); } }
        }

        public bool PU_Kill
        {
            get => pu_Kill;
            set { if (pu_Kill != value) { pu_Kill = value; OnPropertyChanged(nameof(PU_Kill)); } }
        }
        public bool PU_Death
        {
            get => pu_Death;
            set { if (pu_Death != value) { pu_Death = value; OnPropertyChanged(nameof(PU_Death)); } }
        }
        public bool All_AC
        {
            get => all_AC;
            set { if (all_AC != value) { all_AC = value; OnPropertyChanged(nameof(All_AC)); } }
        }
        public bool AC_Summary
        {
            get => ac_Summary;
            set { if (ac_Summary != value) { ac_Summary = value; OnPropertyChanged(nameof(AC_Summary)); } }
        }
        public bool Oopsies
        {
            get => oopsies;
            set { if (oopsies != value) { oopsies = value; OnPropertyChanged(nameof(Oopsies)); } }
        }


        #endregion
        public WebSocketServerSettings()
        {

        }

        // Meant for loading settings from file
        [JsonConstructor]
        private WebSocketServerSettings(bool autoStart, ushort port, bool pu_Kill, bool pu_Death, bool all_AC, bool ac_Summary, bool oopsies)
        {
            // Assigned through the properties, but no handler can be attached yet, so no events
            // fire. System.Text.Json passes default values for missing JSON properties, so a file
            // without a port entry loads as port 0 rather than 8081.
            AutoStart   = autoStart;

            Port        = port;
            
            PU_Kill     = pu_Kill;
            PU_Death    = pu_Death;
            All_AC      = all_AC;

            AC_Summary  = ac_Summary;
            Oopsies     = oopsies;
        }
        public WebSocketServerSettings(WebSocketServerSettings settings)
        {
            // Copies the values only, not PropertyChanged handlers; a null argument throws
            // NullReferenceException.
            AutoStart   = settings.AutoStart;

            Port        = settings.Port;
            PU_Kill     = settings.PU_Kill;
            PU_Death    = settings.PU_Death;
            All_AC      = settings.All_AC;

            AC_Summary  = settings.AC_Summary;
            Oopsies     = settings.Oopsies;
        }


        /// <summary>
        /// Returns a new object on every access, so changing one never alters the next.
        /// </summary>
        public static WebSocketServerSettings Default => new WebSocketServerSettings();

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
