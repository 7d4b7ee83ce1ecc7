/*
 * Sends mail through Mail's SMTP, raw-socket and queue paths to local test servers, then reads
 * each message back by its subject from the Maildir or over IMAP to check sender, recipients,
 * copies, body and attachments. The servers' ports and account come from environment variables.
 * Before every test the constructor writes an attachment into its own temp directory, clears
 * Mail.dicOpciones and sets the administrator and send options. Dispose deletes that directory.
 * Mail's settings are static and shared, so tests that change fields such as cc put them back. A
 * GUID in each subject keeps the messages of different tests and runs apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using MimeKit;
using Utilidades;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Against the servers of tests/servers/correo.sh: aiosmtpd delivers into a Maildir that Dovecot serves over IMAP.
    /// </summary>
    public class MailTests : IDisposable
    {
        /// <summary>
        /// The account name used on both servers, and as the sender of most sends; it is null if
        /// the variable is unset.
        /// </summary>
        private static readonly string usuario = Environment.GetEnvironmentVariable("UTILIDADES_CORREO_USUARIO");
        private static readonly string clave = Environment.GetEnvironmentVariable("UTILIDADES_CORREO_CLAVE");
        /// <summary>
        /// A missing port variable falls back to the "0" default, but a value that is not a number
        /// makes int.Parse throw inside the type initializer, so every test of the class fails.
        /// </summary>
        private static readonly int puertoSmtp = int.Parse(Environment.GetEnvironmentVariable("UTILIDADES_SMTP_PUERTO") ?? "0");
        private static readonly int puertoImap = int.Parse(Environment.GetEnvironmentVariable("UTILIDADES_IMAP_PUERTO") ?? "0");
        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own directory and
        /// attachment file.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "mail_" + Guid.NewGuid());
        private readonly string adjunto;

        public MailTests()
        {
            Directory.CreateDirectory(dir);
            adjunto = Path.Combine(dir, "adjunto.txt");
            File.WriteAllText(adjunto, "contenido del adjunto");
            // dicOpciones is static, so clearing it first removes options filed by earlier tests,
            // such as the administrator entry added in EnviaPorLaColaConCopiaTemporal.
            Mail.dicOpciones.Clear();
            Mail.InicializaAdministracion("MailTests", usuario, "admin@localhost", false);
            Mail.InicializaMailOpciones(usuario, clave, "127.0.0.1", puertoSmtp);
        }

        public void Dispose()
        {
            // The recursive delete also removes the attachment file written by the constructor.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The one message of the Maildir with that subject.
        /// </summary>
        private static MimeMessage Recibido(string asunto)
        {
            // A delivered message may sit in either new or cur of the Maildir, so both are
            // searched. Single throws if no message, or more than one, has the subject, which is
            // why every subject carries a GUID.
            string maildir = Environment.GetEnvironmentVariable("UTILIDADES_CORREO_DIR");
            return Directory.GetFiles(Path.Combine(maildir, "new")).Concat(Directory.GetFiles(Path.Combine(maildir, "cur")))
                .Select(f => MimeMessage.Load(f)).Single(m => m.Subject == asunto);
        }

        /// <summary>
        /// Covers an HTML send with one attachment, whose sender is the user given to
        /// InicializaMailOpciones, and then a plain send whose copies are dropped.
        /// </summary>
        [Fact]
        public void EnviaPorSmtpHtmlConAdjuntoYSinCopia()
        {
            string asunto = "html " + Guid.NewGuid();
            // The server answers "250 2.0.0 OK queued as ...": a good send returns no error text.
            Assert.Equal("", Mail.EnviarMail(asunto, "<p>hola</p>", "destino@localhost", true, new List<string> { adjunto }));
            MimeMessage m = Recibido(asunto);
            Assert.Contains("<p>hola</p>", m.HtmlBody);
            Assert.Equal(usuario, m.From.Mailboxes.Single().Address);
            Assert.Equal("destino@localhost", m.To.Mailboxes.Single().Address);
            // The cast to MimePart reaches FileName, which is expected to be the bare name of the
            // constructor's file, with no directory.
            MimePart parte = (MimePart)m.Attachments.Single();
            Assert.Equal("adjunto.txt", parte.FileName);

            // The settings of the last send stay; EnviarMailSinCopia drops the copies.
            Mail.cc = "copia@localhost";
            asunto = "texto " + Guid.NewGuid();
            Mail.EnviarMailSinCopia(asunto, "solo texto", "otro@localhost");
            m = Recibido(asunto);
            Assert.Equal("solo texto", m.TextBody.Trim());
            Assert.Empty(m.Cc);
            // The header holds the envelope recipient as delivered, so it shows that only
            // otro@localhost was in the SMTP dialog, with no copy address.
            Assert.Equal("otro@localhost", m.Headers["X-RcptTo"]);
        }

        /// <summary>
        /// Drives EnviarMailSocket's own SMTP dialog with AUTH LOGIN, and gives it the password in
        /// its Encriptador.Encriptar form.
        /// </summary>
        [Fact]
        public void EnviaPorSocketConAuthLogin()
        {
            // EHLO must carry a domain, or the server refuses the AUTH and the mail.
            string asunto = "socket " + Guid.NewGuid();
            // The message text carries its own Content-type header and a blank line (two CRLFs)
            // before the body, whose last line starts with dots.
            Mail.EnviarMailSocket("127.0.0.1", puertoSmtp, usuario, Encriptador.Encriptar(null, clave), usuario, "destino@localhost", asunto,
                "Content-type: text/plain" + Util.CRLF() + Util.CRLF() + "por socket" + Util.CRLF() + "...y .NET");
            // A line that starts with a dot keeps it.
            Assert.Equal("por socket\n...y .NET", Recibido(asunto).TextBody.Trim().Replace("\r", ""));
        }

        /// <summary>
        /// A bare TcpListener plays the server, so the test can see whether the client closes its
        /// end after the dialog fails.
        /// </summary>
        [Fact]
        public void EnviaPorSocketCierraLaConexionAunqueFalle()
        {
            // Port 0 makes the system pick a free port, which is read back from LocalEndpoint.
            TcpListener servidor = new TcpListener(IPAddress.Loopback, 0);
            servidor.Start();
            int puerto = ((IPEndPoint)servidor.LocalEndpoint).Port;
            // With no password the dialog fails after the user name.
            Thread envio = new Thread(() => Mail.EnviarMailSocket("127.0.0.1", puerto, usuario, null, usuario, "destino@localhost", "sin clave", "texto"));
            // The send runs on its own thread, because it blocks on a dialog that this thread has
            // to answer.
            envio.Start();
            using (TcpClient cliente = servidor.AcceptTcpClient())
            using (StreamReader lector = new StreamReader(cliente.GetStream()))
            using (StreamWriter escritor = new StreamWriter(cliente.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                // With a receive timeout of 5 s, a client that never closes ends the read with an
                // error instead of hanging the test.
                cliente.ReceiveTimeout = 5000;
                escritor.WriteLine("220 hola");
                // Every line the client sends gets a 250 reply until the client closes, when
                // ReadLine returns null; the loop ending is what shows that the connection was
                // closed.
                while (lector.ReadLine() != null)
                    escritor.WriteLine("250 ok");
            }
            servidor.Stop();
            // Waits for EnviarMailSocket to return, so its thread does not outlive the test.
            envio.Join();
        }

        /// <summary>
        /// Inicializa reads the ConfMail element; later sends are expected to use MailFrom as
        /// sender and MailCC as copy.
        /// </summary>
        [Fact]
        public void EnviarMailUsaLaConfiguracionDelXmlConSuFromYSuCopia()
        {
            // No MaxMailsDia: the daily maximum is 0.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<ConfMail><MailCC>copia@localhost</MailCC><MailFrom>remitente@localhost</MailFrom><MailServer>127.0.0.1</MailServer>"
                + "<MailUserName>" + usuario + "</MailUserName><MailPassword>" + clave + "</MailPassword><MailPort>" + puertoSmtp + "</MailPort></ConfMail>");
            // Set to 5 first, so the assert proves that Inicializa overwrote it.
            Mail.maxCorreosDia = 5;
            Mail.Inicializa(doc.DocumentElement);
            Assert.Equal(0, Mail.maxCorreosDia);

            string asunto = "from " + Guid.NewGuid();
            Assert.Equal("", Mail.EnviarMail(asunto, "con copia", "destino@localhost"));
            MimeMessage m = Recibido(asunto);
            Assert.Equal("remitente@localhost", m.From.Mailboxes.Single().Address);
            Assert.Equal("copia@localhost", m.Cc.Mailboxes.Single().Address);
            // cc is static; clearing it keeps the copy out of later tests.
            Mail.cc = null;
        }

        /// <summary>
        /// The temporary copy applies to one queued send only, and ccTemporal is expected to be
        /// null again once that send is done.
        /// </summary>
        [Fact]
        public void EnviaPorLaColaConCopiaTemporal()
        {
            string asunto = "cola " + Guid.NewGuid();
            Mail.ccTemporal = "copia@localhost";
            Mail.EnviarMailCola("aviso", usuario, asunto, "por la cola", "destino@localhost", false, new List<string> { adjunto });
            MimeMessage m = Recibido(asunto);
            Assert.Equal("copia@localhost", m.Cc.Mailboxes.Single().Address);
            Assert.Equal("adjunto.txt", ((MimePart)m.Attachments.Single()).FileName);
            Assert.Null(Mail.ccTemporal);

            // The token picks the settings of the queue: InicializaMailOpcionesError files them under the administrator.
            Mail.dicOpciones.Clear();
            // After the clear, the administrator's options are the only ones filed. The token
            // admin@localhost picks them, so the sender comes out as their user name, not as
            // nadie@localhost.
            Mail.InicializaMailOpcionesError("admin@localhost", usuario, clave, "127.0.0.1", puertoSmtp);
            asunto = "cola admin " + Guid.NewGuid();
            Mail.EnviarMailFromCola("aviso", "admin@localhost", "nadie@localhost", asunto, "por la cola", "destino@localhost");
            Assert.Equal(usuario, Recibido(asunto).From.Mailboxes.Single().Address);
        }

        [Fact]
        public void ErrorMailSoloPasaALaColaSiEsUrgente()
        {
            // Mail.from is set when the queue hands the batch to Mail's own SMTP path with the settings of
            // Mail.mailServidor. The mail's subject is hidden (ja.ju), so the send stops there.
            Mail.from = null;
            // A non-urgent error is not expected to reach the queue's send, so Mail.from stays
            // null.
            Log.ErrorMail(new Exception("fallo que espera"), false);
            Assert.Null(Mail.from);
            Log.ErrorMail(new Exception("fallo urgente"), true);
            Assert.Equal(usuario, Mail.from);
        }

        [Fact]
        public void RecibePorImapYGuardaLosAdjuntos()
        {
            string asunto = "imap " + Guid.NewGuid();
            // The mail goes to the account itself, so it can be read back from that account's
            // mailbox over IMAP.
            Mail.EnviarMailFrom(usuario, asunto, "con adjunto", usuario, false, new List<string> { adjunto });
            var conf = new Mail.ConfiguracionMail { server = "127.0.0.1", port = puertoImap, userName = usuario, password = clave };
            MimeMessage m = Mail.RecibirMail(conf).Single(c => c.Subject == asunto);
            // GetAdjuntos saves each attachment to a file and returns the paths; the one path is
            // read and then deleted.
            string guardado = Mail.GetAdjuntos(m).Single();
            Assert.Equal("contenido del adjunto", File.ReadAllText(guardado));
            File.Delete(guardado);

            // A start index past any message count is expected to give an empty list rather than
            // an error.
            conf.indexMensaje = int.MaxValue;
            Assert.Empty(Mail.RecibirMail(conf));
        }
    }
}
