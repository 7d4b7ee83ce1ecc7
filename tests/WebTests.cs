using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Utilidades;
using Xunit;

namespace Tests
{
    public class WebTests
    {
        // Answers each request with its method, the X-Prueba header and the body; /no gives 404.
        private static string Servidor(int peticiones)
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            string url = "http://127.0.0.1:" + puerto + "/";
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add(url);
            servidor.Start();
            Task.Run(() =>
            {
                for (int i = 0; i < peticiones; i++)
                {
                    HttpListenerContext c = servidor.GetContext();
                    string cuerpo = new StreamReader(c.Request.InputStream).ReadToEnd();
                    c.Response.StatusCode = c.Request.Url.AbsolutePath == "/no" ? 404 : 200;
                    byte[] respuesta = Encoding.UTF8.GetBytes(c.Request.HttpMethod + " " + c.Request.Headers["X-Prueba"] + " " + c.Request.ContentType + " " + cuerpo);
                    c.Response.OutputStream.Write(respuesta, 0, respuesta.Length);
                    c.Response.Close();
                }
                servidor.Stop();
            });
            return url;
        }

        [Fact]
        public void GetYPostJsonContraUnServidorLocal()
        {
            string url = Servidor(4);
            Assert.Equal("GET 1  ", Web.SendGet(url, new Dictionary<string, string> { { "X-Prueba", "1" } }));
            Assert.Equal("POST  application/json {\"a\":1}", Web.SendPostJSon(url, new { a = 1 }, false, null, null));
            Assert.Throws<WebException>(() => Web.SendGet(url + "no"));
            Assert.Null(Web.SendGet(url + "no", true, null, null));
        }
    }
}
