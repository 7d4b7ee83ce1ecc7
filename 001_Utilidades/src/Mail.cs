using HtmlAgilityPack;
using ICSharpCode.SharpZipLib.Zip;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Text;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace Utilidades
{
    /// <summary>Utilidades relacionadas con e-mail.</summary>
    public class Mail
    {
        /// <summary>Mail al que enviar.</summary>
        public static string to;
        /// <summary>Mail en copia.</summary>
        public static string cc;
        /// <summary>Mail en copia oculta.</summary>
        public static string bcc;
        /// <summary>Mail de origen.</summary>
        public static string from;
        /// <summary>Direccion del servidor del que envía mail.</summary>
        private static string smtpHost;
        /// <summary>Usuario para enviar e-mail desde el servidor.</summary>
        private static string userName;
        /// <summary>Password del usuario para enviar e-mail.</summary>
        private static string password;
        /// <summary>Puerto y del host.</summary>
        private static int port;

        /// <summary>Número limite de correos confidurado para el mismo servidor. Por defecto = 0 sin limite.</summary>
        public static int maxCorreosDia;

        /// <summary>Si adivina el host y puerto puede o no enviar el mail en función de este valor.</summary>
        public static bool permitirEnviar = false;
        /// <summary>enable the use of SSL when sending e-mail.</summary>
        public static bool ssl;

        /// <summary>Fecha en la que eliminar los correos leidos. Si DateTime.MinValue no se eliminan nunca.</summary>
        public static DateTime fechaEliminarCorreos = DateTime.MinValue;

        /// <summary>CC temporal usada para la siguiente llamada a EnviarMailFrom.</summary>
        public static string ccTemporal;
        /// <summary>BCC temporal usada para la siguiente llamada a EnviarMailFrom.</summary>
        public static string bccTemporal;
        /// <summary>From temporal usada para la siguiente llamada a EnviarMailFrom.</summary>
        public static string fromTemporal;
        /// <summary>Opciones de configuración de envio de e-mail usadas para enviar e-mail desde un from.</summary>
        public static Dictionary<string, MailOpciones> dicOpciones = new Dictionary<string, MailOpciones>();

        /// <summary>Número de horas no enviar el mismo mail. No repetir si el mail es igual en concepto, desde, contenido y destinatarios durante un periodo de tiempo.</summary>
        public static int horasSinRepetir = 0;

        /// <summary>Por si el servidor tiene limitación en el número de correos a través una misma cuenta, indica si reintentar pasado un tiempo en el envío si excede el límite.</summary>
        public static bool reintentarSiExcedeLimite = true;
        /// <summary>Indica por cada username de mail, un booleano indicando si se está exediendo el límite.</summary>
        public static Dictionary<string, bool> excedioLimite = new Dictionary<string, bool>();

        /// <summary>Si el resultado de un envio de mail es alguno de los errores predefinidos no se reintenta. A base de uso se pueden añadir más.</summary>
        public static bool errorNoReintentar = false;

        /// <summary>Destinatarios no aceptados en el último envío.</summary>
        private static StringBuilder destinatariosNoAceptados = new StringBuilder();

        /// <summary>Cuenta de sistema.</summary>
        public static string mailNombreProceso;
        /// <summary>Servidor al que va dirigido el e-mail. Identifica un cliente o proveedor SaaS (por defecto el usado por la librería de acceso a datos).</summary>
        public static string mailServidor;
        /// <summary>Administrador al que remitir en copia.</summary>
        public static string mailAdministrador;
        /// <summary>Indica si un error de sistema es urgente y debe enviarse con Importancia: Alta.</summary>
        internal static bool mailUrgente = false;

        /// <summary>
        /// Constructor estático.
        /// </summary>
        static Mail()
        {
            mailServidor = DB.GetCadenaConexion();
            Web.DesactivaValidacionSSL();
        }

        /// <summary>
        /// Inicializa los valores <see cref="mailNombreProceso"/>, <see cref="mailServidor"/> y <see cref="mailAdministrador"/>
        /// que son usados para construir el e-mail en la comunicación de errores (Mail.EnviarMailError).
        /// Además, inicializa log4net para logar en BBDD.
        /// </summary>
        /// <param name="mailNombreProceso">Nombre del proceso. Se añadirá a todos los mensajes logados y se mostrará en la comunicación de errores por e-mail.</param>
        /// <param name="mailServidor">Servidor. Específica el nombre del servidor que usa el proceso. Se informará en los mensajes de error.</param>
        /// <param name="mailAdministrador">Email del Informatico al que informar de los errores.</param>
        /// <param name="log">Indica si se inicializa el logado. True por defecto.</param>
        /// <param name="mailUrgente">Indica si el e-mail es Importante.</param>
        public static void InicializaAdministracion(string mailNombreProceso,
            string mailServidor = null, string mailAdministrador = null, bool log = true, bool mailUrgente = false)
        {
            if (log)
            {
                Log.InicializaLog4NetDef(mailNombreProceso);
                Log.moduloPrincipal = mailNombreProceso;
            }
            Mail.mailNombreProceso = mailNombreProceso;
            if (mailServidor == null || mailAdministrador == null)
            {
                switch (mailNombreProceso)
                {
                    case null: break;
                    case "UsuarioA": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "UsuarioB": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "AdminMELLEVIO": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "AdminJaldaTo": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "SLormeRix": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "LormeRix": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "Solrolio": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "Zalritia": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "JGWelnenor": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "ZenraNia.com": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "EmailCalmeVia": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "AdminCalmeVia": mailServidor = DB.GetCadenaConexionReporting(); mailAdministrador = DB.GetCadenaConexion(); break;
                    case "NRAdministracion": mailServidor = DB.GetCadenaConexionBeltavo(); mailAdministrador = DB.GetCadenaConexion(); break;
                    default: break;
                }
            }
            Mail.mailServidor = mailServidor;
            Mail.mailAdministrador = mailAdministrador;
            Mail.mailUrgente = mailUrgente;
        }

        /// <summary>
        /// Crea objeto Mail.MailOpciones y llama a Mail.InicializaMailOpciones(Mail.mailServidor, from, userName, password, smtmHost, port, ssl).
        /// Se usa para la creación en código. Para cargar configuración desde fichero ver <see cref="Mail.Inicializa(System.Xml.XmlNode)"/>.
        /// Por seguridad el pass debe venir desencriptado. Hay que encriptar el pass usando la clave de envio de mail. Para comprobar desencriptado ver tests.
        /// </summary>
        /// <param name="mailAdministrador">Email del Informatico al que informar de los errores.</param>
        /// <param name="userName">Usuario de envio de mail.</param>
        /// <param name="password">Password del mail emisor.</param>
        /// <param name="smtmHost">Servidor SMTP.</param>
        /// <param name="port">Puerto</param>
        /// <param name="ssl">Si usa SSL.</param>
        /// <param name="from">Mail que especifica el campo "De". Si es null se usa userName.</param>
        public static MailOpciones InicializaMailOpcionesError(string mailAdministrador, string userName, string password, string smtmHost, int port = 25, bool ssl = false, string from = null)
        {
            Mail.mailAdministrador = mailAdministrador;
            return InicializaMailOpciones(Mail.mailAdministrador, from, userName, password, smtmHost, port, ssl);
        }

        /// <summary>
        /// Obtiene la configuración para el servidor especificado. Y crea una nueva configuración para el destinatario.
        /// </summary>
        /// <param name="mailAdministrador">Email del Informatico al que informar de los errores.</param>
        /// <param name="userName">Usuario SMTP asociado a la configuración.</param>
        public static MailOpciones InicializaMailOpcionesError(string mailAdministrador, string userName)
        {
            var opciones = Util.GetValorDic(dicOpciones, userName);

            Mail.mailAdministrador = mailAdministrador;
            mailServidor = userName;

            return InicializaMailOpciones(Mail.mailAdministrador, opciones.from, opciones.userName, opciones.password, opciones.smtmHost, opciones.port, opciones.ssl);
        }

        /// <summary>
        /// Crea objeto Mail.MailOpciones y llama a Mail.InicializaMailOpciones(from ?? userName, from ?? userName, userName, password, smtmHost, port, ssl).
        /// Se usa para la creación en código. Para cargar configuración desde fichero ver <see cref="Mail.Inicializa(System.Xml.XmlNode)"/>.
        /// Por seguridad el pass debe venir desencriptado. Hay que encriptar el pass usando la clave de envio de mail. Para comprobar desencriptado ver tests.
        /// </summary>
        /// <param name="userName">Usuario de envio de mail.</param>
        /// <param name="password">Password del mail emisor.</param>
        /// <param name="smtmHost">Servidor SMTP.</param>
        /// <param name="port">Puerto</param>
        /// <param name="ssl">Si usa SSL.</param>
        /// <param name="from">Mail que especifica el campo "De". Si es null se usa userName.</param>
        public static MailOpciones InicializaMailOpciones(string userName, string password, string smtmHost = null, int port = 25, bool ssl = false, string from = null)
        {
            return InicializaMailOpciones(from ?? userName, from ?? userName, userName, password, smtmHost, port, ssl);
        }

        /// <summary>
        /// Crea objeto Mail.MailOpciones y lo guarda en Mail.dicOpciones con la clave token.
        /// Se usa para la creación en código. Para cargar configuración desde fichero ver <see cref="Mail.Inicializa(System.Xml.XmlNode)"/>.
        /// Por seguridad el pass debe venir desencriptado. Hay que encriptar el pass usando la clave de envio de mail. Para comprobar desencriptado ver tests.
        /// </summary>
        /// <param name="token">Clave en cola Email del mail. De esta forma varios usuarios pueden compartir el servidor.</param>
        /// <param name="userName">Usuario de envio de mail.</param>
        /// <param name="password">Password del mail emisor.</param>
        /// <param name="smtmHost">Servidor SMTP.</param>
        /// <param name="port">Puerto</param>
        /// <param name="ssl">Si usa SSL.</param>
        /// <param name="from">Mail que especifica el campo "De". Si es null se usa userName.</param>
        public static MailOpciones InicializaMailOpciones(string token, string from, string userName, string password, string smtmHost, int port, bool ssl)
        {
            var cuenta = userName;
            if (!userName.Contains("@")) cuenta = from;
            if (Test.Contiene(cuenta, new string[] { "usuario1@me.com", "usuario1@mac.com", "usuario2@me.com", "usuario2@mac.com" }))
            {
                smtmHost = "smtp.mail.me.com";
                port = 587;
                ssl = true;
            }
            else if (Test.Contiene(cuenta, new string[] { "usuario3@empresa.example" }))
            {
                smtmHost = "smtp.02.net";
                port = 587;
                ssl = true;
            }
            else if (cuenta.EndsWith("@dominio.example"))
            {
                smtmHost = "mail.dominio.example";
                port = 587;
                ssl = true;
            }

            var confMailOpc = new MailOpciones { from = from, smtmHost = smtmHost, userName = userName, password = password, port = port, ssl = ssl };
            Util.SetValorDic(dicOpciones, token, confMailOpc);
            return confMailOpc;
        }

        /// <summary>
        /// Inicializa los parámetros para el envio de e-mail.
        /// </summary>
        public static void Inicializa(MailOpciones confMailOpc)
        {
            Inicializa(confMailOpc.to, confMailOpc.cc, confMailOpc.bcc, confMailOpc.from, confMailOpc.smtmHost, confMailOpc.userName, confMailOpc.password, confMailOpc.port, confMailOpc.ssl);
        }

        /// <summary>
        /// Inicializa los parámetros para el envio de e-mail.
        /// </summary>
        /// <param name="param_from">From, el "De", nombre del que envía el mail.</param>
        /// <param name="param_userName">Mail del que envía el e-mail (con este userName y password nos autentificamos en el servidor smtp).</param>
        /// <param name="param_password">Password del mail del que envía el e-mail.</param>
        public static void Inicializa(string param_from,
            string param_userName, string param_password)
        {
            Inicializa(null, null, null, param_from, null, param_userName, param_password, 0, false);
        }

        /// <summary>
        /// Inicializa los parámetros para el envio de e-mail.
        /// </summary>
        /// <param name="param_to">To, el destinatario al que se le envia el mail.</param>
        /// <param name="param_cc">CC, correo en copia.</param>
        /// <param name="param_bcc">BCC, correo en copia oculta.</param>
        /// <param name="param_from">From, siempre la cuenta que envia.</param>
        /// <param name="param_userName">Mail del que envía el mail (con este userName y password nos autentificamos en el servidor smtp).</param>
        /// <param name="param_password">Password del mail del que envía el E-mail.</param>
        public static void Inicializa(string param_to, string param_cc, string param_bcc, string param_from, string param_userName, string param_password)
        {
            Inicializa(param_to, param_cc, param_bcc, param_from, null, param_userName, param_password, 0, false);
        }

        /// <summary>
        /// Inicializa los parámetros para el envio de e-mail.
        /// </summary>
        /// <param name="param_to">To, 'A:' el destinatario al que se le envia el mail.</param>
        /// <param name="param_cc">CC, correo en copia.</param>
        /// <param name="param_bcc">BCC, correo en copia oculta.</param>
        /// <param name="param_from">From, siempre la cuenta que envia.</param>
        /// <param name="param_smtmHost">Dirección del servidor del que envía mail.</param>
        /// <param name="param_userName">Mail del que envía el mail (con este userName y password nos autentificamos en el servidor smtp).</param>
        /// <param name="param_password">Password del mail del que envía el E-mail.</param>
        /// <param name="param_port">Puerto del host.</param>
        /// <param name="param_ssl">Si usa por defecto SSL para el envio de los E-mail.</param>
        public static void Inicializa(string param_to, string param_cc, string param_bcc, string param_from, string param_smtmHost, string param_userName, string param_password, int param_port, bool param_ssl)
        {
            var confMailOpc = InicializaMailOpciones(param_userName, param_password, param_smtmHost, param_port, param_ssl);

            to = param_to;
            cc = param_cc;
            bcc = param_bcc;
            from = param_from;

            smtpHost = confMailOpc.smtmHost;
            userName = confMailOpc.userName;
            password = confMailOpc.password;
            port = confMailOpc.port;
            ssl = confMailOpc.ssl;

            if (from == null) from = userName;
            try
            {
                password = Encriptador.Desencriptar(null, password);
            }
            catch { }

            permitirEnviar = false;
            if (smtpHost != "" && userName != "" && password != "" && port > 0) permitirEnviar = true;

            Util.SetValorDic(dicOpciones, from, new MailOpciones { to = to, cc = cc, bcc = bcc, from = from, smtmHost = smtpHost, userName = userName, password = password, port = port, ssl = ssl });
        }

        /// <summary>
        /// Inicializa los parámetros para el envio de e-mail partiendo de nodo XML
        /// </summary>
        /// <param name="nodoConfMail">Nodo ConfMail de la configuración de un proceso</param>
        public static void Inicializa(XmlNode nodoConfMail)
        {
            if (nodoConfMail != null)
            {
                maxCorreosDia = int.Parse(XML.GetValorNodo(nodoConfMail, "MaxMailsDia", "0"));

                Inicializa
                (
                    XML.GetValorNodo(nodoConfMail, "MailTo", null),
                    XML.GetValorNodo(nodoConfMail, "MailCC", null),
                    XML.GetValorNodo(nodoConfMail, "MailBCC", null),
                    XML.GetValorNodo(nodoConfMail, "MailFrom", null),
                    XML.GetValorNodo(nodoConfMail, "MailServer", null),
                    XML.GetValorNodo(nodoConfMail, "MailUserName", null),
                    XML.GetValorNodo(nodoConfMail, "MailPassword", null),
                    int.Parse(XML.GetValorNodo(nodoConfMail, "MailPort", "0")),
                    bool.Parse(XML.GetValorNodo(nodoConfMail, "MailEnableSSL", "False")));
            }
        }

        /// <summary>
        /// Envia un e-mail sin mail CC (en copia).
        /// </summary>
        /// <param name="asunto">Asunto del email.</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Mail del que envía el mensaje.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        public static string EnviarMailSinCopia(string asunto, string mensaje, string destinatario, bool isHtml = false)
        {
            cc = null;
            bcc = null;
            return EnviarMailSmtp(asunto, mensaje, destinatario, isHtml);
        }

        /// <summary>
        /// Envia un e-mail sin usar SmtpClient basado en Socket usando el protocolo: AUTH LOGIN, MAIL FROM, RCPT TO, DATA y QUIT.
        /// </summary>
        /// <param name="sFrom">Mail del que envía el e-mail.</param>
        /// <param name="ServSMTP">Servidor SMTP.</param>
        /// <param name="port">Puerto.</param>
        /// <param name="user">Mail del que envía (con este user y pass nos autentificamos en el servidor smtp).</param>
        /// <param name="pass">Password encriptada del mail del que envía.</param>
        /// <param name="sTo">Destinatario del e-mail.</param>
        /// <param name="sSubject">Asunto del e-mail.</param>
        /// <param name="sMessage">Mensaje del e-mail, si el mensaje está codificado en html debe tener un Content-type: text/html al principio, de ser texto plano es Content-type: text/plain.</param>
        public static void EnviarMailSocket(string ServSMTP, int port, string user, string pass, string sFrom, string sTo, string sSubject, string sMessage)
        {
            TcpClient TCPC = new TcpClient(ServSMTP, port);
            string RespServ;
            byte[] BufferRS;

            string CRLF = Util.CRLF();
            try
            {
                NetworkStream NS = TCPC.GetStream();
                StreamReader SR = new StreamReader(TCPC.GetStream());

                Log.Debug(SR.ReadLine());
                RespServ = "EHLO " + System.Net.Dns.GetHostName() + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                // The EHLO reply takes one line per extension ("250-...") and ends with "250 ...".
                do
                {
                    RespServ = SR.ReadLine();
                    Log.Debug(RespServ);
                } while (RespServ != null && RespServ.Length > 3 && RespServ[3] == '-');
                RespServ = "NOOP" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = "AUTH LOGIN" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = user;
                BufferRS = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(RespServ.ToCharArray())) + CRLF);
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = Encriptador.Desencriptar(null, pass);
                BufferRS = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(RespServ.ToCharArray())) + CRLF);
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = "MAIL FROM:<" + sFrom + ">" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = "RCPT To:<" + sTo + ">" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = "DATA" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                // A line that starts with a dot is sent with one more, which the server takes away.
                RespServ = "subject:" + sSubject + (CRLF + sMessage).Replace(CRLF + ".", CRLF + "..") + CRLF + "." + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                RespServ = "QUIT" + CRLF;
                BufferRS = Encoding.ASCII.GetBytes(RespServ.ToCharArray());
                NS.Write(BufferRS, 0, BufferRS.Length);
                Log.Debug(SR.ReadLine());
                NS.Close();
                SR.Close();
                Log.Debug("Mail enviado");
                Log.Debug("Salimos...::new::.");

            }
            catch (Exception e)
            {
                Log.Error(e);
            }
            finally
            {
                TCPC.Close();
            }
        }

        /// <summary>
        /// Envía un mail usando cola con microservicio de mail
        /// </summary>
        /// <param name="tipo">Prefijo de identificación de mail</param>
        /// <param name="token">Indica que mail cola usar</param>
        /// <param name="from">Dirección que envía el mail.</param>
        /// <param name="asunto">Asunto del mail</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Destinatario del e-mail.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        /// <param name="listAdjuntos">Lista de path de ficheros adjuntos.</param>
        /// <param name="unico">Si es true solo envía este mail</param>
        public static string EnviarMailFromCola(string tipo, object token, string from, string asunto, string mensaje, string destinatario, bool isHtml = false, List<string> listAdjuntos = null, bool unico = false)
        {
            if (Test.IsEmpty(from))
            {
                Log.Error("from no puede ser vacio" + from);
                return string.Empty;
            }
            var param_cc = ccTemporal ?? cc;
            var param_bcc = bccTemporal ?? bcc;

            ccTemporal = null;
            bccTemporal = null;

            if (Test.IsEmpty(WS.GetWS("").token)) WS.GetWS("").token = WS.tokenNac;
            WS.GetWS("").MailCola(from, tipo, Conv.Str(token), asunto, mensaje, isHtml, destinatario, param_cc, param_bcc, Test.Has(listAdjuntos) ? Conv.Join2("|", listAdjuntos.ToArray()) : null, unico);
            return string.Empty;
        }

        /// <summary>
        /// Envía un mail usando cola con microservicio de mail
        /// </summary>
        /// <param name="tipo">Prefijo de identificación de mail</param>
        /// <param name="token">Indica que mail cola usar</param>
        /// <param name="asunto">Asunto del mail</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Destinatario del e-mail.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        /// <param name="listAdjuntos">Lista de path de ficheros adjuntos.</param>
        /// <param name="unico">Si es true solo envía este mail</param>
        public static string EnviarMailCola(string tipo, string token, string asunto, string mensaje, string destinatario, bool isHtml = false, List<string> listAdjuntos = null, bool unico = false)
        {
            return EnviarMailFromCola(tipo, token, mailServidor, asunto, mensaje, destinatario, isHtml, listAdjuntos, unico);
        }

        /// <summary>
        /// Envía un mail con mensaje plano de texto o html usando la configuración de envio de e-mail guardada para un from concreto (ver Mail.dicOpciones).
        /// </summary>
        /// <param name="from">Dirección que envía el mail.</param>
        /// <param name="asunto">Asunto del mail</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Destinatario del e-mail.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        /// <param name="listAdjuntos">Lista de path de ficheros adjuntos.</param>
        public static string EnviarMailFrom(string from, string asunto, string mensaje, string destinatario, bool isHtml = false, List<string> listAdjuntos = null)
        {
            var mailConf = Util.GetValorDic(dicOpciones, from);
            if (mailConf == null)
            {
                if (from == Mail.mailServidor) return null;
                Log.Error("No existe configuración de mail para " + from);
                return string.Empty;
            }
            Inicializa(mailConf);
            return EnviarMailSmtp(asunto, mensaje, destinatario, isHtml, listAdjuntos);
        }

        /// <summary>
        /// Envía un mail con mensaje plano de texto o html.
        /// </summary>
        /// <param name="asunto">Asunto del mail</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Destinatario del e-mail.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        /// <param name="listAdjuntos">Lista de path de ficheros adjuntos.</param>
        public static string EnviarMail(string asunto, string mensaje, string destinatario, bool isHtml = false, List<string> listAdjuntos = null)
        {
            return EnviarMailFrom(from != null && dicOpciones.ContainsKey(from) ? from : dicOpciones.Keys.FirstOrDefault(), asunto, mensaje, destinatario, isHtml, listAdjuntos);
        }

        /// <summary>
        /// Envía un mail con mensaje plano de texto o html accediendo al servidor de e-mail smtp. Si la cuenta excede el límite de envíos vuelve a intentar mandar el e-mail tras un tiempo de espera.
        /// </summary>
        /// <param name="asunto">Asunto del mail</param>
        /// <param name="mensaje">Mensaje del mail, si isHtml el cuerpo del mail estará codificado en html.</param>
        /// <param name="destinatario">Destinatario del e-mail.</param>
        /// <param name="isHtml">Si el e-mail está codificado en html o por el contrario es texto plano.</param>
        /// <param name="listAdjuntos">Lista de path de ficheros adjuntos.</param>
        private static string EnviarMailSmtp(string asunto, string mensaje, string destinatario, bool isHtml = false, List<string> listAdjuntos = null)
        {
            var codigoRetorno = string.Empty;
            if (Test.IsEmpty(asunto))
            {
                Log.Error("Mail.EnviarMail: el asunto está vacio. No se envía");
                return string.Empty;
            }
            var enviado = true;
            codigoRetorno = "";

            if (permitirEnviar)
            {
                var param_cc = ccTemporal ?? cc;
                var param_bcc = bccTemporal ?? bcc;
                var param_from = fromTemporal ?? from;

                ccTemporal = null;
                bccTemporal = null;
                fromTemporal = null;

                int numIntentos = 0;
                while (true)
                {
                    Util.SetValorDic(excedioLimite, userName, false);
                    errorNoReintentar = false;
                    numIntentos++;
                    try
                    {
                        var email = new MimeMessage();
                        if (Test.IsEmpty(destinatario) && Test.IsEmpty(param_cc) && Test.IsEmpty(param_bcc))
                        {
                            codigoRetorno = string.Empty;
                            break;
                        }

                        string emailKey = null;
                        if (horasSinRepetir > 0)
                        {
                            emailKey = asunto + "|" + destinatario + "|" + mensaje + "|" + param_cc + "|" + param_bcc + "|" + Conv.Join(listAdjuntos);
                            if (Cache.Exist(emailKey))
                            {
                                //No se manda un mail igual
                                codigoRetorno = string.Empty;
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(destinatario))
                        {
                            foreach (var p_destinatario in destinatario.Split(new char[] { ';', ',' }))
                            {
                                if (!string.IsNullOrEmpty(p_destinatario) && p_destinatario.Contains("@"))
                                {
                                    if (p_destinatario.StartsWith("["))
                                        email.To.Add(new MailboxAddress(Conv.Trim(p_destinatario.Substring(p_destinatario.IndexOf("]") + 1)), Conv.Trim(p_destinatario.Substring(1, p_destinatario.IndexOf("]") - 1))));
                                    else
                                        email.To.Add(MailboxAddress.Parse(Conv.Trim(p_destinatario)));
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(param_cc))
                        {
                            var splitCC = param_cc.Split(new char[] { ';', ',' });
                            for(var i = 0; i < splitCC.Length; i++)
                            {
                                var cc = splitCC[i];
                                if (!string.IsNullOrEmpty(cc) && cc.Contains("@") && email.To.FirstOrDefault(a => (a as MailboxAddress).Address == Conv.Trim(cc)) == null)
                                {
                                    if (cc.StartsWith("["))
                                        email.Cc.Add(new MailboxAddress(Conv.Trim(cc.Substring(cc.IndexOf("]") + 1)), Conv.Trim(cc.Substring(1, cc.IndexOf("]") - 1))));
                                    else
                                        email.Cc.Add(MailboxAddress.Parse(Conv.Trim(cc)));
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(param_bcc))
                        {
                            foreach (var bcc in param_bcc.Split(new char[] { ';', ',' }))
                            {
                                if (!string.IsNullOrEmpty(bcc) && bcc.Contains("@") && email.To.FirstOrDefault(a => (a as MailboxAddress).Address == Conv.Trim(bcc)) == null)
                                {
                                    if (bcc.StartsWith("["))
                                        email.Bcc.Add(new MailboxAddress(Conv.Trim(bcc.Substring(bcc.IndexOf("]") + 1)), Conv.Trim(bcc.Substring(1, bcc.IndexOf("]") - 1))));
                                    else
                                        email.Bcc.Add(MailboxAddress.Parse(Conv.Trim(bcc)));
                                }
                            }
                        }

                        if (!param_from.Contains("@"))
                        {
                            codigoRetorno = "Falta configuración de mail";
                            return codigoRetorno;
                        }

                        if (Test.Contiene(param_from, new string[] { "usuario3@empresa.example" }) && !param_from.StartsWith("["))
                            param_from = "[" + param_from + "]Remitente";
                        else if (Test.Contiene(param_from, new string[] { "usuario2@mac.com" }) && !param_from.StartsWith("["))
                            param_from = "[" + param_from + "]Remitente iCloud";

                        if (param_from.StartsWith("["))
                        {
                            email.From.Add(new MailboxAddress(Conv.Trim(param_from.Substring(param_from.IndexOf("]") + 1)), Conv.Trim(param_from.Substring(1, param_from.IndexOf("]") - 1))));
                            email.Sender = new MailboxAddress(Conv.Trim(param_from.Substring(param_from.IndexOf("]") + 1)), Conv.Trim(param_from.Substring(1, param_from.IndexOf("]") - 1)));
                        }
                        else
                        {
                            email.Sender = MailboxAddress.Parse(Conv.Trim(param_from));
                            email.From.Add(MailboxAddress.Parse(Conv.Trim(param_from)));
                        }

                        email.Subject = Conv.Trim(asunto);

                        if (!isHtml)
                        {
                            if (Test.Comparar(mensaje, "<html", Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase) || Test.Comparar(mensaje, "<HTML", Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase) || Test.Comparar(mensaje, "<Html", Test.TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase))
                                isHtml = true;
                        }

                        if (isHtml && mensaje != null && mensaje.IndexOf("<Body", StringComparison.OrdinalIgnoreCase) == -1)
                            mensaje = "<Body class=\"myBody\">" + mensaje + "</Body>";

                        if (listAdjuntos != null && listAdjuntos.Count > 0)
                        {
                            var builder = new BodyBuilder();
                            if (isHtml) builder.HtmlBody = mensaje;
                            else builder.TextBody = mensaje;

                            foreach (var adjunto in listAdjuntos)
                            {
                                builder.Attachments.Add(adjunto);
                            }

                            email.Body = builder.ToMessageBody();
                        }
                        else
                        {
                            if (!isHtml)
                                email.Body = new TextPart(TextFormat.Plain) { Text = mensaje };
                            else
                                email.Body = new TextPart(TextFormat.Html) { Text = mensaje };
                        }

                        var id = ExpresionRegular.GetResultadoUnico("([A-Z0-9]{6,10})", mensaje);
                        if (id != null)
                            email.Headers.Add("Message-ID", id);

                        destinatariosNoAceptados.Clear();

                        using (var smtp = new MySmtpClient())
                        {
                            smtp.MessageSent += (sender, args) => { Log.Debug("Salida del e-mail:" + args.Response); codigoRetorno = args.Response; };
                            smtp.ServerCertificateValidationCallback = (s, c, h, eR) => eR == SslPolicyErrors.None;

                            smtp.Connect(smtpHost, port, ssl ? SecureSocketOptions.StartTls : SecureSocketOptions.None);

                            smtp.Authenticate(userName, password);

                            smtp.Send(email);
                            smtp.Disconnect(true);

                            if (codigoRetorno != null && (codigoRetorno.Contains("Queued mail for delivery") || codigoRetorno.Contains("2.0.0 OK") || codigoRetorno.Contains("OK id=")))
                            {
                                // Te aseguras de que el mail ha sido enviado, y lo devuelves
                                codigoRetorno = destinatariosNoAceptados.ToString();
                                ComprobarRespuestaMail(codigoRetorno);
                                Log.Debug("E-mail enviado: " + destinatario + ">" + asunto + ">" + param_cc + ">" + param_bcc + ">" + smtpHost + ">" + userName + ">" + mensaje);

                                if (horasSinRepetir > 0)
                                {
                                    if (!Util.GetValorDic(excedioLimite, userName, false))
                                    {
                                        Cache.Set(null, horasSinRepetir * 60, emailKey);
                                    }
                                }
                                break;
                            }
                            else
                            {
                                ComprobarRespuestaMail(codigoRetorno);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        codigoRetorno = ex.Message;
                        if (codigoRetorno == "Sequence contains no elements")
                            codigoRetorno = destinatariosNoAceptados.ToString();
                        ComprobarRespuestaMail(codigoRetorno);
                        if (reintentarSiExcedeLimite && Util.GetValorDic(excedioLimite, userName, false) && numIntentos < 6)
                        {
                            Log.Error("Reintento cuenta excede limite");
                            Thread.Sleep(300000); //5 minutos
                            continue;
                        }
                        Log.Error(codigoRetorno);
                        enviado = false;
                    }
                    break;
                }
            }
            else
            {
                codigoRetorno = "proceso de envio con parametros de email vacios";
            }

            if (!string.IsNullOrEmpty(codigoRetorno) & enviado)
                Log.Error("E-mail enviado: " + codigoRetorno);

            return codigoRetorno;
        }

        public static void ComprobarRespuestaMail(string texto)
        {
            if (Test.IsEmpty(texto))
                return;

            var excede = texto.Contains("5.7.0") || texto.Contains("Your account") || texto.Contains("too many");
            Util.SetValorDic(excedioLimite, userName, excede);

            if(!excede)
                errorNoReintentar = texto.Contains("5.2.0 Maximum time between commands exceeded") || texto.Contains("452 4.5.3") || texto.Contains("550 5.7.1 Spam Message");
        }

        /// <summary>
        /// Opciones de configuración de envío de e-mail.
        /// </summary>
        public class MailOpciones
        {
            public string to;
            public string cc;
            public string bcc;
            public string from;
            public string smtmHost;
            public string userName;
            public string password;
            public int port;
            public bool ssl;
        }

        /// <summary>
        /// Parámetros de configuración de un mail
        /// </summary>
        public class ConfiguracionMail
        {
            public string server;
            public string userName;
            public string password;
            public string clientId;
            public string clientSecret;
            public int port;
            public int indexMensaje;
            public bool ssl;
        }

        /// <summary>
        /// Cliente SMTP que guarda los destinatarios no aceptados.
        /// </summary>
        public class MySmtpClient : SmtpClient
        {
            private readonly List<SmtpCommandException> _recipientNotAcceptedExceptions = new List<SmtpCommandException>();
            protected override void OnSenderAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response)
            {
                _recipientNotAcceptedExceptions.Clear();
            }
            protected override void OnRecipientNotAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response)
            {
                try
                {
                    base.OnRecipientNotAccepted(message, mailbox, response);
                }
                catch (SmtpCommandException ex)
                {
                    Conv.Add(destinatariosNoAceptados, $"{mailbox.Address}>{ex.Message}", "CR", true);
                    _recipientNotAcceptedExceptions.Add(ex);
                }
            }

            protected override void OnNoRecipientsAccepted(MimeMessage message)
            {
                if (_recipientNotAcceptedExceptions.Count == 1)
                {
                    throw _recipientNotAcceptedExceptions[0];
                }

                throw new AggregateException(_recipientNotAcceptedExceptions.ToArray());
            }
        }

        public static List<MimeMessage> RecibirMail(ConfiguracionMail confMail)
        {
            var lMails = new List<MimeMessage>();
            try
            {
                using (var client = new ImapClient())
                {
                    client.Connect(confMail.server, confMail.port, confMail.ssl);

                    if (confMail.clientId == null)
                        client.Authenticate(confMail.userName, confMail.password);

                    var inbox = client.Inbox;
                    inbox.Open(FolderAccess.ReadOnly);
                    if (confMail.indexMensaje > inbox.Count)
                        confMail.indexMensaje = inbox.Count;
                    else
                    {
                        for (var i = confMail.indexMensaje; i < inbox.Count; i++)
                        {
                            lMails.Add(inbox.GetMessage(i));
                        }
                    }
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(confMail.userName + ">" + ex.Message, ex);
            }
            return lMails;
        }

        public static List<string> GetAdjuntos(MimeMessage confMail)
        {
            var arrPath = new List<string>();
            foreach (var attachment in confMail.Attachments)
            {
                var path = Files.GetNombreTemporal(NombreFicheroAdjunto(attachment.ContentDisposition?.FileName ?? attachment.ContentType.Name));
                using (var stream = File.Create(path))
                {
                    if (attachment is MessagePart part)
                    {
                        part.Message.WriteTo(stream);
                    }
                    else
                    {
                        var part2 = (MimePart)attachment;
                        part2.Content.DecodeTo(stream);
                    }
                }
                arrPath.Add(path);
            }
            return arrPath;
        }

        /// <summary>
        /// Devuelve solo el nombre de fichero de un adjunto, sin carpetas ni unidad.
        /// </summary>
        private static string NombreFicheroAdjunto(string nombre)
        {
            if (nombre == null) return null;
            var pos = nombre.LastIndexOfAny(new[] { '/', '\\', ':' });
            return pos >= 0 ? nombre.Substring(pos + 1) : nombre;
        }
    }
}
