/*
 * Texts of DTable's filters, row searches and column cache.
 */
namespace Utilidades
{
    public static class TxT
    {
        /// <summary>
        /// Per-thread cache key of FindTextInCol's on/off flag.
        /// </summary>
        public const string cacheActivo = "DTable.FindTextInCol.cacheActivo";
        public const string cache = "DTable.FindTextInCol.";
        public const string key = "|";
        /// <summary>
        /// Brackets around a column name in filters and header-cell markers.
        /// </summary>
        public const string acorc = "[";
        public const string corc = "]";
        public const string operNull2 = " IS NULL";
        public const string igualComilla = "=";
        /// <summary>
        /// Wildcard of the value searches: leading means ends with, trailing starts with, at both
        /// ends or inside contains.
        /// </summary>
        public const string comodin = "*";
        public const string errorTablaVacia = "La tabla {0} ({1}) es nula o no tiene filas";
    }
}
