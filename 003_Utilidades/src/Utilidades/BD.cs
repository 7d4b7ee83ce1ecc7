using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using DataAccess;
using Utilidades.ControlConexion;

namespace Utilidades
{
    /// <summary>
    /// Data-access facade: every call runs through the backend (SQLite, MySQL, SQL Server or ODBC)
    /// that the current configuration names. The current configuration and the connections are
    /// kept per thread; a thread that has set none uses the one of the thread that set the first.
    /// </summary>
    public static class BD
    {
        /// <summary>
        /// SQL text of the null value.
        /// </summary>
        public const string strNull = "NULL";
        /// <summary>
        /// Library default connection and command timeouts, in seconds; 0 keeps the provider's.
        /// </summary>
        public static int segTimeOutDef = 0;
        public static int segTimeOutCommandDef = 0;

        private static object objGeneral = new object();
        private static ConfiguracionBD confGeneral = null;
        private static int hiloGeneral = -1;
        private static Dictionary<string, ConfiguracionBD> confNombradas = new Dictionary<string, ConfiguracionBD>();
        [ThreadStatic] private static ConfiguracionBD confHilo;
        [ThreadStatic] private static Dictionary<ConfiguracionBD, Conexion> conexiones;

        public class ConfiguracionBD
        {
            public enum TipoBD { SQLite, MySQL, SQLServer, ODBC }

            public string strConnection;
            public TipoBD tipo;
            public int segTimeOut = 0;
            public int segTimeOutCommand = 0;
            /// <summary>
            /// Table name → columns whose .NET type is forced on reads and writes of that table.
            /// </summary>
            public Dictionary<string, DataColumn[]> tablaColumnasExcepciones = new Dictionary<string, DataColumn[]>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The engine is taken from the string's keys: Driver or Dsn is ODBC, Initial Catalog,
            /// Integrated Security or Trusted_Connection is SQL Server, Server or Host is MySQL, and
            /// anything else is a SQLite file.
            /// </summary>
            public ConfiguracionBD(string strConnection)
            {
                this.strConnection = strConnection;
                if (Clave(@"driver|dsn")) { tipo = TipoBD.ODBC; }
                else if (Clave(@"initial catalog|integrated security|trusted_connection")) { tipo = TipoBD.SQLServer; }
                else if (Clave(@"server|host")) { tipo = TipoBD.MySQL; }
                else { tipo = TipoBD.SQLite; }
            }

            private bool Clave(string claves)
            {
                return strConnection != null && Regex.IsMatch(strConnection, @"(^|;)\s*(" + claves + @")\s*=", RegexOptions.IgnoreCase);
            }

            /// <summary>
            /// .NET format of the date and time literals of the engine; the date ends at the space.
            /// </summary>
            public string FormatoFechaHora()
            {
                return tipo == TipoBD.SQLServer ? "yyyyMMdd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss";
            }

            /// <summary>
            /// SQL expression of the current local date and time.
            /// </summary>
            public string Now()
            {
                switch (tipo)
                {
                    case TipoBD.SQLite: return "datetime('now', 'localtime')";
                    case TipoBD.MySQL: return "NOW()";
                    case TipoBD.SQLServer: return "GETDATE()";
                    default: return "CURRENT_TIMESTAMP";
                }
            }

            public override string ToString()
            {
                return tipo + ": " + Regex.Replace(strConnection ?? string.Empty, @"(password|pwd)\s*=[^;]*", "$1=***", RegexOptions.IgnoreCase);
            }
        }

        /// <summary>
        /// A configuration's connection on one thread, with its count of open StartAnidados.
        /// </summary>
        public class Conexion
        {
            public ConfiguracionBD confBD;
            internal IDatabaseConnection db;
            internal int anidados = 0;
            internal bool transaccionAnidados = false;
        }

        /// <summary>
        /// Token handed to each query; the reader keeps it.
        /// </summary>
        internal class QueryOwner { }

