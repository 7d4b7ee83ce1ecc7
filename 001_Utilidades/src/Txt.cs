/*
 * Texts of DTable's debug lines and the sort of GetDiferenciasEnTablas.
 */
namespace Utilidades
{
    public static class Txt
    {
        public const string logFiltro = "Filtro: ";
        public const string tab = "\t";
        public const string puntoCo = ";";
        public const string igualC = " = ";
        /// <summary>
        /// DataView.Sort of the first table in GetDiferenciasEnTablas; empty keeps the table's order.
        /// </summary>
        public const string ordenDiferencias = "";
    }
}
