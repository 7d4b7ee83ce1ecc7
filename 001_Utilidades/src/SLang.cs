/*
 * Messages of DTable's configuration accessors.
 */
namespace Utilidades
{
    public static class SLang
    {
        public const string DIC_Indicar1 = "Indicar el diccionario de tablas (DTable.dicTablas)";
    }
}
