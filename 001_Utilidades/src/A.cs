/*
 * JSON literals that JSon writes.
 */
namespace Utilidades
{
    public static class A
    {
        public const string STR_NULL = "null";
        /// <summary>
        /// The empty string, unlike the other five constants, which hold JSON keywords or single
        /// punctuation marks.
        /// </summary>
        public const string STR_BLANCO = "";
        public const string STR_TRUE = "true";
        public const string STR_FALSE = "false";
        public const string CHR_COMA = ",";
        public const string CHR_PUNTO = ".";
    }
}
