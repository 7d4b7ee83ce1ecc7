/*
 * Texts around the unknown column name in DTable.PrimaryKey's error.
 */
namespace Utilidades
{
    public static class TSql
    {
        public const string Pk2 = "La columna ";
        public const string Pk3 = " no existe en la tabla";
    }
}
