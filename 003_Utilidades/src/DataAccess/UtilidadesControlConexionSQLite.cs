/*
 * Adapts a SQLite connection to IDatabaseConnection and wraps query results as IRowSet.
 * SqliteDatabase keeps one connection and at most one transaction, and every command from
 * GetCommand is bound to both. Unlike the other backends, it reports the last inserted rowid. Open
 * retries with a pause and can rebuild the connection between attempts. Query passes its command
 * to a SqliteReader that executes it; the caller's Close then releases both objects.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Localization;
using Utilidades;
using Utilidades.ControlConexion;
using static Utilidades.BD;

namespace DataAccess
{
    internal class SqliteDatabase : IDatabaseConnection, IDisposable
    {
        /// <summary>
        /// Only creates the connection object; conf is kept so Open can rebuild the connection from
        /// the same string.
        /// </summary>
        internal SqliteDatabase(ConfiguracionBD conf)
        {
            this.conf = conf;
            this.conexion = new SQLiteConnection(conf.strConnection);
        }

        private SQLiteConnection conexion;
        private ConfiguracionBD conf;
        private SQLiteTransaction trans;

        /// <summary>
        /// Reads the rowid of the most recent successful insert on this connection; SQLite reports
        /// 0 when nothing has been inserted.
        /// </summary>
        public long GetLastInsertId()
        {
            return this.conexion.LastInsertRowId;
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
        /// True for any state except Closed.
        /// </summary>
        bool IDatabaseConnection.IsOpen()
        {
            return conexion.State != ConnectionState.Closed;
        }

        /// <summary>
        /// At most four attempts. intento reaches 1, 2 and 3 after the first three failures and the
        /// loop goes on; the fourth failure makes it 4 and the loop ends. Every failure sleeps 5
        /// seconds, about 20 seconds in total before false is returned.
        /// </summary>
        bool IDatabaseConnection.Open()
        {
            int intento = 0;
            do
            {
                try
                {
                    Log.Debug(StringTable.Text406() + conf?.ToString());
                    conexion.Open();
                    return true;
                }
                catch (Exception ex)
                {
                    intento++;
                    Log.Error(ex);
                    // When the message contains the StringTable.Text407 text, the connection is
                    // closed, disposed and recreated for the next attempt. Any other error is
                    // retried on the same object.
                    if (ex.Message.Contains(StringTable.Text407()))
                    {
                        try
                        {
                            Log.Debug(StringTable.Text408() + conf?.ToString() + StringTable.Text112() + conexion.State.ToString());
                            conexion.Close();
                            conexion.Dispose();
                            conexion = null;
                        }
                        catch (Exception ex2)
                        {
                            Log.Error(ex2);
                        }
                        // Executes even if Close or Dispose threw, so this branch always leaves a
                        // new connection object.
                        conexion = new SQLiteConnection(conf.strConnection);
                    }
                }
                System.Threading.Thread.Sleep(5000);
            }
            while (intento <= 3);
            return false;
        }

        /// <summary>
        /// Nothing happens for an already closed connection, so the debug log appears only for real
        /// closes.
        /// </summary>
        void IDatabaseConnection.Disconnect()
        {
            if (conexion.State != ConnectionState.Closed)
            {
                Log.Debug(StringTable.Text409() + (conf != null ? conf.ToString() : ""));
                conexion.Close();
            }
        }

        /// <summary>
        /// Has to be the final call: conexion becomes null and the other members dereference it.
        /// </summary>
        void IDisposable.Dispose()
        {
            conexion.Dispose();
            conexion = null;
        }

        /// <summary>
        /// Requires an open connection. GetCommand attaches the stored transaction to every later
        /// command.
        /// </summary>
        void IDatabaseConnection.BeginTransaction(IsolationLevel isolationLevel)
        {
            trans = conexion.BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// Requires an active transaction. Resetting trans makes IsTransactionActive false.
        /// </summary>
        void IDatabaseConnection.Commit()
        {
            trans.Commit();
            trans.Dispose();
            trans = null;
        }

        /// <summary>
        /// Rollback and Dispose are tried independently so the transaction is disposed even if
        /// rollback fails. trans is reset at the end, and errors are only logged.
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
        /// The command joins the current transaction when one exists. A null or empty parameter
        /// array adds nothing; otherwise values are bound by name with AddWithValue.
        /// </summary>
        private SQLiteCommand GetCommand(string strQuery, params ParametroComando[] parametrosComando)
        {
            SQLiteCommand comm = new SQLiteCommand(strQuery, conexion, trans);
            // The timeout comes from Conv.NullOrCero over the configured command timeout, the BD
            // default and the command's default.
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

        /// <summary>
        /// The command is not disposed here; SqliteReader executes it and keeps it until Close.
        /// </summary>
        public IRowSet Query(string str_query, QueryOwner owner, params ParametroComando[] parametrosComando)
        {
            var c = GetCommand(str_query, parametrosComando);
            return new SqliteReader(owner, c);
        }

        public void Fill(string str_query, DataTable tabla, params ParametroComando[] parametrosComando)
        {
            using (GetCommand(str_query, parametrosComando))
            {
                using (var adap = new SQLiteDataAdapter())
                {
                    adap.SelectCommand = GetCommand(str_query, parametrosComando);
                    // The adapter executes the command from the inner GetCommand call. Fill opens
                    // a closed connection for the fill and closes it afterwards.
                    adap.Fill(tabla);
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null for no rows; the command is disposed
        /// even on error.
        /// </summary>
        public object ExecuteScalar(string str_query, params ParametroComando[] parametrosComando)
        {
            using (var c = GetCommand(str_query, parametrosComando))
            {
                return c.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the affected row count; the using block disposes the command even when execution
        /// throws.
        /// </summary>
        public int ExecuteNonQuery(string str_query, params ParametroComando[] parametrosComando)
        {
            using (var c = GetCommand(str_query, parametrosComando))
            {
                return c.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Owns both the reader and its command and disposes them together in Close.
    /// </summary>
    internal class SqliteReader : IRowSet
    {
        /// <summary>
        /// The query runs in this constructor, so SQL errors surface from SqliteDatabase.Query.
        /// </summary>
        internal SqliteReader(QueryOwner owner, SQLiteCommand comm)
        {
            this.owner = owner;
            this.comm = comm;
            reader = comm.ExecuteReader();
        }

        private QueryOwner owner;
        private SQLiteDataReader reader;
        private SQLiteCommand comm;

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
        /// The first call releases the reader and then the command; later calls find reader null
        /// and do nothing.
        /// </summary>
        public void Close()
        {
            if (reader != null)
            {
                if (!reader.IsClosed)
                    reader.Close();
                reader.Dispose();
                reader = null;
                comm.Dispose();
                comm = null;
            }
        }

        /// <summary>
        /// Returns 0 after Close.
        /// </summary>
        public int FieldCount => reader != null ? reader.FieldCount : 0;
    }
}
