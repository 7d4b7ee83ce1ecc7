/*
 * Routes log messages from many named modules to log4net rolling files, to per-module in-memory
 * text or, when neither can start, only to the console and trace output. Initialisation registers
 * each module in diLogs. Each thread is bound to a module in diModulos and may also have a place
 * in diLugares, so later calls to Info, Debug, Error and the rest only pass text, and Escribe
 * works out where it goes. Escribe also filters Debug entries through LogFiltro, prefixes the
 * place, echoes to the console and raises nuevaEntrada. The mail variants log the text as well and
 * add it to a shared batch that AcumulaMail sends after a 20-minute deadline, or at once when
 * urgent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;

using System.Windows.Forms;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Utilidades
{
    /// <summary>
    /// Log dinámico que permite registrar mensajes en distintos módulos. Cada módulo graba a su propio fichero.
    /// Se puede iniciar con fichero de configuración log4net (de momento el 1º módulo debe iniciarse con fichero), con modo consola o con modo memoria.
    /// En modo memoria guarda los mensajes en memoria para poder analizarlos en caso de problemas (lento, pero será mínimo su coste).
    /// </summary>
    public class Log
    {
        #region Eventos y delegados
        /// <summary>
        /// Signature of the handlers that Escribe raises for each entry, with the time of writing
        /// and the text after the ja.ju.eu() sequence has been removed from it.
        /// </summary>
        public delegate void NuevaEntrada(Log.TipoMensaje tipo, DateTime fecha, string texto);
        /// <summary>
        /// Raised even when no module could be found, but not for Debug entries that LogFiltro
        /// suppresses, because Escribe returns before it gets here.
        /// </summary>
        public static event NuevaEntrada nuevaEntrada;
        #endregion

        #region Parametros
        /// <summary>
        /// Only InicializaLog4NetDef reads these two. Each module keeps up to numBackups old files
        /// of tamañoBackups megabytes, so with 15 and 15 a module uses at most 16 files of about 15
        /// MB, roughly 240 MB. They must be set before a module is created, since later changes
        /// don't reach appenders that already exist.
        /// </summary>
        public static int numBackups = 15;
        public static int tamañoBackups = 15;
        /// <summary>
        /// Ninguno means nothing is set up yet. Invalido means log4net and memory both failed and
        /// only the console and trace remain. Log4Net or Memoria is the mode Escribe writes in, and
        /// one mode serves every module at a time.
        /// </summary>
        public enum TipoLog
        {
            Ninguno,
            Invalido,
            Log4Net,
            Memoria
        }
        /// <summary>
        /// The first module registered by any of the initialisers; GetModulo falls back to it when
        /// a thread has no module of its own or asks for an unknown one.
        /// </summary>
        public static string moduloPrincipal = null;
        /// <summary>
        /// Maps a thread id to a module name and is filled by AsignaModulo; a thread keeps its
        /// binding until it binds again or the tables are cleared.
        /// </summary>
        private static Dictionary<int, string> diModulos = new Dictionary<int, string>();
        /// <summary>
        /// Maps a module name to its sink: an ILog in log4net mode or a StringBuilder in memory
        /// mode, which the readers cast according to the mode. It is also the lock object that
        /// serialises module creation and guards reads of the table and of the memory text.
        /// </summary>
        private static Dictionary<string, object> diLogs = new Dictionary<string, object>();
        /// <summary>
        /// Maps a thread id to the place text that Escribe prefixes to that thread's entries when a
        /// call gives no place of its own.
        /// </summary>
        private static Dictionary<int, string> diLugares = new Dictionary<int, string>();
        public static TipoLog tipoLog = TipoLog.Ninguno;
        /// <summary>
        /// Config file path remembered from the first log4net setup, so that
        /// InicializaLog(nombrePrograma) reuses it for later modules.
        /// </summary>
        private static string ficheroConfigLog = string.Empty;
        /// <summary>
        /// Name of the program last configured from log4net; a different name makes
        /// InicializaLog4Net configure again and re-point the root file appenders.
        /// </summary>
        private static string config4netModulo = string.Empty;
        public static bool escribirEnConsola = false;
        /// <summary>
        /// Folder for the log files. InicializaLog4Net compares it with the same ja.ju.eN() value
        /// to tell whether it still has its starting value.
        /// </summary>
        public static string dirLog = ja.ju.eN();
        /// <summary>
        /// Path of the file configured most recently; every module that is set up overwrites it.
        /// </summary>
        public static string fileLog = null;
        public static bool iniciado = false;

        #region persistencia
        /// <summary>
        /// Deadline for sending the batched mail; DateTime.MinValue means no batch is waiting on a
        /// deadline.
        /// </summary>
        private static DateTime proximoEnvio = DateTime.MinValue;
        /// <summary>
        /// Error texts waiting to be mailed, shared by all threads and modules.
        /// </summary>
        private static StringBuilder sbErrores = new StringBuilder();
        #endregion

        #endregion

        #region pruebas de idioma
        public enum TipoEvento
        {
            administrador
        };
        #endregion

        #region InicializaLog
        /// <summary>
        /// Chooses only the mode. With Ninguno, the full overload tries log4net first and falls
        /// back to memory.
        /// </summary>
        public static void InicializaLog(TipoLog tipo)
        {
            InicializaLog(null, null, tipo);
        }
        /// <summary>
        /// Ficheros según modulos
        /// </summary>
        public static void InicializaLog(string nombrePrograma)
        {
            // Reuses the config file and mode kept from the first setup, so later modules only
            // need to give their name.
            InicializaLog(ficheroConfigLog, nombrePrograma, tipoLog);
        }
        public static void InicializaLog(string nombreFichero, string nombrePrograma)
        {
            InicializaLog(nombreFichero, nombrePrograma, tipoLog);
        }
        /// <param name="nombreFichero">Fichero de configuración log4net</param>
        public static void InicializaLog(string nombreFichero, string nombrePrograma, TipoLog tipo)
        {
            // Setting up Log registers the CONFIG table of DTable's configuration accessors.
            DTable.dicTablas = DTable.dicTablas ?? new Dictionary<string, System.Data.DataTable>();
            DTable.GetDatatableConf(Key.tablaConfig);
            // After the first setup, a call without a config file is ignored when it asks for
            // another mode or gives no program name. For example, once log4net is running,
            // InicializaLog(TipoLog.Memoria) returns here and log4net stays in use.
            if (tipoLog != TipoLog.Ninguno && ((tipoLog != tipo || string.IsNullOrEmpty(nombrePrograma)) && string.IsNullOrEmpty(nombreFichero)))
            {
                return;//la 1º vez debe inicializarse para que quede guardado el fichero de configuración log4net
            }
            // The name goes through Conv.Empty with the same ja.ju.en() default that AsignaModulo
            // uses, so both agree on the key for an unnamed program.
            nombrePrograma = Conv.Empty(nombrePrograma, ja.ju.en());
            // A module that is already registered is only bound to the calling thread, and its
            // sink is left unchanged.
            lock (diLogs)
            {
                if (diLogs.ContainsKey(nombrePrograma))
                {
                    AsignaModulo(nombrePrograma);
                    iniciado = true;
                    return;
                }
            }
            nombreFichero = Files.GetRutaAbsoluta(nombreFichero);
            //log4net
            if (tipo == TipoLog.Ninguno || tipo == TipoLog.Log4Net)
            {
                // Any exception from the log4net setup goes to Consola. tipoLog is then reset, so
                // that with tipo Ninguno the memory mode below is tried next.
                try
                {
                    Consola(ja.ju.eO());
                    InicializaLog4Net(nombreFichero, nombrePrograma);
                    iniciado = true;
                    return;
                }
                catch (Exception ex)
                {
                    Consola(ex.Message);
                    tipoLog = TipoLog.Ninguno;
                }
            }

            //log memoria
            if (tipo == TipoLog.Ninguno || tipo == TipoLog.Memoria)
            {
                // In memory mode the module's sink is a StringBuilder, and Escribe appends
                // formatted lines to it. As in the log4net initialisers, the module is checked and
                // created under the diLogs lock, so a module registered meanwhile keeps its text.
                lock (diLogs)
                {
                    var txtMem = new StringBuilder();
                    if (moduloPrincipal == null) { moduloPrincipal = nombrePrograma; }
                    if (!diLogs.ContainsKey(nombrePrograma)) { Util.SetValorDic(diLogs, nombrePrograma, txtMem); }
                    AsignaModulo(nombrePrograma);
                    Debug(string.Format(ja.ju.eo(), nombrePrograma, Process.GetCurrentProcess().Id));
                    tipoLog = TipoLog.Memoria;
                }
            }
            // tipoLog is still Ninguno here only when log4net was asked for alone and failed, or
            // when tipo matched neither branch; after that, Invalido sends entries only to
            // Consola.
            if (tipoLog == TipoLog.Ninguno)
            {
                tipoLog = TipoLog.Invalido;
                Consola(ja.ju.eP());
            }
            iniciado = true;
        }
        /// <summary>
        /// Sets up a module entirely in code, with its own rolling file in dirLog named after the
        /// module and no log4net config file. The check and the creation both run under the diLogs
        /// lock, so two threads registering the same module can't both add an appender.
        /// </summary>
        public static void InicializaLog4NetDef(string modulo, bool usarUbicacion = false, bool? consola = null)
        {
            DTable.dicTablas = DTable.dicTablas ?? new Dictionary<string, System.Data.DataTable>();
            DTable.GetDatatableConf(Key.tablaConfig);
            lock (diLogs)
            {
                // For a module that already exists only the thread binding changes, and consola is
                // not applied again.
                if (diLogs.ContainsKey(modulo))
                {
                    AsignaModulo(modulo);
                    return;
                }
                string dir = Files.GetRutaAbsoluta(dirLog);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                Hierarchy repositorio = (Hierarchy)LogManager.GetRepository();
                Logger logger = ((Logger)repositorio.GetLogger(modulo));
                // For example, a module Ventas writes to Ventas.log in dirLog. StaticLogFileName
                // keeps that name, and with PreserveLogFileNameExtension the older parts roll to
                // Ventas.1.log, Ventas.2.log and so on.
                fileLog = System.IO.Path.Combine(dir, modulo + ".log");
                RollingFileAppender fileAppender = new RollingFileAppender
                {
                    Name = "DynamicLoggerAppender" + modulo,
                    File = fileLog,
                    StaticLogFileName = true,//nombre de fichero estático sin fecha
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = numBackups,
                    MaximumFileSize = tamañoBackups.ToString() + "MB",
                    PreserveLogFileNameExtension = true,
                    Encoding = Encoding.UTF8,
                };
                PatternLayout layout = new PatternLayout
                {
                    ConversionPattern = ja.ju.eR()
                };
                // The layout must be assigned and both ActivateOptions calls made before the
                // appender is added, because log4net applies these options only when they are
                // activated.
                fileAppender.Layout = layout;
                layout.ActivateOptions();
                fileAppender.ActivateOptions();
                logger.AddAppender(fileAppender);
                // Debug level on the module's logger lets every TipoMensaje through; Debug entries
                // are filtered in Escribe through LogFiltro instead.
                logger.Level = log4net.Core.Level.Debug;
                // Only the first module configures the repository. BasicConfigurator gives the
                // root a console appender, which is closed straight away, and a console appender
                // with the module's layout is added only when consola is true.
                if (!LogManager.GetRepository().Configured)
                {
                    BasicConfigurator.Configure(repositorio);
                    ((ConsoleAppender)repositorio.Root.Appenders[0]).Close();
                    if (consola == null) { consola = false; }
                    if (consola.Value)
                    {
                        var consoleAppender = new log4net.Appender.ConsoleAppender
                        {
                            Name = ja.ju.er(),
                            Layout = layout
                        };
                        consoleAppender.ActivateOptions();
                        repositorio.Root.AddAppender(consoleAppender);
                        repositorio.Root.Level = log4net.Core.Level.Debug;
                    }
                    escribirEnConsola = false;//ahora cada módulo puede escribir en consola
                    tipoLog = TipoLog.Log4Net;
                }
                ILog log = LogManager.GetLogger(modulo);
                if (moduloPrincipal == null) { moduloPrincipal = modulo; }
                Util.SetValorDic(diLogs, modulo, log);
                AsignaModulo(modulo);
                Debug(string.Format(ja.ju.eS(), modulo, Process.GetCurrentProcess().Id, diLogs.Count));
                iniciado = true;
                // The call stack is dumped when the module has the default ja.ju.en() name, the
                // same one used for unnamed programs.
                if (modulo == ja.ju.en())
                {
                    StackTrace();
                }
            }
        }
        /// <summary>
        /// Sets up log4net for a program from a config file, or in code when no file is found and
        /// the repository is still unconfigured. It is called from InicializaLog, whose catch turns
        /// any failure here into the memory fallback.
        /// </summary>
        private static void InicializaLog4Net(string nombreFichero, string nombrePrograma)
        {
            lock (diLogs)
            {
                if (diLogs.ContainsKey(nombrePrograma))
                {
                    AsignaModulo(nombrePrograma);
                    return;
                }
                // A null or missing file is replaced by the path from ja.ju.es(), and that path is
                // checked again below.
                if (nombreFichero == null || !File.Exists(nombreFichero)) { nombreFichero = Files.GetRutaAbsoluta(ja.ju.es()); }
                // The code path makes one rolling file named after the program, 15 backups of 5
                // MB, attached to the root by BasicConfigurator. Later loggers without appenders
                // of their own therefore write into this same file through the root.
                if (!LogManager.GetRepository().Configured && !File.Exists(nombreFichero))//configuración por código
                {
                    config4netModulo = nombrePrograma;
                    Logger logger = ((Logger)LogManager.GetRepository().GetLogger(nombrePrograma));
                    LogManager.GetRepository().GetLogger(nombrePrograma);
                    if (logger.Appenders.Count == 0)
                    {
                        string dir = Files.GetRutaAbsoluta(dirLog);
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        fileLog = System.IO.Path.Combine(dir, nombrePrograma + ".log");
                        RollingFileAppender fileAppender = new RollingFileAppender
                        {
                            Name = "BasicLoggerAppender",
                            File = fileLog,
                            StaticLogFileName = true,//nombre de fichero estático sin fecha
                            AppendToFile = true,
                            RollingStyle = RollingFileAppender.RollingMode.Size,
                            MaxSizeRollBackups = 15,
                            MaximumFileSize = "5MB",
                            PreserveLogFileNameExtension = true,
                            Encoding = Encoding.UTF8,
                        };
                        PatternLayout layout = new PatternLayout
                        {
                            ConversionPattern = ja.ju.eR()
                        };
                        fileAppender.Layout = layout;
                        layout.ActivateOptions();
                        fileAppender.ActivateOptions();
                        BasicConfigurator.Configure(fileAppender);
                    }
                    tipoLog = TipoLog.Log4Net;
                }
                else if (!LogManager.GetRepository().Configured || (nombrePrograma!= config4netModulo))
                {
                    ficheroConfigLog = nombreFichero;
                    config4netModulo = nombrePrograma;
                    if (File.Exists(nombreFichero))
                    {
                        XmlConfigurator.Configure(new FileInfo(nombreFichero));
                    }
                    else if (!LogManager.GetRepository().Configured)
                    {
                        BasicConfigurator.Configure();
                    }
                    // Rewrites the path of each root file appender. While dirLog is unchanged, a
                    // configured path becomes absolute and an empty one takes dirLog; once dirLog
                    // has been changed, every appender takes it.
                    foreach (var ap in ((Hierarchy)LogManager.GetRepository()).Root.Appenders)
                    {
                        if (ap as log4net.Appender.FileAppender != null)
                        {
                            log4net.Appender.FileAppender fa = (log4net.Appender.FileAppender)ap;
                            if (dirLog == ja.ju.eN())
                            {
                                if (fa.File == string.Empty || fa.File == Files.GetRutaAbsoluta(string.Empty)) { fa.File = Files.GetRutaAbsoluta(dirLog); }
                                else { fa.File = Files.GetRutaAbsoluta(fa.File); }
                            }
                            else
                            {
                                fa.File = Files.GetRutaAbsoluta(dirLog);
                            }
                            // Only a path ending with the ja.ju.DD() suffix gets the program name
                            // and .log appended, and only then is the appender reactivated so that
                            // it opens the new file.
                            if (fa.File.EndsWith(ja.ju.DD()))
                            {
                                fa.File = fa.File + nombrePrograma + ".log";
                                fa.ActivateOptions();
                            }
                            fileLog = fa.File;
                        }
                    }
                    tipoLog = TipoLog.Log4Net;
                }
                // Every path ends by registering the program's ILog, so the program gets an entry
                // in diLogs even when it shares the root appenders with another program.
                ILog log = LogManager.GetLogger(nombrePrograma);
                if (moduloPrincipal == null) { moduloPrincipal = nombrePrograma; }
                Util.SetValorDic(diLogs, nombrePrograma, log);
                AsignaModulo(nombrePrograma);
                Debug(string.Format(ja.ju.eo(), nombrePrograma, Process.GetCurrentProcess().Id));
                if (nombrePrograma == ja.ju.en())
                {
                    StackTrace();
                }
            }
        }
        #endregion

        #region asignar módulo y lugar
        /// <summary>
        /// Throws when the module was never registered, so a thread can only be bound to a module
        /// that has a sink. The binding is keyed by managed thread id, so each thread must call
        /// this for itself.
        /// </summary>
        public static void AsignaModulo(string nombreModulo, string lugar = null)
        {
            nombreModulo = Conv.Empty(nombreModulo, ja.ju.en());
            lock (diLogs)
            {
                if (!diLogs.ContainsKey(nombreModulo))
                {
                    throw new Exception(ja.ju.eU() + nombreModulo + ja.ju.bB());
                }
            }
            Util.SetValorDic(diModulos, Thread.CurrentThread.ManagedThreadId, nombreModulo);
            // A null lugar leaves the thread's current place as it is; AsignaLugar() with no
            // argument clears it.
            if (lugar != null)
            {
                AsignaLugar(lugar);
            }
        }
        /// <summary>
        /// Por si ya está establecido
        /// </summary>
        public static void AsignaLugar(string lugar = null)
        {
            // null removes the thread's place, so later entries get no prefix unless the call
            // passes one.
            if (lugar == null)
            {
                Util.DelValorDic(diLugares, Thread.CurrentThread.ManagedThreadId);
            }
            else
            {
                Util.SetValorDic(diLugares, Thread.CurrentThread.ManagedThreadId, lugar);
            }
        }
        #endregion

        #region escritura en log
        /// <summary>
        /// Nivel mínimo de información que debe quedar registrado en log
        /// </summary>
        public enum TipoMensaje
        {
            Info//información relevante del resultado de un proceso no error
            , Debug//excepciones tratadas o resultados de control para depuración
            , Error//excepciones no tratadas
            , Fatal//excepciones no tratadas que provocan error en programa, suelen estar previamente tratadas (provoca que se pare el programa)
            , Warning//errores que pueden repetirse
        }
        public static void Info(string texto)
        {
            Escribe(Log.TipoMensaje.Info, texto, null, null);
        }
        public static void Info(string texto, string lugar)
        {
            Escribe(Log.TipoMensaje.Info, texto, null, lugar);
        }
        /// <summary>
        /// Always returns true, so it can sit inside a boolean expression without changing the
        /// result.
        /// </summary>
        public static bool Debug(string texto)
        {
            Escribe(Log.TipoMensaje.Debug, texto, null, null);
            return true;
        }
        public static void Debug(string texto, string lugar)
        {
            Escribe(Log.TipoMensaje.Debug, texto, null, lugar);
        }
        /// <summary>
        /// The parameters are joined with a comma and a space; for example a and b give "a, b".
        /// </summary>
        public static void DebugFormatLugar(string lugar, params string[] param)
        {
            Escribe(Log.TipoMensaje.Debug, string.Join(", ", param), null, lugar);
        }

        public static void Error(Exception ex)
        {
            Error(ex, false);
        }
        public static void Error(Exception ex, bool mostrarError = false)
        {
            // The text combines the message, the ja.ju.eu() sequence and the exception's stack,
            // and the exception itself is passed as well, so the log4net layout receives both.
            Escribe(Log.TipoMensaje.Error, ex.Message + ja.ju.eu() + GetStackTrace(ex), ex, null);
            if (mostrarError)
            {
                // The dialog is modal and blocks the calling thread until it is closed.
                System.Windows.Forms.MessageBox.Show(ex.Message, ja.ju.En(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public static void Error(string texto, bool mostrarError = false)
        {
            Escribe(Log.TipoMensaje.Error, texto, null, null);
            if (mostrarError)
            {
                System.Windows.Forms.MessageBox.Show(texto, ja.ju.En(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public static void Error(string texto, Exception ex)
        {
            Escribe(Log.TipoMensaje.Error, texto, ex, null);
        }
        public static void Error(string texto, string lugar)
        {
            Escribe(Log.TipoMensaje.Error, texto, null, lugar);
        }
        public static void Error(Exception ex, string lugar)
        {
            Escribe(Log.TipoMensaje.Error, string.Empty, ex, lugar);
        }
        public static void Error(string texto, Exception ex, string lugar)
        {
            Escribe(Log.TipoMensaje.Error, texto, ex, lugar);
        }
        /// <summary>
        /// The tipo string chosen here decides, in LogMail, which level the text is logged at;
        /// evento becomes the ja.ju.eV() marker followed by the given text.
        /// </summary>
        public static void ErrorMail(string texto, bool urgente = false, string evento = "", bool cancelarEnvio = false)
        {
            LogMail(texto, urgente, ja.ju.eV(), ja.ju.eV() + evento, cancelarEnvio);
        }
        public static void ErrorMail(string texto, Log.TipoEvento evento, bool urgente = false, bool cancelarEnvio = false)
        {
            LogMail(texto, urgente, ja.ju.eV(), evento.ToString(), cancelarEnvio);
        }
        public static void ErrorMail(System.Exception ex, Log.TipoEvento evento, bool urgente = false, bool cancelarEnvio = false)
        {
            LogMail(ex.Message + GetStackTrace(ex), urgente, ja.ju.eV(), evento.ToString(), cancelarEnvio);
        }
        public static void DebugMail(string texto, Log.TipoEvento evento, bool urgente = false, bool cancelarEnvio = false)
        {
            LogMail(texto, urgente, ja.ju.ev(), evento.ToString(), cancelarEnvio);
        }
        public static void InfoMail(string texto, Log.TipoEvento evento, bool urgente = false, bool cancelarEnvio = false)
        {
            LogMail(texto, urgente, ja.ju.eW(), evento.ToString(), cancelarEnvio);
        }
        /// <summary>
        /// Vuelca la pila de llamadas con la secuencia de llamadas
        /// </summary>
        public static void StackTrace()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ja.ju.ew());
                // true asks for file, line and column, which are only filled where debug symbols
                // exist; without them they come back empty or zero.
                System.Diagnostics.StackTrace stacktrace = new System.Diagnostics.StackTrace(true);
                for (int fr = 1; fr < stacktrace.FrameCount; fr++)//stackframe[0] es el lugar donde se llama
                {
                    StackFrame objStackFrame = stacktrace.GetFrame(fr);
                    sb.AppendLine(string.Format(ja.ju.eX(), fr, objStackFrame.GetMethod().ToString(), objStackFrame.GetFileName(), objStackFrame.GetFileLineNumber(), objStackFrame.GetFileColumnNumber()));
                }
                Log.Debug(sb.ToString());
            }
            catch (Exception ex)
            {
                // A failure while building the dump is logged as an error instead of reaching the
                // caller.
                Log.Error(ex);
            }
        }
        #region persistencia de logMail
        /// <summary>
        /// Shared by the mail variants. It logs the text at the level that tipo selects and then,
        /// unless cancelarEnvio is set, adds a timestamped line with the thread, place and event to
        /// the mail batch.
        /// </summary>
        private static void LogMail(string texto, bool urgente, string tipo, string evento, bool cancelarEnvio)
        {
            // Text that Test.IsEmpty reports as empty is neither logged nor mailed.
            if (Test.IsEmpty(texto)) { return; }
            string lugar = GetLugar();
            if (lugar == null)
            {
                // With no place on the thread, the name of the method two frames up is used: frame
                // 0 is LogMail, frame 1 the public ErrorMail, DebugMail or InfoMail, and frame 2
                // their caller. A name equal to ja.ju.ex() is dropped.
                lugar = new System.Diagnostics.StackTrace().GetFrame(2)
                                .GetMethod().Name;
                if (lugar == ja.ju.ex()) { lugar = null; }
            }
            // C# case labels must be constants, so each pattern with a when guard compares tipo
            // against the strings at run time. A tipo that matches none is not logged but is still
            // mailed.
            switch (tipo)
            {
                case var v when v == ja.ju.eV():
                    Error(texto, lugar);
                    break;
                case var v when v == ja.ju.ev():
                    Debug(texto, lugar);
                    break;
                case var v when v == ja.ju.eW():
                    Info(texto, lugar);
                    break;
            }
            if (!cancelarEnvio)
            {
                AcumulaMail(string.Format(ja.ju.eY(),
                    DateTime.Now.ToString(ja.ju.bu()),
                    tipo,
                    Thread.CurrentThread.ManagedThreadId,
                    lugar,
                    evento,
                    texto), urgente);
            }
        }

        /// <summary>
        /// Adds text to the shared batch and sends the batch when the call is urgent or the
        /// deadline has passed. For example, a first non-urgent text at 10:00 sets the deadline to
        /// 10:20, and texts up to then only accumulate. The first call after 10:20, even one from
        /// Escribe with null text, sends them all and clears the deadline.
        /// </summary>
        internal static void AcumulaMail(string texto = null, bool urgente = false)
        {
            // When Mail.mailUrgente is true, every call is urgent.
            urgente = urgente || Mail.mailUrgente;
            // The batch and its deadline are read and changed only under the batch's lock, so
            // texts from several threads are neither lost nor mixed; the mail, which may log, is
            // sent outside it.
            string lote = null;
            lock (sbErrores)
            {
                if (texto != null && !Test.IsEmpty(texto))
                {
                    // An urgent text never starts a deadline; it sends everything waiting,
                    // including earlier non-urgent texts.
                    if (!urgente && proximoEnvio == DateTime.MinValue)
                    {
                        proximoEnvio = DateTime.Now.AddMinutes(20);
                    }
                    sbErrores.AppendLine(texto);
                }
                if (sbErrores.Length > 0)
                {
                    if (urgente || proximoEnvio < DateTime.Now)
                    {
                        // The batch is taken, cleared and the deadline reset as it is handed
                        // over, so the next non-urgent text starts a new deadline.
                        lote = sbErrores.ToString();
                        sbErrores.Clear();
                        proximoEnvio = DateTime.MinValue;
                    }
                }
            }
            if (lote != null)
            {
                // The whole batch goes as one body, prefixed by Mail.mailNombreProceso, together
                // with Mail.mailServidor and Mail.mailAdministrador.
                try
                { Mail.EnviarMailFromCola(ja.ju.eV(), null, Mail.mailServidor, ja.ju.ey(), Mail.mailNombreProceso + ja.ju.bj() + lote, Mail.mailAdministrador, false, null, false); }
                catch
                {
                    // A batch that could not be handed over waits for the next send.
                    lock (sbErrores) { sbErrores.Insert(0, lote); }
                    throw;
                }
            }
        }

        /// <summary>
        /// parar último intento con excepción no capturada o añadida a la lista de no capturadas
        /// </summary>
        public static void ErrorMail(System.Exception ex, bool urgente = false, string evento = "")
        {
            // Here frame 1 is already the caller, because this overload is called directly rather
            // than through LogMail.
            string lugar = GetLugar();
            if (lugar == null)
            {
                lugar = new System.Diagnostics.StackTrace().GetFrame(1)
                .GetMethod().Name;
                if (lugar == ja.ju.ex()) { lugar = null; }
            }
            // Logs through Error(ex, lugar) and then queues its own line with the place, event,
            // message and stack. No cancelarEnvio is offered, so this always queues.
            Error(ex, lugar);
            AcumulaMail(ja.ju.eZ() + lugar + ja.ju.BX() + evento + ja.ju.BJ() + ex.Message + Environment.NewLine + ex.StackTrace, urgente);
        }
        public static void ErrorMail(string texto, Exception ex, bool urgente = false, string evento = "")
        {
            string lugar = GetLugar();
            if (lugar == null)
            {
                lugar = new System.Diagnostics.StackTrace().GetFrame(1)
                .GetMethod().Name;
                if (lugar == ja.ju.ex()) { lugar = null; }
            }
            // The logged entry records only the exception; texto goes into the mail alone.
            Error(ex, lugar);
            AcumulaMail(ja.ju.eZ() + lugar + ja.ju.BX() + evento + ja.ju.BJ() + texto + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace, urgente);
        }
        #endregion
        public static void Fatal(string texto)
        {
            Escribe(Log.TipoMensaje.Fatal, texto, null, null);
        }
        public static void Fatal(string texto, string lugar)
        {
            Escribe(Log.TipoMensaje.Fatal, texto, null, lugar);
        }
        public static void Warning(string texto)
        {
            Escribe(Log.TipoMensaje.Warning, texto, null, null);
        }
        public static void Warning(string texto, string lugar)
        {
            Escribe(Log.TipoMensaje.Warning, texto, null, lugar);
        }
        public static string GetLugar()
        {
            // Reads the calling thread's place from diLugares, under the lock it is written under.
            lock (diLugares) { return Util.GetValorDic(diLugares, Thread.CurrentThread.ManagedThreadId); }
        }

        /// <param name="lugar">Si es null busca en la propiedad estática Lugar</param>
        private static void Escribe(Log.TipoMensaje tipo, string texto, Exception ex, string lugar, string modulo = null)
        {
            // Every call asks Cache.DateTruePeriodico, with 30 and the ja.ju.ez() key, whether to
            // flush the mail. AcumulaMail(null, false) sends only when a batch is waiting and its
            // deadline has passed.
            if (Cache.DateTruePeriodico(30, ja.ju.ez()))
            {
                AcumulaMail(null, false);
            }
            // On OutOfMemoryException the process working set is logged in megabytes (for example,
            // 524288000 bytes gives 500) before Procesos is asked to free memory.
            if (ex is OutOfMemoryException)
            {
                try { Debug(ja.ju.FA() + (Process.GetCurrentProcess().WorkingSet64 / 1024.0 / 1024.0).ToString(ja.ju.BY()) + ja.ju.Fa()); } catch (Exception e) { Error(e); }
                Procesos.RamLibre();
                Procesos.RecolectorBasura(true, true);
            }
            if (lugar == null)
            {
                lugar = GetLugar();
            }
            // Error entries are kept in Cache for ten seconds under fixed ja.ju keys. They also
            // get a place from the stack when none is set: frame 0 is Escribe, frame 1 the public
            // method such as Error, and frame 2 its caller.
            if (tipo == TipoMensaje.Error)
            {
                Cache.Set(texto, DateTime.Now.AddSeconds(10), ja.ju.FB());
                Cache.Set(ex, DateTime.Now.AddSeconds(10), ja.ju.Fb());
                if (lugar == null)
                {
                    lugar = new System.Diagnostics.StackTrace().GetFrame(2)
                                .GetMethod().Name;
                    if (lugar == ja.ju.ex()) { lugar = null; }
                }
            }
            // null here means no module could be found or created. Nothing is then written to a
            // sink, but the console echo and nuevaEntrada still run.
            modulo = GetModulo(modulo);
            if (modulo != null)
            {
                // Only Debug entries are filtered: they are dropped when the global switch is off
                // or this thread is turned off in LogFiltro.
                if (tipo == TipoMensaje.Debug && !LogFiltro.IsOnHilo()) { return; }
                // With a place, the text goes through Conv.Empty with the exception's message as
                // the alternative and is then prefixed by the place and the ja.ju.aC() separator.
                if (lugar != null) { texto = lugar + ja.ju.aC() + Conv.Empty(texto, ex != null ? ex.Message : null); }
                if (tipoLog == TipoLog.Log4Net)
                {
                    EscribeLog4Net(tipo, texto, ex, modulo);
                }
                else if (tipoLog == TipoLog.Invalido)
                {
                    // No log4net appender renders the exception here, so its message and stack are
                    // appended to the text itself.
                    if (ex != null) { texto += Environment.NewLine + ex.Message + GetStackTrace(ex); }
                    Consola(texto);
                }
                else if (tipoLog == TipoLog.Memoria)
                {
                    if (ex != null) { texto += Environment.NewLine + ex.Message + GetStackTrace(ex); }
                    // The table and the module's text are used under the diLogs lock, as modules
                    // are created under it.
                    lock (diLogs)
                    {
                        var txtMem = diLogs[modulo] as StringBuilder;
                        if (txtMem != null)
                        {
                            // Memory is capped at 150,000,000 characters per module. Reaching the
                            // cap clears everything and starts again with a marker line, so older
                            // entries are lost rather than trimmed.
                            if (txtMem.Length >= 150000000) { txtMem.Clear(); txtMem.AppendLine(ja.ju.FC()); }
                            txtMem.AppendLine(string.Format(ja.ju.Fc(), DateTime.Now, tipo, Thread.CurrentThread.ManagedThreadId, texto));
                        }
                    }
                }
            }
            if (escribirEnConsola)
            {
                // This echo is in addition to whatever the sink got; Consola adds the time and
                // thread and also writes to trace.
                Consola(tipo.ToString() + ja.ju.BJ() + texto);
            }
            if (nuevaEntrada != null)
            {
                nuevaEntrada(tipo, DateTime.Now, Conv.Remove(texto, ja.ju.eu()));//textoSinSaltos
            }
        }
        /// <summary>
        /// Devuelve la pila de llamadas original donde se creo la excepción (si la hay), con un salto de línea previo
        /// </summary>
        public static string GetStackTrace(Exception ex, bool saltoLinea = true)
        {
            // A null ex throws inside the try and produces an empty string instead.
            try
            {
                return (saltoLinea ? Environment.NewLine : string.Empty) + ex.StackTrace;
            }
            catch { }
            return string.Empty;
        }
        /// <summary>
        /// Si modulo es null asigna Thread.CurrentThread.ManagedThreadId (si no se ha establecido antes con AsignaModulo)
        /// </summary>
        public static string GetModulo(string modulo)
        {
            // Looks up the module at most twice. If neither the name, the thread binding nor
            // moduloPrincipal gives one, it starts a log with the original name through
            // InicializaLog and tries again; a second miss returns null. For example, the first
            // Info before any setup creates the default module, which AsignaModulo binds to the
            // thread, and the second pass returns it.
            string modOriginal = modulo;
            bool segundaVuelta = false;
            while (true)
            {
                // Each table is read under the lock it is written under.
                if (modulo == null)
                {
                    lock (diModulos)
                    {
                        if (!diModulos.TryGetValue(Thread.CurrentThread.ManagedThreadId, out modulo)) { modulo = moduloPrincipal; }
                    }
                }
                else
                {
                    lock (diLogs)
                    {
                        if (!diLogs.ContainsKey(modulo)) { modulo = moduloPrincipal; }
                    }
                }
                if (modulo == null)
                {
                    if (segundaVuelta)//tb ha entrado en el else, no se ha encontrado nada
                    {
                        break;
                    }
                    segundaVuelta = true;
                    {
                        modulo = modOriginal;
                        InicializaLog(modulo);
                    }
                }
                else
                {
                    return modulo;
                }
            }
            return null;
        }
        private static void EscribeLog4Net(Log.TipoMensaje tipo, string texto, Exception ex, string modulo)
        {
            // Calls the ILog method for the level; Warning, Error and Fatal carry the exception. A
            // module whose sink isn't an ILog is skipped, and any exception, such as one for an
            // unknown module, goes to Consola.
            try
            {
                ILog log;
                lock (diLogs) { log = diLogs[modulo] as ILog; }
                if (log == null) { return; }
                switch (tipo)
                {
                    case TipoMensaje.Info:
                        log.Info(texto);
                        break;
                    case TipoMensaje.Debug:
                        log.Debug(texto);
                        break;
                    case TipoMensaje.Error:
                        log.Error(texto, ex);
                        break;
                    case TipoMensaje.Fatal:
                        log.Fatal(texto, ex);
                        break;
                    case TipoMensaje.Warning:
                        log.Warn(texto, ex);
                        break;
                }
            }
            catch (Exception e)
            {
                Consola(e.Message);
            }
        }
        public static void ConsolaDebug(string mensaje)
        {
        }
        public static void Consola(string mensaje)
        {
            try
            {
                // Prefixes the time and thread id. The console gets the line only when
                // escribirEnConsola is set, trace output always gets it, and any failure is
                // swallowed.
                mensaje = DateTime.Now.ToString() + ja.ju.FD() + Thread.CurrentThread.ManagedThreadId.ToString() + ja.ju.Fd() + mensaje;
                if (escribirEnConsola)
                {
                    Console.WriteLine(mensaje);
                }
                System.Diagnostics.Trace.WriteLine(mensaje);
            }
            catch { }
        }
        #endregion

        #region cerrar log
        /// <summary>
        /// Shuts down log4net or empties the memory text of every module, then clears the module
        /// and thread tables. Errors go to Consola, and the tables are cleared either way.
        /// </summary>
        private static void CerrarLog()
        {
            try
            {
                var alEliminar = new List<string>();
                foreach (var par in diLogs)
                {
                    if (tipoLog == TipoLog.Log4Net)
                    {
                        var log = par.Value as ILog;
                        if (log != null)
                        {
                            log.Logger.Repository.Shutdown();
                        }
                    }
                    else if (tipoLog == TipoLog.Memoria)
                    {
                        var txtMem = par.Value as StringBuilder;
                        if (txtMem != null) { txtMem.Clear(); }
                    }
                    alEliminar.Add(par.Key);
                }
                if (tipoLog == TipoLog.Log4Net)
                {
                    LoggerManager.Shutdown();
                }
                foreach (var modulo in alEliminar)
                {
                    diLogs.Remove(modulo);
                }
                var alEliminarHilo = new List<int>();
                foreach (var par in diModulos)
                {
                    if (diLogs.ContainsKey(par.Value)) { alEliminarHilo.Add(par.Key); }
                }
                foreach (var hilo in alEliminarHilo)
                {
                    diModulos.Remove(hilo);
                }
            }
            catch (Exception ex)
            {
                Consola(ex.Message);
            }
            diLogs.Clear();
            diModulos.Clear();
        }
        #endregion

        public static void ClearMemoria(string modulo = null)
        {
            // Finds the module the same way Escribe does and empties its text, a StringBuilder as in
            // memory mode; a module whose sink is not one, as in log4net mode, is left alone.
            modulo = GetModulo(modulo);
            if (modulo == null) { return; }
            lock (diLogs) { (diLogs[modulo] as StringBuilder)?.Clear(); }
        }

        private static StringBuilder GetTxtMemoria(string modulo = null)
        {
            modulo = GetModulo(modulo);
            if (modulo == null) { return null; }
            lock (diLogs) { return diLogs[modulo] as StringBuilder; }
        }
        public static string GetLogMemoria(string modulo = null)
        {
            // Returns null when no module is found, or when the module's sink is not a
            // StringBuilder, as in log4net mode.
            var txtMem = GetTxtMemoria(modulo);
            if (txtMem == null) { return null; }
            lock (diLogs) { return txtMem.ToString(); }
        }

        /// <summary>
        /// Switches for Debug output: activaLog turns it off for every thread, and lisActivaHilo
        /// lists the threads that are turned off. A temporary change opened with Ini is remembered
        /// in Cache under a per-thread key, with 0 standing for the global switch, until Fin closes
        /// it.
        /// </summary>
        public static class LogFiltro
        {
            public enum Temporal
            {
                No,
                Ini,
                Fin
            }
            /// <summary>
            /// Decides whether On or OnHilo should apply activar, caching whether an Ini actually
            /// changed the state. Trace: with the switch on, On(Ini, false) stores true and turns
            /// it off; On(Fin) finds true, removes it and applies activar true. If it was already
            /// off, Ini stores false, Fin returns false, and the switch stays off.
            /// </summary>
            private static bool CambiaTemporal(Temporal temporal, bool activar, bool antiguoEstadoActivar, int hilo)
            {
                object tmp = Cache.Get(string.Format(ja.ju.Jf(), hilo));
                // A plain change first closes any open temporary change and then always applies.
                if (temporal == Temporal.No)
                {
                    if (tmp != null)
                    {
                        if (hilo == 0) { On(Temporal.Fin, true); }
                        else { OnHilo(Temporal.Fin, true); }
                    }
                    return true;
                }
                else if (temporal == Temporal.Ini)
                {
                    // A repeated Ini closes the previous one before storing its own flag.
                    if (tmp != null)
                    {
                        tmp = null;
                        if (hilo == 0) { On(Temporal.Fin, true); }
                        else { OnHilo(Temporal.Fin, true); }
                    }
                }
                if (tmp != null)
                {
                    Cache.Del(string.Format(ja.ju.Jf(), hilo));
                    if (!Conv.Bool(tmp))//estado iba a estar activar pero vuelve al estado de antes del temporal
                    {
                        return false;
                    }
                }
                else//ini
                {
                    // Fin with no open Ini changes nothing.
                    if (temporal == Temporal.Fin)
                    {
                        return false;
                    }
                    Cache.Set(activar != antiguoEstadoActivar, string.Format(ja.ju.Jf(), hilo));
                }
                return true;
            }
            /// <param name="temporal">puede repetir Ini, hasta que se cierre con Fin, para iniciar y finalizar con el mismo estado, no siguiendo el estado general, con activar false</param>
            public static void OnHilo(Temporal temporal, bool activar = true)
            {
                int hilo = Thread.CurrentThread.ManagedThreadId;
                // For a thread, the old state counts as on when the thread is not in
                // lisActivaHilo. activar true removes the thread from the list, and false adds it
                // only once.
                if (!CambiaTemporal(temporal, activar, !lisActivaHilo.Contains(hilo), hilo)) { return; }
                if (activar)
                {
                    lisActivaHilo.Remove(hilo);
                }
                else
                {
                    if (!lisActivaHilo.Contains(hilo)) { lisActivaHilo.Add(hilo); }
                }
            }
            /// <param name="temporal">puede repetir Ini, hasta que se cierre con Fin, para iniciar y finalizar con el mismo estado, no siguiendo el estado general, con activar false</param>
            public static void On(Temporal temporal, bool activar = true)
            {
                // The global switch: false silences Debug on every thread, whatever lisActivaHilo
                // holds.
                if (!CambiaTemporal(temporal, activar, activaLog, 0)) { return; }
                activaLog = activar;
            }
            public static void OnHilo(bool activar)
            {
                OnHilo(Temporal.No, activar);
            }
            public static void On(bool activar)
            {
                On(Temporal.No, activar);
            }
            public static bool IsOnHilo()
            {
                // Both conditions must hold: the global switch is on and the thread is not in the
                // list.
                if (activaLog && !lisActivaHilo.Contains(Thread.CurrentThread.ManagedThreadId)) { return true; }
                return false;
            }
            public static bool IsOn()
            {
                return activaLog;
            }
            private static bool activaLog = true;
            private static List<int> lisActivaHilo = new List<int>();
            public static bool executeReader = true;
            public static bool fill = true;
            public static bool executeScalar = true;
            public static bool executeNonQuery = true;
            public static bool hilo = true;
            public static bool crea = true;
            public static bool abre = true;
            public static bool cierra = true;
            public static bool elimina = true;
            public static bool error = true;
        }
    }
}
