/*
 * Writes xlsx workbooks from DataTables and reads them back, each test in its own temporary
 * folder. The tests cover several sheets read by name and by number, splitting into continuation
 * files by row limit, rewriting over an existing file, and dates written from an offset row. The
 * row limits Excel.maxFilas and excelPorPestañaLimiteFilas are static, so the constructor and
 * Dispose set them back to 0 around each test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Utilidades;
using Xunit;

namespace Tests
{
    public class ExcelTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "excel_" + Guid.NewGuid());

        public ExcelTests()
        {
            Directory.CreateDirectory(dir);
            // Reset here as well as in Dispose, so a test starts with no split even if an earlier
            // test left a limit.
            Excel.maxFilas = 0;
        }

        public void Dispose()
        {
            Excel.maxFilas = 0;
            Excel.excelPorPestañaLimiteFilas = 0;
            Directory.Delete(dir, true);
        }

        private static DataTable Tabla(int filas)
        {
            var tabla = new DataTable();
            tabla.Columns.Add("Codigo", typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));
            for (int i = 1; i <= filas; i++)
                tabla.Rows.Add(i, "fila " + i);
            return tabla;
        }

        [Fact]
        public void EscribeYLeePorNumeroNombreYTodasLasPestañas()
        {
            string libro = Path.Combine(dir, "libro.xlsx");
            Assert.True(Excel.DataTableToExcel(libro, new Dictionary<string, DataTable> { { "Uno", Tabla(3) }, { "Dos", Tabla(2) } }));
            // Sheets come back by name with their 1-based position in the order written.
            Assert.Equal(new Dictionary<string, int> { { "Uno", 1 }, { "Dos", 2 } }, Excel.GetPestañas(libro));

            // Passing true reads the first row as headers, so the columns take the written names.
            DataTable dos = Excel.ExcelToDataTable(libro, true, "Dos");
            Assert.Equal(new[] { "Codigo", "Nombre" }, new[] { dos.Columns[0].ColumnName, dos.Columns[1].ColumnName });
            Assert.Equal("fila 2", dos.Rows[1]["Nombre"]);
            Assert.Equal(3, Excel.ExcelToDataTable(libro, true, 1).Rows.Count);
            Dictionary<string, DataTable> todas = Excel.ExcelToDataTable(libro, true);
            Assert.Equal(new[] { 3, 2 }, new[] { todas["Uno"].Rows.Count, todas["Dos"].Rows.Count });
        }

        [Fact]
        public void PartePorMaxFilasYLoLeeEntero()
        {
            // 5 rows by 2 go to libro.xlsx, libro.1.xlsx and libro.2.xlsx, which the readers follow.
            string libro = Path.Combine(dir, "libro.xlsx");
            Excel.maxFilas = 2;
            Assert.True(Excel.DataTableToExcel(libro, Tabla(5)));
            // With maxFilas 2, rows 1 to 2, 3 to 4 and 5 fill three files, the third being
            // libro.2.xlsx.
            Assert.True(File.Exists(Path.Combine(dir, "libro.2.xlsx")));
            // Reading the first file follows the continuations, so all 5 rows come back in order.
            DataTable leida = Excel.ExcelToDataTable(libro, true, 1);
            Assert.Equal(5, leida.Rows.Count);
            Assert.Equal("fila 5", leida.Rows[4]["Nombre"]);
        }

        [Fact]
        public void PorPestañaNoLeeDosVecesLasContinuaciones()
        {
            string libro = Path.Combine(dir, "libro.xlsx");
            Excel.maxFilas = 2;
            // Three rows split by 2 give libro.xlsx and libro.1.xlsx.
            Assert.True(Excel.DataTableToExcel(libro, Tabla(3)));
            Excel.maxFilas = 0;
            Excel.excelPorPestañaLimiteFilas = 1;
            // With a per-sheet limit set, reading all sheets yields one entry holding all 3 rows,
            // not the continuation again as a second table.
            Dictionary<string, DataTable> todas = Excel.ExcelToDataTable(libro, true);
            Assert.Equal(3, Assert.Single(todas).Value.Rows.Count);
        }

        [Fact]
        public void ReescribeNulosYFechasEnSuSitio()
        {
            // A DBNull clears the cell it stands for, and no other.
            string libro = Path.Combine(dir, "nulos.xlsx");
            Assert.True(Excel.DataTableToExcel(libro, Tabla(2)));
            DataTable nueva = Tabla(2);
            nueva.Rows[1]["Nombre"] = DBNull.Value;
            // Written over the existing file: the second row's name is cleared while the first
            // row's name stays.
            Assert.True(Excel.DataTableToExcel(libro, nueva));
            DataTable leida = Excel.ExcelToDataTable(libro, true, 1);
            Assert.Equal("fila 1", leida.Rows[0]["Nombre"]);
            Assert.Equal(DBNull.Value, leida.Rows[1]["Nombre"]);

            // With data from row 3, the date format still goes to the date column (the first one).
            string fechas = Path.Combine(dir, "fechas.xlsx");
            var tabla = new DataTable();
            tabla.Columns.Add("Fecha", typeof(DateTime));
            tabla.Columns.Add("Texto", typeof(string));
            tabla.Rows.Add(new DateTime(2024, 5, 6), "a");
            // The extra arguments place the data from row 3, as the comment above says, and the
            // date still reads back as a DateTime.
            Assert.True(Excel.DataTableToExcel(fechas, tabla, true, true, 2));
            Assert.Equal(new DateTime(2024, 5, 6), Excel.ExcelToDataTable(fechas, true, 1).Rows[0]["Fecha"]);
        }
    }
}
