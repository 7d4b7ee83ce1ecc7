/*
 * Arguments of the running program.
 */
using System;
using System.Reflection;

namespace AccesoFicheros
{
    public static class Args
    {
        /// <summary>
        /// Path of the program's executable (its folder when there is no entry assembly).
        /// </summary>
        public static string nombreAplicacion = Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : AppDomain.CurrentDomain.BaseDirectory;
    }
}
