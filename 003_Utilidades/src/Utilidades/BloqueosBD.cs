/*
 * Implements a named lock shared through a database table: each waiter inserts a row holding a
 * timestamp and the token, then polls until its row has the lowest id for that token. Rows older
 * than the wait time plus five seconds are deleted as abandoned. The lock database is chosen once,
 * by Conexion or BloqueoBD, and the outcome is cached in conexionBloqueo. Every database step
 * swaps the active connection to confBD and restores the caller's connection in a finally block.
 * Repeated Espera calls for a token already held are counted through Cache's Hilo entries, and
 * Libera undoes them before deleting the row.
 */
using System;
using System.Data;
using System.Threading;
using Localization;

namespace Utilidades
{
    public class BloqueosBD
    {
        /// <summary>
        /// Lock database configuration. It stays null until Conexion succeeds or BloqueoBD builds
        /// one from an SQLite file, and BloqueoBD sets it back to null if that file will not open.
        /// </summary>
        private static BD.ConfiguracionBD confBD = null;
        /// <summary>
        /// Serializes, within this process, each polling pass of Espera and the counter and delete
        /// steps of Libera.
        /// </summary>
        private static object objBloqueo = new object();
        /// <summary>
        /// Libera sets this event so that a polling Espera wakes before its 250 ms timeout; an
        /// AutoResetEvent releases only one waiter per Set.
        /// </summary>
        private static AutoResetEvent wait = new AutoResetEvent(false);
        /// <summary>
        /// Tri-state result: null means not evaluated yet, and true or false is the cached outcome.
        /// Once it is set, Conexion and BloqueoBD return it without trying again.
        /// </summary>
        private static bool? conexionBloqueo = null;

        /// <summary>
        /// Establece la conexion para bloqueos en BD
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static bool Conexion(BD.Conexion conn) { return Conexion(conn?.confBD); }

        /// <summary>
        /// Establece la conexion para bloqueos en BD
        /// </summary>
        /// <param name="confBDBloqueo"></param>
        /// <returns></returns>
        public static bool Conexion(BD.ConfiguracionBD confBDBloqueo)
        {
            //Solo debe evaluarse previa la conexion de escritura
            if (conexionBloqueo != null) { return (bool)conexionBloqueo; }
            // With a null configuration nothing is cached, so the method returns false and a later
            // call can still try.
            if (confBDBloqueo != null)
            {
                try
                {
                    // The configuration returned here is restored in finally, so the caller's
                    // active connection is left as it was.
                    BD.ConfiguracionBD confCambio = BD.CambioBD(confBDBloqueo);
                    try
                    {
                        BD.SetConexionBD(confBDBloqueo);
                        // The connection is accepted only if it opens and the scalar query returns
                        // a non-negative integer; a non-numeric result converts to int.MinValue
                        // and counts as failure.
                        conexionBloqueo = (BD.Open(confBDBloqueo) && Conv.Int(BD.GetEscalar(StringTable.Text219()), int.MinValue, false) >= 0);
                        // confBD is kept only on success, so BloqueoBD does not reuse a
                        // configuration that failed this check.
                        if ((bool)conexionBloqueo) { confBD = confBDBloqueo; }
                    }
                    finally { BD.SetConexionBD(confCambio); }
                }
                catch (Exception e) { Log.Error(e); conexionBloqueo = false; }
            }
            // Covers the null-configuration path, where conexionBloqueo is still null.
            return conexionBloqueo ?? false;
        }

        /// <summary>
        /// Switches the active connection to the lock database and does not restore it, so the
        /// caller must switch back itself.
        /// </summary>
        public static bool SetConexion()
        {
            if (!BloqueoBD()) { return false; }
            BD.SetConexionBD(confBD);
            return true;
        }