        #region Conexiones
        /// <summary>
        /// Makes the configuration current on this thread (null: none). The thread that set the
        /// first one also sets the configuration of the threads that have none of their own.
        /// </summary>
        public static void SetConexionBD(ConfiguracionBD confBD)
        {
            confHilo = confBD;
            lock (objGeneral)
            {
                if (hiloGeneral == -1 && confBD != null) { hiloGeneral = Thread.CurrentThread.ManagedThreadId; }
                if (hiloGeneral == Thread.CurrentThread.ManagedThreadId) { confGeneral = confBD; }
            }
        }

        /// <summary>
        /// Makes current the connection of that name in the program's configuration file
        /// (connectionStrings); its providerName, if any, gives the engine.
        /// </summary>
        public static void SetConexionBD(string nombreConexion)
        {
            ConfiguracionBD confBD;
            lock (confNombradas)
            {
                if (!confNombradas.TryGetValue(nombreConexion, out confBD))
                {
                    ConnectionStringSettings cadena = ConfigurationManager.ConnectionStrings[nombreConexion];
                    if (cadena == null) { throw new ArgumentException("No hay ninguna conexión llamada " + nombreConexion); }
                    confBD = new ConfiguracionBD(cadena.ConnectionString);
                    string proveedor = cadena.ProviderName ?? string.Empty;
                    if (proveedor.Contains("SQLite")) { confBD.tipo = ConfiguracionBD.TipoBD.SQLite; }
                    else if (proveedor.Contains("MySql")) { confBD.tipo = ConfiguracionBD.TipoBD.MySQL; }
                    else if (proveedor.Contains("SqlClient")) { confBD.tipo = ConfiguracionBD.TipoBD.SQLServer; }
                    else if (proveedor.Contains("Odbc")) { confBD.tipo = ConfiguracionBD.TipoBD.ODBC; }
                    confNombradas.Add(nombreConexion, confBD);
                }
            }
            SetConexionBD(confBD);
        }

        /// <summary>
        /// Switches to confBD and returns the configuration that was current, to restore it later.
        /// </summary>
        public static ConfiguracionBD CambioBD(ConfiguracionBD confBD)
        {
            ConfiguracionBD anterior = GetInfo();
            SetConexionBD(confBD);
            return anterior;
        }

        public static ConfiguracionBD GetInfo()
        {
            return confHilo ?? confGeneral;
        }

        /// <summary>
        /// Opens this thread's connection for the configuration; false if it can't be opened.
        /// </summary>
        public static bool Open(ConfiguracionBD confBD)
        {
            if (confBD == null) { return false; }
            try
            {
                IDatabaseConnection db = GetConexion(confBD).db;
                return db.IsOpen() || db.Open();
            }
            catch (Exception e) { Log.Error(e); }
            return false;
        }

        public static Conexion GetConexion()
        {
            ConfiguracionBD confBD = GetInfo();
            if (confBD == null) { throw new InvalidOperationException("No hay ninguna configuración de BD actual"); }
            return GetConexion(confBD);
        }

        public static void CierraConexion(Conexion conexion)
        {
            if (conexion?.db == null) { return; }
            conexion.db.Disconnect();
            conexion.db.Dispose();
            conexion.db = null;
            conexion.anidados = 0;
            conexion.transaccionAnidados = false;
        }

        private static Conexion GetConexion(ConfiguracionBD confBD)
        {
            if (conexiones == null) { conexiones = new Dictionary<ConfiguracionBD, Conexion>(); }
            Conexion conexion;
            if (!conexiones.TryGetValue(confBD, out conexion)) { conexion = new Conexion() { confBD = confBD }; conexiones.Add(confBD, conexion); }
            if (conexion.db == null)
            {
                switch (confBD.tipo)
                {
                    case ConfiguracionBD.TipoBD.MySQL: conexion.db = new MySqlDatabase(confBD); break;
                    case ConfiguracionBD.TipoBD.SQLServer: conexion.db = new SqlServerDatabase(confBD); break;
                    case ConfiguracionBD.TipoBD.ODBC: conexion.db = new OdbcDatabase(confBD); break;
                    default: conexion.db = new SqliteDatabase(confBD); break;
                }
            }
            return conexion;
        }

