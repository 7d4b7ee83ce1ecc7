/*
 * Keeps a static, round-robin list of HTTP proxies, loaded from strings or from a database table,
 * and fetches pages through them. CargaWebProxy fills proxys and erroresWebProxy together, and
 * when loading from the database also tablaProxys, so row i matches proxy i. GetWebProxy advances
 * indexProxy. GetHTML(url, …) counts consecutive failures per proxy; once the limit is reached it
 * removes a qualifying proxy, updates its database row and reloads when the list empties. Retries
 * are recursive calls to GetHTML. Inicializa must run first, because while activo is false loading
 * does nothing and no proxy is handed out.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Threading;
using Localization;
using Utilidades;

namespace Utilidades
{
    public class WebProxy
    {
        /// <summary>
        /// Active proxies in rotation order. Removals keep entry i aligned with row i of
        /// tablaProxys. The list also serves as the lock object.
        /// </summary>
        private static List<System.Net.WebProxy> proxys = new List<System.Net.WebProxy>();
        /// <summary>
        /// Consecutive failures per proxy; a successful fetch resets the count to 0.
        /// </summary>
        private static Dictionary<System.Net.WebProxy, int> erroresWebProxy = new Dictionary<System.Net.WebProxy, int>();
        /// <summary>
        /// Position of the proxy last handed out. It is -1 until the first GetWebProxy call
        /// advances it to 0.
        /// </summary>
        public static int indexProxy = -1;
        /// <summary>
        /// Rows behind proxys when loaded from the database. Loading from strings sets it to null,
        /// which disables removal of failing proxies.
        /// </summary>
        private static DataTable tablaProxys = null;
        public static bool activo = false;
        public static DateTime ultimaAxtualizacionProxy = DateTime.MinValue;

        private static string nomConexionWebProxy = null;
        private static string userAgent = null;
        private static int numErroresPermitidos = 1;
        private static int intentosCargarWeb = 1;
        private static bool enviarHeaderDef = true;

        /// <summary>
        /// While activo is false, CargaWebProxy(bool, bool, int) returns at once and GetWebProxy
        /// returns null, so pages are fetched with a null proxy.
        /// </summary>
        public static void Inicializa(bool activoParam, string userAgentParam, string nomConexionWebProxyParam, int numErroresPermitidosParam, int intentosCargarWebParam, bool enviarHeaderDefParam)
        {
            activo = activoParam;
            userAgent = userAgentParam;
            nomConexionWebProxy = nomConexionWebProxyParam;
            numErroresPermitidos = numErroresPermitidosParam;
            intentosCargarWeb = intentosCargarWebParam;
            enviarHeaderDef = enviarHeaderDefParam;
        }

        /// <summary>
        /// Each entry is split on ';' into address, user and password; an entry with fewer than
        /// three fields throws IndexOutOfRangeException. activo is not checked here.
        /// </summary>
        public static void CargaWebProxy(params String[] proxys)
        {
            WebProxy.proxys.Clear();
            erroresWebProxy.Clear();
            tablaProxys = null;
            for (int i = 0; i < proxys.Length; i++)
            {
                string[] campos = proxys[i].Split(';');
                System.Net.WebProxy wp = GetWebProxy(Conv.Str(campos[0]), Conv.Str(campos[1]), Conv.Str(campos[2]));
                WebProxy.proxys.Add(wp);
                erroresWebProxy.Add(wp, 0);
            }
        }

        public static void CargaWebProxy(bool premium, bool todos, int numPorxy = 15)
        {
            // Stamped before the activo check, so it changes even when nothing is loaded.
            ultimaAxtualizacionProxy = DateTime.Now;
            if (activo == false)
                return;
            // The recursive fallback calls re-enter these locks on the same thread, which Monitor
            // permits.
            lock (proxys)
            lock(erroresWebProxy)
            {
                // The 5-second pause runs while both locks are held, and again in each fallback
                // call, so concurrent GetWebProxy callers wait as well.
                Thread.Sleep(5000);
                string select = string.Empty;
                if (premium)
                {
                    if (todos)
                        select = StringTable.Text290();
                    else
                        select = StringTable.Text291();
                }
                else
                {
                    if (todos)
                        select = StringTable.Text292();
                    else
                        select = StringTable.Text293();
                }              

                // The shared BD connection is switched to the proxy database and restored in
                // finally. If the query throws, the lists keep their previous contents.
                BD.ConfiguracionBD antiguaConf = BD.GetInfo();
                BD.SetConexionBD(nomConexionWebProxy);
                try
                {
                    tablaProxys = BD.GetDataTable(StringTable.Text294()         + select
                      + StringTable.Text295() + numPorxy.ToString() + StringTable.Text5()
                      );

                    BD.CierraConexion(BD.GetConexion());
                }
                finally { BD.SetConexionBD(antiguaConf); }

                proxys.Clear();
                erroresWebProxy.Clear();
                if (tablaProxys.Rows.Count > 0)
                {
                    foreach (DataRow row in tablaProxys.Rows)
                    {
                        System.Net.WebProxy wp = GetWebProxy(Conv.Str(row[StringTable.Text296()]), Conv.Str(row[StringTable.Text297()]), Conv.Str(row[StringTable.Text298()]));
                        proxys.Add(wp);
                        erroresWebProxy.Add(wp, 0);
                    }
                }
                else
                {
                    if (todos == false)
                    {
                        CargaWebProxy(premium, true);
                        return;
                    }

                    if (premium)
                    {
                        CargaWebProxy(false, false);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Credentials are attached only when user is non-empty, and local addresses bypass the
        /// proxy.
        /// </summary>
        public static System.Net.WebProxy GetWebProxy(string ipPuerto, string user, string pass)
        {
            ICredentials credenciales = null;
            if (!string.IsNullOrEmpty(user))
            {
                credenciales = new NetworkCredential(Conv.Str(user), Conv.Str(pass));
            }
            return new System.Net.WebProxy(Conv.Str(ipPuerto), true, null, credenciales);
        }

        /// <summary>
        /// The four default request headers are built only when enviarHeaderDef is set.
        /// </summary>
        public static String GetHTML(String url, System.Net.WebProxy wp, int segTimeOut)
        {
            Dictionary<HttpRequestHeader, String> headers = null;
            if (enviarHeaderDef == true)
            {
                headers = new Dictionary<HttpRequestHeader, string>()
                    {
                    { HttpRequestHeader.Accept     , StringTable.Text299()}
                  , { HttpRequestHeader.AcceptEncoding, StringTable.Text300()}
                  , { HttpRequestHeader.AcceptLanguage, StringTable.Text301()}
                  , { HttpRequestHeader.AcceptCharset , StringTable.Text302() },
                };
            }

            return Web.SendGet(url, false, userAgent, Web.Headers(headers),
                Web.WebClientEx.TipoCookie.NoInicializar, wp, segTimeOut);
        }

        /// <summary>
        /// Round-robin selection: with 3 proxies and indexProxy 2, a call makes it 3, wraps to 0
        /// and returns the first proxy. With siguiente false the current proxy is returned again.
        /// The list must be non-empty.
        /// </summary>
        public static System.Net.WebProxy GetWebProxy(bool siguiente = true)
        {
            System.Net.WebProxy wp = null;
            if (activo == true)
            lock (proxys)
            {
                if (siguiente == true)
                    indexProxy++;
                if (indexProxy >= proxys.Count)
                {
                    indexProxy = 0;
                }

                wp = proxys[indexProxy];

                Log.Debug(StringTable.Text303() + indexProxy.ToString() + StringTable.Text46() + wp.Address.Authority);
            }

            return wp;
        }

        /// <summary>
        /// Returns the proxy at indexProxy without moving the index, so when activo is set a
        /// GetWebProxy call must come first to lift indexProxy from -1.
        /// </summary>
        public static System.Net.WebProxy GetWebProxyActual()
        {
            System.Net.WebProxy wp = null;

            if (activo == true)
                lock (proxys)
                {
                    wp = proxys[indexProxy];
                }

            return wp;
        }

        /// <summary>
        /// Returns null and sets exSalida to the last error when every attempt fails. An intentos
        /// of 0 means intentosCargarWeb: with that at 3, the count goes 3→2 and retries, 2→1 and
        /// retries, 1→0 and stops. That gives three fetches, each through the next proxy and one
        /// second apart.
        /// </summary>
        public static String GetHTML(String url, int segTimeOut, int intentos, out Exception exSalida)
        {
            String html = null;
            System.Net.WebProxy wp = null;
            int indexAntiguo = 0;
            try
            {
                wp = GetWebProxy();
                // The index is captured straight after selection so logs and the removal below name
                // the proxy that was tried, even if a retry or another thread advances it.
                indexAntiguo = indexProxy;
                html = GetHTML(url, wp, segTimeOut);
                // wp is null when inactive, so the failure counts are touched only while activo is
                // set.
                if(activo)
                    erroresWebProxy[wp] = 0;
                
                exSalida = null;
            }
            catch (Exception ex)
            {
                exSalida = ex;
                bool connect = false;
                // While there is no internet connection, waits in 10-second steps. connect records
                // that the failure came from lost connectivity, not from the proxy.
                while(Web.IsConnectedToInternet() == false)
                {
                    connect = true;
                    Thread.Sleep(10000);
                }

                // A failure during lost connectivity is not counted against the proxy.
                if (activo == true && connect == false)
                {
                    erroresWebProxy[wp]++;
                    if (erroresWebProxy[wp] >= numErroresPermitidos && tablaProxys != null)
                    {
                        lock (proxys)
                        {
                            DataRow row = tablaProxys.Rows[indexAntiguo];

                            // Only proxies whose row has no value in the column read as the user
                            // name are dropped; the others stay in rotation however often they
                            // fail.
                            if (Test.IsNull(row[StringTable.Text297()]) == true)
                            {
                                // The proxy and its table row are removed at the same index, so
                                // row i keeps matching proxy i.
                                proxys.RemoveAt(indexAntiguo);

                                BD.ConfiguracionBD antiguaConf = BD.GetInfo();

                                BD.SetConexionBD(nomConexionWebProxy);

                                try
                                {
                                    // With a tolerance of 10 or more failures, the row gets a
                                    // timestamp and two more fields; below that, a single field is
                                    // set to 1.
                                    if (numErroresPermitidos >= 10)
                                    {
                                        BD.Update(StringTable.Text304()
                                                , new object[] { StringTable.Text236(), row[StringTable.Text236()] }
                                                , new object[] { StringTable.Text305(), DateTime.Now, StringTable.Text306(), 0, StringTable.Text307(), 1 });
                                    }
                                    else
                                    {
                                        BD.Update(StringTable.Text304()
                                                , new object[] { StringTable.Text236(), row[StringTable.Text236()] }
                                                , new object[] { StringTable.Text307(), 1 });
                                    }
                                }
                                finally { BD.SetConexionBD(antiguaConf); }

                                tablaProxys.Rows.RemoveAt(indexAntiguo);

                                Log.Error(StringTable.Text308() + indexAntiguo.ToString());

                                // An emptied list is reloaded starting from premium, not-all
                                // proxies, following the fallbacks in CargaWebProxy.
                                if (proxys.Count == 0)
                                {
                                    CargaWebProxy(true, false);
                                }
                            }
                        }
                    }
                }

                if (activo == true)
                {
                    Log.Error(StringTable.Text309() + indexAntiguo.ToString() + StringTable.Text112() + wp.Address.Authority);
                }

                Log.Error(url, ex);

                if (intentos == 0)
                    intentos = intentosCargarWeb;

                intentos--;

                // After a connectivity wait the retry gets intentos + 1, undoing the decrement.
                // The wait therefore uses up no attempt, and the retry skips the one-second pause.
                if(connect == true)
                    html = GetHTML(url, segTimeOut, intentos + 1, out exSalida);
                else if (intentos > 0)
                {
                    Thread.Sleep(1000);
                    html = GetHTML(url, segTimeOut, intentos, out exSalida);
                }
            }

            return html;
        }
    }
}
