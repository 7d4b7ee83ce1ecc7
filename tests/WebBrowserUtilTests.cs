/*
 * Tests WebBrowserUtil's waits, load counting and download helpers, and the browser-emulation
 * registry value that WebBrowserHelper writes. The WebBrowser control and the registry mean these
 * tests run on Windows. All tests share one static WebBrowserUtil, so each one restores the
 * handler or filter it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Utilidades;
using Xunit;

namespace Tests
{
    public class WebBrowserUtilTests
    {
        // One instance for the class: each one starts a hook that never ends without Internet Explorer.
        static readonly WebBrowserUtil web = new WebBrowserUtil(new WebBrowser());

        [Fact]
        public void EsperasAleatoriasAlrededorDeSuBase()
        {
            List<int> esperas = new List<int>();
            // MiliEspera reports the milliseconds of each wait; this handler records them in
            // order.
            WebBrowserUtil.delegadoMiliEspera anotar = m => esperas.Add(m);
            web.MiliEspera += anotar;
            try
            {
                // Stores a base of 40 ms under the name "corta", which Esperar then looks up.
                web.SetEspera(40, "corta");
                web.Esperar("corta");
                // Randomised twice: 20 to 60, then half to one and a half of that.
                Assert.InRange(esperas[0], 10, 90);
                web.EsperarFijo(30);
                web.EsperarFijo(0);
                // The fixed wait of 0 raises no MiliEspera, since the list ends at 30.
                Assert.Equal(new List<int> { esperas[0], 30 }, esperas);
            }
            finally
            {
                web.MiliEspera -= anotar;
            }
            Assert.InRange(web.GetEspera(1000, 1200), 1200, 1500);
            Assert.Equal(2000, web.GetEspera(1000, 2000));
            // An unknown name falls back to the default given, here 300.
            Assert.Equal(300, web.GetEspera("desconocida", 300));
        }

        [Fact]
        public void FiltroDeCargasConAsteriscoCuentaLasUrlsQueEmpiezanPorElResto()
        {
            // CapturaCarga is private, so it is reached by reflection.
            MethodInfo capturaCarga = typeof(WebBrowserUtil).GetMethod("CapturaCarga", BindingFlags.NonPublic | BindingFlags.Instance);
            // A leading * makes the rest a prefix. The first URL starts with it and counts; the
            // second only contains it, further on, and does not.
            web.filtroCompletas = new[] { "*http://ejemplo.example/fin" };
            try
            {
                web.ResetNumCargas();
                capturaCarga.Invoke(web, new object[] { "http://ejemplo.example/fin?pagina=2" });
                capturaCarga.Invoke(web, new object[] { "http://otro.example/http://ejemplo.example/fin" });
                Assert.Equal(1, web.numCargasCompletas);
                Assert.Equal(1, web.numCargasCompletasSinFiltro);
            }
            finally
            {
                web.filtroCompletas = null;
            }
        }

        [Fact]
        public void FixBrowserVersionSoloEscribeUnaVersionNueva()
        {
            // Set to 11000 first, so that 11001 is a change whatever value was stored before.
            WebBrowserHelper.FixBrowserVersion(11000);
            Assert.Equal(WebBrowserHelper.RespuestaFixBrowserVersion.Cambio, WebBrowserHelper.FixBrowserVersion(11001));
            Assert.Equal(WebBrowserHelper.RespuestaFixBrowserVersion.NoCambio, WebBrowserHelper.FixBrowserVersion(11001));
            // The registry value name is the file name of the running executable.
            string appName = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            using (var clave = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
            {
                Assert.Equal(11001, clave.GetValue(appName));
            }
        }

        [Fact]
        public void EsperaDescargaTerminaCuandoElFicheroNoCambia()
        {
            string fichero = Path.GetTempFileName();
            try
            {
                File.WriteAllText(fichero, "descargado");
                DateTime inicio = DateTime.Now;
                // Expected to return true once the file stays unchanged, taking between 1 and 5
                // seconds.
                Assert.True(web.EsperaDescarga(fichero));
                Assert.InRange((DateTime.Now - inicio).TotalSeconds, 1, 5);
            }
            finally
            {
                File.Delete(fichero);
            }
        }

        [Fact]
        public void GetResponseContentLeeElCuerpoOLoGuarda()
        {
            using (HttpListener servidor = ServidorLocal.Iniciar(out string url))
            {
                // Each call queues one asynchronous accept before sending its request, so the
                // listener answers exactly that request.
                Func<HttpWebResponse> pedir = () => {
                    servidor.BeginGetContext(r => {
                        HttpListenerContext contexto = servidor.EndGetContext(r);
                        byte[] cuerpo = Encoding.UTF8.GetBytes("cuerpo de la respuesta");
                        contexto.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                        contexto.Response.Close();
                    }, null);
                    return (HttpWebResponse)WebRequest.Create(url).GetResponse();
                };

                Assert.Equal("cuerpo de la respuesta", web.GetResponseContent(pedir()));

                string fichero = Path.GetTempFileName();
                // With a file path, the body is written to the file and null is returned instead
                // of the text.
                Assert.Null(web.GetResponseContent(pedir(), fichero));
                Assert.Equal("cuerpo de la respuesta", File.ReadAllText(fichero));
                File.Delete(fichero);
            }
        }
    }
}
