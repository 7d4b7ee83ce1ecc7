/*
 * Names used by Excel (sheets, unnamed columns) and Procesos (WMI query of the processes).
 */
namespace Utilidades
{
    public static class Constantes
    {
        /// <summary>
        /// Sheet of single-table and per-sheet files.
        /// </summary>
        public const string Pestaña = "Hoja1";
        /// <summary>
        /// Name of a column with an empty header, {0} being its 1-based number.
        /// </summary>
        public const string columnaSinNombre = "Columna{0}";
        /// <summary>
        /// Not a process name: it asks Procesos to match the processes by the program's folder.
        /// </summary>
        public const string nombreMismoXMLRutaPrograma = "<MismaRutaPrograma>";
        public const string xmlProcessExecutablePath = "ExecutablePath";
        public const string xmlProcessId = "ProcessId";
        public const string consultaProcesos = "SELECT " + xmlProcessExecutablePath + ", " + xmlProcessId + " FROM Win32_Process";
    }
}
