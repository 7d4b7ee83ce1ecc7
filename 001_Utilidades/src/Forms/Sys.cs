/*
 * Texts and separators shared by ComboboxAuto.
 */
namespace Sys {
    public static class RAT {
        public static class Abrir {
            /// <summary>
            /// Separates the levels of a hierarchical item, as in "Ventas/Enero".
            /// </summary>
            public const string separadorLista = "/";
            /// <summary>
            /// Indent of a row, once per level.
            /// </summary>
            public const string separadorAuto = "  ";
            /// <summary>
            /// Starts every row's text; a chosen row is shown without it.
            /// </summary>
            public const string rowIgnore = " ";
            /// <summary>
            /// Cache key of the pause between two openings of the list.
            /// </summary>
            public const string NombreCache = "ComboboxAuto.Abrir";
        }
    }

    /// <summary>
    /// Members of the KeyValuePair rows bound to the combo, and the row between the two groups.
    /// </summary>
    public static class RA {
        public const string Key = "Key";
        public const string Value = "Value";
        public const string Separador = "----------";
    }
}
