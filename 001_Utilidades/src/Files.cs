/*
 * Static helpers that sit between the application and the Windows file system. They turn relative
 * paths into absolute ones under the program folder, pick collision-free names for temporary and
 * backup files, read and write text, and round-trip objects through XML, DataContract,
 * BinaryFormatter, Deflate and MessagePack files. Most operations resolve paths through
 * GetRutaAbsoluta and create missing folders through CreateDirectory, then poll the file system
 * until a create, delete or move becomes visible. Two dictionaries remember, per folder, when old
 * files were last purged, so each purge runs at most once a day. sufijoLocker serializes name
 * choice, temporary writes and the MessagePack serializer cache, and the remaining helpers unpack
 * zip and gzip, write zip archives and hash files or streams.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.GZip;
using System.Runtime.Serialization.Formatters.Binary;
using MsgPack.Serialization;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace Utilidades
{
    /// <summary>
    /// All members are static, so the flags and dictionaries below are shared by every caller and
    /// every thread in the process.
    /// </summary>
    public class Files
    {
        /// <summary>
        /// Chooses what Descomprimir does when a target already exists. SI deletes it first. NO
        /// leaves it alone: gzip returns an empty list and zip skips the entry. CAMBIAR_NOMBRE
        /// writes beside it under a numbered name.
        /// </summary>
        public enum ModoSobrescribir { SI = 0, NO = 1, CAMBIAR_NOMBRE = 2 }

        /// <summary>
        /// Per source directory, the day Backup last considered purging its backup subfolder. The
        /// value only moves forward, which limits the purge to once per day per folder within this
        /// process.
        /// </summary>
        private static Dictionary<string, DateTime> controlBackupDias = new Dictionary<string, DateTime>();
        /// <summary>
        /// Per absolute directory, the time LimpiarDirectorioTemporal last swept it. It is read and
        /// written only under a lock on this dictionary itself, and the stored time's Date is
        /// compared with today.
        /// </summary>
        private static Dictionary<string, DateTime> controlLimpiarDirectorioTemporal = new Dictionary<string, DateTime>();
        /// <summary>
        /// Lock shared by GetNombreUnico, GuardarArchivoTemporal and GetMsgPackSeria. Monitor locks
        /// are reentrant, so GuardarArchivoTemporal can hold it while GetNombreUnico takes it again
        /// on the same thread.
        /// </summary>
        private static readonly object sufijoLocker = new object();

        /// <summary>
        /// When true, each binary, Deflate and MessagePack read or write logs its elapsed time and
        /// the resulting file size in KB.
        /// </summary>
        public static bool medirTiempos = true;
        /// <summary>
        /// When true, choosing a name in a directory first runs the once-a-day sweep of old files
        /// there. When false the directory is only created if it is missing.
        /// </summary>
        public static bool limpiarDirectorio = true;

        /// <summary>
        /// Folder that GetNombreTemporal places its files in. It passes through GetRutaAbsoluta
        /// before use, so a relative value lands under the program base directory.
        /// </summary>
        public static string dirTemp = ja.ju.dS();
        public static int numOutOfMemoryException = 0;

        /// <summary>
        /// Devuelve la versión de un fichero/DLL
        /// </summary>
        public static string GetVersion(string urlFile)
        {
            // Starts as ja.ju.F(), which is what the caller gets back when the file does not
            // exist.
            string version = ja.ju.F();
            urlFile = GetRutaAbsoluta(urlFile);
            if (File.Exists(urlFile))
            {
                // FileVersion comes from the file's version resource and is null when there is
                // none; a null then passes through and is returned as is.
                version = FileVersionInfo.GetVersionInfo(urlFile).FileVersion;
                if (version != null)
                {
                    // Lowercases the text and applies four fixed substring replacements in this
                    // order. Reordering them can change the result when replaced and replacing
                    // texts overlap.
                    version = version.ToLower().Replace(ja.ju.Du(), ja.ju.F()).Replace(ja.ju.am(), ja.ju.aN()).Replace(ja.ju.BX(), ja.ju.F()).Replace(ja.ju.DV(), ja.ju.F());
                }
            }
            return version;
        }

        /// <summary>
        /// Mueve el fichero a una subcarpeta generando un nombre exclusivo y borra el original
        /// En la subcarpeta "backup" se borran una vez al día los ficheros con más de 3 meses
        /// </summary>
        public static void Backup(string file, string subCarpeta = "backup")
        {
            // Empty input or a missing file is a silent no-op: nothing is moved and no folder is
            // created.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return;
            }

            string path = Path.GetDirectoryName(file);
            string fileName = Path.GetFileNameWithoutExtension(file);
            string extFile = Path.GetExtension(file);
            // The target folder is the file's own directory and subCarpeta, joined by plain
            // concatenation around ja.ju.DD() rather than by Path.Combine.
            string pathBackup = path + ja.ju.DD() + subCarpeta + ja.ju.DD();

            // Created before both the purge and the name search, since both list or probe this
            // folder.
            CreateDirectory(pathBackup);

            // Borramos los datos más de 3 meses atrás
            if (subCarpeta == ja.ju.Dv())
            {
                // The first call for a directory only records today, so the purge below runs on a
                // later-day call. For example, a process started Monday purges on its first Backup
                // on Tuesday.
                if (!controlBackupDias.ContainsKey(path))
                {
                    controlBackupDias.Add(path, DateTime.Today);
                }
                if (controlBackupDias[path] < DateTime.Today)
                {
                    // The date is updated before the purge, so a purge that fails part-way still
                    // counts the day as done.
                    controlBackupDias[path] = DateTime.Today;

                    // The cutoff is three calendar months before today. On 31 May the limit is 28
                    // or 29 February, because AddMonths clamps to the last day of the month.
                    DateTime dt3MesesAtras = DateTime.Today.AddMonths(-3);
                    // Only the top level of the backup folder is scanned, using pattern
                    // ja.ju.bs().
                    foreach (string fichero in Directory.GetFiles(pathBackup, ja.ju.bs(), SearchOption.TopDirectoryOnly))
                    {
                        if (File.GetLastWriteTime(fichero) < dt3MesesAtras)
                        {
                            try
                            {
                                // Each delete is isolated, so one locked file is logged and the
                                // rest of the purge continues.
                                File.Delete(fichero);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex);
                            }
                        }
                    }
                }
            }

            try
            {
                string dest = null;
                int i = 0;
                // Each candidate name is formatted from the folder, the base name, the source's
                // last-write time, an optional counter and the extension. i = 0 omits the counter,
                // so after a clash the counter tries 1, then 2, and so on until no file has that
                // name.
                while (File.Exists(dest = String.Format(
                    ja.ju.DW(),
                    pathBackup,
                    fileName,
                    File.GetLastWriteTime(file).ToString(ja.ju.bH()),
                    i == 0 ? string.Empty : ja.ju.Dw() + i.ToString() + ja.ju.BZ(),
                    extFile)))
                {
                    i++;
                }
                // MoveFile reports failure by logging and returning false rather than by throwing.
                MoveFile(file, dest);
            }
            catch (Exception ex)
            {
                // Errors while formatting or probing names are logged and swallowed; the caller
                // gets no signal.
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Lee un fichero y devuelve sus líneas
        /// </summary>
        public static List<string> LeeArchivo(string fileName)
        {
            // Encoding.Default on .NET Framework is the system ANSI code page. StreamReader still
            // detects a byte-order mark and follows it, so only BOM-less files are read as ANSI.
            return LeeArchivo(fileName, Encoding.Default);
        }

        public static List<string> LeeArchivo(string fileName, Encoding encoding)
        {
            // A missing file yields an empty list, never null, so callers cannot tell a missing
            // file from an empty one.
            List<string> texto = new List<string>();
            if (File.Exists(fileName))
            {
                using (StreamReader stream = new StreamReader(fileName, encoding))
                {
                    string line = null;
                    // ReadLine strips \r\n, \n or \r terminators, and a final line without a
                    // terminator is still returned.
                    while ((line = stream.ReadLine()) != null)
                    {
                        texto.Add(line);
                    }
                }
            }
            return texto;
        }

        public static string LeeArchivoContenido(string fileName)
        {
            return LeeArchivoContenido(fileName, Encoding.Default);
        }

        public static string LeeArchivoContenido(string fileName, Encoding encode)
        {
            // A name that Test.IsEmpty rejects returns null, while a missing file returns an empty
            // string, so the two cases stay distinguishable.
            if (Test.IsEmpty(fileName))
            {
                return null;
            }
            // Relative names are resolved against the program base directory before the existence
            // check.
            fileName = GetRutaAbsoluta(fileName);
            StringBuilder texto = new StringBuilder();
            if (File.Exists(fileName))
            {
                StreamReader stream = new StreamReader(fileName, encode);
                string line = ja.ju.F();
                while (line != null)
                {
                    line = stream.ReadLine();
                    if (line != null)
                    {
                        // AppendLine adds Environment.NewLine after every line, so line endings
                        // are normalized and a non-empty result always ends with a newline. On
                        // Windows "a\nb" becomes "a\r\nb\r\n".
                        texto.AppendLine(line);
                    }
                }
                stream.Close();
                stream.Dispose();
            }
            return texto.ToString();
        }

        /// <summary>
        /// Comprueba si el directorio temporal se ha limpiado hoy y si no es así lo limpia
        /// </summary>
        public static bool LimpiarDirectorioTemporal(string dir, int dias)
        {
            // Files anywhere below dir whose last write is older than dias days are deleted, at
            // most once per calendar day per directory. The method returns true only when at least
            // one file was removed.
            dir = GetRutaAbsoluta(dir);
            // GetRutaAbsoluta() with no arguments is the program base directory. Both sides are
            // resolved the same way, so this comparison catches it in any spelling that resolves
            // equally.
            if (dir == GetRutaAbsoluta())
            {
                // Evitamos que nos limpie la raiz del programa por accidente
                return false;
            }
            bool ok = false;
            // The lock covers the whole sweep, so concurrent callers wait rather than sweep the
            // same folder twice in one day.
            lock (controlLimpiarDirectorioTemporal)
            {
                try
                {
                    DateTime dt = DateTime.MinValue;
                    // On a miss, TryGetValue leaves dt as default(DateTime), which is
                    // DateTime.MinValue. Its date is before today, so the sweep runs.
                    controlLimpiarDirectorioTemporal.TryGetValue(dir, out dt);
                    if (dt.Date < DateTime.Today)
                    {
                        // On 31 January with dias = 30 the limit is 1 January 00:00. With dias = 0
                        // anything written before midnight today is removed.
                        DateTime diaLimite = DateTime.Today.AddDays(-1 * dias);
                        // Creating the folder first keeps EnumerateFiles from throwing for a
                        // directory that does not exist yet.
                        CreateDirectory(dir);
                        // Walks every subdirectory lazily with pattern ja.ju.De(). Only files are
                        // removed; folders stay.
                        foreach (string fichero in Directory.EnumerateFiles(GetRutaAbsoluta(dir), ja.ju.De(), SearchOption.AllDirectories))
                        {
                            if (File.GetLastWriteTime(fichero) < diaLimite)
                            {
                                try
                                {
                                    // DeleteFile throws when the file is still present after its
                                    // 10-second wait. The catch logs it and the loop moves on to
                                    // the next file.
                                    DeleteFile(fichero);
                                    ok = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex);
                                }
                            }
                        }

                        // MinValue marks a directory seen for the first time, which needs Add;
                        // otherwise the existing entry is overwritten.
                        if (dt == DateTime.MinValue)
                        {
                            controlLimpiarDirectorioTemporal.Add(dir, DateTime.Now);
                        }
                        else
                        {
                            controlLimpiarDirectorioTemporal[dir] = DateTime.Now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // If listing fails, the sweep ends early and no date is recorded, so the next
                    // call tries again.
                    Log.Error(ex);
                }
            }
            return ok;
        }

        /// <summary>
        /// Se le añade la fecha y, si hace falta, un número aleatorio
        /// </summary>
        public static string GetNombreUnicoFecha(string fileName, bool quitarNumerosFinal = true)
        {
            // Quitamos los números que puedan tener el final ant s.
            if (quitarNumerosFinal)
            {
                // Two patterns are tried in turn to find a trailing number such as this method's
                // own random suffix. The first match wins and is removed together with its
                // preceding ja.ju.Di() text, so repeated calls do not stack suffixes.
                string resultado = ExpresionRegular.GetResultadoUnico(ja.ju.DX(), fileName) ??
                                   ExpresionRegular.GetResultadoUnico(ja.ju.Dx(), fileName);
                if (resultado != null)
                {
                    fileName = fileName.Replace(ja.ju.Di() + resultado + ja.ju.aN(), ja.ju.aN());
                }
            }
            string fileName2 = null;
            do
            {
                // The insertion point is the last ja.ju.aN() occurrence, or the end of the name
                // when there is none.
                int idxExt = fileName.LastIndexOf(ja.ju.aN());
                if (idxExt == -1)
                {
                    idxExt = fileName.Length;
                }
                // Each attempt rebuilds from fileName, not fileName2, so suffixes never
                // accumulate. The first try adds only the timestamp; later tries add the timestamp
                // plus a Rand.Next(10000, 99999) value, and DateTime.Now is read again each time.
                fileName2 = fileName.Insert(idxExt, ja.ju.Di() + DateTime.Now.ToString(ja.ju.DY()) + (fileName2 == null ? string.Empty : ja.ju.Di() + Rand.Next(10000, 99999).ToString()));
            } while (File.Exists(fileName2));

            string path = Path.GetDirectoryName(fileName);
            // The directory part is cut off by its length and the rest is cleaned of invalid
            // characters, then rejoined and capped by LongitudMaxima. With a bare file name, path
            // is empty and Substring starts at 0.
            return Files.LongitudMaxima(Path.Combine(path, Files.LimpiaNombreFichero(fileName2.Substring(path.Length == 0 ? 0 : path.Length + 1))));
        }

        public static string LongitudMaxima(string file)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(file))
            {
                return file;
            }
            // Only the full path length is checked against 255. The base name is shortened through
            // Conv.Remove to what the folder, its separator and the extension leave of 255, e.g. 50
            // for a 200-character folder and ".pdf", and then the extension is added back.
            if (file.Length > 255)
            {
                string path = Path.GetDirectoryName(file);
                file = Path.Combine(path, Files.LimpiaNombreFichero(Conv.Remove(Path.GetFileNameWithoutExtension(file), 255 - path.Length - 1 - Path.GetExtension(file).Length)) + Path.GetExtension(file));
            }
            return file;
        }

        /// <summary>
        /// Se le añade un número aleatorio (FileName + 11110.dat)
        /// </summary>
        public static string GetNombreUnico(string fileName, bool tieneAleatorio = false)
        {
            fileName = GetRutaAbsoluta(fileName);
            // Without tieneAleatorio, a name not yet used is returned as is. Only a clash, or a
            // request to replace an existing random suffix, leads to the numbered search.
            if (!tieneAleatorio && !File.Exists(fileName))
            {
                return fileName;
            }
            if (tieneAleatorio)
            {
                // With tieneAleatorio, a number matched by the ja.ju.Dy() pattern is removed along
                // with its ja.ju.Di() prefix before a fresh one is added, so the name does not
                // grow on each call.
                string resultado = ExpresionRegular.GetResultadoUnico(ja.ju.Dy(), fileName);
                if (resultado != null)
                {
                    fileName = fileName.Replace(ja.ju.Di() + resultado + ja.ju.aN(), ja.ju.aN());
                }
            }
            string fileName2 = null;
            do
            {
                // Each attempt inserts ja.ju.Di() and a new Rand.Next(10000, 99999) value before
                // the last ja.ju.aN() of the unchanged fileName, or at its end when there is none,
                // and retries while that file exists.
                int idxExt = fileName.LastIndexOf(ja.ju.aN());
                fileName2 = fileName.Insert(idxExt == -1 ? fileName.Length : idxExt, ja.ju.Di() + Rand.Next(10000, 99999).ToString());
            } while (File.Exists(fileName2));
            // Only the file-name part is cleaned; the directory comes from fileName.
            return Files.LongitudMaxima(Path.Combine(Path.GetDirectoryName(fileName), Files.LimpiaNombreFichero(Path.GetFileName(fileName2))));
        }

        /// <summary>
        /// Null or empty fileName returns null. With unico the name goes through the collision-free
        /// search in dirTemp. Without it the same fileName always maps to the same path in dirTemp,
        /// whether or not a file is already there.
        /// </summary>
        public static string GetNombreTemporal(
            string fileName,
            bool añadirFecha = false,
            bool unico = true,
            int dias = 30)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            if (unico)
            {
                // Con directorio único para acelerar el borrado al no tener que mirar todos los ficheros de la carpeta
                return GetNombreUnico(dirTemp, fileName, añadirFecha, dias);
            }
            else
            {
                // Busqueda lenta porque hay que mirar todos los ficheros de la carpeta temporal
                string dir = GetRutaAbsoluta(dirTemp);
                // Either sweeps files older than dias days or only ensures the folder exists; in
                // the latter case creation can be vetoed by Cache.UsoPermanente.
                if (limpiarDirectorio)
                {
                    LimpiarDirectorioTemporal(dir, dias);
                }
                else
                {
                    CreateDirectory(dir, true);
                }
                return Path.Combine(dir, fileName);
            }
        }

        /// <summary>
        /// Returns a full path in dir whose file does not exist yet, or null for an empty fileName
        /// or after ten failed attempts. The search runs under sufijoLocker, but the name is only
        /// taken once a file is written there, which GuardarArchivoTemporal does while still
        /// holding the lock.
        /// </summary>
        public static string GetNombreUnico(
            string dir,
            string fileName,
            bool añadirFecha = false,
            int dias = 30)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            lock (sufijoLocker)
            {
                dir = GetRutaAbsoluta(dir);
                if (limpiarDirectorio)
                {
                    LimpiarDirectorioTemporal(dir, dias);
                }
                else
                {
                    CreateDirectory(dir, true);
                }
                // Any directory part in fileName is dropped, so only dir decides the folder.
                if (fileName.Contains(Path.DirectorySeparatorChar))
                {
                    fileName = Path.GetFileName(fileName);
                }
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        // From the second attempt on, fileName is already absolute, and
                        // Path.Combine returns it unchanged instead of nesting dir twice.
                        fileName = Path.Combine(dir, fileName);
                        // Both helpers search for a free name, but their final cleaning and
                        // shortening, or a file created by another process meanwhile, can still
                        // produce an existing path, which the check below catches.
                        fileName = añadirFecha ? GetNombreUnicoFecha(fileName) : GetNombreUnico(fileName);
                        if (!File.Exists(fileName))
                        {
                            return fileName;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        // After an exception, waits Rand.Next(0, 500) milliseconds before the next
                        // of up to ten tries.
                        Thread.Sleep(Rand.Next(0, 500));
                    }
                }
            }
            return null;
        }

        public static string GuardarArchivoTemporal(
            string dir,
            string fileName,
            string contenido,
            bool añadirFecha = true,
            int dias = 30)
        {
            // Holding sufijoLocker across both the name choice and the write keeps another thread
            // in this method from choosing the same name before the file exists.
            lock (sufijoLocker)
            {
                string url = GetNombreUnico(dir, fileName, añadirFecha, dias);
                if (url == null)
                {
                    return null;
                }
                try
                {
                    // Writes with Encoding.Default and without appending. GuardarArchivo either
                    // returns true or throws, so the catch is the only failure path.
                    if (GuardarArchivo(url, contenido, false, Encoding.Default))
                    {
                        return url;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    Thread.Sleep(Rand.Next(0, 500));
                }
            }
            // null means either no free name was found or the write failed.
            return null;
        }

        public static bool GuardarArchivo(string fileName, string contenido)
        {
            return GuardarArchivo(fileName, contenido, false, Encoding.Default);
        }

        public static bool GuardarArchivo(string fileName, string contenido, bool añadir)
        {
            return GuardarArchivo(fileName, contenido, añadir, Encoding.Default);
        }

        /// <summary>
        /// Creates or truncates the file, or appends when añadir is true. Exceptions propagate to
        /// the caller, and the finally closes the writer so the file handle is released either way.
        /// </summary>
        public static bool GuardarArchivo(string fileName, string contenido, bool añadir, Encoding encoding)
        {
            StreamWriter stream = null;
            try
            {
                // Logged before the open, so the path appears in the debug log even when opening
                // fails.
                Log.Debug(ja.ju.DZ() + fileName);
                stream = new StreamWriter(fileName, añadir, encoding);
                stream.Write(contenido);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return true;
        }

        public static void EjecutaArchivo(string ejecutable)
        {
            // shellExecute false leaves UseShellExecute at the .NET Framework default of true, so
            // documents and folders open in their associated program. There are no arguments and
            // no wait.
            EjecutaPrograma(ejecutable, null, 0, false, false, false);
        }

        public static int EjecutaPrograma(string ejecutable, string argumentos, int segEsperaCierre, bool ejecutarEnCmd, bool oculto)
        {
            // The public overload always passes shellExecute true, which turns UseShellExecute
            // off. The target must then be an executable, and CreateNoWindow can take effect.
            return EjecutaPrograma(ejecutable, argumentos, segEsperaCierre, ejecutarEnCmd, oculto, true);
        }

        private static int EjecutaPrograma(string ejecutable, string argumentos, int segEsperaCierre, bool ejecutarEnCmd, bool oculto, bool shellExecute)
        {
            ejecutable = GetRutaAbsoluta(ejecutable);
            // int.MinValue is returned when ejecutable is null, when the process was not waited
            // for, when it was killed after timing out, or when an exception occurred. 0 means the
            // file or folder was not found.
            int devuelto = int.MinValue;
            try
            {
                if (ejecutable != null)
                {
                    // A path with an extension must be an existing file; one without an extension
                    // must be an existing directory.
                    if (Path.HasExtension(ejecutable))
                    {
                        if (!File.Exists(ejecutable))
                        {
                            return 0;
                        }
                    }
                    else if (!Directory.Exists(ejecutable))
                    {
                        return 0;
                    }

                    // Arguments that contain the ja.ju.BX() text but not ja.ju.bm() are wrapped in
                    // ja.ju.bm() on both sides before use.
                    if (argumentos != null && argumentos != ja.ju.F() && argumentos.Contains(ja.ju.BX()) && !argumentos.Contains(ja.ju.bm()))
                    {
                        argumentos = ja.ju.bm() + argumentos + ja.ju.bm();
                    }

                    Process p = new Process();
                    if (ejecutarEnCmd)
                    {
                        if (ejecutable.Contains(ja.ju.BX()) && !ejecutable.Contains(ja.ju.bm()))
                        {
                            ejecutable = ja.ju.bm() + ejecutable + ja.ju.bm();
                        }
                        // In cmd mode the started process is ja.ju.Dz(), and its command line
                        // concatenates ja.ju.dA(), the possibly wrapped executable, ja.ju.BX() and
                        // the arguments. A null argumentos adds nothing.
                        p.StartInfo = new ProcessStartInfo(ja.ju.Dz(), ja.ju.dA()
                                                      + ejecutable + ja.ju.BX() + argumentos);
                    }
                    else
                    {
                        p.StartInfo = new ProcessStartInfo(ejecutable, argumentos);
                    }

                    // shellExecute true sets UseShellExecute to false; false keeps the framework
                    // default.
                    if (shellExecute)
                    {
                        p.StartInfo.UseShellExecute = false;
                    }
                    if (oculto)
                    {
                        p.StartInfo.CreateNoWindow = true;
                    }
                    p.Start();
                    if (segEsperaCierre > 0)
                    {
                        // With segEsperaCierre = 30 the wait is 30 000 ms. A process still running
                        // after that is killed, and its exit code is not read.
                        p.WaitForExit(segEsperaCierre * 1000);
                        if (p.HasExited)
                        {
                            devuelto = p.ExitCode;
                        }
                        else
                        {
                            p.Kill();
                        }
                        p.Close();
                    }
                    // Without a wait, the Process object is disposed right after Start, and the
                    // started program keeps running on its own.
                    p.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return devuelto;
        }

        /// <summary>
        /// P/Invoke into user32 to send a window message with a timeout, so an unresponsive
        /// receiver cannot block the caller indefinitely.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg, UIntPtr wParam, IntPtr lParam, SendMessageTimeoutFlags fuFlags, uint uTimeout, out UIntPtr lpdwResult);

        /// <summary>
        /// Win32 flag values for SendMessageTimeout; only SMTO_ABORTIFHUNG is used here.
        /// </summary>
        [Flags]
        private enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        /// <summary>
        /// P/Invoke that returns a top-level window handle, or zero when no window matches.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Sends the given message to the given window by name
        /// </summary>
        /// <returns>result of SendMessageTimeout, or -1 if the window is not found</returns>
        public static int EnviaComandoVentana(string nombreClase, string nombreVentana, uint mensaje)
        {
            // FindWindow matches by window class and title; per the Win32 API either may be null
            // to match any value.
            IntPtr hWnd = FindWindow(nombreClase, nombreVentana);

            if (hWnd.ToInt32() != 0)
            {
                UIntPtr response = UIntPtr.Zero;

                // SMTO_ABORTIFHUNG returns at once if the receiving thread is hung; otherwise the
                // wait is bounded to 5000 ms. The return value is nonzero on success and 0 on
                // failure or timeout, and the message's own result in response is discarded.
                return SendMessageTimeout(hWnd, mensaje, UIntPtr.Zero, IntPtr.Zero, SendMessageTimeoutFlags.SMTO_ABORTIFHUNG, 5000, out response).ToInt32();
            }
            return -1;
        }

        public static bool EsArchivo(string valor)
        {
            if (valor != null)
            {

                // Purely textual: the result is true when the last path segment contains
                // ja.ju.aN(), whether or not the file exists. A path ending in a separator has an
                // empty name and yields false.
                string nombre = Path.GetFileName(valor);

                // Que sean mínimo "x.aaa"
                if (string.IsNullOrEmpty(nombre) || !nombre.Contains(ja.ju.aN()))
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Devuelve una ruta absoluta con la ruta inicial dada y crea el directorio si no existe
        /// </summary>
        public static string GetRutaAbsoluta(bool usoPermanente, params string[] dirs)
        {
            // Resolves first, then creates the folder. With usoPermanente, CreateDirectory asks
            // Cache.UsoPermanente first and skips creation when that returns false.
            string path = GetRutaAbsoluta(dirs);
            CreateDirectory(path, usoPermanente);
            return path;
        }

        /// <summary>
        /// Devuelve una ruta absoluta con la ruta inicial dada
        /// </summary>
        public static string GetRutaAbsoluta(params string[] dirs)
        {
            // No arguments give the program base directory, AppDomain.CurrentDomain.BaseDirectory.
            if (dirs == null || dirs.Length == 0)
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
            // A first element starting with ja.ju.p() is returned untouched, and any further
            // elements are ignored.
            if (dirs[0]?.StartsWith(ja.ju.p()) ?? false)
            {
                return dirs[0];
            }

            // An empty first element stands for the base directory. The method writes back into
            // dirs[0], so an array passed directly as params has its first element changed.
            if (Test.IsEmpty(dirs[0]))
            {
                dirs[0] = AppDomain.CurrentDomain.BaseDirectory;
            }

            // Relative paths are joined to the base directory after dropping one leading
            // ja.ju.DD().
            if (!Path.IsPathRooted(dirs[0]))
            {
                if (dirs[0].StartsWith(ja.ju.DD()))
                {
                    dirs[0] = dirs[0].Substring(1);
                }
                dirs[0] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dirs[0]);
            }

            // Folder paths get a trailing DirectorySeparatorChar unless they already end with
            // ja.ju.DD() or IsFile accepts them as files.
            if (!dirs[0].EndsWith(ja.ju.DD()) && !IsFile(dirs[0]))
            {
                dirs[0] += Path.DirectorySeparatorChar;
            }

            // Remaining elements are joined with Path.Combine, where a rooted later element
            // replaces everything before it.
            if (dirs.Length > 1)
            {
                dirs[0] = Path.Combine(dirs);
            }
            return dirs[0];
        }

        public static bool IsFile(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // Decided only by matching the ja.ju.da() pattern against the text; the file system is
            // not consulted.
            return ExpresionRegular.ValidaCadena(ja.ju.da(), path);
        }

        /// <summary>
        /// Serializa un objeto en un string.
        /// </summary>
        public static string SerializeToString(object obj)
        {
            // The serializer is built for the runtime type, so derived instances serialize with
            // their own members. obj must not be null, since GetType is called on it.
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Deserializa un objeto que contiene un string y devuelve el objeto.
        /// </summary>
        public static T SerializeFromString<T>(string xml)
        {
            System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xml))
            {
                // Deserialize throws InvalidOperationException when the XML does not match T.
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Serializa un objeto en un string.
        /// </summary>
        public static string Serialize(object obj)
        {

            // The reader is attached to the same MemoryStream before anything is written.
            // Rewinding Position to 0 after WriteObject is what lets ReadToEnd see the XML;
            // without it the result would be an empty string.
            using (System.IO.MemoryStream memStm = new System.IO.MemoryStream())
            using (System.IO.StreamReader streamReader = new System.IO.StreamReader(memStm))
            {
                // DataContractSerializer writes UTF-8, which the reader's default encoding reads
                // back.
                var serializer = new System.Runtime.Serialization.DataContractSerializer(obj.GetType());
                serializer.WriteObject(memStm, obj);

                memStm.Position = 0;
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Deserializa un objeto que contiene un string y devuelve el objeto.
        /// </summary>
        public static object Deserialize(string xml, Type toType)
        {
            using (Stream stream = new MemoryStream())
            {
                // The text is encoded as UTF-8 into a fresh stream and rewound, mirroring
                // Serialize. toType must match the root contract that was written.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(xml);
                stream.Write(data, 0, data.Length);
                stream.Position = 0;
                System.Runtime.Serialization.DataContractSerializer deserializer = new System.Runtime.Serialization.DataContractSerializer(toType);
                return deserializer.ReadObject(stream);
            }
        }

        /// <summary>
        /// Serializa un objeto en disco
        /// </summary>
        public static void SerializeBin<T>(T obj, string ruta)
        {
            // A null obj writes nothing and leaves any existing file untouched.
            if (obj == null)
            {
                return;
            }
            DateTime ini = DateTime.Now;
            // FileMode.Create replaces any existing file at ruta.
            using (FileStream fs = new FileStream(ruta, FileMode.Create))
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(fs, obj);
            }
            if (medirTiempos)
            {
                DateTime fin = DateTime.Now;
                FileInfo f = new FileInfo(ruta);
                // Size is bytes / 1024f; for example, 3072 bytes gives 3.0 before formatting with
                // ja.ju.BY().
                Log.Debug(ja.ju.dB() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
            }
        }

        public static T DeserializeBin<T>(string ruta)
        {
            // A missing file returns Conv.Default<T>() instead of throwing; a file holding another
            // type makes the cast throw InvalidCastException.
            if (File.Exists(ruta))
            {
                DateTime ini = DateTime.Now;
                T objeto;
                using (FileStream fileStm = new FileStream(ruta, FileMode.Open))
                {
                    var objFormatter = new BinaryFormatter();
                    objeto = (T)objFormatter.Deserialize(fileStm);
                }
                if (medirTiempos)
                {
                    DateTime fin = DateTime.Now;
                    FileInfo f = new FileInfo(ruta);
                    Log.Debug(ja.ju.dC() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
                }
                return objeto;
            }
            return Conv.Default<T>();
        }

        /// <summary>
        /// Serializa un objeto en disco comprimiendo
        /// </summary>
        public static void SerializeBinDeflate(object obj, string ruta)
        {
            DateTime ini = DateTime.Now;
            // i counts attempts. An OutOfMemoryException on the first attempt is logged and the
            // write is retried once from scratch; any other exception, or a second failure, is
            // logged and rethrown.
            int i = 0;
            while (true)
            {
                try
                {
                    i++;
                    using (FileStream fs = new FileStream(ruta, FileMode.Create))
                    {
                        var formatter = new BinaryFormatter();
                        // The DeflateStream is disposed inside the FileStream's using, which
                        // writes the final compressed block before the file closes.
                        using (var stream = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Compress))
                        {
                            formatter.Serialize(stream, obj);
                        }
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (!(ex is OutOfMemoryException) || i != 1)
                    {
                        throw ex;
                    }
                }
            }
            if (medirTiempos)
            {
                DateTime fin = DateTime.Now;
                FileInfo f = new FileInfo(ruta);
                Log.Debug(ja.ju.dc() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
            }
        }

        /// <summary>
        /// Deserializa un objeto en disco comprimiendo
        /// </summary>
        public static T DeserializeBinDeflate<T>(string ruta)
        {
            // Same single retry after an OutOfMemoryException as the writer. On retry the file is
            // reopened and read from the beginning.
            if (File.Exists(ruta))
            {
                DateTime ini = DateTime.Now;
                int i = 0;
                T objeto;
                while (true)
                {
                    try
                    {
                        i++;
                        using (FileStream fs = new FileStream(ruta, FileMode.Open))
                        {
                            var formatter = new BinaryFormatter();
                            using (var stream = new System.IO.Compression.DeflateStream(fs, System.IO.Compression.CompressionMode.Decompress))
                            {
                                objeto = (T)formatter.Deserialize(stream);
                            }
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        if (!(ex is OutOfMemoryException) || i != 1)
                        {
                            throw ex;
                        }
                    }
                }
                if (medirTiempos)
                {
                    DateTime fin = DateTime.Now;
                    FileInfo f = new FileInfo(ruta);
                    Log.Debug(ja.ju.dD() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
                }
                return objeto;
            }
            return Conv.Default<T>();
        }

        /// <summary>
        /// No apto para clases que tenga dentro tipos genericos
        /// </summary>
        public static void SerializeXml(object obj, string ruta, params Type[] additionalTypes)
        {
            // additionalTypes lets derived types held in base-typed members be written. The same
            // list must be passed to DeserializeXml to read them back.
            var serializer = new System.Xml.Serialization.XmlSerializer(obj.GetType(), additionalTypes);
            // StreamWriter(ruta) overwrites the file and writes UTF-8.
            using (StreamWriter writer = new StreamWriter(ruta))
            {
                serializer.Serialize(writer, obj);
            }
        }

        /// <summary>
        /// No apto para clases que tenga dentro tipos genericos
        /// </summary>
        public static T DeserializeXml<T>(string ruta, params Type[] additionalTypes)
        {
            // A missing file returns default(T), which is null for reference types.
            if (File.Exists(ruta))
            {
                var deserializer = new System.Xml.Serialization.XmlSerializer(typeof(T), additionalTypes);
                using (StreamReader reader = new StreamReader(ruta))
                {
                    return (T)deserializer.Deserialize(reader);
                }
            }
            else
            {
                return default;
            }
        }

        /// <summary>
        /// Returns one cached serializer per type name, stored under key ja.ju.dd(); ruta is not
        /// used.
        /// </summary>
        private static MessagePackSerializer<T> GetMsgPackSeria<T>(string ruta = null, bool man = false)
        {
            lock (sufijoLocker)
            {
                // The lookup uses typeof(T).Name, so two types with the same simple name share a
                // slot. The as cast then gives null, and a new serializer replaces the cached one.
                MessagePackSerializer<T> msgpackSeria = Cache.Get(ja.ju.dd(), typeof(T).Name) as MessagePackSerializer<T>;
                if (msgpackSeria != null)
                {
                    return msgpackSeria;
                }
                var serializationContext = new SerializationContext();
                // Map mode writes objects as maps keyed by member name instead of arrays.
                serializationContext.SerializationMethod = SerializationMethod.Map;
                // Because the serializer is cached, the man flag of the first call for a type
                // decides its DateTime handling for every later call. That first call may come
                // from SerializeMsgPack (true) or SerializeMsgPack2 (false).
                if (!man)
                {
                    serializationContext.DefaultDateTimeConversionMethod = DateTimeConversionMethod.Native;
                }
                msgpackSeria = MessagePackSerializer.Get<T>(serializationContext);
                Cache.Set(msgpackSeria, ja.ju.dd(), typeof(T).Name);
                return msgpackSeria;
            }
        }

        /// <summary>
        /// Serializa un objeto en disco 10 veces más rapido que la serialización binario
        /// El tamaño es 904s frente a los 1229.35 de Binary (sin comprimir) y comprimido no hay diferencia
        /// </summary>
        public static void SerializeMsgPack<T>(T obj, string ruta)
        {
            // Unlike SerializeMsgPack2, a null obj is not filtered out and goes straight to Pack.
            DateTime ini = DateTime.Now;
            int i = 0;
            while (true)
            {
                try
                {
                    i++;
                    // FileMode.Create replaces any existing file on each attempt, so a retry
                    // starts from an empty file.
                    using (FileStream fs = new FileStream(ruta, FileMode.Create))
                    {
                        var msgpackSeria = GetMsgPackSeria<T>(ruta, true);
                        msgpackSeria.Pack(fs, obj);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (!(ex is OutOfMemoryException) || i != 1)
                    {
                        throw ex;
                    }
                }
            }
            if (medirTiempos)
            {
                DateTime fin = DateTime.Now;
                FileInfo f = new FileInfo(ruta);
                Log.Debug(ja.ju.dE() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
            }
        }

        /// <summary>
        /// Deserializa un objeto de disco
        /// </summary>
        public static T DeserializeMsgPack<T>(string ruta)
        {
            // A missing file returns Conv.Default<T>(). Both MessagePack pairs share one cached
            // serializer per type, so data is read with whatever DateTime handling that serializer
            // was built with.
            if (File.Exists(ruta))
            {
                DateTime ini = DateTime.Now;
                int i = 0;
                T objeto;
                while (true)
                {
                    try
                    {
                        i++;
                        using (FileStream fileStm = new FileStream(ruta, FileMode.Open))
                        {
                            var msgpackSeria = GetMsgPackSeria<T>(ruta, true);
                            objeto = msgpackSeria.Unpack(fileStm);
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        if (!(ex is OutOfMemoryException) || i != 1)
                        {
                            throw ex;
                        }
                    }
                }
                if (medirTiempos)
                {
                    DateTime fin = DateTime.Now;
                    FileInfo f = new FileInfo(ruta);
                    Log.Debug(ja.ju.de() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
                }
                return objeto;
            }
            return Conv.Default<T>();
        }

        /// <summary>
        /// Serializa un objeto en disco 10 veces más rapido que la serialización binario
        /// </summary>
        public static void SerializeMsgPack2<T>(T obj, string ruta)
        {
            // A null obj returns before the file is opened, so an existing file is kept.
            if (obj == null)
            {
                return;
            }
            DateTime ini = DateTime.Now;
            int i = 0;
            while (true)
            {
                try
                {
                    i++;
                    using (FileStream fs = new FileStream(ruta, FileMode.Create))
                    {
                        // man is false here, so if this is the first use of T, its cached
                        // serializer is built with native DateTime conversion.
                        var msgpackSeria = GetMsgPackSeria<T>(ruta);
                        msgpackSeria.Pack(fs, obj);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (!(ex is OutOfMemoryException) || i != 1)
                    {
                        throw ex;
                    }
                }
            }
            if (medirTiempos)
            {
                DateTime fin = DateTime.Now;
                FileInfo f = new FileInfo(ruta);
                Log.Debug(ja.ju.dF() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
            }
        }

        /// <summary>
        /// Deserializa un objeto de disco
        /// </summary>
        public static T DeserializeMsgPack2<T>(string ruta)
        {
            if (File.Exists(ruta))
            {
                DateTime ini = DateTime.Now;
                int i = 0;
                T objeto;
                while (true)
                {
                    try
                    {
                        i++;
                        using (FileStream fileStm = new FileStream(ruta, FileMode.Open))
                        {
                            var msgpackSeria = GetMsgPackSeria<T>(ruta);
                            objeto = msgpackSeria.Unpack(fileStm);
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        if (!(ex is OutOfMemoryException) || i != 1)
                        {
                            throw ex;
                        }
                    }
                }
                if (medirTiempos)
                {
                    DateTime fin = DateTime.Now;
                    FileInfo f = new FileInfo(ruta);
                    Log.Debug(ja.ju.df() + Conv.TimeToString(Conv.DifDate(ini, fin), true, true) + ja.ju.BJ() + (f.Length / 1024f).ToString(ja.ju.BY()) + ja.ju.db() + ruta);
                }
                return objeto;
            }
            return Conv.Default<T>();
        }

        /// <summary>
        /// Descomprime un fichero .zip (Tendrán el nombre de las entradas en el zip)
        /// Return: Lista de rutas completas de los ficheros generados
        /// </summary>
        public static List<string> Descomprimir(string InputPathOfZipFile)
        {
            // The default mode renames rather than overwrites.
            return Descomprimir(InputPathOfZipFile, ModoSobrescribir.CAMBIAR_NOMBRE);
        }

        public static List<string> Descomprimir(string InputPathOfZipFile, ModoSobrescribir modo)
        {
            // A null directorio means the archive's own folder.
            return Descomprimir(InputPathOfZipFile, modo, null);
        }

        public static List<string> Descomprimir(string InputPathOfFile, ModoSobrescribir modo, string directorio)
        {
            // Collects the full paths written. An empty list can mean nothing was written, the
            // input was missing, or an exception occurred, because the catch clears the list even
            // after partial extraction.
            List<string> nombresFicheros = new List<string>();
            try
            {
                if (File.Exists(InputPathOfFile))
                {
                    string carpeta = directorio ?? Path.GetDirectoryName(InputPathOfFile);
                    // A name ending in ja.ju.dG() is treated as a single-file gzip; anything else
                    // is read as a zip archive.
                    if (InputPathOfFile.EndsWith(ja.ju.dG()))
                    {
                        byte[] buffer = new byte[4096];
                        using (Stream zipFile = new FileStream(InputPathOfFile, FileMode.Open, FileAccess.Read))
                        {
                            using (GZipInputStream zipStream = new GZipInputStream(zipFile))
                            {
                                // The output takes the archive's name minus its last extension and
                                // goes into carpeta.
                                string ruta = Path.Combine(carpeta, Path.GetFileNameWithoutExtension(InputPathOfFile));
                                // EsArchivo decides from the name alone whether the target follows
                                // the file or the folder overwrite rules.
                                if (Files.EsArchivo(ruta))
                                {
                                    if (File.Exists(ruta))
                                    {
                                        if (modo == ModoSobrescribir.SI)
                                        {
                                            File.Delete(ruta);
                                        }
                                        else if (modo == ModoSobrescribir.NO)
                                        {
                                            return nombresFicheros;
                                        }
                                        else if (modo == ModoSobrescribir.CAMBIAR_NOMBRE)
                                        {
                                            string extensionDestino = Path.GetExtension(ruta);
                                            // Numbering starts at 2. For a target ending in .xml,
                                            // the first candidate is the base name plus
                                            // ja.ju.Dw(), 2, ja.ju.BZ() and .xml; the next is 3,
                                            // and so on while such a file exists.
                                            int indice = 1;
                                            string nuevoDestino = null;
                                            do
                                            {
                                                indice++;
                                                nuevoDestino = ruta.Remove(ruta.Length - extensionDestino.Length) +
                                                               ja.ju.Dw() + indice.ToString() + ja.ju.BZ() + extensionDestino;
                                            }
                                            while (File.Exists(nuevoDestino));
                                            ruta = nuevoDestino;
                                        }
                                    }
                                }
                                else if (Directory.Exists(ruta))
                                {
                                    if (modo == ModoSobrescribir.SI)
                                    {
                                        // SI removes the whole existing folder tree before the
                                        // file is created in its place.
                                        Directory.Delete(ruta, true);
                                    }
                                    else if (modo == ModoSobrescribir.NO)
                                    {
                                        return nombresFicheros;
                                    }
                                    else if (modo == ModoSobrescribir.CAMBIAR_NOMBRE)
                                    {
                                        // Carpeta
                                        int indice = 1;
                                        string nuevoDestino = null;
                                        do
                                        {
                                            indice++;
                                            nuevoDestino = ruta + ja.ju.Dw() + indice.ToString() + ja.ju.BZ();
                                        }
                                        while (Directory.Exists(nuevoDestino));
                                        ruta = nuevoDestino;
                                    }
                                }
                                // File.Create overwrites, and StreamUtils.Copy moves the
                                // decompressed bytes through the 4096-byte buffer.
                                using (FileStream streamWriter = File.Create(ruta))
                                {
                                    StreamUtils.Copy(zipStream, streamWriter, buffer);
                                }
                                nombresFicheros.Add(ruta);
                            }
                        }
                    }
                    else
                    {
                        // Entries are read in stream order, and each file entry's data is read
                        // from s right after its GetNextEntry.
                        using (ZipInputStream s = new ZipInputStream(File.OpenRead(InputPathOfFile)))
                        {
                            ZipEntry theEntry;
                            while ((theEntry = s.GetNextEntry()) != null)
                            {
                                if (theEntry.IsFile)
                                {
                                    // Entries whose name equals ja.ju.F() are skipped.
                                    if (theEntry.Name != ja.ju.F())
                                    {

                                        string nombre = carpeta + ja.ju.DD() + theEntry.Name;
                                        // Entry names are appended to carpeta and checked after
                                        // full-path normalization. An entry whose path would leave
                                        // carpeta, such as one with .. segments, is skipped without
                                        // an error.
                                        if (!EstaDentroDeDirectorio(carpeta + ja.ju.DD(), nombre))
                                        {
                                            continue;
                                        }
                                        if (File.Exists(nombre))
                                        {
                                            if (modo == ModoSobrescribir.SI)
                                            {
                                                File.Delete(nombre);
                                            }
                                            else if (modo == ModoSobrescribir.NO)
                                            {
                                                // NO skips only this entry; later entries are still
                                                // extracted.
                                                continue;
                                            }
                                            else if (modo == ModoSobrescribir.CAMBIAR_NOMBRE)
                                            {
                                                string extensionDestino = Path.GetExtension(nombre);
                                                int indice = 1;
                                                string nuevoDestino = null;
                                                do
                                                {
                                                    indice++;
                                                    nuevoDestino = nombre.Remove(nombre.Length - extensionDestino.Length) +
                                                                   ja.ju.Dw() + indice.ToString() + ja.ju.BZ() + extensionDestino;
                                                }
                                                while (File.Exists(nuevoDestino));
                                                nombre = nuevoDestino;
                                            }
                                        }
                                        // Zips often list no separate entry for a file's folder.
                                        Directory.CreateDirectory(Path.GetDirectoryName(nombre));
                                        using (FileStream fw = File.Create(nombre))
                                        {
                                            // Copies in 2048-byte blocks until Read returns 0,
                                            // which marks the end of this entry's data.
                                            int size = 2048;
                                            byte[] data = new byte[2048];
                                            while (true)
                                            {
                                                size = s.Read(data, 0, data.Length);
                                                if (size <= 0)
                                                {
                                                    break;
                                                }
                                                fw.Write(data, 0, size);
                                            }
                                            fw.Close();
                                        }
                                        nombresFicheros.Add(nombre);
                                    }
                                }
                                else if (theEntry.IsDirectory)
                                {
                                    string ficheroDir = carpeta + ja.ju.DD() + theEntry.Name;
                                    // Directory entries only create folders, and they pass the
                                    // same containment check as files.
                                    if (EstaDentroDeDirectorio(carpeta + ja.ju.DD(), ficheroDir) && !Directory.Exists(ficheroDir))
                                    {
                                        Directory.CreateDirectory(ficheroDir);
                                    }
                                }
                            }
                            s.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                nombresFicheros.Clear();
            }
            return nombresFicheros;
        }

        private static bool EstaDentroDeDirectorio(string directorio, string ruta)
        {
            // Both paths are normalized with GetFullPath, which resolves . and .. segments.
            string baseCompleta = Path.GetFullPath(directorio);
            // The trailing separator keeps sibling folders from matching: base C:\data\ is not a
            // prefix of C:\data2\x, whereas C:\data would be.
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseCompleta.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                baseCompleta += Path.DirectorySeparatorChar;
            }
            string rutaCompleta = Path.GetFullPath(ruta);
            // The comparison ignores case, as Windows paths do.
            return rutaCompleta.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Comprime un fichero y lo guarda en la ruta indicada
        /// </summary>
        public static void Comprimir(string inputPath, string outputPath)
        {
            Comprimir(new[] { inputPath }, outputPath);
        }

        /// <summary>
        /// Comprime un array de ficheros y lo guarda en la ruta indicada
        /// </summary>
        public static void Comprimir(string[] arrInputPath, string outputPath)
        {
            // Missing parent folders of outputPath are created first; File.Create then replaces
            // any existing archive.
            FileInfo fileDest = new FileInfo(outputPath);
            if (!Directory.Exists(fileDest.Directory.FullName))
            {
                Directory.CreateDirectory(fileDest.Directory.FullName);
            }

            using (var streamWriter = File.Create(outputPath))
            {
                using (var outputStream = new ZipOutputStream(streamWriter))
                {
                    outputStream.SetLevel(3); // 0-9, 9 being the highest compression  
                    foreach (string file in arrInputPath)
                    {
                        // Entries are named by file name only, without folders, and stamped with
                        // the current UTC time.
                        var entry = new ZipEntry((new FileInfo(file)).Name);
                        entry.DateTime = DateTime.UtcNow;
                        outputStream.PutNextEntry(entry);

                        byte[] buffer = new byte[4096];
                        using (FileStream fileStr = File.OpenRead(file))
                        {
                            // Each file is streamed into the open entry through a 4096-byte
                            // buffer.
                            StreamUtils.Copy(fileStr, outputStream, buffer);
                        }
                    }
                    // PutNextEntry finishes the previous entry on its own, so only the last entry
                    // needs CloseEntry.
                    outputStream.CloseEntry();
                    // IsStreamOwner true makes Close also close the underlying file stream.
                    outputStream.IsStreamOwner = true;
                    outputStream.Close();
                }
            }
        }

        public static bool ClearDirectory(string directory)
        {
            bool delete = false;
            // CreateDirectory returns true only when it had to create the folder, which is then
            // empty; otherwise the folder's files and subfolders are removed. The result is true
            // only if something was deleted.
            if (!Files.CreateDirectory(directory))
            {
                foreach (string f in Directory.GetFiles(directory))
                {
                    File.Delete(f);
                    delete = true;
                }
                foreach (string d in Directory.GetDirectories(directory))
                {
                    Files.DeleteDirectory(d);
                    delete = true;
                }
            }
            return delete;
        }

        /// <summary>
        /// Devuelve si el fichero ha sido borrado
        /// </summary>
        public static bool DeleteFile(string file, bool lanzarExcepcion = true)
        {
            try
            {
                // CreateDirectory returns false when the folder already exists. A missing folder
                // is created instead, and the file is then treated as absent.
                if (!Files.CreateDirectory(Path.GetDirectoryName(file)) && File.Exists(file))
                {
                    Log.Debug(ja.ju.dg() + file);
                    File.Delete(file);
                    // The delete can take effect late, so existence is polled every 250 ms for up
                    // to 10 seconds.
                    DateTime fin = DateTime.Now.AddSeconds(10);
                    while (File.Exists(file))
                    {
                        if (DateTime.Now >= fin)
                        {
                            if (lanzarExcepcion)
                            {
                                throw new Exception(ja.ju.dH() + file);
                            }
                            return false;
                        }
                        Thread.Sleep(250);
                    }
                    return true;
                }
                // With lanzarExcepcion false, an already absent file counts as deleted; MoveFile
                // relies on this to clear the destination.
                if (!lanzarExcepcion)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // With lanzarExcepcion true, both the timeout and I/O errors reach the caller.
                if (lanzarExcepcion)
                {
                    throw ex;
                }
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Devuelve si el fichero ha sido movido
        /// </summary>
        public static bool MoveFile(string fileOri, string fileDest)
        {
            try
            {
                if (!File.Exists(fileOri))
                {
                    Log.Error(ja.ju.dh() + fileOri,false);
                    return false;
                }

                // The destination folder is created if needed, subject to Cache.UsoPermanente.
                Files.CreateDirectory(Path.GetDirectoryName(fileDest), true);

                // Any file at the destination is cleared first, because File.Move does not
                // overwrite.
                if (!Files.DeleteFile(fileDest, false))
                {
                    Log.Error(ja.ju.dI() + fileDest,false);
                    return false;
                }

                // Sizes are taken before and after the move so the log can show both when they
                // differ.
                float tamOriKB = new FileInfo(fileOri)?.Length / 1024f ?? 0;

                File.Move(fileOri, fileDest);
                DateTime fin = DateTime.Now.AddSeconds(10);
                // Polls every 250 ms, for up to 10 seconds, until the source is gone and the
                // destination is present.
                while (File.Exists(fileOri) || !File.Exists(fileDest))
                {
                    if (DateTime.Now >= fin)
                    {
                        Log.Error(ja.ju.di() + fileOri + ja.ju.dJ() + fileDest,false);
                        return false;
                    }
                    Thread.Sleep(250);
                }

                float tamDestKB = new FileInfo(fileDest)?.Length / 1024f ?? 0;
                Log.Debug(ja.ju.dj() + (tamOriKB != tamDestKB ? tamOriKB.ToString(ja.ju.BY()) + ja.ju.dK() + tamDestKB.ToString(ja.ju.BY()) : tamDestKB.ToString(ja.ju.BY())) + ja.ju.dk() + fileOri + ja.ju.dL() + fileDest + ja.ju.br());

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return false;
        }

        /// <summary>
        /// Devuelve si el directorio ha sido borrado
        /// </summary>
        public static bool DeleteDirectory(string directory, bool lanzaExcepcion = false)
        {
            // When ja.ju.aN() appears exactly four characters before the end and no folder of that
            // name exists, the value is taken as a file path and its parent folder is used
            // instead.
            if (directory.LastIndexOf(ja.ju.aN()) == directory.Length - 4 && !Directory.Exists(directory))
            {
                directory = Path.GetDirectoryName(directory);
            }
            directory = GetRutaAbsoluta(directory);
            if (Directory.Exists(directory))
            {
                Log.Debug(ja.ju.dl() + directory);
                try
                {
                    Directory.Delete(directory, true);
                    // Waits up to 5 seconds for the folder to disappear, then returns true whether
                    // or not it has.
                    DateTime fin = DateTime.Now.AddSeconds(5);
                    while (DateTime.Now < fin && Directory.Exists(directory))
                    {
                        Thread.Sleep(250);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (lanzaExcepcion)
                    {
                        throw ex;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Borra los ficheros de un directorio sin borrar el propio directorio
        /// </summary>
        public static bool DeleteFiles(string directory, bool lanzaExcepcion = false)
        {
            // Same rule as DeleteDirectory for values that look like a file path.
            if (directory.LastIndexOf(ja.ju.aN()) == directory.Length - 4 && !Directory.Exists(directory))
            {
                directory = Path.GetDirectoryName(directory);
            }
            if (Directory.Exists(directory))
            {
                Log.Debug(ja.ju.dM() + directory);
                // Every file below the folder, including those in subfolders, is deleted, but no
                // folder is removed. With lanzaExcepcion false, a failing file is logged and
                // skipped.
                foreach (string fichero in Directory.GetFiles(directory, ja.ju.bs(), SearchOption.AllDirectories))
                {

                    try
                    {
                        File.Delete(fichero);
                        DateTime fin = DateTime.Now.AddSeconds(5);
                        while (DateTime.Now < fin && File.Exists(fichero))
                        {
                            Thread.Sleep(250);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        if (lanzaExcepcion)
                        {
                            throw ex;
                        }
                    }
                }
                // true means the folder existed, not that every file was deleted.
                return true;
            }
            return false;
        }

        /// <summary>
        /// En algunos modulos el .Net intenta leer el fichero antes de que esté escrito
        /// </summary>
        public static string EsperaFiles(string directory, int seg)
        {
            if (directory.LastIndexOf(ja.ju.aN()) == directory.Length - 4 && !Directory.Exists(directory))
            {
                directory = Path.GetDirectoryName(directory);
            }
            if (Directory.Exists(directory))
            {
                Log.Debug(ja.ju.dm() + directory);
                // Lists the folder again every second until seg seconds pass. It returns the first
                // file whose name does not end with ja.ju.dn() or ja.ju.dO() and does not contain
                // ja.ju.@do(), or null if there is none.
                DateTime fin = DateTime.Now.AddSeconds(seg);
                while (DateTime.Now < fin)
                {
                    foreach (string fichero in Directory.GetFiles(directory, ja.ju.bs(), SearchOption.AllDirectories))
                    {
                        Log.Debug(ja.ju.dN() + fichero);
                        if (!fichero.EndsWith(ja.ju.dn()) &&
                          !fichero.EndsWith(ja.ju.dO()) &&
                          !fichero.Contains(ja.ju.@do()))
                        {
                            return fichero;
                        }
                    }
                    Thread.Sleep(1000);
                }
            }
            return null;
        }

        /// <summary>
        /// Devuenve si la carpeta ha sido creada
        /// </summary>
        public static bool CreateDirectory(string directory, bool usoPermanente = false)
        {
            // With usoPermanente, Cache.UsoPermanente can veto the creation, and the result is
            // then false.
            if (usoPermanente && !Cache.UsoPermanente(ja.ju.dP(), directory))
            {
                return false;
            }
            // The result is true only when the folder did not exist and was created; an existing
            // folder or an empty name gives false.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Log.Debug(ja.ju.dp() + directory);
                Directory.CreateDirectory(directory);
                DateTime fin = DateTime.Now.AddSeconds(5);
                // Polls every 250 ms, for up to 5 seconds, for the new folder to appear; on
                // timeout it logs and returns false.
                while (!Directory.Exists(directory))
                {
                    if (DateTime.Now > fin)
                    {
                        Log.Error(ja.ju.dQ() + directory,false);
                        return false;
                    }
                    Thread.Sleep(250);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Equivalente al "File.Exists(file)" pero en un directorio de red es más efectivo
        /// </summary>
        public static bool ExistFileSinLog(string file)
        {
            // seg = 0 means a single check with no logging.
            return Files.ExistFile(file, 0, false);
        }

        /// <summary>
        /// Equivalente al "File.Exists(file)" pero en un directorio de red es más efectivo
        /// </summary>
        public static bool ExistFile(string file, int seg = 5, bool log = true)
        {
            if (string.IsNullOrEmpty(file))
            {
                return false;
            }
            file = GetRutaAbsoluta(file);
            // Retries every 250 ms until seg seconds have passed; seg = 5 allows about 20 checks.
            // A missing file is logged only when log is true.
            DateTime fin = DateTime.Now.AddSeconds(seg);
            while (!File.Exists(file))
            {
                if (seg == 0 || DateTime.Now > fin)
                {
                    if (log)
                    {
                        Log.Error(ja.ju.dh() + file, false);
                    }
                    return false;
                }
                Thread.Sleep(250);
            }
            return true;
        }

        /// <summary>
        /// Comprueba si la extensión del fichero es alguna de ellas
        /// </summary>
        public static bool ExtensionPermitida(string file, params string[] extensiones)
        {
            if (Test.IsEmpty(file))
            {
                return false;
            }
            // Path.GetExtension includes the leading dot, e.g. ".pdf" for informe.pdf, and is
            // empty for names without an extension.
            return Test.ArrayExist(Path.GetExtension(file), extensiones);
        }

        /// <summary>
        /// Devuelve un string con caracteres limpios no dejando ninguno (hay que poner a mano formato de fecha, ej "PK2 2017-04-03.pdf"
        /// </summary>
        public static string LimpiaNombreFichero(object nombre)
        {
            string nom = Conv.Str(nombre);
            // When nothing needs removing, the same string is returned without building a new one.
            if (string.IsNullOrEmpty(nom) || !nom.Any(c => Files.invalidos.Contains(c)))
            {
                return nom;
            }
            // Invalid characters are dropped, not replaced; on Windows "a:b?.txt" becomes
            // "ab.txt".
            return new string(nom.Where(c => !Files.invalidos.Contains(c)).ToArray());
        }

        /// <summary>
        /// Quita los caracteres no válidos en nombres de fichero y en enlaces web
        /// </summary>
        public static string LimpiaNombreFicheroWeb(object nombre)
        {
            // The set is built on first use from the invalid file-name characters plus URL-unsafe
            // ones. The local array only feeds that set.
            if (caracteresWeb == null)
            {
                char[] caracteresUrl = new[]{' ', '<', '>', '#', '%', '{', '}', '|', '\\', '^', '~', '[', ']', '`',';', '/', '?', ':', '@', '=', '&', '"'};
                Files.caracteresWeb = new HashSet<char>(Files.invalidos.Concat(caracteresUrl));
            }
            string nom = Conv.Str(nombre);
            // Returns early when no listed character is present, so the regex step below runs only
            // on names that had something removed.
            if (string.IsNullOrEmpty(nom) || !nom.Any(c => Files.caracteresWeb.Contains(c)))
            {
                return nom;
            }
            // Y luego les quitamos los caracteres que producen error en links
            return Regex.Replace(new string(nom.Where(c => !Files.caracteresWeb.Contains(c)).ToArray()), ja.ju.cF(), ja.ju.Di());
        }

        /// <summary>
        /// Util para ver si se han realizado cambios en un fichero
        /// </summary>
        public static string GetSHA1Hash(string filePath)
        {
            using (var hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                // The provider is disposed after hashing; GetHash decides the output format.
                return GetHash(filePath, hasher);
            }
        }

        public static string GetSHA1Hash(Stream s)
        {
            using (var hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                // Hashes from the stream's current position to its end and does not close the
                // stream.
                return GetHash(s, hasher);
            }
        }

        /// <summary>
        /// Lo evitamos para no tener problemas en AWS dejamos el getSHA1hash pero saca distinto para cada pc
        /// </summary>
        public static string GetMD5Hash(string filePath)
        {
            using (var hasher = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                return GetHash(filePath, hasher);
            }
        }

        public static string GetMD5Hash(Stream s)
        {
            using (var hasher = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                return GetHash(s, hasher);
            }
        }

        private static string GetHash(string filePath, System.Security.Cryptography.HashAlgorithm hasher)
        {
            // FileShare.ReadWrite lets the file be hashed while another process has it open for
            // writing.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return GetHash(stream, hasher);
            }
        }

        private static string GetHash(Stream s, System.Security.Cryptography.HashAlgorithm hasher)
        {
            var hash = hasher.ComputeHash(s);
            // Base64 with the padding removed. A 20-byte SHA-1 gives 28 characters, 27 after
            // trimming one '='; a 16-byte MD5 gives 24, 22 after trimming two.
            return Convert.ToBase64String(hash).TrimEnd('=');
        }

        /// <summary>
        /// Obtiene el md5 de un fichero
        /// Como el original me daba problemas con ficheros locked pongo esta
        /// </summary>
        public static string GetMD5Hash2(string fileName)
        {
            // A null or empty name, or a missing file, returns null rather than throwing.
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            {
                return null;
            }
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(fileName))
                {
                    // BitConverter.ToString gives uppercase hex pairs joined by hyphens, 47
                    // characters for 16 bytes, before ja.ju.bd() is replaced. The result therefore
                    // differs in form from GetMD5Hash's Base64.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace(ja.ju.bd(), string.Empty);
                }
            }
        }

        /// <summary>
        /// Añade una fecha délante de la ultima extensión
        /// </summary>
        public static string GetHistoricalPath(string path)
        {
            path = GetRutaAbsoluta(path);
            // The timestamp formatted with ja.ju.dq() goes right before the last extension; for
            // datos.tar.gz it lands between datos.tar and .gz.
            return Path.GetDirectoryName(path) + ja.ju.DD() + Path.GetFileNameWithoutExtension(path) + DateTime.Now.ToString(ja.ju.dq()) + Path.GetExtension(path);
        }

        /// <summary>
        /// Busca recursivamente los ficheros
        /// </summary>
        public static string[] GetFiles(string searchFolder)
        {
            return GetFiles(searchFolder, true, ja.ju.bs());
        }

        /// <summary>
        /// Busca recursivamente los ficheros
        /// </summary>
        public static string[] GetFiles(string searchFolder, params string[] filters)
        {
            return GetFiles(searchFolder, true, filters);
        }

        /// <summary>
        /// Busca los ficheros que cumplen los filtros
        /// </summary>
        public static string[] GetFiles(string searchFolder, bool isRecursive, params string[] filters)
        {
            searchFolder = GetRutaAbsoluta(searchFolder);
            List<string> filesFound = new List<string>();
            var searchOption = isRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            // No filters means a single ja.ju.bs() filter.
            if (filters.Length == 0)
            {
                filters = new string[] { ja.ju.bs() };
            }
            foreach (var filter in filters)
            {
                string f = filter;
                // A filter containing neither ja.ju.bs() nor ja.ju.aN() is expanded through the
                // ja.ju.dR() format.
                if (!f.Contains(ja.ju.bs()) && !f.Contains(ja.ju.aN()))
                {
                    f = string.Format(ja.ju.dR(), filter);
                }
                // Results of all filters are concatenated, so a file matching two filters appears
                // twice.
                filesFound.AddRange(Directory.GetFiles(searchFolder, f, searchOption));
            }
            Log.Debug(string.Format(ja.ju.dr(), filesFound.Count, string.Join(ja.ju.CI(),filters), searchFolder));
            return filesFound.ToArray();
        }

        /// <summary>
        /// Recupera la fecha de última escritura del fichero pasado como ruta
        /// </summary>
        public static DateTime GetLastWrite(string file)
        {
            // MinValue stands for an empty name, a missing file or an error.
            DateTime last = DateTime.MinValue;
            try
            {
                if (!Test.IsEmpty(file))
                {
                    file = GetRutaAbsoluta(file);
                    if (ExistFile(file, 0, false))
                    {
                        last = File.GetLastWriteTime(file);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return last;
        }

        public static bool DirectoryMove(string SourcePath, string DestinationPath)
        {
            // The source is deleted only after the whole copy succeeded. If that delete fails, the
            // copy stays in place and false is returned.
            if (DirectoryCopy(SourcePath, DestinationPath))
            {
                try
                {
                    Directory.Delete(SourcePath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Copia un directorio entero
        /// </summary>
        public static bool DirectoryCopy(string SourcePath, string DestinationPath)
        {
            SourcePath = Files.GetRutaAbsoluta(SourcePath);
            DestinationPath = GetRutaAbsoluta(DestinationPath);
            if (Directory.Exists(SourcePath))
            {
                try
                {
                    foreach (var fileName in Directory.GetFiles(SourcePath, ja.ju.De(), SearchOption.AllDirectories))
                    {
                        // Each destination path replaces the source text within the file path:
                        // with source C:\a\ and destination D:\b\, C:\a\x\f.txt becomes
                        // D:\b\x\f.txt.
                        string destPath = fileName.Replace(SourcePath, DestinationPath);
                        // Each target subfolder is created on demand, and existing files are
                        // overwritten.
                        Files.CreateDirectory(Path.GetDirectoryName(destPath));
                        File.Copy(fileName, destPath, true);
                    }
                    // Only files are copied, so empty source folders do not appear at the
                    // destination.
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Obtiene un array de ficheros tal y como el GetFiles del Directory (ignorando las excepciones de permisos)
        /// </summary>
        public static string[] GetFilesWithPermissions(string sInDir, string searchPattern = "*.*")
        {
            var files = new List<string>();
            // Results accumulate in one shared list as DirSearch recurses.
            DirSearch(sInDir, searchPattern, files);
            return files.ToArray();
        }

        private static void DirSearch(string sDir, string searchPattern, List<string> files)
        {
            try
            {
                // A folder that cannot be read is logged and skipped along with its whole subtree.
                // Files already added from it stay, because GetFiles runs before GetDirectories.
                files.AddRange(Directory.GetFiles(sDir, searchPattern));
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    DirSearch(d, searchPattern, files);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Characters Windows rejects in file names, read once when the type is initialized.
        /// </summary>
        private static HashSet<char> invalidos = new HashSet<char>(Path.GetInvalidFileNameChars());
        /// <summary>
        /// Built lazily by LimpiaNombreFicheroWeb and null until its first call.
        /// </summary>
        private static HashSet<char> caracteresWeb = null;
    }
}