        /// <summary>
        /// Consigue una conexion a una BD con un fichero BD SQLite para generar los bloqueos
        /// </summary>
        /// <param name="file">Path del fichero de BD SQLite</param>
        /// <returns></returns>
        public static bool BloqueoBD(string file = null)
        {
            //Solo debe evaluarse previa la conexion de escritura
            if (conexionBloqueo != null) { return (bool)conexionBloqueo; }
            // An existing configuration is only opened; a failure is logged and cached as false.
            if (confBD != null)
            {
                BD.ConfiguracionBD confCambio = BD.CambioBD(confBD);
                try
                {
                    BD.SetConexionBD(confBD);
                    conexionBloqueo = BD.Open(confBD);
                    if (!(bool)conexionBloqueo)
                    {
                        Log.Error(StringTable.Text220(), false);
                    }
                }
                finally { BD.SetConexionBD(confCambio); }
                return (bool)conexionBloqueo;
            }
            // With no file given, a fixed default path is used and resolved to an absolute path.
            string strFile = Files.GetRutaAbsoluta(file ?? StringTable.Text221());
            // A missing file caches false, so later calls return false without checking the file
            // again.
            if (!System.IO.File.Exists(strFile))
            {
                Log.Error(StringTable.Text222(), false);
                conexionBloqueo = false;
                return false;
            }
            confBD = new BD.ConfiguracionBD(StringTable.Text223() + strFile + StringTable.Text224());
            // Declares the lock table's timestamp column, the one Espera fills with DateTime.Now,
            // as DateTime for this configuration.
            confBD.tablaColumnasExcepciones.Add(StringTable.Text225(), new DataColumn[] { new DataColumn(StringTable.Text226(), typeof(DateTime)) });
            BD.ConfiguracionBD confCambio2 = BD.CambioBD(confBD);
            try
            {
                BD.SetConexionBD(confBD);
                // If the open fails, the configuration is dropped, but false stays cached.
                if (!(bool)(conexionBloqueo = BD.Open(confBD))) { confBD = null; }
            }
            catch (Exception e) { Log.Error(e); conexionBloqueo = false; }
            finally { BD.SetConexionBD(confCambio2); }
            return (bool)conexionBloqueo;
        }

