/*
 * Adapts a SQL Server connection to IDatabaseConnection and wraps its data readers as IRowSet.
 * SqlServerDatabase holds one connection and at most one transaction. GetCommand binds every
 * command to both, so work done between BeginTransaction and Commit or RollbackAndDispose joins
 * that transaction. Query returns a SqlServerReader that the caller must Close to release the
 * reader, while Fill, ExecuteScalar and ExecuteNonQuery dispose their command before returning.
 * Dispose has to be the last call, because it nulls the connection that every other member uses.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Localization;
using Utilidades;
using Utilidades.ControlConexion;
using static Utilidades.BD;

namespace DataAccess
{
    /// <summary>
    /// SQL Server backend. It opens once with no retry.
    /// </summary>
    internal class SqlServerDatabase : IDatabaseConnection, IDisposable
    {
        /// <summary>
        /// Only creates the connection object; nothing is opened until Open runs, and conf is kept
        /// for command timeouts and log text.
        /// </summary>
        internal SqlServerDatabase(ConfiguracionBD conf)
        {
            this.conf = conf;
            this.conexion = new SqlConnection(conf.strConnection);
        }

        private SqlConnection conexion;
        private ConfiguracionBD conf;
        private SqlTransaction trans;

        /// <summary>
        /// Always returns 0 for this backend; no identity value is read from the server.
        /// </summary>
        public long GetLastInsertId()
        {
            return 0;
        }

        object IDatabaseConnection.Handle
        {
            get { return conexion; }
        }

        string IDatabaseConnection.ConnectionString
        {
            get { return conexion.ConnectionString; }
        }

        /// <summary>
        /// True for every state except Closed, so a Broken or Connecting connection also counts as
        /// open.
        /// </summary>
        bool IDatabaseConnection.IsOpen()
        {
            return conexion.State != ConnectionState.Closed;
        }

        /// <summary>
        /// A failed open is logged and reported as false instead of being thrown to the caller.
        /// </summary>
        bool IDatabaseConnection.Open()
        {
            try
            {
                Log.Debug(StringTable.Text406() + conf?.ToString());
                conexion.Open();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// An already closed connection is skipped, so the debug message is written only when a
        /// close really happens.
        /// </summary>
        void IDatabaseConnection.Disconnect()
        {
            if (conexion.State != ConnectionState.Closed)
            {
                Log.Debug(StringTable.Text409() + (conf != null ? conf.ToString() : ""));
                conexion.Close();
            }
        }

        void IDisposable.Dispose()
        {
            conexion.Dispose();
            conexion = null;
        }

        /// <summary>
        /// The connection must already be open. The transaction is kept in trans, which GetCommand
        /// attaches to every later command.
        /// </summary>
        void IDatabaseConnection.BeginTransaction(IsolationLevel isolationLevel)
        {
            trans = conexion.BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// Requires an active transaction from BeginTransaction. Clearing trans afterwards makes
        /// IsTransactionActive return false and lets new commands run outside a transaction.
        /// </summary>
        void IDatabaseConnection.Commit()
        {
            trans.Commit();
            trans.Dispose();
            trans = null;
        }

        /// <summary>
        /// Rollback and Dispose are guarded separately, so a failed rollback still disposes the
        /// transaction, and trans is cleared in every case. Errors are logged, not rethrown; with
        /// no active transaction both calls fail and are only logged.
        /// </summary>
        void IDatabaseConnection.RollbackAndDispose()
        {
            try
            {
                trans.Rollback();
            }
            catch (Exception ex) { Log.Error(ex); }
            try
            {
                trans.Dispose();
            }
            catch (Exception ex) { Log.Error(ex); }
            trans = null;
        }

        bool IDatabaseConnection.IsTransactionActive()
        {
            return trans != null;
        }

        /// <summary>
        /// Builds a command on the shared connection and the current transaction, which is null
        /// when none is active. A null or empty parameter array adds nothing; otherwise each value
        /// is bound by name through AddWithValue, which infers the SQL type from the value.
        /// </summary>
        private SqlCommand GetCommand(string strQuery, params ParametroComando[] parametrosComando)
        {
            var comm = new SqlCommand(strQuery, conexion, trans);
            // Conv.NullOrCero picks the timeout from the configured command timeout, the BD
            // default and the command's own default.
            comm.CommandTimeout = Conv.NullOrCero(conf.segTimeOutCommand, BD.segTimeOutCommandDef, comm.CommandTimeout);

            if (parametrosComando != null && parametrosComando.Length > 0)
            {
                foreach (var parametroComando in parametrosComando)
                {
                    comm.Parameters.AddWithValue(parametroComando.nombre, parametroComando.valor);
                }
            }

            return comm;
        }

        public IRowSet Query(string str_query, QueryOwner owner, params ParametroComando[] parametrosComando)
        {
            var comm = GetCommand(str_query, parametrosComando);
            var reader = comm.ExecuteReader();
            var readerBase = new SqlServerReader(owner, reader);
            // The command is disposed while its reader is still open; the reader is released later
            // in Close.
            comm.Dispose();

            return readerBase;
        }

        public void Fill(string str_query, DataTable tabla, params ParametroComando[] parametrosComando)
        {
            SqlDataAdapter adap = new SqlDataAdapter()
            {
                SelectCommand = GetCommand(str_query, parametrosComando)
            };
            // DbDataAdapter.Fill opens the connection itself when it is closed and closes it again
            // afterwards; an already open connection is left open.
            adap.Fill(tabla);
            adap.SelectCommand.Dispose();
            adap.Dispose();
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows.
        /// </summary>
        public object ExecuteScalar(string str_query, params ParametroComando[] parametrosComando)
        {
            var comm = GetCommand(str_query, parametrosComando);

            var obj = comm.ExecuteScalar();

            comm.Dispose();

            return obj;
        }

        /// <summary>
        /// Returns the number of rows affected; for a SELECT the provider returns -1.
        /// </summary>
        public int ExecuteNonQuery(string str_query, params ParametroComando[] parametrosComando)
        {
            var comm = GetCommand(str_query, parametrosComando);
            var filas = comm.ExecuteNonQuery();

            comm.Dispose();

            return filas;
        }
    }

    /// <summary>
    /// Forwards row access to a SqlDataReader until Close. After that, Read returns false, the
    /// indexers return null and FieldCount is 0.
    /// </summary>
    internal class SqlServerReader : IRowSet
    {
        internal SqlServerReader(QueryOwner owner, SqlDataReader reader)
        {
            this.owner = owner;
            this.reader = reader;
        }

        private QueryOwner owner;
        private SqlDataReader reader;

        public object this[int index] => reader?[index];
        public object this[string name] => reader?[name];

        public bool Read()
        {
            return reader != null && reader.Read();
        }

        public bool IsClosed
        {
            get { return reader == null || reader.IsClosed; }
        }

        /// <summary>
        /// Can be called repeatedly: after the first call reader is null, so later calls do
        /// nothing.
        /// </summary>
        public void Close()
        {
            if (reader != null)
            {
                if (!reader.IsClosed)
                    reader.Close();
                reader.Dispose();
                reader = null;
            }
        }

        public int FieldCount => reader != null ? reader.FieldCount : 0;
    }
}
