using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace Utilidades
{
    public class Compresion
    {
        public static void Extract(string zipPath, string extractPath)
        {
            ZipFile.ExtractToDirectory(zipPath, Files.GetRutaAbsoluta(false, extractPath));
        }
        /// <summary>
        /// Un solo archivo o un path completo
        /// </summary>
        /// <param name="startPath"></param>
        /// <param name="zipPath"></param>
        public static void Compress(string startPath, string zipPath)
        {
            startPath = Files.GetRutaAbsoluta(startPath);
            if (Files.EsArchivo(startPath))
            {
                //mete el archivo en una carpeta y luego el te lo zipea
                string dirSalida = Path.GetDirectoryName(startPath);
                dirSalida = Files.GetRutaAbsoluta(false, dirSalida, "Comprimir");
                Files.DeleteFiles(dirSalida, false);
                string fileTemp = Files.GetRutaAbsoluta(dirSalida, Path.GetFileName(startPath));
                File.Move(startPath, fileTemp);
                try
                {
                    ZipFile.CreateFromDirectory(dirSalida, zipPath);
                    Thread.Sleep(3000);
                }
                finally
                {
                    File.Move(fileTemp, startPath);
                }
            }
            else
                ZipFile.CreateFromDirectory(startPath, zipPath);
        }

        #region compress GzipStream
        /// <summary>
        /// Comprime un directorio de archivos
        /// </summary> 
        [Obsolete]
        public static void Compress(System.IO.DirectoryInfo directorySelected, string directoryPath)
        {
            foreach (FileInfo fileToCompress in directorySelected.GetFiles())
            {
                using (FileStream originalFileStream = fileToCompress.OpenRead())
                {
                    if ((File.GetAttributes(fileToCompress.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fileToCompress.Extension != CadenasGlobales.GzCompressExtension)
                    {
                        using (FileStream compressedFileStream = File.Create(directoryPath + "\\" + fileToCompress.Name + CadenasGlobales.GzCompressExtension))
                        {
                            using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                            {
                                originalFileStream.CopyTo(compressionStream);
                            }
                        }
                        FileInfo info = new FileInfo(directoryPath + "\\" + fileToCompress.Name + CadenasGlobales.GzCompressExtension);
                        Console.WriteLine(CadenasGlobales.GzCompressedPattern, fileToCompress.Name, fileToCompress.Length.ToString(), info.Length.ToString());
                    }
                }
            }
        }


        /// <summary>
        /// Decompress a file from .gz into the original.
        /// </summary>
        /// <param name="fileToDecompress"></param>
        [Obsolete]
        public static string Decompress(FileInfo fileToDecompress)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                string currentFileName = fileToDecompress.FullName;
                using (FileStream decompressedFileStream = File.Create(currentFileName.Remove(currentFileName.Length - fileToDecompress.Extension.Length)))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                        Console.WriteLine(CadenasGlobales.GzDecompressedPattern, fileToDecompress.Name);
                        return decompressedFileStream.Name;
                    }
                }
            }
        }
        /// <summary>
        /// Comprime un archivo por gzip
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="directoryPath"></param>
        [Obsolete]
        public static string CompressFile(string sFile, string directoryPath)
        {
            FileInfo fileToCompress = new FileInfo(sFile);
            using (FileStream originalFileStream = fileToCompress.OpenRead())
            {
                if ((File.GetAttributes(fileToCompress.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & fileToCompress.Extension != CadenasGlobales.GzCompressExtension)
                {
                    using (FileStream compressedFileStream = File.Create(directoryPath + "\\" + fileToCompress.Name + CadenasGlobales.GzCompressExtension))
                    {
                        using (GZipStream compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress))
                        {
                            originalFileStream.CopyTo(compressionStream);
                        }
                    }
                    FileInfo info = new FileInfo(directoryPath + "\\" + fileToCompress.Name + CadenasGlobales.GzCompressExtension);
                    Console.WriteLine(CadenasGlobales.GzCompressedPattern, fileToCompress.Name, fileToCompress.Length.ToString(), info.Length.ToString());
                    return info.FullName;
                }
            }
            return null;
        }

        #endregion

        #region CompressDirectory
        /// <summary>
        /// Write a header for a particular file in the ZipStream. The header consists of:
        /// 1) Length of Filename (int)
        /// 2) Filename (* chars)
        /// 3) Length of file (int)
        /// 4) The file data (* bytes)
        /// </summary>
        [Obsolete]
        private static void WriteFileToStream(string sInDir, string sRelativePath, GZipStream zipStream)
        {
            //Write the length of the filename
            char[] chars = sRelativePath.ToCharArray();
            zipStream.Write(BitConverter.GetBytes(chars.Length), 0, 4);

            //write the filename itself
            foreach (char c in chars)
                zipStream.Write(BitConverter.GetBytes(c), 0, 2);

            //Write the length of the file
            byte[] bytes = File.ReadAllBytes(Path.Combine(sInDir, sRelativePath));
            zipStream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);

            //Write the actual file contents
            zipStream.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Reads in a header from the specified stream, and write out the appropriate file
        /// </summary>
        /// <param name="sDir"></param>
        /// <param name="zipStream"></param>
        /// <returns>False if there are no more files to read in the stream</returns>
        [Obsolete]
        private static bool ReadFileFromStream(string sDir, GZipStream zipStream, ProgressDelegate progress)
        {
            //UnZipper an individual file here
            //first, read in 4 bytes to read the length of the filename
            //if there are no bytes to read, then we're at the end of the stream, return false
            byte[] sizeBuffer = new byte[4];
            int bytesRead = LeeCompleto(zipStream, sizeBuffer);
            if (bytesRead < 4)
                return false;
            int iNameLen = BitConverter.ToInt32(sizeBuffer, 0);

            //read in the bytes containing the filename
            sizeBuffer = new byte[2];
            StringBuilder sb = new StringBuilder();
            for (int x = 0; x < iNameLen; x++)
            {
                LeeCompleto(zipStream, sizeBuffer);
                char c = BitConverter.ToChar(sizeBuffer, 0);
                sb.Append(c);
            }
            //turn the bytes into a string
            string sRelativePath = sb.ToString();
            if (progress != null)
                progress(sRelativePath);

            //Read in the 4 bytes containing the length of the file
            sizeBuffer = new byte[4];
            LeeCompleto(zipStream, sizeBuffer);
            int bytesToRead = BitConverter.ToInt32(sizeBuffer, 0);

            //Read in the bytes containing the file
            byte[] fileBuffer = new byte[bytesToRead];
            LeeCompleto(zipStream, fileBuffer);

            //Assemble the file - combine the base directory with the stored relative path
            string sFilePath = Path.Combine(sDir, sRelativePath);

            //The stored path must resolve to a location inside the base directory
            if (!EstaDentroDe(sDir, sFilePath))
                return true;

            //Some error checking/house keeping - make sure that the destination file's
            //path actually exists, so that we can write to it
            string sFileDir = Path.GetDirectoryName(sFilePath);
            if (!Directory.Exists(sFileDir))
                Directory.CreateDirectory(sFileDir);
            try
            {
                //write the uncompressed file contents
                using (FileStream outFile = new FileStream(sFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    outFile.Write(fileBuffer, 0, bytesToRead);
            }
            catch (Exception error) { Log.Error(error); }
            return true;
        }
        /// <summary>
        /// Read puede devolver menos bytes de los pedidos: se repite hasta llenar el buffer o acabar el stream
        /// </summary>
        private static int LeeCompleto(GZipStream zipStream, byte[] buffer)
        {
            int leidos = 0, n;
            while (leidos < buffer.Length && (n = zipStream.Read(buffer, leidos, buffer.Length - leidos)) > 0)
                leidos += n;
            return leidos;
        }
        private static bool EstaDentroDe(string sDir, string sFilePath)
        {
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sDir) ? "." : sDir);
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sBase += Path.DirectorySeparatorChar;
            return Path.GetFullPath(sFilePath).StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Takes all files from directory and compress a single file
        /// </summary>
        /// <param name="sInDir"></param>
        /// <param name="sOutFile"></param>
        [Obsolete]
        public static void CompressDirectory(string sInDir, string sOutFile, ProgressDelegate progress)
        {
            CompressDirectory(sInDir, sOutFile, null, null, progress);
        }
        /// <summary>
        /// Takes all files from directory and compress a single file
        /// </summary>
        /// <param name="sInDir"></param>
        /// <param name="sOutFile"></param>
        [Obsolete]
        public static void CompressDirectory(string sInDir, string sOutFile,
            string[] dirExcluir, string[] dirIncluir, ProgressDelegate progress)
        {
            string[] sFiles = Files.GetFilesWithPermissions(sInDir, "*.*");
            int iDirLen = sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar ? sInDir.Length : sInDir.Length + 1;

            using (FileStream outFile = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (GZipStream zipStream = new GZipStream(outFile, CompressionMode.Compress))
            {
                foreach (string sFilePath in sFiles)
                {
                    string sRelativePath = sFilePath.Substring(iDirLen);
                    if (dirExcluir == null || !Array.Exists(dirExcluir, delegate (string s) { return sFilePath.Contains(s); }))
                    {
                        if (dirIncluir == null || Array.Exists(dirIncluir, s => sFilePath.Contains(s))
                          || Path.GetDirectoryName(sFilePath).Length <= sInDir.Length)
                        {
                            if (progress != null)
                                progress(sRelativePath);
                            WriteFileToStream(sInDir, sRelativePath, zipStream);
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Takes a file generate by CompressDirectory to explode all files to another dir
        /// </summary>
        /// <param name="sCompressedFile"></param>
        /// <param name="sDir"></param>
        /// <param name="progress"></param>
        [Obsolete]
        public static void DecompressToDirectory(string sCompressedFile, string sDir, ProgressDelegate progress = null)
        {
            using (FileStream inFile = new FileStream(sCompressedFile, FileMode.Open, FileAccess.Read, FileShare.None))
            using (GZipStream zipStream = new GZipStream(inFile, CompressionMode.Decompress, true))
            {
                while (ReadFileFromStream(sDir, zipStream, progress)) ;
            }
        }

        public delegate void ProgressDelegate(string sMessage);

        #endregion CompressDirectory
    }
}
