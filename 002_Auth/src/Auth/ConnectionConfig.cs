using System;
using System.Configuration;
using Utilidades;

namespace Auth
{
    /// <summary>
    /// The service's settings, kept in its own configuration file (Auth.exe.config, App.config in the project): the
    /// database it works on and the profile it signs in with. StopRequested is the stop flag: the service's loops run
    /// while it is false, and OnStop sets it.
    /// </summary>
    internal static class ConnectionConfig
    {
        internal class ConnectionError
        {
            public string Message { get; set; }
        }

        internal static string ProfileName { get; set; } = Read("ProfileName");

        internal static string ProfileOwner { get; } = Read("ProfileOwner");

        internal static string ServerName { get; } = Read("ServerName");

        internal static bool StopRequested { get; set; }

        /// <summary>
        /// Sets BD's connection from the configuration (TipoBD, ConexionBD) and opens it. Returns null when the
        /// database opens, else the error.
        /// </summary>
        internal static ConnectionError TestConnection()
        {
            try
            {
                var conf = new BD.ConfiguracionBD(Read("ConexionBD"));
                conf.tipo = (BD.ConfiguracionBD.TipoBD)Enum.Parse(typeof(BD.ConfiguracionBD.TipoBD), Read("TipoBD"));
                BD.SetConexionBD(conf);
                if (BD.Open(conf))
                    return null;
                return new ConnectionError { Message = "The database can't be opened: " + conf };
            }
            catch (Exception ex)
            {
                return new ConnectionError { Message = ex.Message };
            }
        }

        /// <summary>
        /// Writes ProfileName back to the configuration file.
        /// </summary>
        internal static void SaveConfiguration()
        {
            Configuration config = OpenFile();
            config.AppSettings.Settings.Remove("ProfileName");
            config.AppSettings.Settings.Add("ProfileName", ProfileName);
            config.Save(ConfigurationSaveMode.Modified);
        }

        private static Configuration OpenFile()
        {
            return ConfigurationManager.OpenExeConfiguration(typeof(ConnectionConfig).Assembly.Location);
        }

        private static string Read(string key)
        {
            return OpenFile().AppSettings.Settings[key]?.Value;
        }
    }
}
