/*
 * Named connection strings of the program's configuration (connectionStrings of the .config
 * file). A missing entry gives null.
 */
using System.Configuration;

namespace Utilidades
{
    public static class DB
    {
        private static string GetCadena(string nombre)
        {
            ConnectionStringSettings cadena = ConfigurationManager.ConnectionStrings[nombre];
            return cadena == null ? null : cadena.ConnectionString;
        }

        public static string GetCadenaConexion()
        {
            return GetCadena("CadenaConexion");
        }

        public static string GetCadenaConexionBeltavo()
        {
            return GetCadena("CadenaConexionBeltavo");
        }

        public static string GetCadenaConexionReporting()
        {
            return GetCadena("CadenaConexionReporting");
        }
    }
}
