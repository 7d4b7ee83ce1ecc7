/*
 * Wraps a Windows Forms WebBrowser so a worker thread can drive it one step at a time. Cargar and
 * Invocar reset the load counters and the AutoResetEvent bloqueoWeb, start a navigation or a DOM
 * event, and then call Espera. Espera blocks until CapturaCarga has counted enough completed
 * loads, whether they came from DocumentCompleted or from a cancelled BeforeNavigate2. The URL
 * filters filtroCompletas and filtroCancelar decide which navigations count, which are cancelled
 * and which replace the cached HtmlDocument in doc. Element lookups and waits poll doc every 250
 * ms and share one Mutex with the event handlers, while pauses are randomised around per-type base
 * values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Mime;
using System.Security.Policy;
using System.Linq;
using System.Security;
using System.Runtime.ExceptionServices;

namespace Utilidades
{
    /// <summary>
    /// Clase de utilidad para la gestión del navegador
    /// </summary>
    public class WebBrowserUtil
    {
        /// <summary>
        /// Delegado para eventos de espera
        /// </summary>
        public delegate void delegadoEnEspera(bool esperar);

        /// <summary>
        /// Delegado para eventos de espera
        /// </summary>
        public delegate void delegadoMiliEspera(int mili);

        #region External

        /// <summary>Finds a window by class name or window name</summary>
        /// <param name="lpClassName">The class name of the window</param>
        /// <param name="lpWindowName">The window name</param>
        /// <returns>Window handle</returns>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>Gets the foreground window handle</summary>
        /// <returns>The active window handle</returns>
        [System.Runtime.InteropServices.DllImport("User32.dll")] private static extern IntPtr GetForegroundWindow();

        /// <summary>Gets the title/caption for a window handle</summary>
        /// <returns>The length of the returned string</returns>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int count);
        #endregion

        /// <summary>
        /// Evento para indicar que se entra o se sale en espera
        /// </summary>
        public event delegadoEnEspera EnEspera;

        /// <summary>
        /// Evento para indicar mili sec espera y su numero
        /// </summary>
        public event delegadoMiliEspera MiliEspera;

        /// <summary>
        /// Evento para saber cuando está listo el navegador
        /// </summary>
        public ManualResetEvent bloqueoEsperas = new ManualResetEvent(false);

        /// <summary>
        /// Evento para saber cuando está listo el navegador
        /// </summary>
        public AutoResetEvent bloqueoWeb = new AutoResetEvent(false);

        /// <summary>
        /// Evento de inicio
        /// </summary>
        public ManualResetEvent bloqueoInicio = new ManualResetEvent(false);

        /// <summary>
        /// Bolqueo al interceptar
        /// </summary>
        private delegate void delegadoNavegacion(object sender, ref object url, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool cancel);

        /// <summary>
        /// Tiempo minimo de espera al llenar páginas antes de clickar
        /// </summary>
        private int esperaMinClick = 1000;

        /// <summary>
        /// Numero de cargas completas
        /// </summary>
        public int numCargasCompletas;

        /// <summary>
        /// Numero de cargas completas que no pasan el filtro
        /// </summary>
        public int numCargasCompletasSinFiltro;

        /// <summary>
        /// tiempo que hay de espera entre lectura del fichero para ver si ha finalizado su descarga.
        /// Se aumenta este tiempo si tarda mucho la descarga
        /// </summary>
        public int esperaMinFichero = 5;

        /// <summary>
        /// Navegador
        /// </summary>
        public WebBrowser webB = null;

        /// <summary>
        /// Documenot del navegador
        /// </summary>
        public HtmlDocument doc = null;

        /// <summary>
        /// Document child
        /// </summary>
        public object docChild = null;

        /// <summary>
        /// Ruta del fichero a descargar
        /// </summary>
        public string rutaFichero = null;

        /// <summary>
        /// Se actualiza al pulsar un enlace a descargar fichero
        /// </summary>
        public int cargasFichero;

        /// <summary>
        /// Indica si se ha descargado el fichero
        /// </summary>
        public bool ficheroDescargado;

        /// <summary>
        /// Depuración del número de cargas
        /// </summary>
        public bool debugNumCargas;

        /// <summary>
        /// Último post de navegación
        /// </summary>
        public byte[] ultimoPost;

        /// <summary>
        /// Filtro de urls que cuentan como cargas completas
        /// </summary>
        public string[] filtroCompletas;

        /// <summary>
        /// Filtro de urls cuya navegación se cancela
        /// </summary>
        public string[] filtroCancelar;

        /// <summary>
        /// Espera alternativa en milisegundos cuando hay filtro de completas
        /// </summary>
        public int? miliSegEsperaAlternativaFiltroCompletas;

        /// <summary>
        /// Salto de alerta
        /// </summary>
        public bool saltoAlerta;

        /// <summary>
        /// Mostrar alerta
        /// </summary>
        public bool mostrarAlerta;

        /// <summary>
        /// Número de alertas
        /// </summary>
        public int numAlertas;

        /// <summary>
        /// Id del elemento a esperar después de cargar
        /// </summary>
        public string idEsperaDespuesDeCarga;

        /// <summary>
        /// Última URL de navegación
        /// </summary>
        public string ultimaUrl = String.Empty;

        /// <summary>
        /// Última URL completa de navegación
        /// </summary>
        public string ultimaUrlCompleta = String.Empty;

        /// <summary>
        /// Lista de urls navegadas excluyendo las que quedan cortadas por el filtro de cortar
        /// </summary>
        public List<string> listUrl = new List<string>();

        /// <summary>
        /// Cancela navegación
        /// </summary>
        public int cancelarNavegacion = 0;

        /// <summary>
        /// Random para las esperas
        /// </summary>
        private Random random = new Random();

        /// <summary>
        /// Diccionario de esperas
        /// </summary>
        private Dictionary<string, int> diccionarioEsperas = new Dictionary<string, int>();

        /// <summary>
        /// Minutos máximos de espera de página
        /// </summary>
        public double minMaxEsperaPagina = 5d;

        /// <summary>
        /// Segundos de timeout al esperar elementos
        /// </summary>
        public int segTimeoutEspera = 60;

        /// <summary>
        /// Mutex de acceso al documento
        /// </summary>
        public Mutex mutex = new Mutex();

        #region fecha actividad
        /// <summary>
        /// Última fecha de actividad de navegador (más permisivo que esperar carga)
        /// </summary>
        public DateTime fechaActividad = DateTime.MinValue;
        #endregion

        #region Capturar fichero
        /// <summary>
        /// User agent del navegador
        /// </summary>
        public static string userAgent = null;

        /// <summary>
        /// Ya se ha establecido la versión del IE
        /// </summary>
        public static bool versionIEEstablecida = false;

        /// <summary>
        /// respuesta ver al fijar IE
        /// </summary>
        public static WebBrowserHelper.RespuestaFixBrowserVersion respuestaVersionIE = WebBrowserHelper.RespuestaFixBrowserVersion.NoCambio;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="webB">WebBrowser</param>
        /// <param name="esperaWeb">Espera máxima de página o fichero</param>
        /// <param name="esperaMin">Espera minima al clickar</param>
        public WebBrowserUtil(WebBrowser webB, int esperaWeb = 1000, int esperaMin = 1000, uint versionNavegador = 0)
        {
            // "pagina" is the default wait type used by Esperar, GetEspera and Espera. Its value
            // is the base that GetEspera randomises around, so the default of 1000 gives page
            // waits between 500 and 1500 ms.
            diccionarioEsperas.Add("pagina", esperaWeb);
            esperaMinClick = esperaMin;

            // versionIEEstablecida is static, so only the first instance in the process calls
            // FixBrowserVersion. Later instances reuse the stored respuestaVersionIE.
            if (!versionIEEstablecida)
            {
                try
                {
                    // The flag is set before the call, so a call that throws is swallowed by the
                    // empty catch and is never retried by another instance.
                    versionIEEstablecida = true;
                    respuestaVersionIE = WebBrowserHelper.FixBrowserVersion((int)versionNavegador);
                }
                catch { }
            }

            #region Evento bloqueo
            // The handler is kept in a field so that the same delegate instance is added in
            // AsignarWebBrowser and removed in EliminaWebBrowser. It must exist before
            // AsignarWebBrowser runs, because the worker queued there subscribes it.
            BloqueoNavActual = new delegadoNavegacion(Navegando);
            #endregion

            // The call also queues the thread-pool hook for BeforeNavigate2 and later sets
            // bloqueoInicio. Cargar and Ready block until that has happened.
            AsignarWebBrowser(webB);
        }

        /// <summary>
        /// Envento de bloqueo de Navegación
        /// </summary>
        delegadoNavegacion BloqueoNavActual = null;

        /// <summary>
        /// Evento que se ejecuta cuando se está navegando de una página a otra
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="url"></param>
        /// <param name="Flags"></param>
        /// <param name="TargetFrameName"></param>
        /// <param name="PostData"></param>
        /// <param name="Headers"></param>
        /// <param name="cancel"></param>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        [SecuritySafeCritical()]
        void Navegando(object sender, ref object url, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers, ref bool cancel)
        {
            try
            {
                // The handler runs on the browser's thread and takes the same Mutex as
                // webB_DocumentCompleted and the lookups, so counters, listUrl and doc are never
                // changed in the middle of a search. A Mutex can be re-entered by the thread that
                // owns it, which is why calling CapturaCarga from inside the lock does not block.
                mutex.WaitOne();
                // url arrives as a COM variant, so it is converted through dynamic before it is
                // compared as a string.
                string ruta = ((dynamic)url).ToString();
                Log.Debug("Navegando... url: " + ruta);

                // about:blank navigations are neither recorded, counted nor cancelled. They only
                // pass through the logging.
                if (ruta != "about:blank")
                {
                    // With no filter every URL matches. Otherwise the first entry that matches
                    // wins: an entry that begins with an asterisk is tested with StartsWith using
                    // the rest of the entry, and any other entry is tested with Contains.
                    if (filtroCompletas == null || filtroCompletas.FirstOrDefault(s => s.StartsWith("*") ? ruta.StartsWith(s.Substring(1)) : ruta.Contains(s)) != null)
                    {
                        ultimaUrl = ruta;
                        listUrl.Add(ruta);
                        // The post body is kept only when the COM argument really is a byte array;
                        // otherwise ultimoPost becomes null.
                        ultimoPost = PostData as byte[];

                        // cancelarNavegacion counts down one step per matching navigation. Set to
                        // 2, the first matching navigation takes it from 2 to 1 and goes ahead;
                        // the second takes it from 1 to 0, is counted as a completed load and is
                        // cancelled. At 0 nothing is cancelled here.
                        if (cancelarNavegacion > 0)
                        {
                            cancelarNavegacion--;

                            if (cancelarNavegacion == 0)
                            {
                                // The cancelled navigation will never raise DocumentCompleted, so
                                // it is counted here instead. That releases any Espera waiting for
                                // it.
                                CapturaCarga(ruta);

                                cancel = true; // Cancela la navegación y el post parece que no
                            }
                        }
                    }
                    else if (filtroCancelar != null && filtroCancelar.FirstOrDefault(s => ruta.StartsWith(s)) != null)
                    {
                        // This branch is reached only for URLs that failed filtroCompletas. A URL
                        // that passes the completion filter is never cancelled by filtroCancelar,
                        // and here every entry is compared with StartsWith.
                        Log.Debug("Intento de Navegar evitado: " + ruta);
                        cancel = true;
                    }
                }

                Log.Debug("Fin Navegando... url: " + ruta);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                // The release sits in finally, so an exception logged above never leaves the Mutex
                // held by the browser thread.
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Establece la espera seleccionada o de página
        /// </summary>
        /// <param name="tipo">Tipo de espera</param>
        /// <param name="espera">Tiempo de espera</param>
        public void SetEspera(Enum tipo, int espera)
        {
            // The enum value's name becomes the dictionary key, so an enum member and a string
            // with the same text refer to the same wait.
            SetEspera(espera, tipo.ToString());
        }

        /// <summary>
        /// Establece la espera seleccionada o de página
        /// </summary>
        /// <param name="espera">Tiempo de espera</param>
        /// <param name="tipo">Tipo de espera</param>
        public void SetEspera(int espera, string tipo = "pagina")
        {
            // The method adds or replaces the entry, so calling it again for the same type simply
            // overwrites the base time.
            if (diccionarioEsperas.ContainsKey(tipo))
            {
                diccionarioEsperas[tipo] = espera;
            }
            else
            {
                diccionarioEsperas.Add(tipo, espera);
            }
        }

        /// <summary>
        /// Espera lo indicado con la espera seleccionada o estándar
        /// </summary>
        /// <param name="tipo">Tipo de espera</param>
        /// <param name="miliSegMin">tiempo minimo de espera</param>
        public void Esperar(Enum tipo, int miliSegMin = 0)
        {
            // The randomised value is passed on as a fixed base with minimum 0. That second
            // Esperar randomises it again, so the final pause can fall between a quarter and more
            // than double the stored base.
            Esperar(GetEspera(tipo.ToString(), miliSegMin), 0);
        }

        /// <summary>
        /// Espera lo indicado con la espera seleccionada o de página
        /// </summary>
        /// <param name="tipo">Tipo de espera</param>
        /// <param name="miliSegMin">Tiempo mínimo de espera</param>
        public void Esperar(string tipo = "pagina", int miliSegMin = 0)
        {
            Esperar(GetEspera(tipo, miliSegMin), 0);
        }

        /// <summary>
        /// Espera lo indicado con la espera seleccionada, si nos ponemos límite mínimo y máximo de esperas.
        /// </summary>
        /// <param name="miliSeg"></param>
        /// <param name="miliSegMin">Número de mili segundos de espera, si es 0 usa el máximo también</param>
        public void Esperar(int miliSeg, int miliSegMin = 0)
        {
            // The value is randomised once here and then waited as given; EsperarFijo does no
            // further scaling.
            EsperarFijo(GetEspera(miliSeg, miliSegMin));
        }

        /// <summary>
        /// Espera milisegundos prefijados
        /// </summary>
        /// <param name="miliSeg">Milisegundos de espera</param>
        /// <returns></returns>
        public void EsperarFijo(int miliSeg)
        {
            // Zero or negative values return immediately and do not raise MiliEspera.
            if (miliSeg > 0)
            {
                if (MiliEspera != null) MiliEspera(miliSeg);

                // WaitOne with a timeout acts as a sleep that can be interrupted. Setting
                // bloqueoEsperas ends this wait early, and because it is a ManualResetEvent, every
                // later wait also returns at once until it is Reset.
                bloqueoEsperas.WaitOne(miliSeg);
            }
        }

        /// <summary>
        /// Recibe datos de espera y saca su máximo y mínimo
        /// </summary>
        /// <param name="tipo">Tipo de espera</param>
        /// <param name="miliSegMin">Tiempo de espera a posteriori si no tiene tiempo</param>
        /// <returns></returns>
        public int GetEspera(Enum tipo, int miliSegMin = 0)
        {
            return GetEspera(tipo.ToString(), miliSegMin);
        }

        /// <summary>
        /// Recibe datos de espera y saca su máximo y mínimo dependiendo si ha procesado páginas o no
        /// </summary>
        /// <param name="tipo">Tipo de espera</param>
        /// <param name="miliSegMin">Tiempo de espera a posteriori si no tiene tiempo</param>
        /// <returns></returns>
        public int GetEspera(string tipo = "pagina", int miliSegMin = 0)
        {
            int espera = 1000;

            // When the type is missing, TryGetValue writes 0 into espera, overwriting the 1000
            // above. GetEspera(0, miliSegMin) then returns just miliSegMin, so an unknown type
            // waits only the minimum, or not at all when that is 0.
            diccionarioEsperas.TryGetValue(tipo, out espera);

            return GetEspera(espera, miliSegMin);
        }

        /// <summary>
        /// Recibe datos de espera de página y saca su máximo y mínimo de espera
        /// </summary>
        /// <param name="miliSegMin">Mili Segs mínimos de espera</param>
        /// <returns></returns>
        public int GetEsperaPagina(int miliSegMin = 0)
        {
            return GetEspera("pagina", miliSegMin);
        }

        /// <summary>
        /// Recibe datos de espera y saca su máximo y mínimo de espera
        /// </summary>
        /// <param name="miliSeg">Mili Segs máximo de espera</param>
        /// <param name="miliSegMin">Mili Segs mínimos de espera, si es 0 usa el máximo también</param>
        /// <returns></returns>
        public int GetEspera(int miliSeg, int miliSegMin = 0)
        {
            #region Max mili segundos de espera
            // A base of 0 or int.MaxValue disables randomisation and returns the minimum
            // unchanged, for example 0 when no minimum is given.
            if (miliSeg == 0 || miliSeg == int.MaxValue) return miliSegMin;
            #endregion

            // The range is the base plus or minus half of it, with integer division. A base of
            // 1000 gives division 500, so the range runs from 500 to 1500.
            int division = miliSeg / 2;
            int espMin = miliSeg - division;

            if (espMin < miliSegMin) espMin = miliSegMin;
            int espMax = miliSeg + division;

            // With miliSegMin 1200 and base 1000, espMin becomes 1200 and the result lies between
            // 1200 and 1500. With miliSegMin 2000 the minimum exceeds espMax, so exactly 2000 is
            // returned. A base of 1 gives espMin 1 and espMax 1, so 1 is returned.
            if (espMax > espMin)
            {
                // Random.Next excludes its upper bound, so the +1 makes espMax itself a possible
                // result.
                miliSeg = random.Next(espMin, espMax + 1);
            }
            else
            {
                miliSeg = espMin;
            }

            return miliSeg;
        }

        /// <summary>
        /// Reasigna el explorador a utilizar en la instancia
        /// </summary>
        /// <param name="webB">Explorador</param>
        public void AsignarWebBrowser(WebBrowser webB)
        {
            // The previous control is stopped and unhooked first, so events from an old browser
            // never touch the counters of this instance.
            EliminaWebBrowser();

            this.webB = webB;
            // DocumentCompleted is subscribed at once, but BeforeNavigate2 is hooked only later by
            // the worker, once the ActiveX object exists. Navigations before that point are not
            // filtered or cancelled.
            webB.DocumentCompleted += webB_DocumentCompleted;

            #region Desbloqueo para la primera página
            // The hook runs on a pool thread, so the constructor returns without waiting for the
            // control's underlying COM object to be created.
            ThreadPool.QueueUserWorkItem(delegate
            {
                dynamic activeXInstance;

                try
                {
                    // The loop polls until ActiveXInstance is non-null. It pauses 50 ms only when
                    // reading the property throws; a null result loops again immediately after the
                    // DoEventsBlockingInput call.
                    while (true)
                    {
                        UtilForm.DoEventsBlockingInput();

                        try
                        {
                            if (webB.ActiveXInstance != null) break;
                        }
                        catch
                        {
                            Thread.Sleep(50);
                        }
                    }

                    activeXInstance = webB.ActiveXInstance;

                    // The COM event is subscribed through dynamic, using the stored delegate whose
                    // signature carries the ref parameters, including the cancel flag.
                    activeXInstance.BeforeNavigate2 += BloqueoNavActual;
                }
                catch { }

                // bloqueoInicio is set even when hooking failed. Ready and Cargar therefore never
                // hang on a broken hook; they just run without navigation filtering.
                bloqueoInicio.Set(); // Activa en cualquier caso
            }
            );
            #endregion
        }

        /// <summary>
        /// Deja el navegador en blanco
        /// </summary>
        public void EliminaWebBrowser()
        {
            if (webB != null)
            {
                // A short one-second stop, then the handlers are removed so that later loads of
                // the old control stop touching this instance.
                PararCarga(1);

                try
                {
                    webB.DocumentCompleted -= webB_DocumentCompleted;
                    doc_Remove();

                    // Reading ActiveXInstance can throw for a disposed control. The catch logs it
                    // and still clears webB, so the instance is always detached.
                    dynamic activeXInstance = webB.ActiveXInstance;

                    activeXInstance.BeforeNavigate2 -= BloqueoNavActual;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }

                webB = null;
            }
        }

        /// <summary>
        /// Obtiene UserAgent
        /// </summary>
        /// <returns></returns>
        public string GetUserAgent()
        {
            // This waits for the navigation hook and then loads a page with one completed load
            // expected before reading the element's text into the static userAgent shared by all
            // instances.
            Ready();
            Cargar("http://ip.example/agente.php");
            userAgent = doc.GetElementById("id00001").InnerText;

            Log.Debug("User Agent: " + userAgent);

            return userAgent;
        }

        /// <summary>
        /// get contents of Http response into a string
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public string GetResponseContent(HttpWebResponse response, string fileName = null)
        {
            // Only a null response is rejected. All other failures are caught below, so the caller
            // gets null or partial output rather than an exception.
            if (response == null)
            {
                throw new ArgumentNullException("response");
            }

            Stream stream = null;
            StreamReader sr = null;
            StreamWriter sw = null;
            string content = null;
            try
            {
                // 讀取回應資料
                stream = response.GetResponseStream();
                // Without a file name the body is returned as a string. With a file name the body
                // is streamed into that file and the method returns null.
                if (fileName == null)
                {
                    sr = new StreamReader(stream);
                    content = sr.ReadToEnd();
                }
                else
                {
                    // The target is deleted and recreated, so an existing file is replaced rather
                    // than appended to.
                    File.Delete(fileName);

                    using (FileStream outputStream = File.Create(fileName))
                    {
                        stream.CopyTo(outputStream);
                    };
                }
            }
            catch (Exception ex)
            {
                // Read or write errors are written to the console and swallowed. content then
                // stays null, or the file may be left partly written.
                Console.WriteLine(ex.Message);
            }
            finally
            {
                if (sw != null)
                    sw.Close();
                if (sr != null)
                    sr.Close();
                if (stream != null)
                    stream.Close();

                // The response is always closed in finally, so the caller must not read from it
                // after this call.
                response.Close();
            }

            return content;
        }
        #endregion

        #region Gestión de URL
        /// <summary>
        /// Controla el fin de la navegación controlando que sea del Documento
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        [SecuritySafeCritical()]
        void webB_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // DocumentCompleted fires for frames as well as the top document, so every one of
                // them passes through the same filter under the shared Mutex.
                mutex.WaitOne();
                bool continuar = true;

                string ruta = e.Url.ToString();
                Log.Debug("webB_DocumentCompleted... url: " + ruta);

                // about:blank always keeps continuar true. doc is replaced by the blank document,
                // but no load is counted for it.
                if (ruta != "about:blank")
                {
                    // This is the same first-match filter used in Navegando. A matching URL also
                    // becomes ultimaUrlCompleta, which Navegando never sets.
                    if (filtroCompletas == null || filtroCompletas.FirstOrDefault(s => s.StartsWith("*") ? ruta.StartsWith(s.Substring(1)) : ruta.Contains(s)) != null)
                    {
                        ultimaUrl = ruta;
                        ultimaUrlCompleta = ruta;
                        listUrl.Add(ruta);
                    }
                    else
                    {
                        // A non-matching URL keeps the previous doc. CapturaCarga still runs for
                        // it below and counts it only in numCargasCompletasSinFiltro.
                        continuar = false;
                    }
                }

                if (continuar)
                {
                    #region Elimina documento al actualizar documento
                    // Detaching the error handler from the old document before replacing doc
                    // avoids leaving it subscribed on a document that is no longer used.
                    // doc_Remove takes the Mutex again, which works because the same thread
                    // already owns it.
                    doc_Remove();
                    #endregion

                    #region Actualiza doc
                    // The document is read from the sender, so with several browsers sharing
                    // handlers only the one that raised the event updates doc.
                    doc = ((WebBrowser)sender).Document;

                    if (doc != null)
                    {
                        // Hooking Window.Error on each new document routes script errors to
                        // Window_Error instead of the browser's own error handling.
                        doc.Window.Error += Window_Error;

                    }
                    #endregion
                }

                // Every non-blank completion reaches CapturaCarga, whether or not it passed the
                // filter, so Espera is woken for each one.
                if (ruta != "about:blank")
                {
                    this.CapturaCarga(ruta);
                }

                Log.Debug("webB_DocumentCompleted... url: " + ruta);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Elimina Documento
        /// </summary>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        [SecuritySafeCritical()]
        void doc_Remove()
        {
            try
            {
                // This may run with the Mutex already held by webB_DocumentCompleted on the same
                // thread; Mutex ownership is re-entrant, so it does not block there.
                mutex.WaitOne();

                if (doc != null)
                {
                    doc.Window.Error -= Window_Error;
                }
            }
            catch (Exception)
            {
                // ignora
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gestiona el error de página web
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Window_Error(object sender, HtmlElementErrorEventArgs e)
        {
            Log.Error("Error Window_Error. Description: " + e.Description, false);

            // Marking the error as handled stops the WebBrowser from showing its script error
            // dialog, which would otherwise interrupt an unattended session.
            e.Handled = true;
        }

        /// <summary>
        /// Controla el fin de la navegación controlando que no sea del Documento
        /// </summary>
        /// <param name="url"></param>
        private void CapturaCarga(string url)
        {
            // After CerrardoDeEmergencia bloqueoWeb is null, so no further loads are counted and
            // nobody is signalled.
            if (bloqueoWeb != null)
            {
                // Only filter matches update fechaActividad and numCargasCompletas. Espera
                // compares numCargasCompletas against the requested number of loads.
                if (filtroCompletas == null || filtroCompletas.FirstOrDefault(s => s.StartsWith("*") ? url.StartsWith(s.Substring(1)) : url.Contains(s)) != null)
                {
                    fechaActividad = DateTime.Now;
                    numCargasCompletas++;
                    Log.Debug("numCargasCompletas: " + numCargasCompletas);
                }
                else
                {
                    numCargasCompletasSinFiltro++;
                }

                // bloqueoWeb is an AutoResetEvent, so each load releases one WaitOne in Espera.
                // That wait then rechecks the counter and either returns or waits again.
                bloqueoWeb.Set();
            }
        }

        /// <summary>
        /// Parche para salvar en caso rompieran lo anterior en la lista de completar y no completar.
        /// </summary>
        public void CerrardoDeEmergencia()
        {
            // The lock is taken on the event object itself, and the field is cleared inside it, so
            // two emergency calls cannot both read a live event.
            lock (bloqueoWeb)
            {
                AutoResetEvent bloqueo = bloqueoWeb;
                bloqueoWeb = null;
                // Both counters are pinned at int.MaxValue, which satisfies any load count Espera
                // is waiting for. GetNumCargasTotal also reports int.MaxValue once bloqueoWeb is
                // null.
                numCargasCompletasSinFiltro = int.MaxValue;
                numCargasCompletas = int.MaxValue;
                // Setting the old event wakes a thread blocked in Espera. It finds
                // numCargasCompletas no longer below its target, or bloqueoWeb null, and leaves
                // its loop.
                bloqueo.Set();
            }
        }
        #endregion

        #region Invocación HTML
        /// <summary>
        /// Invoca a un elemento HTML con evento click
        /// </summary>
        /// <param name="elem">Elemento a invocar</param>
        /// <param name="esperas">-1: no espera, >=0 indica numero de cargas a espear antes de retornar</param>
        public void Invocar(HtmlElement elem, int esperas = 1)
        {
            // By default one completed load is awaited after the click. Pass 0 for only the
            // randomised page pause, or -1 for a fixed 250 ms sleep.
            Invocar(elem, "click", esperas);
        }

        /// <summary>
        /// Invocar Select por el atributo Id
        /// </summary>
        /// <param name="id">Atributo ID</param>
        /// <param name="value">Valor a buscar entre los Opions del select</param>
        /// <param name="esperas">-1: no espera, >=0 indica numero de cargas a espear antes de retornar</param>
        public void InvocarSelect(string id, string value, int esperas = 0)
        {
            InvocarSelect(doc.GetElementById(id), value, esperas);
        }

        /// <summary>
        /// Invocar Select por el elemento indicado
        /// </summary>
        /// <param name="elem">Elemento select del documento</param>
        /// <param name="value">Valor a buscar entre los Opions del select</param>
        /// <param name="esperas">-1: no espera, >=0 indica numero de cargas a espear antes de retornar</param>
        public void InvocarSelect(HtmlElement elem, string value, int esperas = 0)
        {
            // The option is looked up first by its value attribute, ignoring case. If that fails
            // it is looked up by visible text, which allows one Contains match as a fallback.
            HtmlElement optionV = GetByAttribute(elem, "OPTION", "value", value);

            if (optionV == null)
                optionV = GetByText(elem, "OPTION", value);

            if (optionV == null)
                throw new Exception("No se ha encontrado el valor: " + value + "\"");

            // Passing 0 still makes Espera run the randomised "pagina" pause, but it does not wait
            // for any page load.
            Invocar(optionV, 0);

            // The select's value attribute is set from the chosen option as well as clicking it,
            // so the form carries the value even if the click did not change the selection.
            elem.SetAttribute("value", optionV.GetAttribute("value"));
        }

        /// <summary>
        /// Se desplaza el elemento dado la OffsetPosition
        /// </summary>
        /// <param name="elem">Elemento indicado</param>
        /// <param name="margen">Margen de desplazamiento</param>
        /// <param name="script">Indica si las páginas no admiten desplazamiento sencillo</param>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        [SecuritySafeCritical()]
        public void Scroll(HtmlElement elem, int margen, bool script = false)
        {
            // A null element is ignored silently, so callers can pass a lookup result without
            // checking it.
            if (elem == null) return;

            Log.Debug("Inicio Scroll");

            if (!script)
            {
                try
                {
                    mutex.WaitOne();

                    // The target is the element's top offset minus the margin, clamped at 0. A top
                    // of 40 with margin 100 scrolls to 0 rather than to -60.
                    int topos = elem.OffsetRectangle.Top - margen;
                    if (topos < 0) topos = 0;

                    doc.Window.ScrollTo(0, topos);

                    Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Any failure of the direct scroll switches to the script route below, so one
                    // call tries both methods in turn.
                    script = true;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            // The fallback navigates to a javascript: URL that sets document.body.scrollTop. That
            // goes through the browser's navigation path instead of the DOM window object.
            if (script)
            {
                try
                {
                    mutex.WaitOne();

                    string posicion = elem.GetAttribute("Id");
                    if (!String.IsNullOrEmpty(posicion))
                    {
                        webB.Navigate(String.Format("javascript:void(window.document.body.scrollTop={0});", posicion));
                    }
                    else
                    {
                        webB.Navigate(String.Format("javascript:void(window.document.body.scrollTop={0});", elem.OffsetRectangle.Top));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }

            Log.Debug("Fin Scroll");
        }

        /// <summary>
        /// Resetea num cargas
        /// </summary>
        public void ResetNumCargas()
        {
            // After an emergency close the counters stay pinned at int.MaxValue, so Espera keeps
            // treating every wait as already satisfied.
            if (bloqueoWeb != null)
            {
                numCargasCompletas = 0;
                numCargasCompletasSinFiltro = 0;
            }
        }

        /// <summary>
        /// Invoca a un elemento HTML
        /// </summary>
        /// <param name="elem">Elemento a clickar</param>
        /// <param name="evento">Evento HTML a invocar</param>
        /// <param name="esperas">-1: no espera, >=0 indica numero de cargas a espear antes de retornar</param>
        public void Invocar(HtmlElement elem, string evento, int esperas = 1)
        {
            Log.Debug("Inicio Invocar elemento");

            // The counters and bloqueoWeb are reset before the event is invoked, so only loads
            // caused by this click count, and a Set left over from an earlier load cannot end the
            // wait early.
            ResetNumCargas();

            if (bloqueoWeb != null)
                bloqueoWeb.Reset();

            // listUrl is cleared so that, afterwards, it holds only the URLs visited because of
            // this action.
            listUrl.Clear();

            fechaActividad = DateTime.Now;

            // InvokeMember raises the named DOM event on the element, for example "click", through
            // the browser itself.
            elem.InvokeMember(evento);

            // maxSegEspera 0 means each wait inside Espera uses the default timeout rules rather
            // than a fixed per-load limit.
            Espera(esperas, 0);
        }
        #endregion

        #region Esperas
        /// <summary>
        /// Espera a que el Browser esté listo
        /// </summary>
        /// <param name="segTimeOut">Segundos de timeOut</param>
        /// <returns>Si está listo o no</returns>
        public bool Ready(int segTimeOut = -1)
        {
            // -1 waits without a limit; any other value is in seconds, so 5 waits up to 5000 ms
            // for the BeforeNavigate2 hook to be attached.
            return bloqueoInicio.WaitOne(segTimeOut == -1 ? -1 : segTimeOut * 1000);
        }

        /// <summary>
        /// Si está ocupado o no
        /// </summary>
        /// <returns>Ocupado o no</returns>
        public bool IsBusy()
        {
            bool isBusy = true;

            try
            {
                // IsBusy must be called from a thread other than the control's UI thread: the
                // request is queued with BeginInvoke and this thread then blocks on mre until the
                // UI thread runs it.
                ManualResetEventSlim mre = new ManualResetEventSlim();
                webB.BeginInvoke(new MethodInvoker(() =>
                {
                    try
                    {
                        isBusy = IsBusyInt();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }

                    mre.Set();
                }));
                // If BeginInvoke throws, for example when the control has no handle, the catch
                // returns true, so an unreachable browser is reported as busy.
                mre.Wait();
            }
            catch (Exception) { }

            return isBusy;
        }

        /// <summary>
        /// Si está ocupado o no
        /// </summary>
        /// <returns>Ocupado o no</returns>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        [SecuritySafeCritical()]
        private bool IsBusyInt()
        {
            bool isBusy = true;

            try
            {
                // Reading WebBrowser.IsBusy can raise COM errors. On error the value stays true,
                // so loops in PararCarga and EsperarOcupado keep retrying until their own
                // timeouts.
                isBusy = webB.IsBusy;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return isBusy;
        }

        /// <summary>
        /// Carga una página y espera el URL y datos de espera
        /// Los parámetros str determinan la respuesta, si es null no espera nada
        /// </summary>
        /// <param name="url"></param>
        /// <param name="esperas">-1: no espera, 0 espera el tiempo estandar, >0 espera n cargas completadas</param>
        /// <param name="post"></param>
        public void Cargar(string url, int esperas = 1, string post = null)
        {
            // This waits without a limit for the hook, so a load is never started before
            // BeforeNavigate2 filtering can be active.
            bloqueoInicio.WaitOne();

            ResetNumCargas();

            if (bloqueoWeb != null)
                bloqueoWeb.Reset();

            Log.Debug("Cargar pagina: " + url);

            // A navigation still in progress is stopped first, for up to 10 seconds, so its late
            // DocumentCompleted events cannot be counted for the new page.
            if (IsBusy())
            {
                try
                {
                    Log.Error("El WEB está ocupado. Se va a Parar su carga", false);
                    PararCarga(10);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            listUrl.Clear();

            fechaActividad = DateTime.Now;

            // Without a body this is a plain GET. A post string is sent as UTF-8 bytes with a
            // form-urlencoded Content-Type header.
            if (post == null)
                webB.Navigate(url);
            else
                webB.Navigate(url, "", Encoding.UTF8.GetBytes(post), "Content-Type: application/x-www-form-urlencoded\r\n");

            // Loading about:blank returns at once, because its completion is never counted and
            // waiting for it would run into the timeout.
            if (url != "about:blank")
            {
                // When idEsperaDespuesDeCarga is set, the load count is ignored and the method
                // polls for that element instead, using the current segTimeoutEspera.
                if (idEsperaDespuesDeCarga == null)
                    Espera(esperas, 0);
                else
                    Espera(idEsperaDespuesDeCarga, 0, 0);
            }
        }

        /// <summary>
        /// Espera a que estén presente un id nuevo del elemento
        /// </summary>
        /// <param name="id">Ids de los elementos a esperar</param>
        public HtmlElement Espera(string id, int cargasEspera = 0, int segTimeoutEspera = 0)
        {
            return Espera(new string[] { id }, cargasEspera, segTimeoutEspera);
        }
        /// <summary>
        /// Espera a que estén presente un elementos nuevos
        /// </summary>
        /// <param name="ids">Ids de los elementos a esperar</param>
        public HtmlElement Espera(string[] ids, int cargasEspera = 0, int segTimeoutEspera = 0)
        {
            return EsperaFun(ids, null, cargasEspera, segTimeoutEspera);
        }

        /// <summary>
        /// Espera a que estén presente un elementos nuevos
        /// </summary>
        /// <param name="id">Ids de los elementos a esperar</param>
        /// <param name="continuar">Función a ejecutar en cada espera que permite continuar</param>
        public HtmlElement EsperaFun(string id, Func<int, bool> continuar, int cargasEspera = 0, int segTimeoutEspera = 0)
        {
            return EsperaFun(new string[] { id }, continuar, cargasEspera, segTimeoutEspera);
        }

        /// <summary>
        /// Espera a que estén presente un elementos nuevos
        /// </summary>
        /// <param name="ids">Ids de los elementos a esperar</param>
        /// <param name="continuar">Función a ejecutar en cada espera que permite continuar</param>
        public HtmlElement EsperaFun(string[] ids, Func<int, bool> continuar, int cargasEspera = 0, int segTimeoutEspera = 0)
        {
            // A positive argument replaces the instance timeout only while this wait runs, and the
            // previous value is restored afterwards. 0 keeps the instance value.
            int timeOutTemp = this.segTimeoutEspera;

            if (segTimeoutEspera > 0)
                this.segTimeoutEspera = segTimeoutEspera;

            HtmlElement element = Espera(cargasEspera, continuar, ids);

            if (segTimeoutEspera > 0)
                this.segTimeoutEspera = timeOutTemp;

            return element;
        }

        /// <summary>
        /// Espera a que estén presente un conjunto de elementos
        /// Recibe 2 parámetros opcionales de esperar a que estén todos y error en caso de no encontrarlos
        /// </summary>
        /// <param name="cargasEspera">Cargas a esperar, si es 0 no espera</param>
        /// <param name="ids">Ids de elementos a esperar</param>
        public HtmlElement Espera(int cargasEspera, params string[] ids)
        {
            return Espera(cargasEspera, null, ids);
        }

        /// <summary>
        /// Espera a que estén presente un conjunto de elementos
        /// Recibe 2 parámetros opcionales de esperar a que estén todos y error en caso de no encontrarlos
        /// </summary>
        /// <param name="cargasEspera">Cargas a esperar, si es 0 no espera</param>
        /// <param name="continuar">func a ejecutar, le pasa la iteración</param>
        /// <param name="ids">Ids de elementos a esperar</param>
        public HtmlElement Espera(int cargasEspera, Func<int, bool> continuar, params string[] ids)
		{
			Log.Debug("Inicia espera...: " + String.Join(";", ids));

            // Any non-zero value first waits for that many loads with Espera. -1 sleeps 250 ms and
            // 0 is skipped entirely.
            if (cargasEspera != 0) Espera(cargasEspera, 0);

            // The deadline is taken from the instance field segTimeoutEspera. With the default of
            // 60 this gives about 240 polls 250 ms apart.
            DateTime timeOut = DateTime.Now.AddSeconds(segTimeoutEspera);
            HtmlElement element = null;

            int numeroIteraciones = 1;

            do
            {
                try
                {
                    foreach (string id in ids)
                    {
                        // An id containing semicolons is read as "tag;attribute;value". For
                        // example "input;name;user" searches INPUT elements whose name attribute
                        // equals "user", ignoring case. Fewer than three parts throws, and that
                        // error is logged in the catch below.
                        if (id.Contains(";"))
                        {
                            string[] datos = id.Split(new char[] { ';' });

                            element = GetByAttribute(datos[0], datos[1], datos[2]);
                        }
                        else
                        {
                            element = doc.GetElementById(id);
                        }

                        if (element != null)
                        {
                            // The ids are tried in order, and the first element found in a pass
                            // wins, so list the most specific id first.
                            return element;
                        }
                    }

                    // continuar receives the pass number, starting at 1, and can stop the polling
                    // early by returning false. It is not called in a pass that found an element.
                    if (continuar != null && !continuar(numeroIteraciones))
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }

                // Errors inside a pass, such as doc being replaced mid-read, are logged and the
                // loop simply tries again after the pause.
                numeroIteraciones++;

                Thread.Sleep(250);
            } while (DateTime.Now < timeOut);

            // Reaching this point means a timeout or an early stop by continuar, so the returned
            // element is null.
            Log.Error("Se cortó la espera! o fallo al encontrar elemento: " + String.Join(";", ids), false);

            return element;
        }

        /// <summary>
        /// Espera a que desaparezca un elemento
        /// </summary>
        /// <param name="segEspera">Segundos de espera</param>
        /// <param name="ids">Elementos</param>
        public bool EsperaDesaparecer(int segEspera, params string[] ids)
        {
            Log.Debug("EsperaDesaparecer: " + String.Join(";", ids));

            // segEspera is in seconds and checked after each 250 ms sleep, so the element is
            // always checked at least once.
            DateTime timeOut = DateTime.Now.AddSeconds(segEspera);

            do
            {
                if (Desaparecio(ids)) return true;

                Thread.Sleep(250);
            } while (DateTime.Now < timeOut);

            Log.Error("Corte en EsperaDesaparecer: " + String.Join(";", ids), false);

            return false;
        }

        /// <summary>
        /// Indica que ha desaparecido el elemento
        /// </summary>
        /// <param name="ids">Ids de los elementos</param>
        /// <returns></returns>
        public bool Desaparecio(params string[] ids)
        {
            bool result = false;

            try
            {
                // The Mutex keeps webB_DocumentCompleted from swapping doc while the ids are being
                // looked up.
                mutex.WaitOne();

                foreach (string id in ids)
                {
                    HtmlElement element = null;

                    if (id.Contains(";"))
                    {
                        string[] datos = id.Split(new char[] { ';' });

                        element = GetByAttribute(datos[0], datos[1], datos[2]);
                    }
                    else
                    {
                        element = doc.GetElementById(id);
                    }

                    // Finding any one of the ids means the elements have not disappeared; all of
                    // them must be absent for the method to return true.
                    if (element != null)
                    {
                        result = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            Log.Debug("Resultado Desaparecio: " + (!result));

            // If the lookup throws before anything is found, result stays false, so the elements
            // are reported as disappeared.
            return !result;
        }

        /// <summary>
        /// Indica que ha desaparecido el elemento
        /// </summary>
        /// <param name="elem">Elemento</param>
        /// <returns></returns>
        public bool Desaparecio(HtmlElement elem)
        {
            bool result = true;

            try
            {
                Log.Debug("Inicio Desaparecio");
                mutex.WaitOne();
                Log.Debug("Desaparecio Dentro");

                // The element counts as present while its OuterHtml still appears as text inside
                // the body. On an error result stays true, so the element is treated as still
                // present.
                result = doc.Body.InnerHtml.Contains(elem.OuterHtml);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            Log.Debug("Resultado Desaparecio: " + (!result));

            return !result;
        }

        /// <summary>
        /// Indica que ha desaparecido el elemento
        /// </summary>
        /// <param name="tag">Tag del elemento</param>
        /// <param name="ids">Ids de los elementos</param>
        /// <returns></returns>
        public bool DesaparecioByTag(string tag, params string[] ids)
        {
            bool result = false;

            try
            {
                Log.Debug("Inicio Desaparecio");
                mutex.WaitOne();
                Log.Debug("Desaparecio Dentro");

                foreach (string id in ids)
                {
                    foreach (var tagE in doc.GetElementsByTagName(tag))
                    {
                        if (((HtmlElement)tagE).GetAttribute("Id") == id)
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // A failed scan reports the element as still there, so EsperaDesaparecer-style
                // loops keep waiting rather than moving on.
                result = true; // Por defecto si hay error, es que sigue
            }
            finally
            {
                mutex.ReleaseMutex();
            }

            Log.Debug("Resultado Desaparecio: " + (!result));

            return !result;
        }

        /// <summary>
        /// Espera a la carga completa / espera las cargas indicadas
        /// </summary>
        /// <param name="esperas">-1: no espera, 0 espera el tiempo estandar, >0 espera n cargas completadas</param>
        /// <param name="maxSegEspera">Segundos máximos de espera de cada carga</param>
        /// <returns>true: finalizada la espera por el tiempo o n cargas, false si se ha interrumpido la espera</returns>
        public bool Espera(int esperas = 1, int maxSegEspera = 0)
        {
            // -1 skips both the pause and the load wait and sleeps a fixed 250 ms instead.
            if (esperas != -1)
            {
                // The randomised "pagina" pause always comes first, even when loads are awaited
                // afterwards.
                Esperar("pagina");

                // 0 means only the pause above. A positive value waits until numCargasCompletas
                // reaches it, counting from the last ResetNumCargas.
                if (esperas > 0)
                {
                    if (EnEspera != null) EnEspera(true);

                    // minMaxEsperaPagina sets an overall limit in minutes; the default of 5 caps
                    // the whole wait at five minutes whatever the per-wait timeouts are.
                    var timeOut = DateTime.Now.AddMinutes(minMaxEsperaPagina);

                    while (DateTime.Now < timeOut && numCargasCompletas < esperas)
                    {
                        int? miliSegTimeOut = null;

                        // maxSegEspera is in seconds and becomes milliseconds here. 5 gives waits
                        // of 5000 ms between checks of whether the browser is still busy.
                        if (maxSegEspera > 0)
                        {
                            miliSegTimeOut = maxSegEspera * 1000;
                        }
                        else if (filtroCompletas != null && miliSegEsperaAlternativaFiltroCompletas != null && GetNumCargasTotal() >= esperas)
                        {
                            // The alternative timeout applies only when a filter is set and
                            // filtered plus unfiltered loads already reach the target. The browser
                            // is loading pages, but not ones that match the filter, so a shorter
                            // check is used. The value is passed to WaitOne as milliseconds.
                            miliSegTimeOut = miliSegEsperaAlternativaFiltroCompletas;
                        }
                        else if (debugNumCargas)
                        {
                            // In debug mode each wait is capped at 10 s, so stalls are logged
                            // below instead of waiting silently.
                            miliSegTimeOut = 10000;
                        }

                        // With no per-wait timeout the thread sleeps until the next load or the
                        // overall deadline. The +1 keeps the value positive near the deadline.
                        if (miliSegTimeOut == null) // Maximo tiempo sin timeout
                        {
                            if (bloqueoWeb == null) break;

                            var mili = (timeOut - DateTime.Now).TotalMilliseconds + 1;

                            if (mili > 0) bloqueoWeb.WaitOne((int)mili);
                        }
                        else
                        {
                            if (bloqueoWeb == null) break;

                            // A timeout here does not end the wait yet. The browser's busy state
                            // decides whether to keep waiting or give up.
                            if (!bloqueoWeb.WaitOne(miliSegTimeOut.Value))
                            {
                                #region Comprueba Esperando
                                bool esperando = true;

                                try
                                {
                                    ManualResetEventSlim mre = new ManualResetEventSlim();
                                    // The busy check is marshalled to the UI thread because the
                                    // control must be queried there; this worker thread blocks
                                    // until the answer comes back.
                                    webB.BeginInvoke(new MethodInvoker(() =>
                                    {
                                        try
                                        {
                                            esperando = IsBusyInt();
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Error(ex);
                                        }

                                        mre.Set();
                                    }));
                                    mre.Wait();
                                }
                                catch (Exception ex)
                                {
                                    Log.Error(ex);

                                    // If the marshalled check failed, the code waits one more
                                    // period for a load and then falls back to IsBusy. That
                                    // fallback itself reports busy when it cannot reach the UI
                                    // thread.
                                    if (bloqueoWeb != null)
                                        esperando = bloqueoWeb.WaitOne(miliSegTimeOut.Value);
                                    else
                                        esperando = false;

                                    if (!esperando)
                                        esperando = IsBusy();
                                }

                                // An idle browser that has produced too few loads ends the loop.
                                // The method then returns true even though numCargasCompletas is
                                // below esperas.
                                if (!esperando)
                                {
                                    if (debugNumCargas)
                                    {
                                        Log.Debug("No espera numero de pagina completada I: " + esperas + " N: " + numCargasCompletas);
                                    }
                                    else
                                    {
                                        Log.Debug("Tiempo incorrecto de espera: " + ultimaUrl + " --> " + webB.Url);
                                    }

                                    // For example, with esperas 2 and maxSegEspera 5, one load
                                    // then 5 s of silence with an idle browser leaves the loop
                                    // here after logging.
                                    break;
                                }
                                #endregion

                                Log.Debug("Web Esperando, reentra en espera");
                            }
                        }
                    }

                    // Only the overall deadline produces false. Every other way out of the loop,
                    // including an early break, returns true.
                    if (DateTime.Now >= timeOut)
                    {
                        Log.Error("Corte por tiempo de espera navegación en pagina", false);

                        try
                        {
                            PararCarga(10);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        } // Evita excepción

                        Log.Debug("Corte en carga de página solucionado");

                        // This path returns without raising EnEspera(false), so listeners see the
                        // start of the wait but not its end.
                        return false; // Si no hay respuesta no se dará por finalizado la espera
                    }

                    if (EnEspera != null) EnEspera(false);
                }
            }
            else
            {
                // A fixed pause that lets the effects of the previous action settle even when no
                // load is awaited.
                Thread.Sleep(250);
            }

            return true;
        }

        /// <summary>
        /// Para un cargar la página de forma que no siga silbando la carga
        /// </summary>
        /// <param name="segEspera">Segundos de espera</param>
        [HandleProcessCorruptedStateExceptions()]
        [SecurityCritical()]
        public void PararCarga(int segEspera = 10)
        {
            var timeOut = DateTime.Now.AddSeconds(segEspera);

            // Stop is issued at least once and repeated every 50 ms while the browser reports
            // busy, up to segEspera seconds.
            do
            {
                try
                {
                    webB.Stop();

                    Thread.Sleep(50);
                }
                catch (Exception ex)
                {
                    Log.Error(ex); // evita excepción
                }
            } while (IsBusy() && DateTime.Now < timeOut);

            // The extra half-second lets DocumentCompleted events raised by the stop arrive before
            // the counters are cleared.
            Thread.Sleep(500);

            // Loads completed by the stop would otherwise count towards the next Espera.
            ResetNumCargas();
        }

        /// <summary>
        /// Espera a que no se isBusy. Sale por TimeOut
        /// </summary>
        /// <param name="segTimeOut">Segundos de timeOut</param>
        public bool EsperarOcupado(int segTimeOut)
        {
            bool estado = false;

            DateTime timeOut = DateTime.Now.AddSeconds(segTimeOut);

            // Each check goes through IsBusy, so it must not be called on the UI thread. The loop
            // ends at the deadline or as soon as the browser is idle.
            while ((estado = IsBusy()) && DateTime.Now < timeOut)
                Thread.Sleep(250);

            // The result is the last busy state, not a success flag: false means the browser
            // became idle, true means the timeout passed while it was still busy.
            return estado;
        }

        #region Ver o Ocultar navegador
        /// <summary>
        /// Número de cargas Total
        /// </summary>
        /// <returns></returns>
        public int GetNumCargasTotal()
        {
            // After CerrardoDeEmergencia this returns int.MaxValue, which always satisfies the
            // alternative-timeout check in Espera.
            return bloqueoWeb != null ? (numCargasCompletas + numCargasCompletasSinFiltro) : int.MaxValue;
        }

        /// <summary>
        /// Espera a tener en el título de la ventana String
        /// </summary>
        /// <param name="nombreVentana">Ventana a buscar</param>
        /// <param name="minTimeOut">MinutoTimeOut</param>
        /// <returns></returns>
        public bool EsperaVentana(string nombreVentana, int minTimeOut)
        {
            return EsperaVentana(nombreVentana, false, minTimeOut);
        }
        /// <summary>
        /// Espera a tener en el título de la ventana String
        /// </summary>
        /// <param name="nombreVentana">Ventana a buscar</param>
        /// <param name="esperar">Si hay que esperar más 2 segundos</param>
        /// <returns></returns>
        public bool EsperaVentana(string nombreVentana, bool esperar = false)
        {
            // This overload waits for at most one minute.
            return EsperaVentana(nombreVentana, esperar, 1);
        }

        /// <summary>
        /// Espera a tener en el título de la ventana String
        /// </summary>
        /// <param name="nombreVentana">Ventana a buscar</param>
        /// <param name="esperar">Si hay que esperar más 2 segundos</param>
        /// <param name="minTimeOut">MintoTimeout</param>
        /// <returns></returns>
        public bool EsperaVentana(string nombreVentana, bool esperar, double minTimeOut)
        {
            bool resultado = false;

            // A null or empty title counts as found at once, with none of the sleeps.
            if (!String.IsNullOrEmpty(nombreVentana))
            {
                Log.Debug("Espera Ventana: " + nombreVentana);

                // minTimeOut is in minutes and may be fractional; 0.5 becomes 30 seconds.
                var timeOut = DateTime.Now.AddSeconds(minTimeOut * 60);

                string nombreVentanaActual = null;

                do
                {
                    Thread.Sleep(750);

                    nombreVentanaActual = GetActiveWindowTitle();

                    Log.Debug(nombreVentanaActual);

                    // The title is matched with a case-sensitive Contains against the foreground
                    // window only. A matching window behind another one is not detected.
                    if (nombreVentanaActual != null && nombreVentanaActual.Contains(nombreVentana))
                        break;
                }
                while (DateTime.Now < timeOut);

                // Success is decided by the clock rather than by the match. A match found in the
                // last poll, after the deadline has passed, is reported as false.
                if (DateTime.Now < timeOut)
                {
                    resultado = true;
                    // On success the minimum click pause is applied, plus 2 seconds more when
                    // esperar is true, so the window can finish drawing before the next step.
                    Thread.Sleep(esperaMinClick);

                    if (esperar)
                        Thread.Sleep(2000);
                }
            }
            else
            {
                resultado = true;
            }

            return resultado;
        }

        /// <summary>
        /// Espera a que un fichero deje de actualizar su última fecha de modificación
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool EsperaDescarga(string file)
        {
            // The 30-second limit is fixed and does not use esperaMinFichero.
            var timeOut = DateTime.Now.AddSeconds(30);
            DateTime ultimaActualizacion = DateTime.MinValue;

            do
            {
                Thread.Sleep(750);

                // File.GetLastWriteTime does not throw for a missing file. It returns a date in
                // 1601, which fails the year check below, so the loop keeps waiting.
                DateTime act = File.GetLastWriteTime(file);

                // Only timestamps from the current year are considered, so an old or missing file
                // never counts as finished.
                if (act.Year == DateTime.Now.Year)
                {
                    if (act != ultimaActualizacion)
                    {
                        ultimaActualizacion = act;
                    }
                    else // Si es el mismo la descarga ha finalizado
                    {
                        // Two reads 750 ms apart with the same timestamp mean the file has stopped
                        // changing. A file written only at 10:00:00 is accepted on the second
                        // poll, about 1.5 s after the call.
                        return true;
                    }
                }
            }
            while (DateTime.Now < timeOut);

            return false;
        }
        #endregion

        /// <summary>
        /// Busca un elemento dentro de otro de un tipo Tag
        /// </summary>
        /// <param name="elem">Elemento padre</param>
        /// <param name="tag">Tag a buscar</param>
        /// <returns>Elemento encontrado</returns>
        public HtmlElement GetPadreByTag(HtmlElement elem, string tag)
        {
            if (elem == null) return null;

            HtmlElement parent = elem;

            // The search starts at the parent, so elem itself is never returned even if its tag
            // matches. Tag names are compared ignoring case.
            while ((parent = parent.Parent) != null)
            {
                if (parent.TagName.Equals(tag, StringComparison.OrdinalIgnoreCase))
                {
                    return parent;
                }
            }

            return null;
        }
        #endregion

        #region Localizadores de entidades
        /// <summary>
        /// Poder para comparar textos
        /// </summary>
        public enum Compare
        {
            /// <summary>Comparación equal a una cadena</summary>
            Equal,
            /// <summary>Comparación comienza por</summary>
            Start,
            /// <summary>Comparación termina por</summary>
            End,
            /// <summary>Comparación contiene la cadena</summary>
            Contains
        }

        /// <summary>
        /// Busca directamente en el documento el texto del InnerT
        /// </summary>
        /// <param name="tag">Tipo de etiqueta</param>
        /// <param name="text">Texto a comparar</param>
        /// <param name="segundoIntento">Si lo encuentra de forma equals y no lo encuentra en Start o End hace otro intento por si se cambia su número por alguno</param>
        /// <returns>Primera ocurrencia del elemento encontrado</returns>
        public HtmlElement GetByText(string tag, string text, Compare compare = Compare.Equal, bool segundoIntento = true)
        {
            // GetsByText is asked to stop at the first match, and a null body falls back to
            // doc.Body inside it.
            List<HtmlElement> list = GetsByText(doc.Body, tag, text, true, compare, segundoIntento);

            return (list.Count > 0) ? list[0] : null;
        }

        /// <summary>
        /// Busca dentro de un root concreto
        /// </summary>
        /// <param name="root">Root por donde buscar el elemento, si es null doc.Body como por defecto</param>
        /// <param name="tag">Tag a buscar</param>
        /// <param name="text">InnterText a buscar</param>
        /// <param name="compare">Indica si la búsqueda ha que hacerla igual, contiene o termina</param>
        /// <param name="segundoIntento">Hace un segundo intento con contiene</param>
        /// <returns>HtmlElement con el elemento encontrado</returns>
        public HtmlElement GetByText(HtmlElement root, string tag, string text, Compare compare = Compare.Equal, bool segundoIntento = true)
        {
            List<HtmlElement> list = GetsByText(root, tag, text, true, compare, segundoIntento);

            return (list.Count > 0) ? list[0] : null;
        }

        /// <summary>
        /// Parecido al GetByText pero obtiene todos los elementos con un texto buscado
        /// </summary>
        /// <param name="root">Raiz a realizar la búsqueda</param>
        /// <param name="tag">Tag a buscar</param>
        /// <param name="text">Tet a buscar</param>
        /// <param name="compare">Forma de comparar el texto por si es la igual, empieza por o termina por</param>
        /// <param name="segundoIntento">Indica si el texto buscado va a ser completado si entra una vez en la comparación de CONTAINS</param>
        /// <returns>Lista de elementos</returns>
        public List<HtmlElement> GetsByText(HtmlElement root, string tag, string text, Compare compare = Compare.Equal, bool segundoIntento = true)
        {
            return GetsByText(root, tag, text, false, compare, segundoIntento);
        }

        /// <summary>
        /// Parecido al GetByText pero obtiene todos los elementos con un texto buscado
        /// </summary>
        /// <param name="root">Raiz a realizar la búsqueda</param>
        /// <param name="tag">Tag a buscar</param>
        /// <param name="text">Tet a buscar</param>
        /// <param name="primero">Sólo busca el primer valor</param>
        /// <param name="compare">Forma de comparar el texto por si es la igual, empieza por o termina por</param>
        /// <param name="segundoIntento">Indica si el texto buscado va a ser completado si entra una vez en la comparación de CONTAINS</param>
        /// <returns>Lista de elementos</returns>
        public List<HtmlElement> GetsByText(HtmlElement root, string tag, string text, bool primero, Compare compare = Compare.Equal, bool segundoIntento = true)
        {
            Log.Debug(String.Format("{0} Tag: {1} InnerText: {2}", "GetByText", tag, text));

            List<HtmlElement> listado = new List<HtmlElement>();

            // When doc.Body is null too, the loop is skipped and the Contains fallback below runs
            // on a null root, which returns empty as well.
            if (root == null)
                root = doc.Body;

            if (root != null)
            {
                foreach (HtmlElement elem in root.GetElementsByTagName(tag))
                {
                    if (elem.InnerText != null)
                    {
                        bool encontrado = false;

                        // The comparison itself is delegated to Test.Comparar, with a mode
                        // matching compare and ordinal comparison that ignores case.
                        switch (compare)
                        {
                            case Compare.Equal:
                                if (Test.Comparar(elem.InnerText, text, Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase))
                                {
                                    encontrado = true;
                                }
                                break;
                            case Compare.Contains:
                                if (Test.Comparar(elem.InnerText, text, Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase))
                                {
                                    encontrado = true;
                                }
                                break;
                            case Compare.Start:
                                if (Test.Comparar(elem.InnerText, text, Test.TipoComparacion.EmpiezaPor, StringComparison.OrdinalIgnoreCase))
                                {
                                    encontrado = true;
                                }
                                break;
                            case Compare.End:
                                if (Test.Comparar(elem.InnerText, text, Test.TipoComparacion.TerminaPor, StringComparison.OrdinalIgnoreCase))
                                {
                                    encontrado = true;
                                }
                                break;
                            default:
                                break;
                        }

                        if (encontrado)
                        {
                            listado.Add(elem);

                            if (primero)
                                break;
                        }
                    }
                }
            }

            // An Equal search that finds nothing is retried once with Contains. That retry cannot
            // recurse further, since the fallback applies only to Equal.
            if (listado.Count == 0 && compare == Compare.Equal && segundoIntento)
            {
                List<HtmlElement> listado2 = GetsByText(root, tag, text, primero, Compare.Contains, true);

                // The Contains result is kept only when it has exactly one match. With primero
                // true the retry stops after one match, so its first Contains match is always
                // accepted.
                if (listado2.Count == 1) // Si es contains y hay más de un valor dejamos primero o último
                {
                    listado = listado2;
                }
            }

            return listado;
        }

        /// <summary>
        /// Obtiene un elemento de forma general en la búsqueda por etiqueta
        /// </summary>
        /// <param name="tag">Tag del elemento</param>
        /// <param name="pos">Posición de la ocurrencia del elemento</param>
        /// <returns>Elemento encontrado</returns>
        public HtmlElement GetByTag(string tag, int pos = 0)
        {
            return GetByTag(null, tag, pos);
        }

        /// <summary>
        /// Obtiene un elemento de forma general en la búsqueda por etiqueta
        /// </summary>
        /// <param name="root">Elemento root a buscar, doc.Body si no hay raiz</param>
        /// <param name="tag">Etiqueta del tag</param>
        /// <param name="pos">Posición de la ocurrencia del tag</param>
        /// <returns>Elemento</returns>
        public HtmlElement GetByTag(HtmlElement root, string tag, int pos = 0)
        {
            if (root == null)
            {
                if (doc == null) return null;

                root = doc.Body;
            }

            if (root != null)
            {
                HtmlElementCollection collection = root.GetElementsByTagName(tag);

                // pos is zero-based, so 0 is the first matching tag. A position beyond the count
                // returns null rather than throwing.
                if (collection != null && collection.Count > pos) return collection[pos];
            }

            return null;
        }

        /// <summary>
        /// Busca un elemento de forma directa por Id
        /// </summary>
        /// <param name="value">valor del id a buscar</param>
        /// <returns>Elemento encontrado en función del Id</returns>
        public HtmlElement GetById(string value)
        {
            Log.Debug(String.Format("{0} Id: {1}", "GetById", value));

            return doc.GetElementById(value);
        }

        /// <summary>
        /// Busca en el documento un elemento html con el atributo indicado
        /// </summary>
        /// <param name="tag">Tipo de etiqueta</param>
        /// <param name="attributeName">Atributo a examinar</param>
        /// <param name="value">Valor que debe coincidir</param>
        /// <returns>Primera ocurrencia del elemento encontrado</returns>
        public HtmlElement GetByAttribute(string tag, string attributeName, string value, Compare compare = Compare.Equal)
        {
            return GetByAttribute(null, tag, attributeName, value, compare);
        }

        /// <summary>
        /// Busca en un root concreto en un elemento html con el atributo indicado
        /// </summary>
        /// <param name="root">Root dónde buscar el elemento hijo, si es null buscará dentro del documento</param>
        /// <param name="tag">Tipo de etiqueta</param>
        /// <param name="attributeName">Atributo a examinar</param>
        /// <param name="value">Valor que debe coincidir</param>
        /// <returns>Primera ocurrencia del elemento encontrado</returns>
        public HtmlElement GetByAttribute(HtmlElement root, string tag, string attributeName, string value, Compare compare = Compare.Equal)
        {
            return GetByAttribute(root, tag, attributeName, new string[] { value }, compare);
        }

        /// <summary>
        /// Busca en un root concreto en un elemento html con el atributo indicado
        /// </summary>
        /// <param name="root">Root dónde buscar el elemento hijo, si es null buscará dentro del documento</param>
        /// <param name="tag">Tipo de etiqueta</param>
        /// <param name="attributeName">Atributo a examinar</param>
        /// <param name="values">Valores que debe coincidir al menos uno</param>
        /// <param name="compare">Forma de comparar</param>
        /// <returns>Primera ocurrencia del elemento encontrado</returns>
        public HtmlElement GetByAttribute(HtmlElement root, string tag, string attributeName, string[] values, Compare compare = Compare.Equal)
        {
            var list = GetsByAttribute(root, tag, attributeName, values, compare, 1);

            return list.Count == 0 ? null: list[0];
        }

        /// <summary>
        /// Parecido al GetsByText pero con un Attributo
        /// </summary>
        /// <param name="root">Root dónde buscar</param>
        /// <param name="tag">Etiqueta o tag a buscar</param>
        /// <param name="attributeName">Atributo a buscar</param>
        /// <param name="value">Valor que debe contener</param>
        /// <param name="compare">Forma de comparar el texto por si es la igual, empieza por o termina por</param>
        /// <param name="max">Máximo de valores a extraer</param>
        /// <returns>Lista de elementos con el criterio indicado</returns>
        public List<HtmlElement> GetsByAttribute(HtmlElement root, string tag, string attributeName, string value, Compare compare = Compare.Equal, int max = 0)
        {
            return GetsByAttribute(root, tag, attributeName, new string[] { value }, compare, max);
        }

        /// <summary>
        /// Parecido al GetsByText pero con un Attributo
        /// </summary>
        /// <param name="root">Root dónde buscar</param>
        /// <param name="tag">Etiqueta o tag a buscar</param>
        /// <param name="attributeName">Atributo a buscar</param>
        /// <param name="values">Valores que debe contener al menos uno</param>
        /// <param name="compare">Forma de comparar el texto por si es la igual, empieza por o termina por</param>
        /// <param name="max">Máximo de valores a extraer</param>
        /// <returns>Lista de elementos con el criterio indicado</returns>
        public List<HtmlElement> GetsByAttribute(HtmlElement root, string tag, string attributeName, string[] values, Compare compare = Compare.Equal, int max = 0)
        {
            List<HtmlElement> listado = new List<HtmlElement>();

            Log.Debug(String.Format("{0} Tag: {1} Atributo: {2} Valor: {3}", "GetByAttribute", tag, attributeName, String.Join(";", values)));

            // The root is resolved again at each use, so with root null a doc replaced between
            // retries is searched in its new state.
            if ((root == null ? doc.Body : root) != null)
            {
                // The scan is tried up to five times, with 250 ms between attempts, because the
                // DOM can throw while it is being replaced. Only the last failure is logged.
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        mutex.WaitOne();

                        // GetElementsByTagName includes nested descendants, so elements are
                        // visited in document order under the Mutex.
                        foreach (HtmlElement element in (root == null ? doc.Body : root).GetElementsByTagName(tag))
                        {                            
                            string attribute = element.GetAttribute(attributeName);
                            if (attribute != null)
                            {
                                bool encontrado = false;

                                foreach (string valueT in values)
                                {
                                    switch (compare)
                                    {
                                        case Compare.Equal:
                                            if (attribute.Equals(valueT, StringComparison.OrdinalIgnoreCase))
                                            {
                                                encontrado = true;
                                            }
                                            break;
                                        case Compare.Contains:
                                            // Contains is case-sensitive, while Equal, Start and
                                            // End ignore case.
                                            if (attribute.Contains(valueT))
                                            {
                                                encontrado = true;
                                            }
                                            break;
                                        case Compare.Start:
                                            if (attribute.StartsWith(valueT, StringComparison.OrdinalIgnoreCase))
                                            {
                                                encontrado = true;
                                            }
                                            break;
                                        case Compare.End:
                                            if (attribute.EndsWith(valueT, StringComparison.OrdinalIgnoreCase))
                                            {
                                            encontrado = true;
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    if (encontrado) break;
                                }

                                if (encontrado)
                                {
                                    listado.Add(element);

                                    // max 0 means no limit. GetByAttribute passes 1 to stop at the
                                    // first match.
                                    if (max > 0 && listado.Count == max)
                                        break;
                                }
                            }
                        }                       

                        // A completed scan leaves the retry loop, so at most one pass succeeds.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // After the fifth failure the loop ends with whatever matches were
                        // collected before the errors.
                        if (i == 4) Log.Error(ex);

                        Thread.Sleep(250);

                        continue;
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }

            return listado;
        }

        /// <summary>
        /// Obtiene el elemento por posicion
        /// </summary>
        /// <param name="posiciones">Listado de posiciones. El número de Childrens a buscar</param>
        /// <returns></returns>
        public HtmlElement GetByLocation(params int[] posiciones)
        {
            return GetByLocation(doc.Body, posiciones);
        }

        /// <summary>
        /// Obtiene el elemento por posicion
        /// </summary>
        /// <param name="root">Root donde buscar posiciones</param>
        /// <param name="posiciones">Listado de posiciones. El número de Childrens a buscar</param>
        /// <returns></returns>
        public HtmlElement GetByLocation(HtmlElement root, params int[] posiciones)
        {
            if (root != null)
            {
                // Each number is a child index at the next level down. (0, 2) picks the first
                // child of root and then that child's third child, and any index that is out of
                // range returns null.
                foreach (int pos in posiciones)
                {
                    if (root.Children.Count > pos)
                    {
                        root = root.Children[pos];
                    }
                    else
                    {
                        return null;
                    }
                }

                return root;
            }

            return null;
        }

        /// <summary>
        /// Obtiene el valor del atributo de un elemento dentro de otro root
        /// </summary>
        /// <param name="root">Elemento root</param>
        /// <param name="tag">Tag a buscar dentro del root</param>
        /// <param name="attribute">Atributo a extraer valor</param>
        /// <returns>Valor del atributo</returns>
        public string GetAttribute(HtmlElement root, string tag, string attribute)
        {
            HtmlElement elem = GetByTag(root, tag, 0);
            if (elem != null)
            {
                return elem.GetAttribute(attribute);
            }

            return null;
        }

        /// <summary>
        /// Busca en un Root concreto el InnerText de un tag concreto
        /// </summary>
        /// <param name="root">Root donde buscar el texto</param>
        /// <param name="tag">Tag para buscar el text</param>
        /// <returns>Texto encontrado</returns>
        public string GetText(HtmlElement root, string tag)
        {
            if (root == null)
            {
                root = doc.Body;
            }

            HtmlElement elem = GetByTag(root, tag, 0);
            if (elem != null)
            {
                return elem.InnerText;
            }

            return null;
        }

        /// <summary>
        /// Busca en un Elemento concreto el InnerText
        /// </summary>
        /// <param name="elem">Elemento</param>
        /// <returns>Texto encontrado</returns>
        public string GetText(HtmlElement elem)
        {
            if (elem != null)
            {
                return elem.InnerText;
            }

            return null;
        }

        /// <summary>
        /// Gets the text/caption of the active window
        /// </summary>
        /// <returns>String representing the window caption</returns>
        public string GetActiveWindowTitle()
        {
            // Titles longer than the 256-character buffer are cut off, and a window with no title
            // returns null.
            StringBuilder stringBuilder = new StringBuilder(256);

            // Obtenemos el titulo de la ventana activa actual
            if (GetWindowText(GetForegroundWindow(), stringBuilder, 256) > 0)
            {
                return stringBuilder.ToString();
            }
            else
                return null;
        }
        #endregion
    }

    /// <summary>
    /// Fija la versión del IE con la que muestra páginas el WebBrowser de este programa
    /// </summary>
    public static class WebBrowserHelper
    {
        /// <summary>
        /// Resultado de FixBrowserVersion
        /// </summary>
        public enum RespuestaFixBrowserVersion
        {
            /// <summary>La versión ya estaba fijada</summary>
            NoCambio,
            /// <summary>Se ha fijado la versión</summary>
            Cambio
        }

        #region MachineName
        /// <summary>
        /// Crea una clave HKCU
        /// </summary>
        /// <param name="keyName">Nombre de la clave</param>
        /// <param name="valueName">Valor de la clave</param>
        /// <param name="value">Valor a guardar</param>
        /// <returns>NoCambio si la clave ya tenía ese valor</returns>
        static RespuestaFixBrowserVersion CrearClaveHKCU(string keyName, string valueName, uint value)
        {
            // The key is created if it is missing and written as a DWORD under the current user,
            // so no administrator rights are needed.
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\" + keyName, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (Equals(key.GetValue(valueName), (int)value))
                    return RespuestaFixBrowserVersion.NoCambio;

                key.SetValue(valueName, value, Microsoft.Win32.RegistryValueKind.DWord);
            }

            return RespuestaFixBrowserVersion.Cambio;
        }

        /// <summary>
        /// Establece el IE a instalado
        /// </summary>
        /// <param name="rendering">Versión del IE</param>
        public static RespuestaFixBrowserVersion FixBrowserVersion(int rendering = 0)
        {
            string appName = System.IO.Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            // The emulation setting is skipped when the process is the browser itself, since it is
            // keyed by the executable file name.
            if (String.Compare(appName, "iexplore.exe", true) == 0 || String.Compare(appName, "iexplore.com", true) == 0)
                return RespuestaFixBrowserVersion.NoCambio;

            // 0 means the value is derived from the installed browser version through
            // GetBrowserVersion.
            if (rendering == 0)
                rendering = (int)GetBrowserVersion();

            // The value name is the executable's file name, so the setting applies to this program
            // wherever it runs from.
            return CrearClaveHKCU(@"FEATURE_BROWSER_EMULATION\", appName, (uint)rendering);
        }

        /// <summary>
        /// Extrae la versión del IE de la pc
        /// </summary>
        /// <returns>Identificador versión</returns>
        static uint GetBrowserVersion()
        {
            int version = 7; // por defecto 7

            using (Microsoft.Win32.RegistryKey ieKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree, System.Security.AccessControl.RegistryRights.QueryValues))
            {
                // svcVersion is preferred, with Version as the fallback; if neither exists the
                // method throws.
                Object value = ieKey.GetValue("svcVersion");
                if (value == null)
                {
                    value = ieKey.GetValue("Version");
                    if (value == null)
                        throw new ApplicationException("Microsoft Internet Explorer is required!");
                }

                // Only the major number is used: "11.0.9600" gives 11. When parsing fails,
                // TryParse sets version to 0, which falls through to the default case.
                int.TryParse(value.ToString().Split('.')[0], out version);
            }

            // Majors 7 to 10 map to that number times 1000, so 9 gives 9000.
            switch (version)
            {
                case 7:
                    return 7000;
                case 8:
                    return 8000;
                case 9:
                    return 9000;
                case 10:
                    return 10000;
                default:
                    // Every other major, including 11, an unparsed 0 and anything above 11, gives
                    // 11001.
                    return 11001;
            }
        }
        #endregion
    }
}
