/*
 * Keeps the application's saved settings in static fields and moves them to and from the
 * appSettings section of the executable's own .config file. LoadConfiguration reads every key once
 * and applies defaults for missing ones. SaveConfiguration writes every value back, adding keys
 * that don't exist yet. The properties only get and set the fields, so nothing reaches disk until
 * SaveConfiguration runs. LoadConfiguration must run before any property is changed, because
 * SaveConfiguration loads first when no load has happened, and that load would overwrite the
 * unsaved values.
 */
using System;
using System.Configuration;


namespace DaisyToMp3
{
    public static class Config
    {
        /// <summary>
        /// Set when the first load finishes. It makes LoadConfiguration a one-time call and tells
        /// SaveConfiguration whether it must load first.
        /// </summary>
        private static bool _inicializada = false;
        private static bool _recordarDonacion;
        private static string _ultimoDirectorioOrigen;
        private static string _ultimoDirectorioDestino;
        private static string _idioma;
        private static bool _buscarActualizaciones;
        private static bool _buscarActualizacionesBeta;
        private static string _ultimaVersionAbierta;
        private static int _pidProcesoAutoupdater;
        private static bool _inicioPorPrimeraVez;


        #region "Propiedades"

        public static bool RecordarDonacion
        {
            get { return _recordarDonacion; }
            set { _recordarDonacion = value; }
        }
        public static string UltimoDirectorioOrigen
        {
            get { return _ultimoDirectorioOrigen; }
            set { _ultimoDirectorioOrigen = value; }
        }
        public static string UltimoDirectorioDestino
        {
            get { return _ultimoDirectorioDestino; }
            set { _ultimoDirectorioDestino = value; }
        }
        public static string Idioma
        {
            get { return _idioma; }
            set { _idioma = value; }
        }

        public static bool buscarActualizaciones
        {
            get { return _buscarActualizaciones; }
            set { _buscarActualizaciones = value; }
        }

        public static bool buscarActualizacionesBeta
        {
            get { return _buscarActualizacionesBeta; }
            set { _buscarActualizacionesBeta = value; }
        }

        public static string UltimaVersionAbierta
        {
            get { return _ultimaVersionAbierta; }
            set { _ultimaVersionAbierta = value; }
        }

        public static int PidProcesoAutoupdater
        {
            get { return _pidProcesoAutoupdater; }
            set { _pidProcesoAutoupdater = value; }
        }

        public static bool InicioPorPrimeraVez {
            get { return _inicioPorPrimeraVez; }
            set { _inicioPorPrimeraVez = value; }
        }

        #endregion

