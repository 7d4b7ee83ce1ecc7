using System.Net;
using System.Net.Sockets;

namespace Tests
{
    static class ServidorLocal
    {
        /// <summary>
        /// An HttpListener started on a free port of 127.0.0.1, and its URL.
        /// </summary>
        public static HttpListener Iniciar(out string url)
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)libre.LocalEndpoint).Port + "/";
            libre.Stop();
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add(url);
            servidor.Start();
            return servidor;
        }
    }
}
