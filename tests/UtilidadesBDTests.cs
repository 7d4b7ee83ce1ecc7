/*
 * Checks ConvBD's SQL text for nulls, numbers and dates, and the in-memory fallback of BloqueosBD
 * and CacheBD when no database is set. It also checks ExcelBD's transaction handling on a database
 * file, and WebProxy's rotation, direct downloads and failure handling against local HttpListener
 * servers. BD and WebProxy keep static state, so each test sets the connection or proxy mode it
 * needs. The finally then sets the connection back to null and WebProxy back to inactive.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using NetworkCredential = System.Net.NetworkCredential;
using System.Threading;
using System.Threading.Tasks;
using OfficeOpenXml;
using Utilidades;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ConvBD, BloqueosBD, CacheBD, ExcelBD and WebProxy: their SQL, table names and separators are
    /// hidden strings (empty here), so these check what does not rest on them.
    /// </summary>
    public class UtilidadesBDTests
    {
        [Fact]
        public void ConvBDDaNullYNumerosComoTextoSql()
        {
            Assert.Equal(BD.strNull, ConvBD.SqlNum(null));
            // int.MinValue and NaN count as null, like null itself; CacheBD.Get<int> below also
            // uses int.MinValue as its empty value.
            Assert.Equal(BD.strNull, ConvBD.SqlNum(int.MinValue));
            Assert.Equal(BD.strNull, ConvBD.SqlNum(double.NaN));
            // The second argument is used when the value is null.
            Assert.Equal("5", ConvBD.SqlNum(null, 5));
            Assert.Equal("1", ConvBD.SqlNum(true));
            Assert.Equal(BD.strNull, ConvBD.SqlStr(null));
            Assert.Equal(BD.strNull, ConvBD.SqlBool("quizá"));
            // DateTime.MinValue counts as no date.
            Assert.Equal(BD.strNull, ConvBD.SqlDate(DateTime.MinValue, null, "yyyy-MM-dd"));
            // No format, as SqlTimeGenerico passes, and text that is no date.
            Assert.Equal(BD.strNull, ConvBD.SqlDate("mañana", null, null));
            CultureInfo cultura = Thread.CurrentThread.CurrentCulture;
            try
            {
                // Under es-ES the decimal separator is a comma, so the expected "1.5" shows that
                // SqlNum does not follow the thread culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("es-ES");
                Assert.Equal("1.5", ConvBD.SqlNum(1.5));
            }
            finally { Thread.CurrentThread.CurrentCulture = cultura; }
        }

        [Fact]
        public void BloqueosBDSinBDUsaLosBloqueosEnMemoria()
        {
            // An empty key returns 0 at once.
            Assert.Equal(0, BloqueosBD.Espera(""));
            // Espera returns 1 when it takes the lock. With no database the lock lives in
            // Bloqueos, so another owner asking with no wait is refused.
            Assert.Equal(1, BloqueosBD.Espera("bloqueosbd-prueba", 1));
            Assert.False(Bloqueos.Espera("bloqueosbd-prueba", "otro", 0));
            // Another thread asking as the fallback does (no owner) is kept out too.
            bool otroHilo = true;
            Thread hilo = new Thread(() => otroHilo = Bloqueos.Espera("bloqueosbd-prueba", null, 0));
            hilo.Start();
            hilo.Join();
            Assert.False(otroHilo);
            // Once released, the same key is free for the owner "otro".
            BloqueosBD.Libera("bloqueosbd-prueba");
            Assert.True(Bloqueos.Espera("bloqueosbd-prueba", "otro", 0));
            // Held by another: the wait ends after the seconds asked for.
            int espera = -1;
            // A background thread, so a hang cannot keep the process alive; Join with a 10 s limit
            // fails the test instead of blocking it.
            Thread corta = new Thread(() => espera = BloqueosBD.Espera("bloqueosbd-prueba", 1)) { IsBackground = true };
            corta.Start();
            Assert.True(corta.Join(10000));
            // 0 is the result when the wait runs out without taking the lock.
            Assert.Equal(0, espera);
            Bloqueos.Libera("bloqueosbd-prueba", "otro", false);
        }

        [Fact]
        public void CacheBDSinBDDevuelveFalsoYElValorVacio()
        {
            // The cast picks the overload of SetConexionBD that takes a configuration; null leaves
            // no database set.
            BD.SetConexionBD((BD.ConfiguracionBD)null);
            Assert.False(CacheBD.Exist("clave"));
            Assert.Equal(int.MinValue, CacheBD.Get<int>("clave"));
            Assert.Null(CacheBD.Get<string>("clave"));
        }

        [Fact]
        public void ExcelBDSinTablaNoDejaTransaccionAbierta()
        {
            string dir = Path.Combine(Path.GetTempPath(), "excelbd-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A database file in the temp directory that holds only the table otra.
                BD.SetConexionBD(new BD.ConfiguracionBD("Data Source=" + Path.Combine(dir, "datos.db")));
                BD.SetUpdate("CREATE TABLE otra (n INT)");
                // Without an extension, since the extension it takes is a hidden string.
                string archivo = Path.Combine(dir, "inexistente-1");
                using (ExcelPackage paquete = new ExcelPackage(new FileInfo(archivo)))
                {
                    ExcelWorksheet hoja = paquete.Workbook.Worksheets.Add("Hoja1");
                    hoja.Cells[1, 1].Value = "n";
                    hoja.Cells[2, 1].Value = 1;
                    paquete.Save();
                }
                // The table of the Excel file does not exist. The insert after this call must not
                // be inside a transaction left open by it: CancelaTransaccion is then expected not
                // to undo it, so the count stays 1.
                ExcelBD.ExcelToBD(archivo);
                BD.Insert("otra", "n", 1);
                BD.CancelaTransaccion();
                Assert.Equal(1, BD.GetEscalar<int>("SELECT COUNT(*) FROM otra"));
                // The connection is closed before the finally deletes the directory that holds the
                // database file.
                BD.CierraConexion(BD.GetConexion());
            }
            finally
            {
                BD.SetConexionBD((BD.ConfiguracionBD)null);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void WebProxyRotaPorLosProxysCargados()
        {
            // The first argument true makes WebProxy active; the finally sets it back to inactive.
            WebProxy.Inicializa(true, null, null, 1, 1, false);
            try
            {
                // Each proxy is address;user;password. Empty user and password give no
                // credentials, as the assert on the second proxy shows.
                WebProxy.CargaWebProxy("127.0.0.1:3128;usuario;clave", "127.0.0.1:3129;;");
                // With -1, the next GetWebProxy starts at the first proxy loaded.
                WebProxy.indexProxy = -1;
                System.Net.WebProxy primero = WebProxy.GetWebProxy();
                Assert.Equal("127.0.0.1:3128", primero.Address.Authority);
                Assert.Equal("usuario", ((NetworkCredential)primero.Credentials).UserName);
                Assert.Equal("127.0.0.1:3129", WebProxy.GetWebProxy().Address.Authority);
                Assert.Null(WebProxy.GetWebProxyActual().Credentials);
                // After the second proxy it wraps back to the first, and returns the very same
                // object.
                Assert.Same(primero, WebProxy.GetWebProxy());
                // With false, the current proxy is kept instead of moving on to the next.
                Assert.Same(primero, WebProxy.GetWebProxy(false));
            }
            finally { WebProxy.Inicializa(false, null, null, 1, 1, true); }
        }

        [Fact]
        public void WebProxyInactivoDescargaDirectamente()
        {
            // A local server: /no gives 404, any other path its page.
            System.Net.HttpListener servidor = ServidorLocal.Iniciar(out string url);
            // The server answers exactly the two requests the test makes, with 404 for /no.
            Task.Run(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    System.Net.HttpListenerContext c = servidor.GetContext();
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/no" ? 404 : 200;
                    byte[] pagina = Encoding.UTF8.GetBytes("<html>hola</html>");
                    c.Response.OutputStream.Write(pagina, 0, pagina.Length);
                    c.Response.Close();
                }
            });
            try
            {
                WebProxy.Inicializa(false, null, null, 1, 1, true);
                Exception ex;
                Assert.Equal("<html>hola</html>", WebProxy.GetHTML(url + "pagina", 10, 1, out ex));
                Assert.Null(ex);
                // On a 404, GetHTML returns null and hands the WebException back through the out
                // parameter instead of throwing it.
                Assert.Null(WebProxy.GetHTML(url + "no", 10, 1, out ex));
                Assert.IsType<System.Net.WebException>(ex);
            }
            finally { servidor.Stop(); }
        }

        [Fact]
        public void WebProxyCargadoDeTextoSoportaElFalloDeUnProxy()
        {
            System.Net.HttpListener servidor = ServidorLocal.Iniciar(out string url);
            Task.Run(() =>
            {
                System.Net.HttpListenerContext c = servidor.GetContext();
                c.Response.StatusCode = 404;
                c.Response.Close();
            });
            WebProxy.Inicializa(true, null, null, 1, 1, false);
            try
            {
                // Past the errors allowed, a proxy given as text has no database row to flag.
                WebProxy.CargaWebProxy("127.0.0.1:1;;");
                Exception ex;
                Assert.Null(WebProxy.GetHTML(url + "no", 10, 1, out ex));
                Assert.IsType<System.Net.WebException>(ex);
            }
            finally
            {
                WebProxy.Inicializa(false, null, null, 1, 1, true);
                servidor.Stop();
            }
        }

        [Fact]
        public void WebProxyDevuelveLaConexionSiFallaLaConsultaDeProxys()
        {
            // The test keeps this object, to check that after the proxy query throws, BD still
            // holds the same configuration.
            BD.ConfiguracionBD propia = new BD.ConfiguracionBD("Data Source=:memory:");
            BD.SetConexionBD(propia);
            WebProxy.Inicializa(true, null, "pruebas", 1, 1, false);
            try
            {
                // The query of the proxys is made of hidden strings, so it fails here.
                Assert.ThrowsAny<Exception>(() => WebProxy.CargaWebProxy(true, false));
                Assert.Same(propia, BD.GetInfo());
            }
            finally
            {
                WebProxy.Inicializa(false, null, null, 1, 1, true);
                BD.SetConexionBD((BD.ConfiguracionBD)null);
            }
        }
    }
}