        public static void LoadConfiguration()
        {
            // Later calls return at once, so values changed through the properties are never
            // reread from the file.
            if (_inicializada) return;
            bool valorTemporal;
            int valorTemporalEntero;
            
            System.Configuration.Configuration config = null;

            // ConfigurationUserLevel.None selects the .config file beside the executable, shared
            // by all users. A failure here is swallowed and leaves config null.
            try {
                config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            } catch (Exception ) {}
            // True when no .config exists yet (Mono's HasFile is true even then, so the file itself
            // is checked). If opening failed, config is null and this stays false.
            InicioPorPrimeraVez = (config != null && !System.IO.File.Exists(config.FilePath));
            // A missing or empty key defaults the reminder to true. A value that is present but
            // not a boolean, e.g. "yes", fails TryParse and leaves the field at its default of
            // false.
            if (string.IsNullOrEmpty(ConfigurationManager.AppSettings["recordarDonacion"]))
            {
                RecordarDonacion = true;
            }
            else
            {
                if (bool.TryParse(ConfigurationManager.AppSettings["recordarDonacion"], out valorTemporal)) RecordarDonacion = valorTemporal; 
            }
            
            // A missing or empty string key leaves its property null, not an empty string.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ultimoDirectorioOrigen"])) UltimoDirectorioOrigen = ConfigurationManager.AppSettings["ultimoDirectorioOrigen"];
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ultimoDirectorioDestino"])) UltimoDirectorioDestino = ConfigurationManager.AppSettings["ultimoDirectorioDestino"];
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["idioma"])) Idioma = ConfigurationManager.AppSettings["idioma"];
            // These two use bool.Parse, so a value other than True or False (case-insensitive)
            // throws FormatException out of this method before _inicializada is set.
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["buscarActualizaciones"])) buscarActualizaciones = bool.Parse(ConfigurationManager.AppSettings["buscarActualizaciones"]);
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["buscarActualizacionesBeta"])) buscarActualizacionesBeta = bool.Parse(ConfigurationManager.AppSettings["buscarActualizacionesBeta"]);
            if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["ultimaVersionAbierta"])) UltimaVersionAbierta = ConfigurationManager.AppSettings["ultimaVersionAbierta"];
            // Only null is checked here. An empty or non-numeric value fails TryParse and leaves
            // the PID at 0.
            if (ConfigurationManager.AppSettings["pidProcesoAutoupdater"] != null)
            {
                if (int.TryParse(ConfigurationManager.AppSettings["pidProcesoAutoupdater"], out valorTemporalEntero))
                {
                    PidProcesoAutoupdater = valorTemporalEntero;
                }
            }
             
            // Set last, so if anything above throws, the next call tries the whole load again.
            _inicializada = true;
        }

        /// <summary>
        /// Writes every property to the .config file and returns whether it succeeded. Any
        /// exception, such as no write access to the executable's folder, is logged and gives
        /// false.
        /// </summary>
        public static bool SaveConfiguration()
        {
            System.Configuration.Configuration config = null;
            // Loading first fills fields that were never read, so the save doesn't write empty
            // defaults over stored values. But if properties were set before any load, this call
            // replaces them with the stored ones.
            if (!_inicializada) LoadConfiguration();
            try {
                config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                // Each key is updated in place when present and added otherwise. Calling Add on an
                // existing key would append the new value to the old one, separated by a comma.
                if (config.AppSettings.Settings["recordarDonacion"] != null)
                    config.AppSettings.Settings["recordarDonacion"].Value = RecordarDonacion.ToString();
                else
                    config.AppSettings.Settings.Add("recordarDonacion", RecordarDonacion.ToString());
                
                if (config.AppSettings.Settings["ultimoDirectorioOrigen"] != null)
                    config.AppSettings.Settings["ultimoDirectorioOrigen"].Value = UltimoDirectorioOrigen;
                else
                    config.AppSettings.Settings.Add("ultimoDirectorioOrigen", UltimoDirectorioOrigen);
                

                if (config.AppSettings.Settings["ultimoDirectorioDestino"] != null)
                    config.AppSettings.Settings["ultimoDirectorioDestino"].Value = UltimoDirectorioDestino;
                else
                    config.AppSettings.Settings.Add("ultimoDirectorioDestino", UltimoDirectorioDestino);
                
                if (config.AppSettings.Settings["idioma"] != null)
                    config.AppSettings.Settings["idioma"].Value = Idioma;
                else
                    config.AppSettings.Settings.Add("idioma", Idioma);

                if (config.AppSettings.Settings["buscarActualizaciones"] != null)
                    config.AppSettings.Settings["buscarActualizaciones"].Value = buscarActualizaciones.ToString();
                else
                    config.AppSettings.Settings.Add("buscarActualizaciones", buscarActualizaciones.ToString());

                if (config.AppSettings.Settings["buscarActualizacionesBeta"] != null)
                    config.AppSettings.Settings["buscarActualizacionesBeta"].Value = buscarActualizacionesBeta.ToString();
                else
                    config.AppSettings.Settings.Add("buscarActualizacionesBeta", buscarActualizacionesBeta.ToString());

                if (config.AppSettings.Settings["ultimaVersionAbierta"] != null)
                    config.AppSettings.Settings["ultimaVersionAbierta"].Value = UltimaVersionAbierta;
                else
                    config.AppSettings.Settings.Add("ultimaVersionAbierta", UltimaVersionAbierta);

                if (config.AppSettings.Settings["pidProcesoAutoupdater"] != null)
                    config.AppSettings.Settings["pidProcesoAutoupdater"].Value = PidProcesoAutoupdater.ToString();
                else
                    config.AppSettings.Settings.Add("pidProcesoAutoupdater", PidProcesoAutoupdater.ToString());

               

                // ForceSave writes the section even when the configuration system sees no change.
                // RefreshSection drops the cached appSettings, so the next read through
                // ConfigurationManager.AppSettings reloads from disk.
                config.AppSettings.SectionInformation.ForceSave = true;
                System.Configuration.ConfigurationManager.RefreshSection("appSettings");
                // With no file yet, Full writes every setting to create it; otherwise Modified
                // writes only what changed.
                if (!config.HasFile)
                    config.Save(ConfigurationSaveMode.Full);
                else
                    config.Save(ConfigurationSaveMode.Modified);
                return true;
            }
            catch (Exception e)
            {
                Utils.WriteDebugLog("Error al uardar la configuración: " + e.Message);
                return false;
            }
        }
    }
}
