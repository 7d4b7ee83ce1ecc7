/*
 * HTTP helper of the library: GET and JSON POST through WebClientEx (a WebClient with timeout,
 * cookies, proxy and automatic decompression), headers, process-wide SSL settings and a
 * connectivity check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Newtonsoft.Json;

namespace Utilidades
{
    public static class Web
    {
        /// <summary>
        /// Default timeout of the requests, in seconds; a call with segTimeOut 0 uses it.
        /// </summary>
        public static int segTimeOut = 100;

        public class WebClientEx : WebClient
        {
            /// <summary>
            /// Compartida shares one cookie container among every request of the process;
            /// NoInicializar sends no cookies.
            /// </summary>
            public enum TipoCookie
            {
                Compartida,
                NoInicializar
            }

            private static CookieContainer cookiesCompartidas = new CookieContainer();
            private CookieContainer cookies;
            private int segTimeOut;

            public WebClientEx(TipoCookie tipoCookie, int segTimeOut)
            {
                cookies = tipoCookie == TipoCookie.Compartida ? cookiesCompartidas : null;
                this.segTimeOut = segTimeOut > 0 ? segTimeOut : Web.segTimeOut;
                Encoding = Encoding.UTF8;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                request.Timeout = segTimeOut * 1000;
                HttpWebRequest http = request as HttpWebRequest;
                if (http != null)
                {
                    http.CookieContainer = cookies;
                    http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                return request;
            }
        }

        /// <summary>
        /// Downloads the text of the url (http(s) or a file path).
        /// </summary>
        public static string ReadUrl(string url)
        {
            return SendGet(url);
        }

        public static string SendGet(string url)
        {
            return SendGet(url, false, null, null);
        }

        public static string SendGet(string url, Dictionary<string, string> headers)
        {
            return SendGet(url, false, null, Headers(headers));
        }

        /// <summary>
        /// GET that returns the body as text. A failure throws, unless capturarError is set, which
        /// logs it and returns null.
        /// </summary>
        public static string SendGet(string url, bool capturarError, string userAgent, WebHeaderCollection headers, WebClientEx.TipoCookie tipoCookie = WebClientEx.TipoCookie.Compartida, System.Net.WebProxy proxy = null, int segTimeOut = 0)
        {
            try
            {
                using (WebClientEx cliente = Cliente(userAgent, headers, tipoCookie, proxy, segTimeOut))
                { return cliente.DownloadString(url); }
            }
            catch (Exception e)
            {
                if (!capturarError)
                { throw; }
                Log.Error(url, e);
                return null;
            }
        }

        /// <summary>
        /// Sends datos serialised as JSON (metodo POST unless given) and returns the response body.
        /// A failure throws, unless capturarError is set, which logs it and returns null.
        /// </summary>
        public static string SendPostJSon(string url, object datos, bool capturarError, string userAgent, Dictionary<string, string> headers, string metodo = null, WebClientEx.TipoCookie tipoCookie = WebClientEx.TipoCookie.Compartida, System.Net.WebProxy proxy = null, int segTimeOut = 0, string contentType = null)
        {
            try
            {
                using (WebClientEx cliente = Cliente(userAgent, Headers(headers), tipoCookie, proxy, segTimeOut))
                {
                    cliente.Headers[HttpRequestHeader.ContentType] = string.IsNullOrEmpty(contentType) ? "application/json" : contentType;
                    return cliente.UploadString(url, string.IsNullOrEmpty(metodo) ? "POST" : metodo, JsonConvert.SerializeObject(datos));
                }
            }
            catch (Exception e)
            {
                if (!capturarError)
                { throw; }
                Log.Error(url, e);
                return null;
            }
        }

        private static WebClientEx Cliente(string userAgent, WebHeaderCollection headers, WebClientEx.TipoCookie tipoCookie, System.Net.WebProxy proxy, int segTimeOut)
        {
            WebClientEx cliente = new WebClientEx(tipoCookie, segTimeOut);
            if (headers != null)
            { cliente.Headers.Add(headers); }
            if (!string.IsNullOrEmpty(userAgent))
            { cliente.Headers[HttpRequestHeader.UserAgent] = userAgent; }
            if (proxy != null)
            { cliente.Proxy = proxy; }
            return cliente;
        }

        /// <summary>
        /// Request headers from a dictionary; null gives null.
        /// </summary>
        public static WebHeaderCollection Headers(Dictionary<HttpRequestHeader, string> headers)
        {
            if (headers == null)
            { return null; }
            WebHeaderCollection resultado = new WebHeaderCollection();
            foreach (var h in headers)
            { resultado[h.Key] = h.Value; }
            return resultado;
        }

        private static WebHeaderCollection Headers(Dictionary<string, string> headers)
        {
            if (headers == null)
            { return null; }
            WebHeaderCollection resultado = new WebHeaderCollection();
            foreach (var h in headers)
            { resultado[h.Key] = h.Value; }
            return resultado;
        }

        /// <summary>
        /// True when some network interface is up.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Enables TLS 1.0, 1.1 and 1.2 for every request of the process.
        /// </summary>
        public static void ActivarSSL2()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Accepts every server certificate for the rest of the process.
        /// </summary>
        public static void DesactivaValidacionSSL()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificado, cadena, errores) => true;
        }
    }
}