        /// <summary>
        /// The current connection, opened if it was closed.
        /// </summary>
        private static IDatabaseConnection Actual()
        {
            Conexion conexion = GetConexion();
            if (!conexion.db.IsOpen() && !conexion.db.Open()) { throw new InvalidOperationException("No se pudo abrir la conexión " + conexion.confBD); }
            return conexion.db;
        }

        /// <summary>
        /// The arguments are SQL text already; the SQL is formatted only when there are some, since
        /// SQL given without them may hold braces.
        /// </summary>
        private static string Formato(string sql, object[] args)
        {
            return args == null || args.Length == 0 ? sql : string.Format(CultureInfo.InvariantCulture, sql, args);
        }
        #endregion

        #region Lecturas
        public static object GetEscalar(string sql, params object[] args)
        {
            return Actual().ExecuteScalar(Formato(sql, args));
        }

        /// <summary>
        /// No row or NULL gives Conv.Default&lt;T&gt;().
        /// </summary>
        public static T GetEscalar<T>(string sql, params object[] args)
        {
            return Conv.Generic<T>(GetEscalar(sql, args));
        }

        public static bool GetEscalarTrue(string sql, params object[] args)
        {
            return Conv.Bool(GetEscalar(sql, args));
        }

        /// <summary>
        /// Values of the first row, or null when there is no row.
        /// </summary>
        public static object[] GetEscalarArray(string sql, params object[] args)
        {
            object[] valores = null;
            IRowSet rs = Actual().Query(Formato(sql, args), new QueryOwner());
            try
            {
                if (!rs.IsClosed && rs.Read())
                {
                    valores = new object[rs.FieldCount];
                    for (int i = 0; i < valores.Length; i++) { valores[i] = rs[i]; }
                }
            }
            finally { rs.Close(); }
            return valores;
        }

        /// <summary>
        /// First column of every row.
        /// </summary>
        public static List<T> GetEscalarList<T>(string sql, params object[] args)
        {
            List<T> lista = new List<T>();
            IRowSet rs = Actual().Query(Formato(sql, args), new QueryOwner());
            try
            {
                if (!rs.IsClosed) { while (rs.Read()) { lista.Add(Conv.Generic<T>(rs[0])); } }
            }
            finally { rs.Close(); }
            return lista;
        }

