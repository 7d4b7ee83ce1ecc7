/*
 * Exercises the Files helpers in a temporary folder: writing, appending and reading text, moving,
 * listing and deleting files, unique names, path-length trimming, XML, binary and MessagePack
 * serialization, and zip compression. xUnit builds a new instance for each test, so the
 * constructor creates a fresh folder and Dispose deletes it with everything in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Utilidades;
using Xunit;

namespace Tests
{
    public class FilesTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each instance's folder apart from every other test's folder and from
        /// other runs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "files_" + Guid.NewGuid());

        public FilesTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Serializable]
        public class Ficha
        {
            public string Nombre { get; set; }
            public int Edad { get; set; }
            /// <summary>
            /// The list property lets the MessagePack check below compare a collection as well as
            /// plain values.
            /// </summary>
            public List<string> Etiquetas { get; set; }
        }

        [Fact]
        public void EscribeLeeMueveListaYBorra()
        {
            string a = Path.Combine(dir, "a.txt");
            Assert.True(Files.GuardarArchivo(a, "uno\r\ndos", false, Encoding.UTF8));
            // The appended text starts with CRLF, so "tres" becomes a third line instead of
            // joining "dos".
            Assert.True(Files.GuardarArchivo(a, "\r\ntres", true, Encoding.UTF8));
            Assert.Equal(new List<string> { "uno", "dos", "tres" }, Files.LeeArchivo(a, Encoding.UTF8));
            // The whole-content read ends every line with Environment.NewLine, the last one
            // included, so the result is not the raw file text.
            Assert.Equal("uno" + Environment.NewLine + "dos" + Environment.NewLine + "tres" + Environment.NewLine, Files.LeeArchivoContenido(a, Encoding.UTF8));
            // A file that does not exist gives an empty list, not an exception.
            Assert.Empty(Files.LeeArchivo(Path.Combine(dir, "no.txt")));
            string b = Path.Combine(dir, "sub", "b.txt");
            // The folder "sub" does not exist yet, so the move must create it.
            Assert.True(Files.MoveFile(a, b));
            Assert.False(File.Exists(a));
            // b.txt is inside "sub", so GetFiles must search subfolders too.
            Assert.Equal(new[] { b }, Files.GetFiles(dir, "*.txt"));
            // Any one of the listed extensions is enough, and case is ignored: ".TXT" accepts
            // "b.txt".
            Assert.True(Files.ExtensionPermitida(b, ".pdf", ".TXT"));
            Assert.False(Files.ExtensionPermitida(b, ".pdf"));
            Assert.True(Files.DeleteFile(b));
            Assert.False(File.Exists(b));
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, Files.GetRutaAbsoluta());
        }

        [Fact]
        public void NombreUnicoNoPisaUnFicheroExistente()
        {
            string a = Path.Combine(dir, "informe");
            File.WriteAllText(a, "x");
            // An existing file named "informe" is already in place, so the name that comes back
            // must be a different one.
            string unico = Files.GetNombreUnico(a);
            Assert.NotEqual(a, unico);
            Assert.False(File.Exists(unico));
            // The new name stays in the same folder.
            Assert.Equal(dir, Path.GetDirectoryName(unico));
        }

        [Fact]
        public void SerializaEnXmlBinarioYMessagePack()
        {
            Ficha ficha = new Ficha { Nombre = "Ana", Edad = 30, Etiquetas = new List<string> { "x", "y" } };
            string xml = Path.Combine(dir, "f.xml");
            Files.SerializeXml(ficha, xml);
            Assert.Equal("Ana", Files.DeserializeXml<Ficha>(xml).Nombre);
            string bin = Path.Combine(dir, "f.bin");
            Files.SerializeBin(ficha, bin);
            Assert.Equal(30, Files.DeserializeBin<Ficha>(bin).Edad);
            string pack = Path.Combine(dir, "f.pack");
            Files.SerializeMsgPack(ficha, pack);
            Ficha leida = Files.DeserializeMsgPack<Ficha>(pack);
            Assert.Equal("Ana", leida.Nombre);
            Assert.Equal(new List<string> { "x", "y" }, leida.Etiquetas);
            // SerializeToString and SerializeFromString round-trip the object in memory without
            // any file.
            Assert.Equal("Ana", Files.SerializeFromString<Ficha>(Files.SerializeToString(ficha)).Nombre);
        }

        [Fact]
        public void LongitudMaximaCuentaSeparadorYExtension()
        {
            // The input is 200 + 1 separator + 100 + 4 = 305 characters, and the result must be
            // exactly 255 and still end in ".pdf".
            string largo = Files.LongitudMaxima(Path.Combine(new string('d', 200), new string('n', 100) + ".pdf"));
            Assert.Equal(255, largo.Length);
            Assert.EndsWith(".pdf", largo);
        }

        [Fact]
        public void ComprimeEnZip()
        {
            // Descomprimir tells zip from gzip by a hidden suffix (ja.ju), so the archive is read
            // back with Compresion.Extract.
            string a = Path.Combine(dir, "a.txt");
            File.WriteAllText(a, "comprimido");
            string zip = Path.Combine(dir, "salida", "a.zip");
            // The folder "salida" does not exist, so Comprimir must create it for the archive.
            Files.Comprimir(a, zip);
            Compresion.Extract(zip, Path.Combine(dir, "extraido"));
            Assert.Equal("comprimido", File.ReadAllText(Path.Combine(dir, "extraido", "a.txt")));
        }
    }
}
