/*
 * Extension and console messages of Compresion's GZip files.
 */
namespace Utilidades
{
    public static class CadenasGlobales
    {
        public const string GzCompressExtension = ".gz";
        /// <summary>
        /// {0} name, {1} original size, {2} compressed size.
        /// </summary>
        public const string GzCompressedPattern = "Comprimido {0} de {1} a {2} bytes.";
        public const string GzDecompressedPattern = "Descomprimido: {0}";
    }
}