        /// <summary>
        /// Never null. Columns of a table named in the SQL that tablaColumnasExcepciones lists
        /// come out in the type given there.
        /// </summary>
        public static DataTable GetDataTable(string sql, params object[] args)
        {
            IDatabaseConnection db = Actual();
            ConfiguracionBD confBD = GetInfo();
            string consulta = Formato(sql, args);
            DataTable tabla = new DataTable();
            db.Fill(consulta, tabla);
            foreach (KeyValuePair<string, DataColumn[]> excepcion in confBD.tablaColumnasExcepciones)
            {
                if (consulta.IndexOf(excepcion.Key, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                foreach (DataColumn columna in excepcion.Value)
                {
                    DataColumn leida = tabla.Columns[columna.ColumnName];
                    if (leida == null || leida.DataType == columna.DataType) { continue; }
                    DataColumn nueva = tabla.Columns.Add(null, columna.DataType);
                    foreach (DataRow fila in tabla.Rows) { fila[nueva] = Convierte(fila[leida], columna.DataType); }
                    int orden = leida.Ordinal;
                    tabla.Columns.Remove(leida);
                    nueva.ColumnName = columna.ColumnName;
                    nueva.SetOrdinal(orden);
                }
            }
            return tabla;
        }

        private static object Convierte(object valor, Type tipo)
        {
            if (valor == null || valor is DBNull) { return DBNull.Value; }
            return tipo.IsInstanceOfType(valor) ? valor : Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
        }
        #endregion

        #region Escrituras
        /// <summary>
        /// Runs the statement and returns the rows affected.
        /// </summary>
        public static int SetUpdate(string sql, params object[] args)
        {
            return Actual().ExecuteNonQuery(Formato(sql, args));
        }

        /// <summary>
        /// Inserts a row from name/value pairs; the values go as command parameters.
        /// </summary>
        public static int Insert(string tabla, params object[] campoValorPares)
        {
            IDatabaseConnection db = Actual();
            List<ParametroComando> parametros = new List<ParametroComando>();
            List<string> campos = new List<string>();
            List<string> lugares = new List<string>();
            for (int i = 0; i + 1 < campoValorPares.Length; i += 2)
            {
                campos.Add(Conv.Str(campoValorPares[i]));
                lugares.Add(Parametro(tabla, campoValorPares[i], campoValorPares[i + 1], parametros));
            }
            return db.ExecuteNonQuery("INSERT INTO " + tabla + " (" + string.Join(", ", campos) + ") VALUES (" + string.Join(", ", lugares) + ")", parametros.ToArray());
        }

        /// <summary>
        /// Sets the campoPares name/value pairs on the rows that match all the clavePares pairs.
        /// </summary>
        public static int Update(string tabla, object[] clavePares, object[] campoPares)
        {
            IDatabaseConnection db = Actual();
            List<ParametroComando> parametros = new List<ParametroComando>();
            string campos = Pares(tabla, campoPares, ", ", parametros);
            return db.ExecuteNonQuery("UPDATE " + tabla + " SET " + campos + " WHERE " + Pares(tabla, clavePares, " AND ", parametros), parametros.ToArray());
        }

        public static int Delete(string tabla, string campo, object valor)
        {
            IDatabaseConnection db = Actual();
            List<ParametroComando> parametros = new List<ParametroComando>();
            return db.ExecuteNonQuery("DELETE FROM " + tabla + " WHERE " + Pares(tabla, new object[] { campo, valor }, null, parametros), parametros.ToArray());
        }

        /// <summary>
        /// Empties the table; SQLite and ODBC by DELETE, since SQLite has no TRUNCATE.
        /// </summary>
        public static void Truncate(string tabla)
        {
            IDatabaseConnection db = Actual();
            ConfiguracionBD.TipoBD tipo = GetInfo().tipo;
            bool delete = tipo == ConfiguracionBD.TipoBD.SQLite || tipo == ConfiguracionBD.TipoBD.ODBC;
            db.ExecuteNonQuery((delete ? "DELETE FROM " : "TRUNCATE TABLE ") + tabla);
        }

        public static bool ExisteTabla(string tabla)
        {
            IDatabaseConnection db = Actual();
            ParametroComando parametro = new ParametroComando() { nombre = "@p0", valor = tabla };
            switch (GetInfo().tipo)
            {
                case ConfiguracionBD.TipoBD.SQLite:
                    return Conv.Int(db.ExecuteScalar("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @p0", parametro), 0) > 0;
                case ConfiguracionBD.TipoBD.MySQL:
                    return Conv.Int(db.ExecuteScalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @p0", parametro), 0) > 0;
                case ConfiguracionBD.TipoBD.SQLServer:
                    return Conv.Int(db.ExecuteScalar("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @p0", parametro), 0) > 0;
                default:
                    // ODBC has no catalogue common to its drivers: the table exists if a query on it runs.
                    try { db.ExecuteScalar("SELECT COUNT(*) FROM " + tabla + " WHERE 1 = 0"); return true; }
                    catch { return false; }
            }
        }

        /// <summary>
        /// Id of the row just inserted on the current connection. The query runs on the
        /// connection's open transaction, if any, whatever enTransaccion says.
        /// </summary>
        public static int AutoNumeric(bool enTransaccion)
        {
            IDatabaseConnection db = Actual();
            string sql = "SELECT @@IDENTITY";
            switch (GetInfo().tipo)
            {
                case ConfiguracionBD.TipoBD.SQLite:
                    return (int)db.GetLastInsertId();
                case ConfiguracionBD.TipoBD.MySQL:
                    sql = "SELECT LAST_INSERT_ID()"; break;
                case ConfiguracionBD.TipoBD.ODBC:
                    // The SQL depends on the engine behind the driver.
                    string driver = ((OdbcConnection)db.Handle).Driver.ToLowerInvariant();
                    if (driver.Contains("sqlite")) { sql = "SELECT last_insert_rowid()"; }
                    else if (driver.Contains("myodbc") || driver.Contains("maodbc")) { sql = "SELECT LAST_INSERT_ID()"; }
                    break;
            }
            return Conv.Int(db.ExecuteScalar(sql), 0);
        }

        /// <summary>
        /// Joins name/value pairs as "name = place" with the separator, adding one command parameter
        /// for each value, in the type that tablaColumnasExcepciones gives its column.
        /// </summary>
        private static string Pares(string tabla, object[] pares, string separador, List<ParametroComando> parametros)
        {
            List<string> partes = new List<string>();
            for (int i = 0; i + 1 < pares.Length; i += 2) { partes.Add(Conv.Str(pares[i]) + " = " + Parametro(tabla, pares[i], pares[i + 1], parametros)); }
            return string.Join(separador, partes);
        }

        private static string Parametro(string tabla, object campo, object valor, List<ParametroComando> parametros)
        {
            ConfiguracionBD confBD = GetInfo();
            DataColumn[] columnas;
            if (confBD.tablaColumnasExcepciones.TryGetValue(tabla, out columnas))
            {
                foreach (DataColumn columna in columnas)
                {
                    if (columna.ColumnName.Equals(Conv.Str(campo), StringComparison.OrdinalIgnoreCase)) { valor = Convierte(valor, columna.DataType); }
                }
            }
            string nombre = "@p" + parametros.Count;
            parametros.Add(new ParametroComando() { nombre = nombre, valor = valor ?? DBNull.Value });
            // ODBC takes its parameters by position.
            return confBD.tipo == ConfiguracionBD.TipoBD.ODBC ? "?" : nombre;
        }
        #endregion

        #region Transacciones
        public static void IniciaTransaccion(IsolationLevel nivel)
        {
            IDatabaseConnection db = Actual();
            // SQLite takes only ReadCommitted and Serializable.
            if (GetInfo().tipo == ConfiguracionBD.TipoBD.SQLite && nivel != IsolationLevel.Serializable) { nivel = IsolationLevel.ReadCommitted; }
            db.BeginTransaction(nivel);
        }

        /// <summary>
        /// Commits the current connection's transaction if confirmar, else rolls it back; nothing
        /// when none is open.
        /// </summary>
        public static void FinalizaTransaccion(bool confirmar)
        {
            IDatabaseConnection db = GetConexion().db;
            if (!db.IsTransactionActive()) { return; }
            if (confirmar) { db.Commit(); } else { db.RollbackAndDispose(); }
        }

        public static void CancelaTransaccion()
        {
            FinalizaTransaccion(false);
        }

        /// <summary>
        /// Brackets a batch of writes, named by nombre, in one transaction: the outermost
        /// StartAnidados begins it, unless one is open already, and its EndAnidados commits it.
        /// </summary>
        public static void StartAnidados(string nombre)
        {
            Actual();
            Conexion conexion = GetConexion();
            if (conexion.anidados++ == 0 && !conexion.db.IsTransactionActive())
            {
                IniciaTransaccion(IsolationLevel.ReadCommitted);
                conexion.transaccionAnidados = true;
            }
        }

        public static void EndAnidados()
        {
            Conexion conexion = GetConexion();
            if (conexion.anidados == 0) { return; }
            if (--conexion.anidados == 0 && conexion.transaccionAnidados)
            {
                conexion.transaccionAnidados = false;
                FinalizaTransaccion(true);
            }
        }
        #endregion
    }
}
