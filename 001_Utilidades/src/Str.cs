/*
 * Separators used by the Forms controls.
 */
namespace Sys
{
    public static class Str
    {
        public const string Tab = "\t";
    }
}
