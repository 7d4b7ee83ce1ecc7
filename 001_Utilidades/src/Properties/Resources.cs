/*
 * Placeholder for the project's resources: the art of FormFormulario's background is missing, so
 * fondo1 is a blank white image.
 */
using System.Drawing;

namespace Utilidades.Properties {
    internal static class Resources {
        /// <summary>
        /// A new blank image on each read, as a resource property gives a new copy.
        /// </summary>
        internal static Bitmap fondo1 {
            get {
                Bitmap fondo = new Bitmap(1, 1);
                fondo.SetPixel(0, 0, Color.White);
                return fondo;
            }
        }
    }
}
