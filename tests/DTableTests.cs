/*
 * Checks DTable's helpers on a small in-memory table of three rows, two of which share the code A.
 * The checks cover cell reads with fallbacks, searches by value and wildcard, filtered and sorted
 * views, row differences, grouping, and the config table that the log registers. Tabla builds a
 * fresh table on every call, so changes made in one test don't carry into another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Utilidades;
using Xunit;

namespace Tests
{
    public class DTableTests
    {
        private static DataTable Tabla()
        {
            // A Type after a column name sets that column's type: Importe is double, while Nombre,
            // given none, is string.
            DataTable tabla = DTable.CreaTabla("Codigo", "Nombre", "Importe", typeof(double));
            tabla.Rows.Add("A", "uno", 1.5);
            tabla.Rows.Add("B", "dos", 2.0);
            tabla.Rows.Add("A", "tres", 3.0);
            return tabla;
        }

        [Fact]
        public void CreaTablaConTiposYLeeCeldas()
        {
            DataTable tabla = Tabla();
            Assert.Equal(typeof(double), tabla.Columns["Importe"].DataType);
            Assert.Equal(typeof(string), tabla.Columns["Nombre"].DataType);
            Assert.Equal("Importe", tabla.Columns["Importe"].Caption);
            // Column names are matched without regard to case.
            Assert.Equal("uno", DTable.GetColFirstRow<string>(tabla, "nombre"));
            // The first listed column that exists is read; when none exists, an int read gives
            // int.MinValue.
            Assert.Equal("dos", DTable.GetCol<string>(tabla.Rows[1], "NoExiste", "Nombre"));
            Assert.Equal(int.MinValue, DTable.GetCol<int>(tabla.Rows[1], "NoExiste"));
            // The filter is formatted with its argument, 2.5, and the named column of the first
            // matching row is returned.
            Assert.Equal("tres", DTable.GetCol<string>(tabla, "Nombre", "Importe > {0}", 2.5));
            Assert.Equal(2, DTable.GetRows(tabla, "Codigo = 'A'").Length);
            Assert.True(DTable.Existe(tabla));
            Assert.False(DTable.Existe(tabla, null));
            // A key column that the table lacks throws ArgumentException.
            Assert.Throws<ArgumentException>(() => DTable.PrimaryKey(tabla, "Falta"));
        }

        [Fact]
        public void BuscaFilasPorValorYComodin()
        {
            DataTable tabla = Tabla();
            // The value a matches code A, so this match ignores case; rows come back in table
            // order.
            List<DataRow> filas = DTable.BuscaRows(tabla, "Codigo", "a");
            Assert.Equal(new[] { "uno", "tres" }, filas.Select(r => r["Nombre"]));
            // A leading * matches an ending, a trailing * matches a beginning, and * on both sides
            // matches any part.
            Assert.Equal("tres", DTable.BuscaRow(tabla, "Nombre", "*es")["Nombre"]);
            Assert.Equal("dos", DTable.BuscaRow(tabla, "Nombre", "d*")["Nombre"]);
            Assert.Equal("tres", DTable.BuscaRow(tabla, "Nombre", "*r*")["Nombre"]);
            Assert.Equal(2, DTable.IndexRow(tabla, "Importe", 3.0));
            Assert.Null(DTable.BuscaRow(tabla, 1, 2, "Nombre", "tres"));
            // The first column whose name contains nom, ignoring case, is column 1; FindTextInRow
            // does the same over one row's values.
            Assert.Equal(1, DTable.FindTextInCol(tabla, "nom"));
            Assert.Equal(1, DTable.FindTextInRow(tabla.Rows[1], "DOS"));
        }

        [Fact]
        public void FiltraYOrdenaLaVista()
        {
            DataTable tabla = Tabla();
            // The filter and sort are set on the table's DefaultView, which is itself returned, so
            // they stay on the table afterwards.
            DataView vista = DTable.FiltraDT(tabla, "Codigo = 'A'", "Importe DESC");
            Assert.Equal(new object[] { "tres", "uno" }, vista.Cast<DataRowView>().Select(r => r["Nombre"]));
            Assert.Same(tabla.DefaultView, vista);
            tabla.TableName = "T";
            Assert.Equal("dos", DTable.OrdenarDT(tabla, "Nombre", true).Cast<DataRowView>().First()["Nombre"]);

            // Searches on fewer columns than the sort, or with a null value, scan the view.
            DataView porDos = new DataView(Tabla(), null, "Codigo, Nombre", DataViewRowState.CurrentRows);
            // Rows come back in the view's sort order, Codigo then Nombre, so tres comes before
            // uno.
            Assert.Equal(new object[] { "tres", "uno" }, DTable.BuscaRows(porDos, "Codigo", "A").Select(r => r["Nombre"]));
            Assert.Equal(new object[] { "tres" }, DTable.BuscaRows(porDos, new[] { "Codigo", "Nombre" }, new object[] { "A", "tres" }).Select(r => r["Nombre"]));
            // A null value finds no row.
            Assert.Empty(DTable.BuscaRows(new DataView(Tabla()), "Nombre", null));
        }

        [Fact]
        public void DiferenciasYAgrupacion()
        {
            DataTable antes = Tabla();
            DataTable despues = Tabla();
            despues.Rows[1]["Importe"] = 5.0;
            despues.Rows[0].Delete();
            despues.AcceptChanges();
            despues.Rows.Add("C", "cuatro", 4.0);
            List<int[]> cambios = DTable.GetDiferenciasEnTablas(antes, despues, new[] { "Nombre" }, new[] { "Importe" });
            // Rows are paired by Nombre and compared on Importe. The three entries trace the three
            // changes: [1,0] for uno, removed from row 0 of antes; [0,1,0] for dos, whose Importe
            // changed, at row 1 before and row 0 after; [2,2] for cuatro, added at row 2 of
            // despues.
            Assert.Contains(cambios, c => c[0] == 1 && c[1] == 0);
            Assert.Contains(cambios, c => c[0] == 0 && c[1] == 1 && c[2] == 0);
            Assert.Contains(cambios, c => c[0] == 2 && c[1] == 2);
            Assert.Equal(3, cambios.Count);
            // Importe is summed per Codigo: 1.5 + 3.0 gives 4.5 for A.
            DataTable grupos = DTable.AgrupaFilas(Tabla(), new[] { "Importe" }, "Codigo");
            Assert.Equal(4.5, (double)DTable.BuscaRow(grupos, "Codigo", "A")["Importe"]);
        }

        [Fact]
        public void TablaConfigSeRegistraAlIniciarElLog()
        {
            // Its key filter rests on Conv.SqlStr, whose quoting is hidden (ja.ju), so only the
            // registration is checked.
            Log.InicializaLog(Log.TipoLog.Memoria);
            // Starting the log registers the config table in dicTablas with the key and value
            // columns in that order, and GetDatatable returns that same instance.
            DataTable config = DTable.dicTablas[Key.tablaConfig];
            Assert.Equal(new[] { Key.keyCol, Key.valorCol }, config.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Same(config, DTable.GetDatatable(Key.tablaConfig));
        }
    }
}
