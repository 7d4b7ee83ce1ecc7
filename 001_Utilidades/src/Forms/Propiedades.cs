/*
 * File names and extensions the library uses.
 */
namespace Utilidades {
    public static class Propiedades {
        /// <summary>
        /// Extension of the file with this user's own settings, such as FormFormulario's remembered
        /// values; it stays on this machine.
        /// </summary>
        public const string ExtAppConfigUsuarioNoTransferible = ".usuario.conf";
    }
}
