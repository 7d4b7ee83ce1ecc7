/*
 * Tests the Imagenes helpers on small images made in code and saved in a temporary folder: image
 * and text watermarks, borders, cropping, rotation, format conversion, Base64, and finding one
 * image inside another or on the screen. The constructor writes a 200×100 blue JPEG and a 20×20
 * red PNG into the folder "fotos" under a GUID-named root, and Dispose deletes the root. Solid
 * colors make the pixel checks simple, and the thresholds are loose because JPEG shifts the values
 * a little.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Utilidades;
using Xunit;

namespace Tests
{
    public class ImagenesTests : IDisposable
    {
        /// <summary>
        /// The root gets a GUID so that no two instances share a folder. Deleting it also removes
        /// "fotos" and every output.
        /// </summary>
        private readonly string raiz = Path.Combine(Path.GetTempPath(), "imagenes_" + Guid.NewGuid());
        private readonly string dir;
        private readonly string foto;
        private readonly string marca;

        public ImagenesTests()
        {
            dir = Path.Combine(raiz, "fotos");
            Directory.CreateDirectory(dir);
            foto = Guardar(Lisa(200, 100, Color.Blue), "foto.jpg", ImageFormat.Jpeg);
            marca = Guardar(Lisa(20, 20, Color.Red), "marca.png", ImageFormat.Png);
        }

        public void Dispose()
        {
            Directory.Delete(raiz, true);
        }

        private static Bitmap Lisa(int ancho, int alto, Color color)
        {
            var bmp = new Bitmap(ancho, alto, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp))
                g.Clear(color);
            return bmp;
        }

        private string Guardar(Bitmap bmp, string nombre, ImageFormat formato)
        {
            string ruta = Path.Combine(dir, nombre);
            // The bitmap is disposed after it is saved, so callers can pass a new one directly.
            using (bmp)
                bmp.Save(ruta, formato);
            return ruta;
        }

        /// <summary>
        /// A bitmap whose pixels all differ from each other and from a plain background.
        /// </summary>
        private static Bitmap Patron(int ancho, int alto)
        {
            var bmp = new Bitmap(ancho, alto, PixelFormat.Format24bppRgb);
            for (int x = 0; x < ancho; x++)
                for (int y = 0; y < alto; y++)
                    bmp.SetPixel(x, y, Color.FromArgb(10 + x * 20, 10 + y * 20, 77));
            return bmp;
        }

        private static Bitmap Con(Bitmap fondo, Bitmap patron, int x, int y)
        {
            // The pattern is drawn unscaled at (x, y), so any part outside the background is
            // clipped, and negative coordinates are allowed.
            using (var g = Graphics.FromImage(fondo))
                g.DrawImageUnscaled(patron, x, y);
            // The same background is returned, so calls can be nested to draw several copies.
            return fondo;
        }

        [Fact]
        public void AñadeMarcaDeAguaDeImagenYDeTexto()
        {
            string conMarca = Path.Combine(dir, "conMarca.jpg");
            // With Centro the 20×20 red mark sits in the middle: pixel (100, 50) turns red while
            // the corner (5, 5) stays blue.
            Assert.Equal(conMarca, Imagenes.AñadeImagen(foto, marca, Imagenes.Posicion.Centro, 100, 0, 0, conMarca));
            using (var bmp = new Bitmap(conMarca))
            {
                Assert.Equal(new Size(200, 100), bmp.Size);
                Assert.True(bmp.GetPixel(100, 50).R > 200 && bmp.GetPixel(100, 50).B < 80);
                Assert.True(bmp.GetPixel(5, 5).B > 200 && bmp.GetPixel(5, 5).R < 80);
            }

            // With no font, one is sized to the image.
            string conTexto = Path.Combine(dir, "conTexto.jpg");
            Assert.Equal(conTexto, Imagenes.AñadeTexto(foto, "Hola", null, Color.White, Imagenes.Posicion.Centro, 100, 0, conTexto));
            using (var bmp = new Bitmap(conTexto))
            {
                int claros = 0;
                for (int x = 0; x < bmp.Width; x++)
                    for (int y = 0; y < bmp.Height; y++)
                        if (bmp.GetPixel(x, y).R > 200) claros++;
                // The background is blue, with red near 0, so more than 50 pixels with red above
                // 200 show that the white text was drawn.
                Assert.True(claros > 50);
            }
        }

        [Fact]
        public void AñadeBordeDescuadraYRota()
        {
            string conBorde = Path.Combine(dir, "conBorde.jpg");
            // A 10-pixel border on every side makes 200 + 20 by 100 + 20 = 220×120. The corner is
            // red and the center is still the blue photo.
            Assert.Equal(conBorde, Imagenes.AñadeBorde(foto, Color.Red, 10, conBorde));
            using (var bmp = new Bitmap(conBorde))
            {
                Assert.Equal(new Size(220, 120), bmp.Size);
                Assert.True(bmp.GetPixel(2, 2).R > 200 && bmp.GetPixel(2, 2).B < 80);
                Assert.True(bmp.GetPixel(110, 60).B > 200);
            }

            string recortada = Path.Combine(dir, "recortada.jpg");
            Assert.Equal(recortada, Imagenes.Descuadrar(foto, 10, recortada));
            using (var bmp = new Bitmap(recortada))
                Assert.True(bmp.Width >= 180 && bmp.Height >= 86 && bmp.Width * bmp.Height < 200 * 100);

            // Under Mono a bitmap made in memory has no resolution for RotateImage to copy.
            using (var bmp = Lisa(30, 10, Color.Green))
            using (var girada = Imagenes.RotateImage(bmp, 90))
                Assert.Equal(new Size(10, 30), girada.Size);
        }

        [Fact]
        public void ConvierteFormatosYABase64()
        {
            // Each one is written beside its source, in the same folder.
            Assert.Equal(Path.Combine(dir, "marca.jpg"), Imagenes.ConviertePngAJpg(marca));
            using (var bmp = new Bitmap(Path.Combine(dir, "marca.jpg")))
                Assert.Equal(ImageFormat.Jpeg, bmp.RawFormat);
            Assert.Equal(Path.Combine(dir, "foto.png"), Imagenes.ConvierteJpgAPng(foto));
            using (var bmp = new Bitmap(Path.Combine(dir, "foto.png")))
                Assert.Equal(ImageFormat.Png, bmp.RawFormat);
            string bmpOri = Guardar(Lisa(10, 10, Color.Green), "lisa.bmp", ImageFormat.Bmp);
            Assert.Equal(Path.Combine(dir, "lisa.jpg"), Imagenes.ConvierteJpg(bmpOri));
            using (var bmp = new Bitmap(Path.Combine(dir, "lisa.jpg")))
                Assert.Equal(ImageFormat.Jpeg, bmp.RawFormat);
            // A file that is already JPEG gives null instead of a new file.
            Assert.Null(Imagenes.ConvierteJpg(foto));
            // The Base64 text is made from the file's raw bytes, not from the decoded image.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(foto)), Imagenes.ConvertToBase64String(foto));
        }

        [Fact]
        public void EncuentraUnaImagenEnOtraAunqueSuAnchoNoSeaMultiploDe4()
        {
            // 101 pixels give rows of 303 bytes padded to 304; in 100 pixels, column 50 is half the width.
            using (var patron = Patron(4, 3))
            {
                // The rectangle is the pattern's top-left corner in the larger image together with
                // the pattern's size.
                Assert.Equal(new Rectangle(7, 4, 4, 3), Imagenes.FindImageOnImage(Con(Lisa(101, 20, Color.White), patron, 7, 4), patron, true));
                Assert.Equal(new Rectangle(50, 3, 4, 3), Imagenes.FindImageOnImage(Con(Lisa(100, 10, Color.White), patron, 50, 3), patron, true));
            }
        }

        [Fact]
        public void SoloBuscaDondeLaImagenCabeEntera()
        {
            // The row copy drawn at (18, 0) shows its first two pixels in columns 18–19, and the
            // copy at (−2, 1) shows its last two in columns 0–1. Read as one stream of bytes,
            // these would join across the line break. Only the copy at (5, 6) is whole.
            using (var fila = Patron(4, 1))
            using (var patron = Patron(4, 3))
            {
                // Half a row at the right edge and the other half at the start of the next row are no match.
                Assert.Equal(new Rectangle(5, 6, 4, 1), Imagenes.FindImageOnImage(Con(Con(Con(Lisa(20, 10, Color.White), fila, 18, 0), fila, -2, 1), fila, 5, 6), fila, true));
                // Only the first row shows at the bottom: no match, and the pattern can be searched again.
                Assert.Equal(Rectangle.Empty, Imagenes.FindImageOnImage(Con(Lisa(20, 10, Color.White), patron, 3, 9), patron, true));
                Assert.Equal(new Rectangle(2, 1, 4, 3), Imagenes.FindImageOnImage(Con(Lisa(20, 10, Color.White), patron, 2, 1), patron, true));
            }
        }

        [Fact]
        public void EncuentraUnaVentanaEnLaPantalla()
        {
            using (var patron = Patron(8, 6))
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new Point(70, 90), Size = new Size(8, 6), BackgroundImage = patron, ShowInTaskbar = false })
            {
                form.Show();
                // About a second of message pumping lets the window paint before the screen is
                // captured.
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                using (var pantalla = Imagenes.GetScreen())
                    Assert.Equal(Screen.PrimaryScreen.Bounds.Size, pantalla.Size);
                Rectangle donde = Imagenes.FindImageOnScreen(patron, true);
                // The match is compared with the screen position of the client area, where the
                // background image is drawn.
                Assert.Equal(form.PointToScreen(Point.Empty), donde.Location);
            }
        }
    }
}
