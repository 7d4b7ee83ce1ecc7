/*
 * Round-trips small files through Compresion's zip and gzip helpers, each test in a temporary
 * folder named by a GUID. One test zips a folder and extracts it, one gzips files one by one into
 * another folder, and one packs a folder tree into a single gzip file and restores it. Each test
 * checks the content or name of one file at the end and then deletes its folder.
 */
using System;
using System.IO;
using Utilidades;
using Xunit;

namespace Tests
{
    public class CompresionTests
    {
        [Fact]
        public void ZipDeCarpetaYExtraccion()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zip_" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "origen"));
            File.WriteAllText(Path.Combine(dir, "origen", "a.txt"), "contenido");
            string zip = Path.Combine(dir, "a.zip");
            // The source folder is passed with a trailing separator. Extract creates destino,
            // which the test never makes itself.
            Compresion.Compress(Path.Combine(dir, "origen") + Path.DirectorySeparatorChar, zip);
            Compresion.Extract(zip, Path.Combine(dir, "destino"));
            Assert.Equal("contenido", File.ReadAllText(Path.Combine(dir, "destino", "a.txt")));
            Directory.Delete(dir, true);
        }

#pragma warning disable CS0612
        /// <summary>
        /// CS0612 is the warning for using members marked Obsolete without a message. It is turned
        /// off around the two gzip tests only.
        /// </summary>
        [Fact]
        public void GzipDeArchivosAOtraCarpeta()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gz_" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "origen"));
            Directory.CreateDirectory(Path.Combine(dir, "salida"));
            File.WriteAllText(Path.Combine(dir, "origen", "b.txt"), "fin");
            // Each file becomes its name plus .gz in the output folder, which the test creates
            // beforehand.
            Compresion.Compress(new DirectoryInfo(Path.Combine(dir, "origen")), Path.Combine(dir, "salida"));
            Assert.True(File.Exists(Path.Combine(dir, "salida", "b.txt.gz")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GzipDeCarpetaYRestauracion()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gz_" + Guid.NewGuid());
            Directory.CreateDirectory(Path.Combine(dir, "origen", "sub"));
            File.WriteAllText(Path.Combine(dir, "origen", "sub", "b.txt"), "gzip");
            string gz = Path.Combine(dir, "todo.gz");
            // The subfolder sub is recreated on restore, so the single archive keeps the relative
            // paths of the files.
            Compresion.CompressDirectory(Path.Combine(dir, "origen"), gz, null);
            Compresion.DecompressToDirectory(gz, Path.Combine(dir, "destino"));
            Assert.Equal("gzip", File.ReadAllText(Path.Combine(dir, "destino", "sub", "b.txt")));
            Directory.Delete(dir, true);
        }
#pragma warning restore CS0612
    }
}
