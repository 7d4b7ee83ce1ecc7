// Stand-in for the client of the mail-queue web service, which can't be had here. MailCola does the
// queue's work at once: it sends the mail through the library's own SMTP path (Mail.EnviarMailFrom),
// with the configuration registered under the token, or else under the From address.
using System.Collections.Generic;

namespace Utilidades
{
    public class WS
    {
        private static Dictionary<string, WS> dicWS = new Dictionary<string, WS>();

        /// <summary>
        /// Token of the default service.
        /// </summary>
        public static string tokenNac;

        public string token { get; set; }

        /// <summary>
        /// Client of the named service; "" is the default one.
        /// </summary>
        public static WS GetWS(string nombre)
        {
            lock (dicWS)
            {
                WS ws = Util.GetValorDic(dicWS, nombre ?? "");
                if (ws == null)
                {
                    ws = new WS();
                    Util.SetValorDic(dicWS, nombre ?? "", ws);
                }
                return ws;
            }
        }

        /// <summary>
        /// Sends the mail; adjuntos are paths joined with "|". tipo and unico only matter to a real queue.
        /// </summary>
        public string MailCola(string from, string tipo, string token, string asunto, string mensaje, bool isHtml, string destinatario, string cc, string bcc, string adjuntos, bool unico)
        {
            string clave = !string.IsNullOrEmpty(token) && Mail.dicOpciones.ContainsKey(token) ? token : from;
            Mail.ccTemporal = cc;
            Mail.bccTemporal = bcc;
            return Mail.EnviarMailFrom(clave, asunto, mensaje, destinatario, isHtml, adjuntos == null ? null : new List<string>(adjuntos.Split('|')));
        }
    }
}
