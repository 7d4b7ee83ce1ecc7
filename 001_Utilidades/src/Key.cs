/*
 * Names of the CONFIG table that DTable's configuration accessors read and write.
 */
namespace Utilidades
{
    public static class Key
    {
        public const string tablaConfig = "CONFIG";
        public const string keyCol = "Key";
        public const string valorCol = "Valor";
        /// <summary>
        /// Filter of a key row, {0} being the key as Conv.SqlStr writes it.
        /// </summary>
        public const string key = "[" + keyCol + "]={0}";
    }
}
