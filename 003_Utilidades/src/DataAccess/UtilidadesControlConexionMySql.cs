/*
 * Adapts a MySQL connection to IDatabaseConnection and wraps query results as IRowSet.
 * MySqlDatabase holds one connection and at most one transaction, and GetCommand binds every
 * command to both. Open retries with a pause and can replace the connection object between
 * attempts. Disconnect and Dispose log close errors instead of throwing. Query hands its command
 * to a MySqlReader, which runs it and releases both the reader and the command in Close, so
 * callers must call Close.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using Localization;
using Utilidades;
using Utilidades.ControlConexion;
using static Utilidades.BD;

namespace DataAccess
{
    internal class MySqlDatabase : IDatabaseConnection, IDisposable
    {
        /// <summary>
        /// Only creates the connection object; conf is kept so Open can rebuild the connection from
        /// the same string.
        /// </summary>
        internal MySqlDatabase(ConfiguracionBD conf)
        {
            this.conf = conf;
            this.conexion = new MySqlConnection(conf.strConnection);
        }

        private MySqlConnection conexion;
        private ConfiguracionBD conf;
        private MySqlTransaction trans;

        /// <summary>
        /// Always returns 0 for this backend; no insert id is read from the connection.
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
        /// True for every state other than Closed, including Broken.
        /// </summary>
        bool IDatabaseConnection.IsOpen()
        {
            return conexion.State != ConnectionState.Closed;
        }

        /// <summary>
        /// Tries at most four times. After the first three failures intento is 1, 2 and 3, and the
        /// loop still continues; the fourth failure makes it 4 and ends the loop. Each failure is
        /// followed by a 5-second sleep, so an unreachable server costs about 20 seconds before
        /// false is returned.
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
                    // Only when the error message contains the StringTable.Text407 text is the
                    // connection discarded and rebuilt from conf.strConnection. Other errors retry
                    // on the same object.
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
                        // Runs even when Close or Dispose threw, so in this branch the next
                        // attempt has a fresh connection object.
                        conexion = new MySqlConnection(conf.strConnection);
                    }
                }
                System.Threading.Thread.Sleep(5000);
            }
            while (intento <= 3);
            return false;
        }

        /// <summary>
        /// A failed close is logged and swallowed, so Disconnect does not throw for it.
        /// </summary>
        void IDatabaseConnection.Disconnect()
        {
            if (conexion.State != ConnectionState.Closed)
            {
                Log.Debug(StringTable.Text409() + (conf != null ? conf.ToString() : ""));

                try
                {
                    conexion.Close();
                }
                catch (Exception ex) { Log.Error(ex); }
            }
        }

        /// <summary>
        /// Must be the last call: conexion is nulled, and the other members dereference it.
        /// </summary>
        void IDisposable.Dispose()
        {
            try
            {
                conexion.Dispose();
            }
            catch (Exception ex) { Log.Error(ex); }
            conexion = null;
        }

        /// <summary>
        /// Starts the transaction on the open connection with the given isolation level and a name
        /// taken from StringTable.Text105. From then on trans joins every command GetCommand
        /// builds.
        /// </summary>
        void IDatabaseConnection.BeginTransaction(IsolationLevel isolationLevel)
        {
            trans = conexion.BeginTransaction(isolationLevel, StringTable.Text105());
        }

        /// <summary>
        /// Requires an active transaction. Clearing trans afterwards makes IsTransactionActive
        /// false and returns later commands to autocommit.
        /// </summary>
        void IDatabaseConnection.Commit()
        {
            trans.Commit();
            trans.Dispose();
            trans = null;
        }

        /// <summary>
        /// Rollback and Dispose are guarded separately, so a failed rollback still disposes the
        /// transaction and trans is always cleared. Errors are only logged, which also covers being
        /// called with no active transaction.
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
        /// Binds the command to the shared connection and the current transaction, null when none
        /// is active. A null or empty parameter array adds no parameters; otherwise each value is
        /// added by name with AddWithValue.
        /// </summary>
        private MySqlCommand GetCommand(string strQuery, params ParametroComando[] parametrosComando)
        {
            MySqlCommand comm = new MySqlCommand(strQuery, conexion, trans);
            // Conv.NullOrCero chooses the timeout from the configured command timeout, the BD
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

        /// <summary>
        /// The command is not disposed here, because MySqlReader runs it and owns it from this
        /// point.
        /// </summary>
        public IRowSet Query(string str_query, QueryOwner owner, params ParametroComando[] parametrosComando)
        {
            var c = GetCommand(str_query, parametrosComando);
            return new MySqlReader(owner, c);
        }

        public void Fill(string str_query, DataTable tabla, params ParametroComando[] parametrosComando)
        {
            using (GetCommand(str_query, parametrosComando))
            {
                using (var adap = new MySqlDataAdapter())
                {
                    adap.SelectCommand = GetCommand(str_query, parametrosComando);
                    // The adapter runs the command from the inner GetCommand call. Fill opens a
                    // closed connection for the duration and closes it again.
                    adap.Fill(tabla);
                }
            }
        }

        /// <summary>
        /// The using block disposes the command even when execution throws; the result is null when
        /// no rows come back.
        /// </summary>
        public object ExecuteScalar(string str_query, params ParametroComando[] parametrosComando)
        {
            using (var c = GetCommand(str_query, parametrosComando))
            {
                return c.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the affected row count; the using block still disposes the command when
        /// execution throws.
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
    /// Runs the command in its constructor and keeps both the reader and the command; Close
    /// releases the reader before the command.
    /// </summary>
    internal class MySqlReader : IRowSet
    {
        /// <summary>
        /// ExecuteReader runs here, so query errors surface from this constructor, and therefore
        /// from MySqlDatabase.Query.
        /// </summary>
        internal MySqlReader(QueryOwner owner, MySqlCommand comm)
        {
            this.owner = owner;
            this.comm = comm;
            reader = comm.ExecuteReader();
        }

        private QueryOwner owner;
        private MySqlDataReader reader;
        private MySqlCommand comm;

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
        /// Repeat calls do nothing because reader is null after the first one; the command is
        /// disposed only on that first call.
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
        /// Returns 0 once the reader has been closed through Close.
        /// </summary>
        public int FieldCount => reader != null ? reader.FieldCount : 0;
    }
}
