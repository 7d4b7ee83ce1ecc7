/*
 * Prepares product photos on disk with System.Drawing: AñadeImagen, AñadeTexto, Descuadrar and
 * AñadeBorde each check the extension with ExtensionHabitual, send PNG/GIF sources through
 * ConviertePngAJpg, choose a destination (the converted JPG, the caller's path or a temporary
 * name), redraw the source into a new 24-bit 72 dpi bitmap and save it as JPEG, logging errors and
 * returning null instead of throwing. Watermark placement is shared: Posicion values map to and
 * from display strings, a random choice is resolved first, and CalcularCoordenadas turns the rest
 * into pixel offsets. Other members scrub metadata through WPF codecs, alter pixels while a static
 * hash list tracks the copies already produced, upload images for background removal, and capture
 * the screen to search it byte by byte for a smaller bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Drawing.Drawing2D;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Windows.Input;
using System.Runtime.InteropServices;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using System.Windows.Forms;

namespace Utilidades
{
    /// <summary>
    /// Every member is static; the only state kept between calls is the listaImgRepeat hash list
    /// used by CambiaHash.
    /// </summary>
    public class Imagenes
    {
        /// <summary>
        /// Posiciones en las que se puede colocar la marca de agua
        /// </summary>
        public enum Posicion
        {
            /// <summary>
            /// Aleatorio has the value 0 and is never drawn as such: AñadeImagen and AñadeTexto
            /// replace it with a concrete position before any coordinates are computed.
            /// </summary>
            Aleatorio,
            ArribaIzquierda,
            ArribaCentro,
            ArribaDerecha,
            CentroIzquierda,
            Centro,
            CentroDerecha,
            AbajoIzquierda,
            AbajoCentro,
            AbajoDerecha,
            /// <summary>
            /// Repetir is handled apart from the nine fixed positions: it tiles the mark over the
            /// whole image and is the only value that scales the image watermark down.
            /// </summary>
            Repetir
        }

        /// <summary>
        /// Devuelve una lista con las posiciones posibles de la marca de agua
        /// </summary>
        public static List<string> GetPosicionesList()
        {
            // Builds the display list in the order of listaPos, not enum order, so Aleatorio comes
            // last; each entry is the text that GetPosicion(string) turns back into the same
            // value.
            List<string> lista = new List<string>();
            List<Posicion> listaPos = new List<Posicion> { Posicion.ArribaIzquierda, Posicion.ArribaCentro, Posicion.ArribaDerecha, Posicion.CentroIzquierda, Posicion.Centro, Posicion.CentroDerecha, Posicion.AbajoIzquierda, Posicion.AbajoCentro, Posicion.AbajoDerecha, Posicion.Repetir, Posicion.Aleatorio };
            foreach (Posicion p in listaPos) {
                lista.Add(GetPosicion(p));
            }
            return lista;
        }

        /// <summary>
        /// Convierte el valor enum en un string
        /// </summary>
        public static string GetPosicion(Posicion posicion)
        {
            // Stays null for a value outside the listed cases, so an integer cast to Posicion that
            // matches no member comes back as null.
            string posicionStr = null;
            switch (posicion) {
                case Posicion.ArribaIzquierda:
                    posicionStr = "Arriba a la izquierda";
                    break;
                case Posicion.ArribaCentro:
                    posicionStr = "Arriba";
                    break;
                case Posicion.ArribaDerecha:
                    posicionStr = "Arriba a la derecha";
                    break;
                case Posicion.CentroIzquierda:
                    posicionStr = "A la izquierda";
                    break;
                case Posicion.Centro:
                    posicionStr = "Centrada";
                    break;
                case Posicion.CentroDerecha:
                    posicionStr = "A la derecha";
                    break;
                case Posicion.AbajoIzquierda:
                    posicionStr = "Abajo a la izquierda";
                    break;
                case Posicion.AbajoCentro:
                    posicionStr = "Abajo";
                    break;
                case Posicion.AbajoDerecha:
                    posicionStr = "Abajo a la derecha";
                    break;
                case Posicion.Aleatorio:
                    posicionStr = "Aleatoria";
                    break;
                case Posicion.Repetir:
                    posicionStr = "Repetir patrón";
                    break;
            }
            return posicionStr;
        }

        /// <summary>
        /// Convierte el string en un valor enum
        /// </summary>
        public static Posicion GetPosicion(string posicion)
        {
            // Defaults to Aleatorio, so a null string or any text that matches no case exactly
            // (case and accents included, e.g. "repetir patron") yields a random placement.
            Posicion posicionEnum = Posicion.Aleatorio;
            if (posicion != null) {
                switch (posicion) {
                    case "Arriba a la izquierda":
                        posicionEnum = Posicion.ArribaIzquierda;
                        break;
                    case "Arriba":
                        posicionEnum = Posicion.ArribaCentro;
                        break;
                    case "Arriba a la derecha":
                        posicionEnum = Posicion.ArribaDerecha;
                        break;
                    case "A la izquierda":
                        posicionEnum = Posicion.CentroIzquierda;
                        break;
                    case "Centrada":
                        posicionEnum = Posicion.Centro;
                        break;
                    case "A la derecha":
                        posicionEnum = Posicion.CentroDerecha;
                        break;
                    case "Abajo a la izquierda":
                        posicionEnum = Posicion.AbajoIzquierda;
                        break;
                    case "Abajo":
                        posicionEnum = Posicion.AbajoCentro;
                        break;
                    case "Abajo a la derecha":
                        posicionEnum = Posicion.AbajoDerecha;
                        break;
                    case "Aleatoria":
                        posicionEnum = Posicion.Aleatorio;
                        break;
                    case "Repetir patrón":
                        posicionEnum = Posicion.Repetir;
                        break;
                }
            }
            return posicionEnum;
        }

        /// <summary>
        /// Añade una marca de agua sobre una imagen.
        /// </summary>
        /// <param name="imgOri">Imagen original</param>    
        /// <param name="imgMarcaAgua">Imagen de la marca de agua</param>
        /// <param name="posicion">Posición en la que situar la imagen de la marca de agua dentro de la imagen original</param>
        /// <param name="porcOpacidad">De 0 a 100 (%)</param>
        /// <param name="rotacion">Grados de 0 a 360</param>
        /// <param name="separacion">Si es 0 y la posición es repetir se calcula automat, false calc auto</param>
        /// <param name="imgDest">Si es null se crea una imagen temporal(hay que borrarla), false en caso de error</param>
        public static string AñadeImagen(string imgOri, string imgMarcaAgua, Posicion posicion, int porcOpacidad, int rotacion, int separacion = 0, string imgDest = null)
        {
            try {
                // These checks return null before any file is written; the source image's
                // existence is not checked here, but a missing file makes Image.FromFile throw,
                // which the catch turns into a null result.
                if (!ExtensionHabitual(imgOri) || !ExtensionHabitual(imgMarcaAgua) || !File.Exists(imgMarcaAgua)) return null;

                // Resolves a random placement by casting the number drawn for the range 1 to 9 to
                // Posicion, so the value 0 (Aleatorio) is never kept.
                if (posicion == Posicion.Aleatorio) posicion = (Posicion)Rand.Next(1, 9);
                // Guardar resultado en jpg
                imgDest = Imagenes.ConviertePngAJpg(imgOri) ?? imgDest;
                // A PNG or GIF source has already set imgDest to the sibling .jpg written by
                // ConviertePngAJpg, so the caller's imgDest is only used for other sources and a
                // temporary name only when both are absent.
                if (imgDest == default(string)) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                using (var img = Image.FromFile(imgOri)) {
                    using (var wtrmrk = Image.FromFile(imgMarcaAgua)) {
                        // The rotated bitmap is a new, larger canvas (see RotateImage), so its
                        // Width and Height, not the original watermark's, drive all placement
                        // below.
                        using (var wtrmrkRotated = RotateImage(wtrmrk, rotacion)) {// Se rota la marca de agua
                            var imgWidth = img.Width;
                            var imgHeight = img.Height;
                            double wtrmrkWidth = wtrmrkRotated.Width;
                            double wtrmrkHeight = wtrmrkRotated.Height;
                            // Shrinks the tile so it is at most a quarter of the image on each
                            // axis, keeping the aspect ratio: an 800×600 image with a 400×100 mark
                            // gives por = 200 / 400 = 0.5, so 200×50, which already fits under 150
                            // in height.
                            if (posicion == Posicion.Repetir) { // No se puede repetir una marca de agua de medidas superiores a la imagen
                                double den = 4;
                                if (imgWidth / den < wtrmrkWidth) {
                                    double por = imgWidth / den / wtrmrkWidth;
                                    wtrmrkWidth *= por;
                                    wtrmrkHeight *= por;
                                }
                                if (imgHeight / den < wtrmrkHeight) {
                                    double por = imgHeight / den / wtrmrkHeight;
                                    wtrmrkHeight *= por;
                                    wtrmrkWidth *= por;
                                }
                                // With no spacing given, the gap between tiles is a quarter of the
                                // scaled tile height; the 200×50 tile above gets separacion = 12.
                                if (separacion <= 0) separacion = (int)wtrmrkHeight / 4;
                            }
                            // The original is redrawn into a fresh 24-bit RGB bitmap, so any
                            // transparency in the source is dropped before the mark is applied.
                            using (var bmp = new Bitmap(imgWidth, imgHeight, PixelFormat.Format24bppRgb)) {
                                bmp.SetResolution(72, 72);
                                using (var graph = System.Drawing.Graphics.FromImage(bmp)) {
                                    graph.SmoothingMode = SmoothingMode.AntiAlias;
                                    graph.DrawImage(img, new Rectangle(0, 0, imgWidth, imgHeight), 0, 0, imgWidth, imgHeight, GraphicsUnit.Pixel);
                                    var iaAtributes = new ImageAttributes();
                                    var cm = new System.Drawing.Imaging.ColorMatrix();
                                    // Matrix33 scales the alpha channel of every watermark pixel:
                                    // porcOpacidad 50 draws it at half its own alpha, 100 at full,
                                    // 0 invisible.
                                    cm.Matrix33 = porcOpacidad / 100.0f;
                                    iaAtributes.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

                                    if (posicion == Posicion.Repetir) {
                                        // Starts the grid at a random negative offset of up to one
                                        // tile, so the tiling pattern does not line up with the
                                        // top-left corner in every output.
                                        double x = Rand.Next(-(int)wtrmrkWidth, 0);
                                        double y = Rand.Next(-(int)wtrmrkHeight, 0);
                                        double inicioX = x;
                                        while (x + imgWidth > 0 || x < imgWidth) {
                                            if (y + imgHeight <= 0 && y >= imgHeight ) break;
                                            // The destination rectangle uses the scaled size while
                                            // the source rectangle is the whole rotated bitmap, so
                                            // DrawImage itself performs the shrink computed above.
                                            graph.DrawImage(wtrmrkRotated, new Rectangle((int)x, (int)y, (int)wtrmrkWidth, (int)wtrmrkHeight), 0, 0, wtrmrkRotated.Width, wtrmrkRotated.Height, GraphicsUnit.Pixel, iaAtributes);
                                            // Steps right by tile width plus gap; once past the
                                            // right edge x returns to the same starting offset and
                                            // y moves down one row, and the loop ends after a row
                                            // starts below the bottom edge.
                                            x += wtrmrkWidth + separacion;
                                            if (x > imgWidth) {
                                                x = inicioX;
                                                y += wtrmrkHeight + separacion;
                                                if (y > imgHeight) break;
                                            }
                                        }
                                    } else {
                                        int x = 0, y = 0;
                                        // For the fixed positions the watermark is drawn at its
                                        // full rotated size, with separacion as the margin from
                                        // the chosen edges.
                                        CalcularCoordenadas(posicion, imgWidth, imgHeight, wtrmrkWidth, wtrmrkHeight, ref x, ref y, separacion);
                                        graph.DrawImage(wtrmrkRotated, new Rectangle(x, y, (int)wtrmrkWidth, (int)wtrmrkHeight), 0, 0, wtrmrkRotated.Width, wtrmrkRotated.Height, GraphicsUnit.Pixel, iaAtributes);
                                    }
                                }
                                // Always encoded as JPEG, whatever extension imgDest carries.
                                bmp.Save(imgDest, ImageFormat.Jpeg);
                            }
                        }
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                // Any failure, including one after the destination path was chosen, returns null;
                // a file partly written before the failure is not removed here.
                imgDest = default(string);
            }
            return imgDest;
        }

        /// <summary>
        /// Sets x and y independently: the first switch picks the column from the left/centre/right
        /// group, the second the row from the top/centre/bottom group. Example with an 800×600
        /// image, a 200×100 mark and separacion 10: AbajoDerecha gives x = 800 − 200 − 10 = 590 and
        /// y = 600 − 100 − 10 = 490; Centro gives x = 300, y = 250. Aleatorio and Repetir match no
        /// case and leave x and y as passed in.
        /// </summary>
        private static void CalcularCoordenadas(Posicion posicion, double imgWidth, double imgHeight, double wtrmrkWidth, double wtrmrkHeight, ref int x, ref int y, int separacion)
        {
            switch (posicion) {
                case Posicion.ArribaIzquierda:
                case Posicion.CentroIzquierda:
                case Posicion.AbajoIzquierda:
                    x = separacion;
                    break;
                case Posicion.ArribaCentro:
                case Posicion.Centro:
                case Posicion.AbajoCentro:
                    // Centred positions ignore separacion on that axis; a mark larger than the
                    // image yields a negative offset and is drawn partly outside.
                    x = (int)(imgWidth / 2 - wtrmrkWidth / 2);
                    break;
                case Posicion.ArribaDerecha:
                case Posicion.CentroDerecha:
                case Posicion.AbajoDerecha:
                    x = (int)(imgWidth - wtrmrkWidth - separacion);
                    break;
            }
            switch (posicion) {
                case Posicion.ArribaIzquierda:
                case Posicion.ArribaCentro:
                case Posicion.ArribaDerecha:
                    y = separacion;
                    break;
                case Posicion.CentroIzquierda:
                case Posicion.Centro:
                case Posicion.CentroDerecha:
                    y = (int)(imgHeight / 2 - wtrmrkHeight / 2);
                    break;
                case Posicion.AbajoIzquierda:
                case Posicion.AbajoCentro:
                case Posicion.AbajoDerecha:
                    y = (int)(imgHeight - wtrmrkHeight - separacion);
                    break;
            }
        }

        /// <summary>
        /// Rota una imagen
        /// </summary>
        /// <param name="image">Imagen</param>
        /// <param name="angle">Angle in degrees</param>
        public static Bitmap RotateImage(Image image, float angle)
        {
            // Only a null image is rejected; the caller owns both the source and the returned
            // bitmap and disposes both.
            if (image == null)
                throw new ArgumentNullException("La imagen está vacía");

            // positiveAngle is the angle brought up to a non-negative value by adding 360, so the
            // sines measure the projected size for negative rotations as well.
            float positiveAngle = angle;
            while (positiveAngle < 0) positiveAngle += 360;
            float grados1 = 90;
            // With grados1 fixed at 90, grados2 is the complementary angle, so sin(grados2) acts
            // as the cosine of the rotation in the bounding-box formula below.
            float grados2 = 180 - angle - grados1;

            float imageHeight = image.Height;
            float b_1 = Math.Abs((float)(imageHeight * Math.Sin(positiveAngle * Math.PI / 180)));
            float b_2 = Math.Abs((float)(imageHeight * Math.Sin(grados2 * Math.PI / 180)));

            float imageWidth = image.Width;
            float b_3 = Math.Abs((float)(imageWidth * Math.Sin(positiveAngle * Math.PI / 180)));
            float b_4 = Math.Abs((float)(imageWidth * Math.Sin(grados2 * Math.PI / 180)));

            // Bounding box of the rotated rectangle: width = w·|cos| + h·|sin|, height = h·|cos| +
            // w·|sin|. For 90° a 200×100 image gives a 100×200 canvas; for 45° a 100×100 image
            // gives about 141×141.
            int width = Convert.ToInt32(b_4 + b_1);
            int height = Convert.ToInt32(b_2 + b_3);

            Bitmap returnBitmap = new Bitmap(width, height);

            // Rotation is applied about the centre of the new canvas by translating there,
            // rotating, and translating back, so the image turns in place instead of around the
            // corner.
            var originPoint = new PointF(returnBitmap.Width / 2f, returnBitmap.Height / 2f);
            // Under Mono, libgdiplus gives bitmaps made in memory 0 dpi, which SetResolution
            // refuses; both then have it already.
            if (image.HorizontalResolution > 0 && image.VerticalResolution > 0)
                returnBitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (Graphics g = Graphics.FromImage(returnBitmap)) {
                g.TranslateTransform(originPoint.X, originPoint.Y);
                g.RotateTransform(angle);
                g.TranslateTransform(-originPoint.X, -originPoint.Y);
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                // The source is drawn centred on the larger canvas before the transform rotates
                // it; the corners of the canvas it does not cover stay transparent.
                g.DrawImage(image, new Point((width - image.Width) / 2, (height - image.Height) / 2));
            }

            return returnBitmap;
        }

        /// <summary>
        /// Añade un texto sobre una imagen.
        /// </summary>
        /// <param name="imgOri">Imagen original</param>    
        /// <param name="text">Texto a imprimir</param>    
        /// <param name="font">Fuente para el texto</param>
        /// <param name="color">Color del texto</param>
        /// <param name="posicion">Posición en la que situar el texto dentro de la imagen original</param>
        /// <param name="porcOpacidad">De 0 a 100 (%)</param>
        /// <param name="imgDest">Si es null se crea una imagen temporal(hay que borrarla), false en caso de error</param>
        public static string AñadeTexto(string imgOri, string text, Font font, Color color, Posicion posicion, int porcOpacidad, int separacion = 0, string imgDest = null)
        {
            try {
                // Unlike AñadeImagen, an empty text or an unsupported source extension returns
                // null, and the same random-position, JPEG-destination and 24-bit redraw steps
                // follow.
                if (Test.IsEmpty(text) || !ExtensionHabitual(imgOri)) return null;
                if (posicion == Posicion.Aleatorio) posicion = (Posicion)Rand.Next(1, 9);
                // Guardar resultado en jpg
                imgDest = ConviertePngAJpg(imgOri) ?? imgDest;
                if (imgDest == default(string)) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                using (var img = Image.FromFile(imgOri)) {
                    int imgWidth = img.Width;
                    int imgHeight = img.Height;
                    using (var bmp = new Bitmap(imgWidth, imgHeight, PixelFormat.Format24bppRgb)) {
                        bmp.SetResolution(72, 72);
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            g.DrawImage(img, new Rectangle(0, 0, imgWidth, imgHeight), 0, 0, imgWidth, imgHeight, GraphicsUnit.Pixel);
                            
                            // f is the font actually drawn with and wtrmrkSize its measured text
                            // size; that size stands in for the watermark dimensions in the tiling
                            // loop and in CalcularCoordenadas.
                            Font f = null;
                            SizeF wtrmrkSize = new System.Drawing.SizeF();
                            if (font == default(Font)) {
                                // With no font, bold Arial is tried from a quarter of the image
                                // height (10 at least) down in steps of 5 until the text fits the
                                // width.
                                for (int i = Math.Max(imgHeight / 4, 10); i >= 10; i = i - 5) {
                                    f = new Font("Arial", i, FontStyle.Bold);
                                    wtrmrkSize = g.MeasureString(text, f);
                                    if ((ushort)wtrmrkSize.Width < (ushort)imgWidth) break;
                                }
                            } else {
                                // With a font supplied, the text is measured once with it and no
                                // size adjustment is made, so long text can run past the image
                                // edges.
                                f = font;
                                wtrmrkSize = g.MeasureString(text, f);
                            }
                            if (posicion == Posicion.Repetir) {
                                // Same tiling scheme as AñadeImagen but without any shrinking:
                                // tiles start at a random negative offset of up to one text block
                                // and advance by the measured size plus separacion, which defaults
                                // to 0 here.
                                double x = Rand.Next(-(int)wtrmrkSize.Width, 0);
                                double y = Rand.Next(-(int)wtrmrkSize.Height, 0);
                                double inicioX = x;
                                while (x + imgWidth > 0 || x < imgWidth) {
                                    if (y + imgHeight <= 0 && y >= imgHeight) break;
                                    // Opacity becomes the brush alpha: porcOpacidad 50 gives 50 ×
                                    // 255 / 100 = 127 with integer division, 100 gives 255.
                                    g.DrawString(text, f, new SolidBrush(System.Drawing.Color.FromArgb(porcOpacidad * 255 / 100, color)), new PointF((int)x, (int)y));
                                    x += wtrmrkSize.Width + separacion;
                                    if (x > imgWidth) {
                                        x = inicioX;
                                        y += wtrmrkSize.Height + separacion;
                                        if (y > imgHeight) break;
                                    }
                                }
                            } else {
                                var x = 0;
                                var y = 0;
                                // The text's top-left corner is placed like an image watermark,
                                // using the measured string size for width and height.
                                CalcularCoordenadas(posicion, imgWidth, imgHeight, wtrmrkSize.Width, wtrmrkSize.Height, ref x, ref y, separacion);
                                g.DrawString(text, f, new SolidBrush(System.Drawing.Color.FromArgb(porcOpacidad * 255 / 100, color)), new PointF(x, y));
                            }
                        }
                        bmp.Save(imgDest, ImageFormat.Jpeg);
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                imgDest = default(string);
            }
            return imgDest;
        }

        /// <summary>
        /// Convierte una imagen original en una nueva ligeramente diferente
        /// </summary>
        /// <param name="imgOri">Imagen original</param>    
        /// <param name="tamaño">Máximo tamaño</param>
        /// <param name="imgDest">Si es null se crea una imagen temporal(hay que borrarla), false en caso de error</param>
        public static string Descuadrar(string imgOri, int tamaño, string imgDest = null)
        {
            try {
                // A non-positive size returns the source path itself, not a copy, so callers must
                // not delete the result in that case.
                if (tamaño <= 0) return imgOri;
                if (!ExtensionHabitual(imgOri)) return null;
                // Guardar resultado en jpg
                imgDest = ConviertePngAJpg(imgOri) ?? imgDest;
                if (imgDest == default(String)) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                using (var img = Image.FromFile(imgOri)) {
                    // The crop on each axis is limited to 7 % of that dimension and to tamaño.
                    // Example: a 1000×800 image with tamaño 50 gives tamañoH = min(70, 50) = 50
                    // and tamañoV = min(56, 50) = 50.
                    int maxPercent = 7;
                    int width = img.Width;
                    int height = img.Height;
                    int tamañoH = maxPercent * width / 100;
                    int tamañoV = maxPercent * height / 100;
                    if (tamañoH > tamaño) tamañoH = tamaño;
                    if (tamañoV > tamaño) tamañoV = tamaño;
                    // The four random offsets are redrawn until their sum lies between total and
                    // limite (100 and 150 in the example), so the crop is neither trivial nor too
                    // heavy.
                    int total = tamañoH + tamañoV; // Tamaño mínimo de volumen acumulado reducido
                    double limite = tamañoH * 1.5 + tamañoV * 1.5; // Límite de volumen acumulado reducido
                    int x1, y1, x2, y2;
                    int i = 0;
                    do {
                        i++;
                        x1 = Rand.Next(0, tamañoH);
                        y1 = Rand.Next(0, tamañoV);
                        x2 = Rand.Next(0, tamañoH);
                        y2 = Rand.Next(0, tamañoV);
                    } while (i < 10 && (x1 + y1 + x2 + y2 < total || x1 + y1 + x2 + y2 > limite));

                    // The output loses x1 + x2 columns and y1 + y2 rows, e.g. 1000×800 with
                    // offsets 20, 10, 30, 15 (x1, y1, x2, y2) becomes 950×775.
                    using (var bmp = new Bitmap(width - x1 - x2, height - y1 - y2, PixelFormat.Format24bppRgb)) {
                        bmp.SetResolution(72, 72);
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) {
                            // The white fill shows wherever the drawn source does not reach the
                            // new canvas.
                            g.Clear(System.Drawing.Color.White);
                            // The source region starting at (x1, y1) is stretched into a full-size
                            // rectangle at the origin; the smaller canvas clips the right and
                            // bottom, which together with the offsets shifts and slightly rescales
                            // the picture.
                            g.DrawImage(img, new Rectangle(0, 0, width, height), x1, y1, width - x2, height - y2, GraphicsUnit.Pixel);
                        }
                        bmp.Save(imgDest, ImageFormat.Jpeg);
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                imgDest = default(String);
            }
            return imgDest;
        }

        /// <summary>
        /// Añade un marco a la imagen
        /// </summary>
        /// <param name="imgOri">Imagen original</param>    
        /// <param name="color">Color de marco</param>
        /// <param name="tamaño">Tamaño del borde</param>
        /// <param name="imgDest">Imagen destino</param>
        public static string AñadeBorde(string imgOri, Color color, int tamaño, string imgDest = null)
        {
            try {
                if (!ExtensionHabitual(imgOri)) return null;
                // Guardar resultado en jpg
                imgDest = ConviertePngAJpg(imgOri) ?? imgDest;

                if (imgDest == default(String)) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                using (var img = Image.FromFile(imgOri)) {
                    int width = img.Width;
                    int height = img.Height;
                    // The canvas grows by tamaño on every side: a 400×300 image with tamaño 10
                    // becomes 420×320, with the photo drawn at (10, 10).
                    using (var bmp = new Bitmap(width + tamaño * 2, height + tamaño * 2, PixelFormat.Format24bppRgb)) {
                        bmp.SetResolution(72, 72);
                        using (var g = System.Drawing.Graphics.FromImage(bmp)) {
                            g.DrawImage(img, new Rectangle(tamaño, tamaño, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                            Pen pen = new Pen(color, tamaño);
                            // A pen of width tamaño is centred on a path tamaño/2 in from each
                            // edge, so the stroke covers exactly the outer band; the path starts
                            // at x = 0 so the top-left corner is filled as well.
                            g.DrawLines(pen, new Point[]{ new Point(0, tamaño / 2),
             new Point(bmp.Width - tamaño / 2, tamaño / 2),
             new Point(bmp.Width - tamaño / 2, bmp.Height - tamaño / 2),
             new Point(tamaño / 2, bmp.Height - tamaño / 2),
             new Point(tamaño / 2, tamaño / 2)});
                        }
                        bmp.Save(imgDest, ImageFormat.Jpeg);
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                imgDest = null;
            }
            return imgDest;
        }

        /// <summary>
        /// Convierte un png en jpg
        /// </summary>
        /// <param name="file">Imagen png o gif</param>
        /// <returns>Nueva imagen convertida</returns>
        public static string ConviertePngAJpg(string file)
        {
            // Only the extension decides: a .png or .gif path is re-encoded as JPEG next to the
            // original with the same base name, overwriting any existing .jpg there; every other
            // extension returns null, which callers use with ?? to keep their own destination.
            string ext = Path.GetExtension(file);
            if (ext.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || ext.EndsWith(".gif", StringComparison.OrdinalIgnoreCase)) {
                string nombreIni = Path.GetFileNameWithoutExtension(file);
                string path = Path.GetDirectoryName(file);
                Image imgPng = Image.FromFile(file);
                // Guardar resultado en jpg
                string imgDest = Path.Combine(path, nombreIni + ".jpg");
                imgPng.Save(imgDest, ImageFormat.Jpeg);
                imgPng.Dispose();
                return imgDest;
            }
            return null;
        }

        /// <summary>
        /// Convierte un jpg en png
        /// </summary>
        /// <param name="file">Imagen jpg</param>
        /// <returns>Nueva imagen convertida</returns>
        public static string ConvierteJpgAPng(string file)
        {
            // Mirror of ConviertePngAJpg: .jpg or .jpeg sources get a sibling .png with the same
            // base name, and anything else returns null.
            string ext = Path.GetExtension(file);
            if (ext.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || ext.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) {
                string nombreIni = Path.GetFileNameWithoutExtension(file);
                string path = Path.GetDirectoryName(file);
                Image imgJpg = Image.FromFile(file);
                // Guardar resultado en png
                string imgDest = Path.Combine(path, nombreIni + ".png");
                imgJpg.Save(imgDest, ImageFormat.Png);
                imgJpg.Dispose();
                return imgDest;
            }
            return null;
        }

        public static string ConvierteJpg(string file)
        {
            // An empty path is returned unchanged; a path already ending in .jpg or .jpeg returns
            // null rather than itself.
            if (Test.IsEmpty(file)) return file;
            string ext = Path.GetExtension(file);
            // Any other extension that Image.FromFile can read, such as .bmp or .tiff, is
            // re-encoded to a sibling .jpg.
            if (!ext.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !ext.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) {
                string nombreIni = Path.GetFileNameWithoutExtension(file);
                string path = Path.GetDirectoryName(file);
                Image imgJpg = Image.FromFile(file);
                // Guardar resultado en jpg
                string imgDest = Path.Combine(path, nombreIni + ".jpg");
                imgJpg.Save(imgDest, ImageFormat.Jpeg);
                imgJpg.Dispose();
                return imgDest;
            }
            return null;
        }

        /// <summary>
        /// Elimina los metadatos de la imagen
        /// </summary>
        public static void SetUpMetadataOnImage(string filename)
        {
            try {
                // The cleaned image is written to a GUID-named file in the same directory first,
                // so the original is only replaced after the new file is fully written and closed.
                var destinoTemporalFichero = Path.Combine(Path.GetDirectoryName(filename), Guid.NewGuid().ToString());
                using (var readStream = File.Open(filename,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite)) {
                    // BitmapCacheOption.None reads frames from the stream on demand, so all
                    // decoding and encoding must finish inside this using block while readStream
                    // is still open.
                    var decoder = BitmapDecoder.Create(readStream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.None);

                    BitmapEncoder encoder = null;
                    var ext = Path.GetExtension(filename)?.ToLower();
                    // The encoder is chosen by the lowercase extension, and only .png, .jpg/.jpeg
                    // and .tiff/.tif are listed; any other extension leaves encoder null and ends
                    // in the catch below, leaving the file untouched.
                    switch (ext) {
                        case ".png":
                            encoder = new PngBitmapEncoder();
                            break;

                        case ".jpg":
                        case ".jpeg":
                            encoder = new JpegBitmapEncoder();
                            break;

                        case ".tiff":
                        case ".tif":
                            encoder = new TiffBitmapEncoder();
                            break;
                    }

                    // Only the first frame is written, so extra frames in a multi-frame file are
                    // not carried over.
                    if (decoder.Frames[0] != null && decoder.Frames[0].Metadata != null) {
                        // Metadata read from a decoder is frozen, so both frame and metadata are
                        // cloned to obtain a copy CleanThisExif can edit.
                        var clonedFrame = (BitmapFrame)decoder.Frames[0].Clone();
                        var metadataAux = (decoder.Frames[0].Metadata.Clone() as BitmapMetadata);
                        CleanThisExif(metadataAux);

                        // The new frame keeps the original pixels, thumbnail and colour contexts,
                        // replacing only the metadata with the cleaned clone.
                        encoder.Frames.Add(BitmapFrame.Create(clonedFrame,
                            clonedFrame.Thumbnail,
                            metadataAux,
                            clonedFrame.ColorContexts));
                    }
                    using (var writeStream = File.Open(destinoTemporalFichero,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.ReadWrite)) {
                        encoder.Save(writeStream);
                    }
                }
                // Runs after both streams are closed; an exception anywhere above skips it and is
                // only logged, so the caller gets no signal that the file was left as it was.
                Files.MoveFile(destinoTemporalFichero, filename);
            } catch (Exception err) {
                Log.Error(err);
            }
        }
        #region Metadata

        private static void CleanThisExif(BitmapMetadata metadata)
        {
            // Walks every numeric tag id from 270 to 42015 under four metadata paths, blanking or
            // zeroing each one present; the ids listed in the condition are left as they are.
            for (int i = 270; i < 42016; i++) {
                            if (i == 274 || i == 277 || i==284 || i==530||i==531||i==282||i==283||i==296) {
                            }
                else {
                    CleanThisExif("/ifd/exif/{ushort=" + i.ToString() + "}", metadata);
                    CleanThisExif("/ifd/gps/{ushort=" + i.ToString() + "}", metadata);
                    CleanThisExif("/app1/ifd/{ushort=" + i.ToString() + "}", metadata);
                    CleanThisExif("/app1/ifd/exif/{ushort=" + i.ToString() + "}", metadata);
                }
            }
            // Also clears the first four entries of two XMP arrays; later entries are not touched.
            for (int i = 0; i < 4; i++) {
                CleanThisExif("/xmp/xmpMM:History" + "[" + i.ToString() + "]", metadata);
                CleanThisExif("/xmp/tiff:BitsPerSample" + "[" + i.ToString() + "]", metadata);
            }
        }

        private static void CleanThisExif(string metadataName, BitmapMetadata metadata)
        {
            // GetQuery returns null for a path that is not present, so absent tags cost one lookup
            // and nothing else.
            var exif = metadata.GetQuery(metadataName);
            if (exif != null) {
                // Text values are overwritten with an empty string; values whose text parses as an
                // unsigned integer are set to 0; anything else, such as negative or fractional
                // numbers or arrays, keeps its value.
                if (exif is string) {
                    metadata.SetQuery(metadataName, string.Empty);
                } else if (ulong.TryParse(exif.ToString(), out ulong res)) {
                    metadata.SetQuery(metadataName, 0);
                }
            }
        }
        #endregion
        /// <summary>
        /// Hashes of copies produced by CambiaHash during the process; it is static, grows for the
        /// lifetime of the process and is shared by all callers.
        /// </summary>
        static List<string> listaImgRepeat = new List<string>();
        public static string[] GetImages(string dirImagenes, bool isRecursive)
        {
            // This list is broader than ExtensionHabitual: .bmp, .tiff and .tif files returned
            // here are rejected by the watermark, border and crop methods.
            string[] patron = new string[] {
                ".png",
                ".jpg",
                ".jpeg",
                ".bmp",
                ".tiff",
                ".tif",
                ".gif"
            };
            return Files.GetFiles(dirImagenes, isRecursive, patron);
        }

        /// <summary>
        /// Convierte una imagen origen en copia de la original con otro MDC5 igual de válido sin necesidad de devaluar el color o calidad
        /// </summary>
        /// <param name="fileOrigen">Fichero Origen</param>
        /// <param name="fileDestino">Si no se indica crea un fichero temporal</param>
        public static string CambiaHash(string fileOrigen, string fileDestino = default(string))
        {
            try {
                // Only paths ending in .jpg or .png (any case) are handled; .jpeg and others
                // return null.
                if (!fileOrigen.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) && !fileOrigen.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) return null;
                fileDestino = fileDestino ?? Files.GetNombreTemporal(fileOrigen, false, true, 30);
                string md5Origen = Files.GetMD5Hash2(fileOrigen);
                string md5Dest = null;
                // The outer loop runs exactly once with i = 10, so ten random pixels are altered
                // in a single pass.
                for (int i = 10; i <= 10; i++) {
                    using (var original = new Bitmap(fileOrigen)) {
                        for (int j = 0; j < i; j++) {
                            CambiarPixelAleatorio(original);
                        }
                        try {
                            // A save failure is logged and skips the hash check, so md5Dest stays
                            // null and the cleanup below deletes the destination and returns null.
                            original.Save(fileDestino);
                        } catch (Exception err) {
                            Log.Error(err);
                            continue;
                        }
                    }
                    md5Dest = Files.GetMD5Hash2(fileDestino);
                    // A copy whose hash equals the source's is treated as a failure by nulling
                    // md5Dest.
                    md5Dest = md5Origen != md5Dest ? md5Dest : null;
                    Log.Debug("MD5 CambiaPixeles " + i.ToString() + " : " + md5Origen + " -> " + fileOrigen + " -> " + md5Dest + " -> " + fileDestino);
                    // New hashes are recorded in listaImgRepeat so later calls can compare against
                    // copies already produced in this process.
                    if (!listaImgRepeat.Contains(md5Dest)) {
                        listaImgRepeat.Add(md5Dest);
                        break;
                    }

                }

                // Without a new hash the destination is deleted, unless it is the source path
                // itself, and null is returned.
                if (md5Dest == null && fileDestino != fileOrigen) { // Error al cambiar
                    Files.DeleteFile(fileDestino, true);
                    return null;
                }
                return fileDestino;
            } catch (Exception err) {
                Log.Error(err);
            }
            return null; // Error
        }

        /// <summary>
        /// Cambia aleatoriamente un color en un pixel de las imágenes
        /// </summary>
        /// <param name="image">Imagen</param>
        private static void CambiarPixelAleatorio(Bitmap image)
        {
            // Picks a random pixel inside the bitmap, then one colour channel to shift, so each
            // call changes at most one channel of one pixel.
            int posX = Rand.Next(0, image.Size.Width - 1);
            int posY = Rand.Next(0, image.Size.Height - 1);
            Color color = image.GetPixel(posX, posY);
            int valor = Rand.Next(1, 3);
            int R = color.R;
            int G = color.G;
            int B = color.B;
            if (valor == 1) {
                int por = 100;
                // The new channel value is drawn from within 100 of the current one, clamped to
                // 0–255: a red value of 30 gives the range 0 to 130, a value of 220 gives 120 to
                // 255.
                int de = R - por;
                int a = R + por;
                if (de < 0) de = 0;
                if (a > 255) a = 255;
                R = Rand.Next(de, a);
            } else if (valor == 2) {
                int por = 100;
                int de = G - por;
                int a = G + por;
                if (de < 0) de = 0;
                if (a > 255) a = 255;
                G = Rand.Next(de, a);
            } else if (valor == 3) {
                int por = 100;
                int de = B - por;
                int a = B + por;
                if (de < 0) de = 0;
                if (a > 255) a = 255;
                B = Rand.Next(de, a);
            }
            // Alpha and the untouched channels are kept, so the change is invisible at normal
            // viewing size but alters the file bytes.
            Color newColor = Color.FromArgb(color.A, R, G, B);
            image.SetPixel(posX, posY, newColor);
        }

        /// <summary>
        /// Extensiones tratadas
        /// </summary>
        public static bool ExtensionHabitual(string file)
        {
            // Compares only the last extension in lowercase; a null or extensionless path becomes
            // an empty string and is rejected.
            string ext = Conv.Null<string>(Path.GetExtension(file), string.Empty).ToLower(); // xxx.tar.bz2 devuelve .bz2
            // Accepts .jpg, .jpeg, .png and .gif only.
            return !(ext != ".jpg" && ext != ".png" && ext != ".jpeg" && ext != ".gif");
        }

        #region Designify

        /// <summary>
        /// Elimina el fondo de una imagen usando Designify
        /// </summary>
        /// <param name="imgOri">Imagen origen a la que se le quitará el fondo</param>
        /// <param name="apiKey">Clave de la API</param>
        /// <param name="idDiseño">Id del proyecto en el que se realiza la operación</param>
        /// <param name="imgDest">Ubicación del archivo a guardar el resultado, si null se guarda en un temporal</param>
        /// <returns>La ruta al archivo con el resultado de la operación, en caso de error se devuelve null</returns>
        public static string Designyfy(string imgOri, string apiKey, string idDiseño, string imgDest = null)
        {
            // Missing source, key or design id returns null without any network call.
            if (Test.IsEmpty(imgOri) || Test.IsEmpty(apiKey) || Test.IsEmpty(idDiseño)) {
                return null;
            }

            try {
                // A temporary destination keeps the source's extension, whatever format the
                // service sends back.
                if (imgDest == null) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                using (var httpClient = new HttpClient()) {
                    using (var form = new MultipartFormDataContent()) {
                        // The API key travels as a header on the multipart body rather than as a
                        // form field.
                        form.Headers.Add("X-Api-Key", apiKey);
                        var imageContent = new ByteArrayContent(System.IO.File.ReadAllBytes(imgOri));
                        imageContent.Headers.ContentType = new MediaTypeHeaderValue(MimeMapping.GetMimeMapping(imgOri));

                        form.Add(imageContent, "file", "file" + Path.GetExtension(imgOri));
                        // .Result blocks the calling thread until the upload completes; exceptions
                        // from the request surface here and are handled by the catch.
                        var response = httpClient.PostAsync("https://api.designify.com/images/" + idDiseño, form).Result;
                        if (response.IsSuccessStatusCode) {
                            // The response body is copied to the file, waiting at most 30 seconds;
                            // a copy still running after that is left behind and the stream is
                            // closed on leaving the using block.
                            using (var contentStream = new FileStream(imgDest, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                response.Content.CopyToAsync(contentStream).ContinueWith((task) => {
                                    contentStream.Close();
                                }).Wait(TimeSpan.FromSeconds(30));
                            }
                            Log.Debug("Fondo eliminado correctamente de " + imgOri + " a " + imgDest);
                        } else {
                            // On a non-success status the body is logged and null is returned.
                            Log.Error("Fondo eliminado correctamente de " + imgOri + ": " + response.Content.ReadAsStringAsync().Result, false);
                            imgDest = null;
                        }
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                imgDest = null;
            }
            return imgDest;
        }
        #endregion
        #region ClippingMagic API

        /// <summary>
        /// Elimina el fondo de una imagen
        /// </summary>
        /// <param name="imgOri">Imagen origen a la que se le quitará el fondo</param>
        /// <param name="colorFondo">Nuevo color de fondo, en caso de ser transparente se conservará el fondo tranparente</param>
        /// <param name="imgDest">Ubicación del archivo a guardar el resultado, si null se guarda en un temporal</param>
        /// <returns>La ruta al archivo con el resultado de la operación, en caso de error se devuelve null</returns>
        public static string RemoveBackground(string imgOri, Color colorFondo, string imgDest = null)
        {
            if (Test.IsEmpty(imgOri)) {
                return null;
            }

            try {
                if (imgDest == null) imgDest = Files.GetNombreTemporal(imgOri, false, true, 30);
                // The destination is forced to a .png extension so a transparent background can
                // survive, which may give a path different from the one the caller passed.
                if (!Test.Comparar(imgDest, ".png", Test.TipoComparacion.TerminaPor, StringComparison.OrdinalIgnoreCase)) {
                    imgDest = Path.Combine(Path.GetDirectoryName(imgDest), Path.GetFileNameWithoutExtension(imgDest) + ".png");
                }
                using (var httpClient = new System.Net.Http.HttpClient()) {
                    using (var form = new System.Net.Http.MultipartFormDataContent()) {
                        var imageContent = new System.Net.Http.ByteArrayContent(System.IO.File.ReadAllBytes(imgOri));
                        imageContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(System.Web.MimeMapping.GetMimeMapping(imgOri));

                        // The image goes in the "image" field and mode is sent as "2"; no
                        // credentials are added to the request in this method.
                        form.Add(imageContent, "image", "file");
                        form.Add(new System.Net.Http.StringContent("2"), "mode");

                        var response = httpClient.PostAsync("https://clippingmagic.com/api/v1/images", form).Result;
                        if (response.IsSuccessStatusCode) {
                            // With a background colour other than Color.Transparent, the returned
                            // image is composited over that colour in memory before saving; with
                            // Transparent the bytes are written to the file as received.
                            if (colorFondo != Color.Transparent) {
                                using (var contentStream = new MemoryStream()) {
                                    response.Content.CopyToAsync(contentStream).Wait(TimeSpan.FromSeconds(30));
                                    contentStream.Position = 0;
                                    var img1 = System.Drawing.Image.FromStream(contentStream);
                                    // imgConFondo is a copy of the result; clearing it to colorFondo
                                    // and redrawing img1 on top makes transparent areas take the
                                    // new colour while opaque ones stay.
                                    var imgConFondo = new Bitmap(img1);
                                    using (Graphics g = System.Drawing.Graphics.FromImage(imgConFondo)) {
                                        g.Clear(colorFondo);
                                        g.DrawImage(img1, 0, 0, img1.Width, img1.Height);
                                    }
                                    imgConFondo.Save(imgDest);
                                }
                            } else {
                                using (var contentStream = new FileStream(imgDest, FileMode.Create, FileAccess.Write, FileShare.None)) {
                                    response.Content.CopyToAsync(contentStream).ContinueWith((task) => {
                                        contentStream.Close();
                                    }).Wait(TimeSpan.FromSeconds(30));
                                }
                            }

                            Log.Debug("Fondo eliminado correctamente de " + imgOri + " a " + imgDest);
                        } else {
                            // As in Designyfy, a non-success status here returns null after
                            // logging the response body.
                            Log.Error("Fondo eliminado correctamente de " + imgOri + ": " + response.Content.ReadAsStringAsync().Result, false);
                            imgDest = null;
                        }
                    }
                }
            } catch (Exception err) {
                Log.Error(err);
                imgDest = null;
            }
            return imgDest;
        }
        #endregion
        #region OpenCv
        /// <summary>
        /// Captures the given screen, or the primary one by default, into a new bitmap of its size,
        /// copying from its top-left corner in desktop coordinates; the caller owns and must
        /// dispose the result.
        /// </summary>
        public static Bitmap GetScreen(Screen screen = null) {
            if (screen == null) screen = Screen.PrimaryScreen;
             Bitmap result = new Bitmap(screen.Bounds.Width, screen.Bounds.Height);
             Graphics g = Graphics.FromImage(result);
             g.CopyFromScreen(screen.Bounds.X, screen.Bounds.Y, 0, 0, result.Size, CopyPixelOperation.SourceCopy);
            return result;
        }

        public static Rectangle FindImageOnScreen(Bitmap bmpMatch, bool ExactMatch) {
            // The screenshot is passed to FindImageOnImage, which disposes it, so no capture
            // outlives this call.
            return FindImageOnImage(GetScreen(), bmpMatch, ExactMatch);
        }

        /// <summary>
        /// Returns the rectangle of the first place where bmpMatch appears in bmpOrigin, or
        /// Rectangle.Empty when there is none or an error occurs. On the normal path bmpOrigin is
        /// disposed before returning, so callers must not use it afterwards.
        /// </summary>
        public static Rectangle FindImageOnImage(Bitmap bmpOrigin, Bitmap bmpMatch, bool ExactMatch) {
            Rectangle rect = Rectangle.Empty;
            try {
                // Both bitmaps are locked as 24bpp, so each pixel is three bytes in blue, green,
                // red order and rows are Stride bytes long including any padding.
                BitmapData bmDataMatch = bmpMatch.LockBits(new Rectangle(0, 0, bmpMatch.Width, bmpMatch.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                BitmapData bmDataOrigin = bmpOrigin.LockBits(new Rectangle(0, 0, bmpOrigin.Width, bmpOrigin.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                byte[] MatchData = new byte[Math.Abs(bmDataMatch.Stride) * bmpMatch.Height];
                byte[] OriginData = new byte[Math.Abs(bmDataOrigin.Stride) * bmpOrigin.Height];
                Marshal.Copy(bmDataMatch.Scan0, MatchData, 0, MatchData.Length);
                Marshal.Copy(bmDataOrigin.Scan0, OriginData, 0, OriginData.Length);

                bool Match = false;
                int PixelOrigin, PixelMatch;
                // Without ExactMatch only a grid of sampled pixels is compared: a match 101 pixels
                // wide gives a step of 10, checking columns 0, 10, …, 100; small images fall back
                // to a step of 1.
                int IncrementX = Convert.ToInt32((bmpMatch.Width - 1) / 10d);
                if (IncrementX < 1 | ExactMatch) IncrementX = 1;
                int IncrementY = Convert.ToInt32((bmpMatch.Height - 1) / 10d);
                if (IncrementY < 1 | ExactMatch) IncrementY = 1;

                // Every pixel start in the origin buffer is tried in turn as the candidate
                // top-left corner, row by row; after the last pixel of a row the row padding up
                // to Stride is skipped.
                for (int OriginAddress = 0; OriginAddress <= OriginData.Length - 1; OriginAddress += OriginAddress % bmDataOrigin.Stride < (bmpOrigin.Width - 1) * 3 ? 3 : bmDataOrigin.Stride - OriginAddress % bmDataOrigin.Stride) {
                    // Only corners where the whole match fits inside the origin are tried.
                    if (OriginAddress % bmDataOrigin.Stride / 3 > bmpOrigin.Width - bmpMatch.Width || OriginAddress / bmDataOrigin.Stride > bmpOrigin.Height - bmpMatch.Height) continue;
                    Match = true;
                    // PixelRow walks the rows of the match image and PixelColumn its columns; each
                    // sample's origin offset is the candidate address plus that many origin rows
                    // and pixels.
                    for (int PixelRow = 0; PixelRow <= bmDataMatch.Height - 1; PixelRow += IncrementY) {
                        for (int PixelColumn = 0; PixelColumn <= bmDataMatch.Width - 1; PixelColumn += IncrementX) {
                            PixelOrigin = (PixelRow * bmDataOrigin.Stride) + (PixelColumn * 3) + OriginAddress;
                            PixelMatch = (PixelRow * bmDataMatch.Stride) + (PixelColumn * 3);
                            // Colours are compared as opaque ARGB values built from the R, G, B
                            // bytes, so any difference in any channel rejects the candidate.
                            int argbOrigin = Color.FromArgb(OriginData[PixelOrigin + 2], OriginData[PixelOrigin + 1], OriginData[PixelOrigin]).ToArgb();
                            int argbMatch = Color.FromArgb(MatchData[PixelMatch + 2], MatchData[PixelMatch + 1], MatchData[PixelMatch]).ToArgb();
                            if (argbOrigin != argbMatch) {
                                Match = false;
                                // Setting both counters to their last index makes the next
                                // increments end both loops, abandoning this candidate on the
                                // first mismatch.
                                PixelRow = bmDataMatch.Height - 1;
                                PixelColumn = bmDataMatch.Width - 1;
                            }
                        }
                    }
                    if (Match) {
                        // Turns the byte address back into coordinates with the row length
                        // Stride and three bytes per pixel: with a 100-pixel-wide origin (Stride
                        // 300), address 1530 gives row 5 and column 10.
                        rect.X = OriginAddress % bmDataOrigin.Stride / 3;
                        rect.Y = OriginAddress / bmDataOrigin.Stride;
                        rect.Width = bmpMatch.Width;
                        rect.Height = bmpMatch.Height;
                        break;
                    }
                }

                bmpMatch.UnlockBits(bmDataMatch);
                bmpOrigin.UnlockBits(bmDataOrigin);
                bmpOrigin.Dispose();
                return rect;
            }
            catch (Exception ex) {
                Log.Error(ex);
            }
            // Reached only after a logged exception; rect may still be Empty, and bmpOrigin is not
            // disposed on this path.
            return rect;
        }

        #endregion
        /// <summary>
        /// Makes a new bitmap of the requested pixel format and draws the source into it at the
        /// same size; the caller owns both bitmaps.
        /// </summary>
        public static Bitmap ConvertToFormat(Bitmap image, PixelFormat format) {
            Bitmap copy = new Bitmap(image.Width, image.Height, format);
            using (Graphics gr = Graphics.FromImage(copy)) {
                gr.DrawImage(image, new Rectangle(0, 0, copy.Width, copy.Height));
            }
            return copy;
        }
        public static string ConvertToBase64String(string file)
        {
            // Reads the whole file into memory after Files.GetRutaAbsoluta resolves the path, so
            // the string is about four thirds of the file size.
            return Convert.ToBase64String(File.ReadAllBytes(Files.GetRutaAbsoluta(file)));
        }
    }
}