        /// <summary>
        /// Empties the lock table. On SQLite this runs two statements, and errors from the second
        /// are ignored; other engines use Truncate. Any other error marks the lock database as
        /// unavailable.
        /// </summary>
        public static void Resetear(string file = null)
        {
            if (!BloqueoBD(file)) { return; }
            BD.ConfiguracionBD confCambio = BD.CambioBD(confBD);
            try
            {
                BD.SetConexionBD(confBD);
                if (confBD.tipo == BD.ConfiguracionBD.TipoBD.SQLite)
                {
                    BD.SetUpdate(StringTable.Text227());
                    try { BD.SetUpdate(StringTable.Text228()); } catch { };
                }
                else
                {
                    BD.Truncate(StringTable.Text225());
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                conexionBloqueo = false;
            }
            finally { BD.SetConexionBD(confCambio); }
        }

        /// <summary>
        /// Returns the row id once the lock is held, int.MaxValue on a nested call for a token
        /// already held, and 0 for an empty token or on timeout.
        /// </summary>
        public static int Espera(string token, int segEspera = 120)
        {
            int idToken = 0;
            if (String.IsNullOrEmpty(token)) { return idToken; }
            // The in-memory fallback returns 1 or 0 instead of a row id.
            if (!BloqueoBD()) { return Bloqueos.Espera(token, null, segEspera) ? 1 : 0; }

            // The deadline is pushed back each time the row blocking this caller changes, so the
            // wait is measured per holder.
            DateTime maxEspera = DateTime.Now.AddSeconds(segEspera);
            Log.Debug(string.Format(StringTable.Text229(), token, segEspera));
            int idTokenAct = 0;
            BD.ConfiguracionBD confCambio = BD.CambioBD(confBD);
            try
            {
                BD.SetConexionBD(confBD);
                do
                {
                    lock (objBloqueo)
                    {
                        try
                        {
                            // Nested acquisition: when an id is already recorded for this token,
                            // only the counter is raised and no new row is inserted.
                            if (Cache.ExistHilo(StringTable.Text230(), token)) { Cache.SetHilo(Cache.GetHilo<int>(StringTable.Text231(), token) + 1, StringTable.Text231(), token); return int.MaxValue; }
                            //Insertamos un nuevo registro si aún no tenemos ninguno
                            if (idToken <= 0)
                            {
                                // The insert and AutoNumeric run in one transaction so the id read
                                // is the one for this insert. The row is inserted once per call
                                // and attempted again on later passes only while idToken is still
                                // not positive.
                                BD.IniciaTransaccion(IsolationLevel.ReadCommitted);
                                bool ok = false;
                                try
                                {
                                    if (BD.Insert(StringTable.Text225(), new object[] { StringTable.Text226(), DateTime.Now, StringTable.Text232(), token }) > 0 && (idToken = BD.AutoNumeric(true)) > 0) { ok = true; }
                                }
                                catch (Exception e) { Log.Error(e); }
                                finally { BD.FinalizaTransaccion(ok); }
                                if (idToken <= 0) { Log.Error(StringTable.Text233(), false); }
                            }
                            if (idToken > 0)
                            {
                                //Comprobamos los tokens menores y caducados
                                object[] filaMinID;
                                // Reads the oldest row for the token. If it is this caller's row,
                                // the lock is held. If it belongs to another caller and is stale,
                                // it is deleted and the check repeats; otherwise the loop exits to
                                // wait.
                                while (true)
                                {
                                    // The second argument selects a different column for SQLite
                                    // than for other engines.
                                    filaMinID = BD.GetEscalarArray(StringTable.Text234(), Conv.SqlStr(token), confBD.tipo == BD.ConfiguracionBD.TipoBD.SQLite ? StringTable.Text235() : StringTable.Text226());
                                    if (filaMinID == null) { break; }
                                    int idMinToken = Conv.Int(filaMinID[1], int.MinValue, false);
                                    if (idMinToken == idToken) { break; }
                                    // Example: with segEspera 120, if the blocking id changes from
                                    // 7 to 9 at time T, the deadline becomes T+120.
                                    if (idTokenAct != idMinToken) { idTokenAct = idMinToken; maxEspera = DateTime.Now.AddSeconds(segEspera); }
                                    // Example: with segEspera 120, a row inserted 126 s ago
                                    // exceeds 125 and is deleted; one inserted 124 s ago is waited
                                    // on.
                                    if (Conv.DifDate(filaMinID[0]).TotalSeconds > segEspera + 5) { BD.Delete(StringTable.Text225(), StringTable.Text236(), filaMinID[1]); }
                                    else { break; }
                                }
                                // A null row, or a lowest id that differs from idToken, leaves the
                                // lock unheld for this pass.
                                if (filaMinID != null && Conv.Int(filaMinID[1], int.MinValue, false) == idToken)
                                {
                                    Log.Debug(string.Format(StringTable.Text237(), idToken, token));
                                    // Records the id so that nested Espera calls and Libera(token)
                                    // can find it.
                                    Cache.SetHilo(idToken, StringTable.Text230(), token);
                                    return idToken;
                                }
                            }
                        }
                        catch (Exception e) { Log.Error(e); }
                    }
                    // The wait runs outside the lock so that other threads, including Libera, can
                    // take objBloqueo.
                    wait.WaitOne(250);
                }
                while (DateTime.Now < maxEspera);
            }
            finally { BD.SetConexionBD(confCambio); }
            Log.Error(string.Format(StringTable.Text238(), idToken, token), false);
            // On timeout the recorded id is cleared, so a later Espera for this token does not
            // take the nested path.
            Cache.DelHilo(StringTable.Text230(), token);
            return 0;
        }

        public static void Libera(string token)
        {
            // Uses the id that Espera recorded for this token.
            Libera(Cache.GetHilo<int>(StringTable.Text230(), token), token);
        }

        public static void Libera(int id, string token)
        {
            if (String.IsNullOrEmpty(token)) { return; }
            // When the lock database is unavailable, Bloqueos handles the release and id is
            // ignored.
            if (!BloqueoBD()) { Bloqueos.Libera(token, null, false); return; }
            if (id <= 0) { return; }
            lock (objBloqueo)
            {
                // Nested releases: a counter of 1 is removed and a higher one is decreased, and
                // the row stays. Example: two Espera calls leave the counter at 1; the first
                // Libera removes it, and the second deletes the row.
                int cont = Cache.GetHilo<int>(StringTable.Text231(), token);
                if (cont > 0) { if (cont == 1) { Cache.DelHilo(StringTable.Text231(), token); } else { Cache.SetHilo(cont - 1, StringTable.Text231(), token); } return; }
            }
            BD.ConfiguracionBD confCambio = BD.CambioBD(confBD);
            try
            {
                BD.SetConexionBD(confBD);
                lock (objBloqueo)
                {
                    Cache.DelHilo(StringTable.Text230(), token);
                    // Deletes by id; if no row is deleted, an error is logged instead.
                    if (BD.Delete(StringTable.Text225(), StringTable.Text236(), id) > 0) { Log.Debug(StringTable.Text239() + token); }
                    else { Log.Error(string.Format(StringTable.Text240(), id, token), false); }
                    // Wakes one polling Espera so it can check at once whether its row is now the
                    // lowest.
                    wait.Set();
                }
            }
            catch (Exception e) { Log.Error(e); }
            finally { BD.SetConexionBD(confCambio); }
        }

    }
}
