/*
 * Exercises the Auth service and its helpers against real local resources: the mono-service host,
 * a temporary SQLite file and an HttpListener in place of the token server. Settings go through
 * the service's own XML configuration file, which LeeAjuste and PonAjuste read and rewrite in
 * place. Each test that changes that file keeps its full original text and writes it back in a
 * finally block. Static state on ConnectionConfig, TokenProvider and BD is saved before a test and
 * restored afterwards, because the next test sees the same statics. The token tests run GetTokens
 * on a background thread and end it through the StopRequested flag.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Auth;
using Utilidades;
using Xunit;

namespace Tests
{
    public class AuthTests
    {
        // The service's configuration file, beside the tests' copy of Auth.exe.
        private static readonly string rutaConfig = typeof(ConnectionConfig).Assembly.Location + ".config";

        /// <summary>
        /// Loads the file anew on each call, so it sees what SaveConfiguration or PonAjuste has
        /// just written. The key must match an existing add element under appSettings; otherwise
        /// the null node makes GetAttribute throw a NullReferenceException.
        /// </summary>
        private static string LeeAjuste(string clave)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(rutaConfig);
            return ((XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='" + clave + "']")).GetAttribute("value");
        }

        /// <summary>
        /// Rewrites the whole configuration file with one value changed, so callers keep the file's
        /// text first. Like LeeAjuste, it needs the key to exist already and never adds one.
        /// </summary>
        private static void PonAjuste(string clave, string valor)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(rutaConfig);
            ((XmlElement)doc.SelectSingleNode("/configuration/appSettings/add[@key='" + clave + "']")).SetAttribute("value", valor);
            doc.Save(rutaConfig);
        }

        [Fact]
        public void ServicioArrancaConMonoServiceYTermina()
        {
            // The README's command in the foreground (--debug), traced so that the call of OnStart shows in its output.
            string bloqueo = Path.Combine(Path.GetTempPath(), "auth-tests-" + Process.GetCurrentProcess().Id + ".lock");
            // The lock file name carries this test process's id, so two runs on one machine don't
            // share the host's lock file.
            ProcessStartInfo info = new ProcessStartInfo("mono-service", "--debug -l:" + bloqueo + " Auth.exe")
            {
                WorkingDirectory = Path.GetDirectoryName(rutaConfig),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // With this variable the Mono runtime prints an ENTER line when that method is
            // entered, and the last assertion looks for that line in standard output.
            info.EnvironmentVariables["MONO_ENV_OPTIONS"] = "--trace=M:StockFarmaciaWS.StockFarmaciaWS:OnStart";
            using (Process servicio = Process.Start(info))
            {
                // Output is read concurrently from the start, because reading only after exit
                // could block the child once the pipe buffer fills. Result below then waits until
                // the stream closes at exit.
                var salida = servicio.StandardOutput.ReadToEndAsync();
                try
                {
                    // Here OnStart ends on the hidden path of its version file and the host stops by itself; a service
                    // still running is stopped as the host does it, by SIGTERM, which calls OnStop.
                    if (!servicio.WaitForExit(30000))
                    {
                        // The external kill sends the same signal the host answers with OnStop,
                        // and the second wait gives OnStop up to 70 seconds to finish.
                        Process.Start("kill", "-TERM " + servicio.Id).WaitForExit();
                        servicio.WaitForExit(70000);
                    }
                    Assert.True(servicio.HasExited);
                    Assert.Contains("ENTER: StockFarmaciaWS.StockFarmaciaWS:OnStart", salida.Result);
                }
                finally
                {
                    // A host that ignored SIGTERM is killed here, so no service process outlives
                    // the test.
                    if (!servicio.HasExited)
                        servicio.Kill();
                }
            }
        }

        [Fact]
        public void TestConnectionPreparaBDConLaConfiguracion()
        {
            // Keeps the file's full text so the finally block can put back the connection setting
            // changed below.
            string original = File.ReadAllText(rutaConfig);
            string bd = Path.Combine(Path.GetTempPath(), "auth-tests-" + Process.GetCurrentProcess().Id + ".db");
            // Builds the database directly with the SQLite provider: one table perfil with the
            // single row farmacia. The using block closes this connection before the service opens
            // the same file.
            using (SQLiteConnection conexion = new SQLiteConnection("Data Source=" + bd))
            {
                conexion.Open();
                new SQLiteCommand("CREATE TABLE perfil (nombre TEXT)", conexion).ExecuteNonQuery();
                SQLiteCommand alta = new SQLiteCommand("INSERT INTO perfil VALUES (@nombre)", conexion);
                alta.Parameters.AddWithValue("@nombre", "farmacia");
                alta.ExecuteNonQuery();
            }
            try
            {
                PonAjuste("ConexionBD", "Data Source=" + bd);
                // A null result means the connection worked, and BD then reads the row from that
                // database with no further setup.
                Assert.Null(ConnectionConfig.TestConnection());
                Assert.Equal("farmacia", BD.GetEscalar<string>("SELECT nombre FROM perfil"));

                // SQLite can't create a file under a folder that doesn't exist.
                PonAjuste("ConexionBD", "Data Source=" + Path.Combine(bd, "no", "auth.db"));
                // On failure TestConnection returns an object with a Message. The ?. operator
                // turns a null result into empty text, so a success here also fails the assertion.
                Assert.False(string.IsNullOrEmpty(ConnectionConfig.TestConnection()?.Message));
            }
            finally
            {
                File.WriteAllText(rutaConfig, original);
                // Clears BD's current connection so later tests don't reuse the database that
                // TestConnection pointed it at.
                BD.SetConexionBD((BD.ConfiguracionBD)null);
                File.Delete(bd);
            }
        }

        [Fact]
        public void SaveConfigurationGuardaElPerfil()
        {
            string original = File.ReadAllText(rutaConfig);
            // ProfileName is static, so its value is kept here and restored along with the file.
            string perfil = ConnectionConfig.ProfileName;
            try
            {
                ConnectionConfig.ProfileName = "perfil-1";
                ConnectionConfig.SaveConfiguration();
                // LeeAjuste reloads the file from disk, so this shows the value was written and
                // not only held in memory.
                Assert.Equal("perfil-1", LeeAjuste("ProfileName"));
            }
            finally
            {
                File.WriteAllText(rutaConfig, original);
                ConnectionConfig.ProfileName = perfil;
            }
        }

        [Fact]
        public void GetTokensEnviaElPerfilYTerminaConLaBanderaDeParada()
        {
            // Iniciar gives back the listener and, through url, the address that GetTokens is
            // pointed at below.
            HttpListener servidor = ServidorLocal.Iniciar(out string url);
            string baseUrl = TokenProvider.BaseUrl;
            string perfil = ConnectionConfig.ProfileName;
            try
            {
                TokenProvider.BaseUrl = url;
                ConnectionConfig.ProfileName = "perfil-1";
                // The flag is raised before the thread starts, yet GetTokens still sends its first
                // request, as the wait below shows.
                ConnectionConfig.StopRequested = true;
                Dictionary<string, string> tokens = null;
                // GetTokens blocks until it gives up, so it runs on its own thread; IsBackground
                // keeps a hung call from holding the test process open.
                Thread hilo = new Thread(() => tokens = TokenProvider.GetTokens()) { IsBackground = true };
                hilo.Start();

                IAsyncResult espera = servidor.BeginGetContext(null, null);
                Assert.True(espera.AsyncWaitHandle.WaitOne(20000));
                HttpListenerContext peticion = servidor.EndGetContext(espera);
                string cuerpo = new StreamReader(peticion.Request.InputStream).ReadToEnd();
                // An empty answer signs nobody in; with no profile left to try, the stop flag ends GetTokens instead
                // of a new attempt.
                ConnectionConfig.ProfileName = null;
                // Closing the response is what releases GetTokens, so ProfileName must already be
                // null when this line runs.
                peticion.Response.Close();

                Assert.True(hilo.Join(5000));
                // The request body is the profile name wrapped as a JSON object with a Value
                // member.
                Assert.Equal("{\"Value\":\"perfil-1\"}", cuerpo);
                // An empty dictionary, not null, comes back when the sign-in gets no answer.
                Assert.Empty(tokens);
            }
            finally
            {
                servidor.Stop();
                TokenProvider.BaseUrl = baseUrl;
                ConnectionConfig.ProfileName = perfil;
                ConnectionConfig.StopRequested = false;
            }
        }

        [Fact]
        public void GetTokensVuelveAIdentificarseSiFallaLaPeticionDeEstado()
        {
            // The server refuses every request, as it does a token that has expired.
            HttpListener servidor = ServidorLocal.Iniciar(out string url);
            // Answers 401 to every request until the listener stops. The exception that GetContext
            // then throws is swallowed, which ends the loop.
            System.Threading.Tasks.Task.Run(() =>
            {
                try { while (true) { HttpListenerContext c = servidor.GetContext(); c.Response.StatusCode = 401; c.Response.Close(); } }
                catch { }
            });
            string baseUrl = TokenProvider.BaseUrl;
            string perfil = ConnectionConfig.ProfileName;
            // Declared before try so the finally block can join it even when an assertion fails
            // first.
            Thread hilo = new Thread(() => TokenProvider.GetTokens()) { IsBackground = true };
            try
            {
                TokenProvider.BaseUrl = url;
                ConnectionConfig.ProfileName = null;
                // Seeds an expired token and one Tokens entry; the loop below waits for GetTokens
                // to drop that entry after a 401.
                TokenProvider.Token = "caducado";
                TokenProvider.Tokens[Localization.StringTable.GetString35()] = "caducado";
                hilo.Start();

                // The failed status request ends the attempt: its header is dropped and the next attempt signs in again.
                for (int i = 0; i < 50 && TokenProvider.Tokens.Count > 0; i++)
                    Thread.Sleep(100);
                // The loop polls at most 50 times at 100 ms, giving GetTokens about five seconds
                // to empty Tokens before this check.
                Assert.Empty(TokenProvider.Tokens);
                ConnectionConfig.StopRequested = true;
                Assert.True(hilo.Join(20000));
                // After the stop, the token itself is cleared as well, not only the Tokens entry.
                Assert.Null(TokenProvider.Token);
            }
            finally
            {
                // The stop flag ends GetTokens, also when it still polls.
                ConnectionConfig.StopRequested = true;
                // The join comes before the listener stops and the statics are reset, so the
                // thread doesn't keep running against restored values. A join that times out
                // leaves it as a background thread.
                hilo.Join(20000);
                servidor.Stop();
                TokenProvider.BaseUrl = baseUrl;
                ConnectionConfig.ProfileName = perfil;
                // Tokens and Token are shared statics, emptied here so that later tests don't
                // start with the seeded values.
                TokenProvider.Tokens.Clear();
                TokenProvider.Token = null;
                ConnectionConfig.StopRequested = false;
            }
        }
    }
}
