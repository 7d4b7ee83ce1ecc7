/*
 * Drives the static BD data layer through one common sequence on each available engine, plus
 * checks for named connections, nested transaction blocks and forced column types. Each test gets
 * its own temporary folder for SQLite files. xUnit builds a new instance per test, so the
 * constructor and Dispose wrap every test. Because BD keeps the current connection in static
 * state, Dispose closes it and clears the configuration before deleting the folder. Recorrido
 * takes a configuration and that engine's syntax for an auto-incremented key, and it ends with the
 * same configuration current as it started with.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Utilidades;
using Xunit;

namespace Tests
{
    /// <summary>
    /// BD on the engines that run here: SQLite files, MariaDB started by tests/servers/mariadb.sh
    /// (UTILIDADES_MYSQL) and ODBC through unixODBC's SQLite3 driver.
    /// </summary>
    public class BDTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance keeps one test's files apart from the next.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "bdtests-" + Guid.NewGuid().ToString("N"));

        public BDTests() { Directory.CreateDirectory(dir); }

        public void Dispose()
        {
            // Closing is skipped when GetInfo returns null; the configuration is cleared either
            // way, so the next test starts with none.
            if (BD.GetInfo() != null) { BD.CierraConexion(BD.GetConexion()); }
            BD.SetConexionBD((BD.ConfiguracionBD)null);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A plain Data Source string, which ConfiguracionBD classifies as SQLite, as the SQLite
        /// test asserts.
        /// </summary>
        private BD.ConfiguracionBD Sqlite(string nombre)
        {
            return new BD.ConfiguracionBD("Data Source=" + Path.Combine(dir, nombre));
        }

        /// <summary>
        /// Open, create, insert, transactions, AutoNumeric, update, reads, delete, truncate and a
        /// switch to another connection with CambioBD and back.
        /// </summary>
        private void Recorrido(BD.ConfiguracionBD conf, string columnaId)
        {
            BD.SetConexionBD(conf);
            Assert.True(BD.Open(conf));
            // Dropping first lets a reused MariaDB database start each run with an empty table.
            BD.SetUpdate("DROP TABLE IF EXISTS articulos");
            BD.SetUpdate("CREATE TABLE articulos (id " + columnaId + ", nombre VARCHAR(40), cantidad INT)");
            Assert.True(BD.ExisteTabla("articulos"));
            Assert.False(BD.ExisteTabla("no_existe"));

            BD.IniciaTransaccion(IsolationLevel.ReadCommitted);
            // Insert takes alternating column names and values and returns the number of rows
            // affected.
            Assert.Equal(1, BD.Insert("articulos", "nombre", "uno", "cantidad", 1));
            // The new id is read inside the same transaction, right after the insert.
            int id = BD.AutoNumeric(true);
            BD.FinalizaTransaccion(true);
            Assert.True(id > 0);
            // Arguments go into the SQL text as they are, so a string argument carries its own
            // quotes. With no arguments the text is not formatted at all, as the braces check in
            // the SQLite test shows.
            Assert.Equal(id, BD.GetEscalar<int>("SELECT id FROM articulos WHERE nombre = {0}", "'uno'"));

            BD.IniciaTransaccion(IsolationLevel.ReadCommitted);
            BD.Insert("articulos", "nombre", "dos", "cantidad", 2);
            // The rolled-back row still got a higher id. The next line confirms the rollback by
            // finding no row named dos.
            Assert.True(BD.AutoNumeric(true) > id);
            BD.FinalizaTransaccion(false);
            Assert.False(BD.GetEscalarTrue("SELECT 1 FROM articulos WHERE nombre = 'dos'"));

            BD.Insert("articulos", "nombre", "tres", "cantidad", null);
            // The first pair selects the row and the second sets the value: the row named tres
            // gets cantidad 30, which the read with cantidad > 20 confirms. The opposite reading
            // would match no row, since that row's cantidad is null.
            Assert.Equal(1, BD.Update("articulos", new object[] { "nombre", "tres" }, new object[] { "cantidad", 30 }));
            // Gives the row uno a cantidad of 10, which the DataTable read below finds in its
            // first row.
            Assert.Equal(1, BD.SetUpdate("UPDATE articulos SET cantidad = {0} WHERE id = {1}", 10, id));
            Assert.True(BD.GetEscalarTrue("SELECT 1 FROM articulos WHERE nombre = {0}", "'uno'"));
            object[] fila = BD.GetEscalarArray("SELECT nombre, cantidad FROM articulos WHERE cantidad > {0}", 20);
            Assert.Equal("tres", fila[0]);
            Assert.Equal(30, Conv.Int(fila[1]));
            // A query with no row gives null for the array and int.MinValue for an int scalar, not
            // an exception.
            Assert.Null(BD.GetEscalarArray("SELECT nombre FROM articulos WHERE 1 = 0"));
            Assert.Equal(int.MinValue, BD.GetEscalar<int>("SELECT cantidad FROM articulos WHERE 1 = 0"));
            // Rows come back in id order, uno then tres, because dos was rolled back.
            Assert.Equal(new List<string> { "uno", "tres" }, BD.GetEscalarList<string>("SELECT nombre FROM articulos ORDER BY id"));
            DataTable tabla = BD.GetDataTable("SELECT nombre, cantidad FROM articulos ORDER BY id");
            Assert.Equal(2, tabla.Rows.Count);
            Assert.Equal(10, Conv.Int(tabla.Rows[0]["cantidad"]));

            Assert.Equal(1, BD.Delete("articulos", "nombre", "uno"));
            Assert.Equal(1, BD.GetEscalar<int>("SELECT COUNT(*) FROM articulos"));
            BD.Truncate("articulos");
            Assert.Equal(0, BD.GetEscalar<int>("SELECT COUNT(*) FROM articulos"));

            // CambioBD makes the other file current and returns the configuration it replaced,
            // which SetConexionBD then makes current again.
            Assert.Same(conf, BD.CambioBD(Sqlite("otra.db")));
            Assert.False(BD.ExisteTabla("articulos"));
            BD.SetConexionBD(conf);
            Assert.True(BD.ExisteTabla("articulos"));
        }

        [Fact]
        public void SQLite()
        {
            BD.ConfiguracionBD conf = Sqlite("datos.db");
            Assert.Equal(BD.ConfiguracionBD.TipoBD.SQLite, conf.tipo);
            Recorrido(conf, "INTEGER PRIMARY KEY AUTOINCREMENT");
            // SQL given without arguments is not formatted.
            Assert.Equal("{x}", BD.GetEscalar<string>("SELECT '{x}'"));
        }

        [Fact]
        public void MySQL()
        {
            string cadena = Environment.GetEnvironmentVariable("UTILIDADES_MYSQL");
            // A missing variable fails the test with this message instead of skipping it.
            Assert.False(string.IsNullOrEmpty(cadena), "UTILIDADES_MYSQL is set by tests/servers/mariadb.sh");
            BD.ConfiguracionBD conf = new BD.ConfiguracionBD(cadena);
            Assert.Equal(BD.ConfiguracionBD.TipoBD.MySQL, conf.tipo);
            Recorrido(conf, "INT AUTO_INCREMENT PRIMARY KEY");
        }

        [Fact]
        public void ODBC()
        {
            BD.ConfiguracionBD conf = new BD.ConfiguracionBD("Driver=SQLite3;Database=" + Path.Combine(dir, "odbc.db"));
            Assert.Equal(BD.ConfiguracionBD.TipoBD.ODBC, conf.tipo);
            Recorrido(conf, "INTEGER PRIMARY KEY AUTOINCREMENT");
            // An unknown driver makes Open return false instead of throwing.
            Assert.False(BD.Open(new BD.ConfiguracionBD("Driver=NoExiste;Database=x")));
        }

        [Fact]
        public void SQLServerSinServidorNoAbre()
        {
            // No SQL Server can be had here: the configuration is read as one and its open fails.
            BD.ConfiguracionBD conf = new BD.ConfiguracionBD("Server=127.0.0.1,1;Initial Catalog=x;User Id=u;Password=p;Connect Timeout=2");
            Assert.Equal(BD.ConfiguracionBD.TipoBD.SQLServer, conf.tipo);
            // Port 1 and the two-second Connect Timeout in the string keep this failed open short.
            Assert.False(BD.Open(conf));
        }

        [Fact]
        public void ConexionPorNombreDelArchivoDeConfiguracion()
        {
            // The name is looked up among the connections in the configuration file, and pruebas
            // resolves to a SQLite one.
            BD.SetConexionBD("pruebas");
            Assert.Equal(BD.ConfiguracionBD.TipoBD.SQLite, BD.GetInfo().tipo);
            Assert.Equal(7, BD.GetEscalar<int>("SELECT 7"));
            Assert.Throws<ArgumentException>(() => BD.SetConexionBD("no_existe"));
        }

        [Fact]
        public void AnidadosConfirmaSoloAlCerrarElPrimero()
        {
            BD.SetConexionBD(Sqlite("anidados.db"));
            BD.SetUpdate("CREATE TABLE t (n INT)");
            // Two levels are opened. The inner EndAnidados only closes its own level, so the
            // insert is still uncommitted when CancelaTransaccion rolls it back.
            BD.StartAnidados("externo");
            BD.StartAnidados("interno");
            BD.Insert("t", "n", 1);
            BD.EndAnidados();
            BD.CancelaTransaccion();
            Assert.Equal(0, BD.GetEscalar<int>("SELECT COUNT(*) FROM t"));
            BD.EndAnidados();

            BD.StartAnidados("lote");
            BD.Insert("t", "n", 2);
            // With a single level, closing it commits, so the following CancelaTransaccion has
            // nothing to undo and the row stays.
            BD.EndAnidados();
            BD.CancelaTransaccion();
            Assert.Equal(1, BD.GetEscalar<int>("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void ColumnasExcepcionesFijanElTipo()
        {
            BD.ConfiguracionBD conf = Sqlite("excepciones.db");
            // Added to the configuration before it becomes current, so reads from bloqueos get a
            // DateTime fecha column even though SQLite stores that value as text.
            conf.tablaColumnasExcepciones.Add("bloqueos", new DataColumn[] { new DataColumn("fecha", typeof(DateTime)) });
            BD.SetConexionBD(conf);
            BD.SetUpdate("CREATE TABLE bloqueos (fecha TEXT, token TEXT)");
            BD.Insert("bloqueos", "fecha", "2024-05-06 07:08:09", "token", "a");
            DataTable tabla = BD.GetDataTable("SELECT token, fecha FROM bloqueos");
            Assert.Equal(typeof(DateTime), tabla.Columns["fecha"].DataType);
            // The forced column keeps its place in the SELECT list, second after token.
            Assert.Equal(1, tabla.Columns["fecha"].Ordinal);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), tabla.Rows[0]["fecha"]);
        }
    }
}
