/*
 * Static helpers over ADO.NET DataTable, DataView and DataRow. Lookups that would otherwise fail
 * on null tables, missing rows or unknown columns return null, -1 or a default value instead, and
 * log the error where they catch it. Row searches come in two families: filter-expression searches
 * through DataTable.Select and DataView.RowFilter, and value-array searches that all end in one
 * private scanning BuscaRow with case-insensitive and wildcard string rules.
 * GetDiferenciasEnTablas uses those scanners to sort the rows of two tables into new, deleted and
 * changed by key columns. The configuration accessors read and write key/value rows in the table
 * stored under Key.tablaConfig in the static dicTablas, which must be assigned before the
 * dictionary-less overloads run. The static logDetalle flag turns on per-row debug logging in most
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Utilidades
{
    /// <summary>
    /// Para manejar DataTable
    /// </summary>
    public class DTable
    {
        #region DataRows

        /// <summary>
        /// Opción <b>segura</b> para obtener un array con los DataRow que devuelve <b>tabla.Select(filtro, sort)</b>
        /// </summary>
        /// <param name="param">Opcional, si lo llenas luego se hace un <b>string.Format(filtro, param)</b></param>
        /// <remarks>NO envía error si la tabla es null</remarks>
        public static DataRow[] GetRowsSort(DataTable tabla, string filtro, string sort, params object[] param)
        {
            // Formats the filter before delegating. For example, "CODIGO='{0}'" with "A1" becomes
            // CODIGO='A1'. Braces meant literally in the filter must therefore be doubled.
            return GetRowsSort(tabla, string.Format(filtro, param), sort);
        }
        /// <summary>
        /// Opción <b>segura</b> para obtener un array con los DataRow que devuelve <b>tabla.Select(filtro, sort)</b>
        /// </summary>
        /// <remarks>NO envía error si la tabla es null</remarks>
        public static DataRow[] GetRowsSort(DataTable tabla, string filtro, string sort)
        {
            // The filter is logged first, so the expression is recorded even when the table turns
            // out to be null.
            if (logDetalle) { Log.Debug(Txt.logFiltro + filtro); }
            // A null table yields null rather than an empty array, so callers must check before
            // iterating. A table with no matching rows yields an empty array.
            if (tabla != null)
            {
                // Select is not wrapped in a try here, so an invalid filter or sort expression
                // reaches the caller as an exception, unlike in GetRow.
                DataRow[] arr = tabla.Select(filtro, sort);
                // Each matched row is written as one indented debug line, which costs one
                // row-to-text conversion per row while logDetalle is on.
                if (logDetalle) { foreach (DataRow row in arr) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(row)); } }
                return arr;
            }
            // Reached only when tabla is null.
            return null;
        }

        /// <inheritdoc cref="GetRowsSort(DataTable, string, string, object[])"/>
        public static DataRow[] GetRows(DataTable tabla, string filtro, params object[] param)
        {
            // Same rule as GetRowsSort: param fills the placeholders of filtro before Select runs.
            return GetRows(tabla, string.Format(filtro, param));
        }
        /// <inheritdoc cref="GetRowsSort(DataTable, string, string)"/>
        public static DataRow[] GetRows(DataTable tabla, string filtro)
        {
            if (logDetalle) { Log.Debug(Txt.logFiltro + filtro); }
            if (tabla != null)
            {
                // Without a sort argument Select returns matches in its default order; exceptions
                // from a bad filter are not caught.
                DataRow[] arr = tabla.Select(filtro);
                if (logDetalle) { foreach (DataRow row in arr) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(row)); } }
                return arr;
            }
            // Reached only when tabla is null.
            return null;
        }

        /// <summary>
        /// Modifica el primer DataRow del DataTable indicado
        /// </summary>
        public static bool SetRow(DataTable tabla, string columna, object valor)
        {
            // Only row 0 is changed. A null or empty table gives no row, and the method returns
            // false.
            DataRow row = GetRow(tabla);
            if(row != null)
            {
                // Assignment errors, such as an unknown column or a value the column type cannot
                // hold, are logged and become false instead of being thrown.
                try { row[columna] = valor; return true; }
                catch (Exception ex) { Log.Error(ex); }
            }
            return false;
        }
        /// <summary>
        /// Modifica el DataRow del DataTable indicado con la condición
        /// </summary>
        public static bool SetRow(DataTable tabla, string columna, object valor, string filtro, params object[] param)
        {
            // Only the first row matching the formatted filter is changed; any other matching rows
            // are left untouched.
            DataRow rowOrigen = GetRow(tabla, string.Format(filtro, param));
            if (rowOrigen != null)
            {
                // Same error handling as the first-row overload: a failed assignment is logged and
                // false is returned.
                try { rowOrigen[columna] = valor; return true; }
                catch (Exception ex) { Log.Error(ex); }
            }
            return false;
        }

        /// <summary>
        /// Opción <b>segura</b> para obtener el DataRow que devuelve <b>tabla.Select(filtro)[0]</b>
        /// </summary>
        /// <returns>null o el 1er DataRow de la tabla</returns>
        /// <returns>NO envía Error si no encuentra la fila</returns>
        public static DataRow GetRow(DataTable tabla)
        {
            // An empty table is treated like a null one, so callers need only one null check.
            if (tabla == null || tabla.Rows.Count == 0)
                return null;
            // Row 0 in the table's own order; the DefaultView filter and sort have no effect here.
            return tabla.Rows[0];
        }
        /// <summary>
        /// Opción <b>segura</b> para obtener el DataRow que devuelve <b>tabla.Select(filtro)[0]</b>
        /// </summary>
        /// <param name="param">Opcional, si lo llenas luego se hace un <b>string.Format(filtro, param)</b></param>
        /// <returns>null o el 1er DataRow de la coincidencia</returns>
        /// <remarks>NO envía Error si no encuentra la fila</remarks>
        public static DataRow GetRow(DataTable tabla, string filtro, params object[] param)
        {
            // param fills the placeholders of filtro, and the two-argument overload does the
            // lookup.
            return GetRow(tabla, string.Format(filtro, param));
        }
        /// <summary>
        /// Opción <b>segura</b> para obtener el DataRow que devuelve <b>tabla.Select(filtro)[0]</b>
        /// </summary>
        /// <returns>null o el 1er DataRow de la coincidencia</returns>
        /// <remarks>NO envía Error si no encuentra la fila</remarks>
        public static DataRow GetRow(DataTable tabla, string filtro)
        {
            // The filter is logged even when it is empty or the table is null.
            if (logDetalle) { Log.Debug(Txt.logFiltro + filtro); }
            DataRow row = null;
            if (tabla != null)
            {
                // Any exception from Select, such as a filter naming an unknown column, is logged
                // and ends in a null return.
                try
                {
                    DataRow[] arr = null;
                    // A filter that Test.IsEmpty considers empty means "first row of the table",
                    // and Select is not called.
                    if (Test.IsEmpty(filtro))
                    {
                        if (tabla.Rows.Count > 0)
                            arr = new DataRow[] { tabla.Rows[0] };
                        else
                            arr = null;
                    }
                    else
                        arr = tabla.Select(filtro);
                    // An empty table and a Select with no matches both leave arr without elements,
                    // so row stays null.
                    if (arr != null && arr.Length > 0)
                    {
                        row = arr[0];
                        if (logDetalle) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(row)); }
                    }
                }
                catch (Exception ex) { Log.Error(ex); }
            }
            // Null when the table is null, empty, unmatched or the filter failed.
            return row;
        }

        /// <summary>
        /// Comparar 2 DataRow. Si ambos son null retornará TRUE
        /// </summary>
        /// <param name="row1">Devuelve <b>false</b> si es <b>null</b></param>
        /// <param name="row2">Devuelve <b>false</b> si es <b>null</b></param>
        /// <param name="columnas">Devuelve <b>false</b> si está vacío</param>
        public static bool Comparar(DataRow row1, DataRow row2, params string[] columnas)
        {
            // Two null rows count as equal before the column list is checked, so Comparar(null,
            // null) is true even with no columns.
            if (row1 == null && row2 == null)
                return true;
            // An empty column list or exactly one null row gives false.
            if (!Test.ArrayExist(columnas, false) || row1 == null || row2 == null)
                return false;
            foreach (string columna in columnas)
            {
                // Values are compared in string form, with a null string replaced by the empty
                // string, so a null on one side matches an empty text on the other. The first
                // differing column ends the loop.
                if (!Test.Comparar(Conv.Null(GetCol<string>(row1, columna), string.Empty), Conv.Null(GetCol<string>(row2, columna), string.Empty)))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Comparar un DataRow con dicho array. Si ambos son null retornará TRUE
        /// </summary>
        /// <param name="row1">Devuelve <b>false</b> si es <b>null</b></param>
        /// <param name="valores2">Devuelve <b>false</b> si es <b>null</b></param>
        /// <param name="columnas">Devuelve <b>false</b> si está vacío</param>
        public static bool Comparar(DataRow row1, object[] valores2, params string[] columnas)
        {
            if (row1 == null && valores2 == null)
                return true;
            // valores2 must hold one value per column of row1's table, in column order. Each
            // requested name is turned into its index in that table and used to pick from
            // valores2. A length mismatch returns false.
            if (!Test.ArrayExist(columnas, false) || row1 == null || valores2 == null || (row1.Table.Columns.Count != valores2.Length))
                return false;
            foreach (string columna in columnas)
            {
                // For example, with columns ID and NOMBRE and valores2 {5, "Ana"}, checking NOMBRE
                // reads index 1 and compares row1's NOMBRE text with "Ana" through Conv.Str.
                int index = row1.Table.Columns.IndexOf(columna);
                if (!Test.Comparar(GetCol<string>(row1, columna), Conv.Str(valores2[index])))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// <b>SEGURO</b>. Opción <b>segura</b>. Usa Conv.Trim de la Conv.Str(row[columna])
        /// </summary>
        public static string GetColTrim(DataRow row, params string[] columns)
        {
            // Reads the value as a string, using GetCol's name resolution over the given
            // alternatives, then applies Conv.Trim.
            return Conv.Trim(GetCol<string>(row, columns));
        }

        /// <summary>
        /// <b>SEGURO</b>. Opción <b>segura</b> para obtener el campo de la columna de un DataTable
        /// </summary>
        public static T GetColFirstRow<T>(DataTable tabla, params string[] columns)
        {
            // A null or empty table returns T's default; otherwise only row 0 is read.
            if (tabla == null || tabla.Rows.Count == 0)
                return Conv.Default<T>();
            return GetCol<T>(tabla.Rows[0], columns);
        }
        /// <summary>
        /// <b>SEGURO</b>. Opción <b>segura</b> para obtener el campo de la columna de un DataRowView
        /// </summary>
        public static T GetCol<T>(DataRowView row, params string[] columns)
        {
            if (row == null)
                return Conv.Default<T>();
            // A DataRowView is resolved to its underlying DataRow, so the same two-pass column
            // resolution applies.
            return GetCol<T>(row.Row, columns);
        }
        /// <summary>
        /// <b>SEGURO</b>. Opción <b>segura</b> para obtener el campo de la columna de un DataRow.
        /// Primero busca el primer nombre exacto. Si no lo encontrase, busca la primera columna basandose en el orden del array "columns"
        /// </summary>
        public static T GetCol<T>(DataRow row, params string[] columns)
        {
            // Resolution runs in two passes: names the table reports as present, in array order,
            // and then a case-insensitive comparison against every column. Any exception during
            // lookup or conversion is logged and T's default is returned.
            if (row != null)
            {
                try
                {
                    foreach (string columna in columns)
                    {
                        // The first name in columns that the table contains wins, however many
                        // later names would also match.
                        if (row.Table.Columns.Contains(columna))
                        {
                            return Conv.Generic<T>(row[columna]);
                        }
                    }

                    // Keys are new arrays each time, so every pair of actual column name and
                    // requested name stays a separate entry.
                    Dictionary<string[], T> dic = new Dictionary<string[], T>();
                    foreach (string nombre in columns)
                    {
                        foreach (DataColumn dc in row.Table.Columns)
                        {
                            if (Test.Comparar(dc.ColumnName, nombre, Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase, null, null))
                            {
                                // The key holds the real column name first and the requested name
                                // second.
                                dic.SetValorDic(new string[] { dc.ColumnName, nombre }, Conv.Generic<T>(row[dc.ColumnName]));
                            }
                        }
                    }
                    // One case-insensitive match returns its converted value. Several matches
                    // resolve to the first entry that passes the same comparison. No match falls
                    // through to the default.
                    if (dic.Count == 1)
                        return dic.Values.First();
                    else if (dic.Count > 1)
                    {
                        foreach (string[] x in dic.Keys)
                        {
                            if (Test.Comparar(x[0], x[1], Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase, null, null))
                                return dic[x];
                        }
                        return dic.Values.First();
                    }

                }
                catch (Exception ex) { Log.Error(ex); }
            }
            // Reached for a null row, an unmatched name list, or a caught exception.
            return Conv.Default<T>();
        }
        /// <summary>
        /// <b>SEGURO</b>. Opción <b>segura</b> para obtener el campo del DataRow con la condición y convertirlo al tipo indicado
        /// </summary>
        /// <param name="filtro">Opcional, si lo llenas luego se hace un <b>string.Format(filtro, param)</b></param>
        public static T GetCol<T>(DataTable tabla, string column, string filtro, params object[] param)
        {
            object val = null;
            if (tabla != null)
            {
                // A null filtro is passed on unformatted; otherwise param fills its placeholders
                // before GetRow picks the first match.
                DataRow row = GetRow(tabla, filtro != null ? string.Format(filtro, param) : null);
                if (row != null)
                {
                    // row[column] is read directly outside any try, so the column must exist in
                    // the table.
                    val = row[column];
                }
            }
            // When no row matched, val stays null and Conv.Generic decides the result for T.
            return Conv.Generic<T>(val);
        }

        /// <summary>
        /// Busca en todas las columnas de un DataTable la primera celda que coincida en el array. Devuelve [COLUMNA, FILA]
        /// </summary>
        public static int[] FindTextInTable(DataTable tabla, bool primeraCoincidencia, params string[] arrText)
        {
            // Stays null when no cell in any row matches.
            int[] resultado = null;
            for (int i = 0; i < tabla.Rows.Count; i++)
            {
                // FindTextInRow returns the leftmost matching column of row i, or -1.
                int j = FindTextInRow(tabla.Rows[i], arrText);
                if (j >= 0)
                {
                    resultado = new int[] { j, i };
                    // With primeraCoincidencia false the loop continues and later matches
                    // overwrite earlier ones. For example, matches in rows 2 and 7 give {column,
                    // 7}.
                    if (primeraCoincidencia)
                        break;
                }
            }
            // Order is column index first, row index second.
            return resultado;
        }
        /// <summary>
        /// Busca en una fila y devuelve la columna que coincida con el 1er elemento del array buscado.
        /// </summary>
        public static int FindTextInRow(DataRow row, params string[] arrText)
        {
            // Columns form the outer loop, so the leftmost column matching any text wins, not the
            // first text in arrText. Cells are compared for equality, ignoring case, through
            // Test.Comparar.
            for (int j = 0; j < row.Table.Columns.Count; j++)
            {
                foreach (string x in arrText)
                {
                    if (Test.Comparar(row[j], x, Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase, null, null))
                    {
                        return j;
                    }
                }
            }
            // -1 means no cell of the row equals any of the texts.
            return -1;
        }
        /// <summary>
        /// Busca en las columnas de un DataTable y devuelve el índice que coincida con el 1er elemento del array buscado.
        /// </summary>
        public static int FindTextInCol(DataTable tabla, params string[] arrText)
        {
            // The default is the contains mode, where a column name only needs to contain the
            // text, ignoring case.
            return FindTextInCol(tabla, true, arrText);
        }
        /// <summary>
        /// Busca en las columnas de un DataTable y devuelve el índice que contenga el 1er texto del array indicado.
        /// </summary>
        /// <remarks>El Orden del arrText importa porque la función busca de principio a fin y no deja de buscar en las sgtes palabras si encontró una previamente</remarks>
        public static int FindTextInCol(DataTable tabla, bool buscarContiene, params string[] arrText)
        {
            // buscarContiene selects matching by "name contains text"; otherwise names must be
            // equal. Both modes ignore case.
            int resultado = -1;
            bool cache = false;
            // When the thread cache flag TxT.cacheActivo is on, the result is looked up under a
            // key built from TxT.key and the joined arrText. A cached value is returned at once;
            // otherwise the computed result is stored at the end.
            if (Cache.GetHilo<bool>(TxT.cacheActivo))
            {
                int valorCol = Cache.GetHilo<int>(TxT.cache + Conv.Join2(TxT.key, arrText));
                if (!Test.IsNull(valorCol))
                    return valorCol;
                else
                    cache = true;
            }
            // In contains mode, a second containing match after a first one restarts the whole
            // search in exact mode. With columns CODIGO and COD and text COD: i=0 matches, so
            // resultado=0; i=1 matches again, so the loop repeats with equality and returns 1.
            // With CODIGO and CODCENTRO the repeat finds no exact COD, and resultado stays 0.
            bool repetir = true;
            while (repetir)
            {
                repetir = false;
                bool salir = false;
                foreach (string x in arrText)
                {
                    for (int i = 0; i < tabla.Columns.Count; i++)
                    {
                        if (Test.Comparar(tabla.Columns[i].ColumnName, x, buscarContiene ? Test.TipoComparacion.Contiene : Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase, null, null))
                        {
                            if (!buscarContiene)
                            {
                                resultado = i;
                                salir = true;
                                break;
                            }
                            else
                            {
                                if (resultado != -1)
                                {
                                    // The mode switch persists in the local parameter, so the
                                    // repeated pass always uses equality.
                                    buscarContiene = false;
                                    repetir = true;
                                    salir = true;
                                    break;
                                }
                                resultado = i;
                            }
                        }
                    }
                    // salir stops the loop over texts once an exact match or a restart is decided,
                    // so in exact mode earlier texts in arrText take priority over later ones.
                    if (salir)
                        break;
                }
            }
            // The result is stored even when it is -1.
            if (cache)
                Cache.SetHilo(resultado, TxT.cache + Conv.Join2(TxT.key, arrText));
            return resultado;
        }

        #endregion


        #region Buscar en DataTable

        /// <summary>
        /// Filtra un DataTable con los valores de columnas de la cabecera
        /// </summary>
        /// <param name="dt">Tabla donde buscará la cabecera</param>
        /// <param name="rowCabecera">Ejemplo: el resultado de <b>BuscaCabecera</b>, donde le indicas en que columna está el valor de esta columna</param>
        /// <remarks>Le envía la condición a FiltraDT</remarks>
        /// <returns>Te devolverá la tabla que filtró. Si ya había filtrado antes, lo primero que hará será eliminar el filtro</returns>
        public static DataView FiltraDT(DataTable dt, DataRow rowCabecera, string orden = "", bool nuevo = false)
        {
            // Builds one condition per column of rowCabecera's own table, joined by AND. Each
            // condition is the column name wrapped in TxT.acorc and TxT.corc, followed by
            // TxT.operNull2 for a null cell or by TxT.igualComilla plus the Conv.SqlStr value
            // otherwise. Every column of the header row must therefore exist in dt.
            StringBuilder condicion = new StringBuilder();
            foreach (DataColumn columna in rowCabecera.Table.Columns)
            {
                if (condicion.Length > 0)
                    condicion.Append(" AND ");
                condicion.Append(TxT.acorc + columna.ColumnName + TxT.corc);
                if (Test.IsNull(rowCabecera[columna]))
                    condicion.Append(TxT.operNull2);
                else
                    condicion.Append(TxT.igualComilla + Conv.SqlStr(rowCabecera[columna]));
            }
            // The built expression goes through the same shared-or-new view logic as a
            // hand-written condition.
            return FiltraDT(dt, condicion.ToString(), orden, nuevo);
        }

        /// <summary>
        /// Filtra un DataTable con una condición ya hecha
        /// </summary>
        /// <param name="dt">Tabla para buscar</param>
        /// <param name="condicion">Ejemplo: [CODCENTRO]='1' AND [CODIGO]='TESTCAMPO00'</param>
        /// <param name="nuevo">DataView nuevo y NO filtrar la tabla, return con el filtro generado</param>
        /// <returns>Devuelve la vista del Datatable con el filtro</returns>
        public static DataView FiltraDT(DataTable dt, string condicion, string orden = "", bool nuevo = false)
        {
            if (logDetalle) { Log.Debug(Txt.logFiltro + condicion); }
            DataView dataView = null;
            // Without nuevo, the table's shared DefaultView is changed, so its filter and sort
            // stay in effect for every other user of dt.DefaultView until replaced. With nuevo, a
            // separate view is built and the default view is untouched.
            if (!nuevo)
            {
                dataView = dt.DefaultView;
            }
            else
            {
                dataView = new DataView() { Table = dt };
            }
            // Null becomes the empty string, which on a DataView means no filter, so passing null
            // clears an earlier filter.
            if (condicion == null)
                condicion = string.Empty;
            // Assigning RowFilter makes the view re-evaluate its rows, so it is set only when the
            // expression changes.
            if (dataView.RowFilter != condicion)
                dataView.RowFilter = condicion;
            // The sort is applied after the filter through AplicaOrden, with the same rule that empty
            // means no sort.
            AplicaOrden(dt, orden, dataView);
            if (logDetalle && condicion != string.Empty)
            {
                foreach (DataRowView row in dt.DefaultView) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(row)); }
            }
            // The returned view is live: later changes to dt's rows show through it under the same
            // filter.
            return dataView;
        }

        /// <summary>
        /// Para ordenar el DataView de un DataTable
        /// </summary>
        /// <returns>Te devolverá el DataView</returns>
        public static DataView OrdenarDT(DataTable dt, string orden, bool nuevo = false)
        {
            // Same shared-or-new view rule as FiltraDT; any filter already on the view is kept.
            DataView dataView = null;
            if (!nuevo)
            {
                dataView = dt.DefaultView;
            }
            else
            {
                dataView = new DataView() { Table = dt };
            }
            AplicaOrden(dt, orden, dataView);
            // Only Sort is touched here, so row visibility is unchanged.
            return dataView;
        }
        /// <summary>
        /// Sets the view's Sort to orden only when it differs, treating null as empty (no sort).
        /// The dt parameter is not read.
        /// </summary>
        private static void AplicaOrden(DataTable dt, string orden, DataView dataView)
        {
            if (orden == null)
                orden = string.Empty;
            if (dataView.Sort != orden)
                dataView.Sort = orden;
        }
        /// <summary>
        /// Búsqueda de fila(s) DataRowView en un DataView 
        /// </summary>
        /// <param name="dv">Donde se buscará la busqueda</param>
        /// <param name="nomColumnas">Columnas donde indicas el valor a buscar</param>
        /// <param name="valores">Valor que buscas en la columna</param>
        /// <returns>Lista de fila(s) DataRowView que cumplan la condición</returns>
        public static List<DataRowView> BuscaRows(DataView dv, string nomColumna, object valor)
        {
            // Wraps the single column and value into one-element arrays.
            return BuscaRows(dv, new string[] { nomColumna }, new object[] { valor });
        }
        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static List<DataRowView> BuscaRows(DataView dv, string[] nomColumnas, object[] valores)
        {
            if (logDetalle) { Log.Debug(Txt.logFiltro + string.Join(Txt.puntoCo, nomColumnas) + Txt.igualC + string.Join(Txt.puntoCo, valores)); }
            List<DataRowView> lista = new List<DataRowView>();
            // When the requested names are the view's sort columns, in their Sort order,
            // DataView.FindRows uses the view's sort index instead of a scan. FindRows matches
            // valores against the sort columns in that order, so any other set of names scans.
            if (dv.Sort != string.Empty)
            {
                string[] columnasOrden = dv.Sort.Split(',').Select(c => Regex.Replace(c, @"\s+(ASC|DESC)\s*$", string.Empty, RegexOptions.IgnoreCase).Trim().Trim('[', ']')).ToArray();
                bool coincideOrden = columnasOrden.SequenceEqual(nomColumnas, StringComparer.OrdinalIgnoreCase);
                if (coincideOrden)
                {
                    lista.AddRange(dv.FindRows(valores));
                    if (logDetalle) { foreach (DataRowView row in lista) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(row)); } }
                    return lista;
                }
            }
            // Fallback scan in view order using object.Equals on each requested value. Types must
            // match exactly (an int 5 does not equal the string "5"), and no wildcard or
            // case-insensitive rules apply.
            foreach (DataRowView rw in dv)
            {
                bool encontrado = true;
                for (int i = 0; i < nomColumnas.Length; i++)
                {
                    if (!object.Equals(valores[i], rw[nomColumnas[i]]))
                    {
                        encontrado = false;
                        break;
                    }
                }
                if (encontrado)
                {
                    lista.Add(rw);
                }
            }
            // An empty list means no view row matched; the order is the view's order.
            return lista;
        }
        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static DataRow BuscaRow(DataView dv, string nomColumna, object valor)
        {
            return BuscaRow(dv, new string[] { nomColumna }, new object[] { valor });
        }
        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static DataRow BuscaRow(DataView dv, string[] nomColumnas, object[] valores)
        {
            if (logDetalle) { Log.Debug(Txt.logFiltro + string.Join(Txt.puntoCo, nomColumnas) + Txt.igualC + string.Join(Txt.puntoCo, valores)); }
            // Returns the underlying DataRow of the first view row, in view order, whose columns
            // all equal valores under object.Equals; null when none matches.
            foreach (DataRowView rw in dv)
            {
                bool encontrado = true;
                for (int i = 0; i < nomColumnas.Length; i++)
                {
                    if (!object.Equals(valores[i], rw[nomColumnas[i]]))
                    {
                        encontrado = false;
                        break;
                    }
                }
                if (encontrado)
                {
                    if (logDetalle) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(rw)); }
                    return rw.Row;
                }
            }
            return null;
        }
        /// <summary>
        /// Te da la posición de la primera fila que cumpla con la condición
        /// </summary>
        public static int IndexRow(DataView dv, string nomColumna, object valor)
        {
            return IndexRow(dv, new string[] { nomColumna }, new object[] { valor });
        }
        public static int IndexRow(DataView dv, string[] nomColumnas, object[] valores)
        {
            // The position counts rows as the view enumerates them, so it depends on the current
            // filter and sort and is not an index into the DataTable's Rows.
            int fila = 0;
            foreach (DataRowView rw in dv)
            {
                bool encontrado = true;
                for (int i = 0; i < nomColumnas.Length; i++)
                {
                    if (!object.Equals(valores[i], rw[nomColumnas[i]]))
                    {
                        encontrado = false;
                        break;
                    }
                }
                if (encontrado)
                {
                    return fila;
                }
                fila++;
            }
            // -1 when no visible row matches.
            return -1;
        }
        public static int IndexRow(DataTable dt, string nomColumna, object valor)
        {
            return IndexRow(dt, new string[] { nomColumna }, new object[] { valor });
        }
        /// <summary>
        /// Te da la posición de la primera fila del DataTable que cumpla con la condición
        /// </summary>
        public static int IndexRow(DataTable dt, string[] nomColumnas, object[] valores)
        {
            // Uses the DataTable BuscaRow rules (case-insensitive strings and wildcards), then
            // converts the found row into its index in Rows.
            DataRow fila = BuscaRow(dt, nomColumnas, valores);
            if (fila != null)
            {
                return fila.Table.Rows.IndexOf(fila);
            }

            return -1;
        }

        public static int IndexColumn(DataRow row, params string[] valores)
        {
            // Looks at cell values, not column names. Returns the leftmost cell whose string form
            // equals one of the texts exactly, with case, or -1.
            for (int i = 0; i < row.ItemArray.Length; i++)
            {
                foreach (string coincidencia in valores)
                {
                    if (Conv.Str(row.ItemArray[i]) == coincidencia)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
        public static int IndexColumn(DataTable tabla, params string[] valores)
        {
            // Exact, case-sensitive name match. The lowest column index wins, whatever the order
            // of valores.
            for (int i = 0; i < tabla.Columns.Count; i++)
            {
                foreach (string coincidencia in valores)
                {
                    if (tabla.Columns[i].ColumnName == coincidencia)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }
        public static DataColumn Column(DataTable tabla, params string[] valores)
        {
            // Same search as IndexColumn over a table, but returns the DataColumn itself, or null.
            for (int i = 0; i < tabla.Columns.Count; i++)
            {
                foreach (string coincidencia in valores)
                {
                    if (tabla.Columns[i].ColumnName == coincidencia)
                    {
                        return tabla.Columns[i];
                    }
                }
            }

            return null;
        }

        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static DataRow BuscaRow(DataTable dt, string nomColumna, object valor)
        {
            // The position filled in by the scanner is discarded; only the row is returned.
            int index = 0;
            return BuscaRow(dt, new string[] { nomColumna }, new object[] { valor }, ref index);
        }
        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static DataRow BuscaRow(DataTable dt, string[] nomColumnas, object[] valores)
        {
            int index = 0;
            return BuscaRow(dt, nomColumnas, valores, ref index);
        }
        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static DataRow BuscaRow(DataTable dt, int ini, int fin, string nomColumna, object valor)
        {
            // ini and fin are 1-based inclusive row bounds. For example, ini=2 and fin=4 scan
            // Rows[1] through Rows[3].
            int index = 0;
            return BuscaRow(dt, ini, fin, new string[] { nomColumna }, new object[] { valor }, ref index);
        }
        /// <inheritdoc cref="BuscaRows(DataView, string[], object[])"/>
        public static DataRow BuscaRow(DataTable dt, int ini, int fin, string[] nomColumnas, object[] valores)
        {
            int index = 0;
            return BuscaRow(dt, ini, fin, nomColumnas, valores, ref index);
        }

        /// <inheritdoc cref="BuscaRows(DataView, string, object)"/>
        public static List<DataRow> BuscaRows(DataTable dt, string nomColumna, object valor)
        {
            return BuscaRows(dt, new string[] { nomColumna }, new object[] { valor });
        }
        /// <inheritdoc cref="BuscaRows(DataView, string[], object[])"/>
        public static List<DataRow> BuscaRows(DataTable dt, string[] nomColumnas, object[] valores)
        {
            if (logDetalle) { Log.Debug(Txt.logFiltro + string.Join(Txt.puntoCo, nomColumnas) + Txt.igualC + string.Join(Txt.puntoCo, valores)); }
            List<DataRow> lista = new List<DataRow>();
            int index = 0;
            do
            {
                DataRow encontrado = BuscaRow(dt, nomColumnas, valores, ref index);
                if (encontrado == null)
                    break;
                if (logDetalle) { Log.Debug(Txt.tab + Conv.DataRowToStringDesc(encontrado)); }
                lista.Add(encontrado);
                index++;
            } while (index < dt.Rows.Count);

            return lista;
        }

        /// <summary>
        /// Obtiene un DataRow solo con los datos indicados en el array.
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="nomColumnas"></param>
        /// <param name="valores"></param>
        /// <param name="index">AUTO</param>
        private static DataRow BuscaRow(DataTable dt, string[] nomColumnas, object[] valores, ref int index)
        {
            // Scans from Rows[index] to the last row: with index 0, ini=1 starts at Rows[0], and
            // BuscaRows moves index past each match to find the next one.
            return BuscaRow(dt, index + 1, dt.Rows.Count, nomColumnas, valores, ref index);
        }
        private static DataRow BuscaRow(DataTable dt, int ini, int fin, string[] nomColumnas, object[] valores, ref int index)
        {
            // A null or empty table returns null without changing index.
            if (dt != null && dt.Rows.Count > 0)
            {
                // Values that Test.IsNull reports are replaced by null in the caller's own array.
                // Each position is classified once as string or not before the scan begins.
                bool[] esString = new bool[valores.Length];
                for (int k = 0; k < valores.Length; k++)
                {
                    if (Test.IsNull(valores[k]))
                        valores[k] = null;
                    esString[k] = (valores[k] is string);
                }
                // Converts the 1-based ini into a zero-based row. On return, index points at the
                // matched row, or past the range when nothing matched.
                index = ini - 1;
                // Both bounds apply, so a fin larger than Rows.Count is limited by the row count.
                while (index < dt.Rows.Count && index < fin)
                {
                    bool encontrado = true;
                    for (int i = 0; i < nomColumnas.Length; i++)
                    {
                        // A requested column missing from the table throws from the indexer, and
                        // nothing here catches it.
                        object valCol = dt.Rows[index][nomColumnas[i]];
                        if (Test.IsNull(valCol))
                            valCol = null;
                        if (esString[i])
                        {
                            // For a string criterion, a DBNull cell never matches.
                            if (valCol is System.DBNull)
                            {
                                encontrado = false;
                                break;
                            }
                            else if (!((string)valores[i]).Contains(TxT.comodin))
                            {
                                // Without the TxT.comodin marker, the cell text must equal the
                                // criterion ignoring case, so "abc" matches "ABC".
                                if (string.Equals(Conv.Str(valCol), (string)valores[i], StringComparison.OrdinalIgnoreCase))
                                    continue;
                                else
                                {
                                    encontrado = false;
                                    break;
                                }
                            }
                            else if (((string)valores[i]).StartsWith(TxT.comodin) && !((string)valores[i]).EndsWith(TxT.comodin))
                            {
                                // A criterion that starts, and does not end, with the marker
                                // matches cells that end with the remaining text, after every
                                // marker has been removed.
                                if (Test.Comparar(valCol, ((string)valores[i]).Replace(TxT.comodin, string.Empty), Test.TipoComparacion.TerminaPor))
                                    continue;
                                else
                                {
                                    encontrado = false;
                                    break;
                                }
                            }
                            else if (((string)valores[i]).EndsWith(TxT.comodin) && !((string)valores[i]).StartsWith(TxT.comodin))
                            {
                                // A criterion that ends, and does not start, with the marker
                                // matches cells that start with the remaining text.
                                if (Test.Comparar(valCol, ((string)valores[i]).Replace(TxT.comodin, string.Empty), Test.TipoComparacion.EmpiezaPor))
                                    continue;
                                else
                                {
                                    encontrado = false;
                                    break;
                                }
                            }
                            else if (!Test.Comparar(valCol, ((string)valores[i]).Replace(TxT.comodin, string.Empty), Test.TipoComparacion.Contiene))
                            {
                                // Otherwise the marker sits at both ends or inside the criterion;
                                // with all markers removed, the cell must contain the remaining text.
                                encontrado = false;
                                break;
                            }
                        }
                        else if (!object.Equals(valCol, valores[i]))
                        {
                            // Non-string criteria use object.Equals, so boxed types must match
                            // exactly. A null criterion matches only cells that Test.IsNull
                            // normalized to null.
                            encontrado = false;
                            break;
                        }
                    }
                    if (encontrado)
                    {
                        return dt.Rows[index];
                    }
                    index++;
                }
            }
            return null;
        }

        /// <summary>
        /// Obtener diferencias entre 2 tablas resultado.
        /// {0, filatabla1, filatabla2} => fila con el mismo PK y distintos valores
        /// {1, filatabla1} => fila de tabla1 que no está en tabla2
        /// {2, filatabla2} => fila de tabla2 que no está en tabla1
        /// </summary>
        /// <param name="tabla1">Tabla que comparar A1</param>
        /// <param name="tabla2">Tabla que comparar A2</param>
        /// <param name="columnasPK">PK de ambas tablas por si están desordenadas las tablas</param>
        /// <param name="columnasValores">Si A1 tiene una fila con el mismo PK con distinto columnasValores se devolverá la fila de A1</param>
        /// <param name="filtro">Se usará para filtrar tabla1.DefaultView</param>
        public static List<int[]> GetDiferenciasEnTablas(DataTable tabla1, DataTable tabla2, string[] columnasPK, string[] columnasValores, string filtro = null)
        {
            // Null when tabla2 has no rows; otherwise a list, possibly empty.
            List<int[]> resultado = null;
            if (tabla2.Rows.Count > 0)
            {
                // A non-empty filter is applied to tabla1's shared DefaultView, sorted by
                // Txt.ordenDiferencias, and stays in place after return. If tabla1 is null or
                // empty, the filter is dropped and the whole-table logic is used.
                if (!string.IsNullOrEmpty(filtro))
                {
                    if (tabla1 != null && tabla1.Rows.Count > 0)
                        DTable.FiltraDT(tabla1, filtro, Txt.ordenDiferencias, false);
                    else
                        filtro = null;
                }
                // Example: key ID, value PRECIO. tabla1 has ID 1 with PRECIO 10 and ID 2; tabla2
                // has ID 1 with PRECIO 12 and ID 3. The deleted pass gives {1,1}. The tabla2 pass
                // from last to first gives {2,1} for ID 3 and {0,0,0} for ID 1.
                resultado = new List<int[]>();
                if (tabla1 != null)
                {
                    // Without both key and value column lists, every tabla2 row is reported as new
                    // (code 2).
                    if (columnasPK != null && columnasValores != null)
                    {
                        if (!string.IsNullOrEmpty(filtro))
                        {
                            // Deleted rows (code 1) are found first by looking up each tabla1 key
                            // in tabla2. With a filter, the stored index is the row's position
                            // within tabla1.DefaultView, not within tabla1.Rows.
                            for (int i1 = tabla1.DefaultView.Count - 1; i1 >= 0; i1--)//Lo primero que busca es las que se borraron y ignoraría si en el filtro le pusieron que ignore filas borradas
                            {
                                DataRowView row1 = tabla1.DefaultView[i1];
                                object[] valoresPK1 = new object[columnasPK.Length];
                                for (int i = 0; i < valoresPK1.Length; i++)
                                {
                                    valoresPK1[i] = row1[columnasPK[i]];
                                }
                                if (DTable.BuscaRow(tabla2, columnasPK, valoresPK1) == null)//Fila borrada: no está la fila de tabla1 en la tabla2
                                {
                                    resultado.Add(new int[] { 1, i1 });
                                }
                            }
                        }
                        else
                        {
                            // Without a filter, the stored index is the row's index in
                            // tabla1.Rows.
                            for (int i1 = tabla1.Rows.Count - 1; i1 >= 0; i1--)//Lo primero que busca es las que se borraron y ignoraría si en el filtro le pusieron que ignore filas borradas
                            {
                                DataRow row1 = tabla1.Rows[i1];
                                object[] valoresPK1 = new object[columnasPK.Length];
                                for (int i = 0; i < valoresPK1.Length; i++)
                                {
                                    valoresPK1[i] = row1[columnasPK[i]];
                                }
                                if (DTable.BuscaRow(tabla2, columnasPK, valoresPK1) == null)//Fila borrada: no está la fila de tabla1 en la tabla2
                                {
                                    resultado.Add(new int[] { 1, i1 });
                                }
                            }
                        }
                        // Then each tabla2 row, from last to first, is looked up in tabla1 by its
                        // key values. A hit leads to the value comparison; a miss records code 2.
                        for (int i2 = tabla2.Rows.Count - 1; i2 >= 0; i2--)
                        {
                            DataRow row2 = tabla2.Rows[i2];
                            object[] valoresPK2 = new object[columnasPK.Length];
                            for (int i = 0; i < valoresPK2.Length; i++)
                            {
                                valoresPK2[i] = row2[columnasPK[i]];
                            }
                            DataRow row1 = null;
                            if (!string.IsNullOrEmpty(filtro))
                            {
                                // With a filter, only rows visible in the view can match, compared
                                // with object.Equals. Without one, BuscaRow applies
                                // case-insensitive and wildcard rules to string key values.
                                row1 = DTable.BuscaRow(tabla1.DefaultView, columnasPK, valoresPK2);//Ves el defaultview si ya le hiciste un filtro anterior
                            }
                            else
                            {
                                row1 = DTable.BuscaRow(tabla1, columnasPK, valoresPK2);//Te devuelve la 1ra fila que se comparó con PK
                            }
                            if (row1 != null)//Si solo coinciden los PRIMARY KEY (clave) completo (es PK compuesta) es porque puede cambiar algo así que hay que comparar columnas valores
                            {
                                // The flag becomes true as soon as any value column differs under
                                // object.Equals. It then records {0, index of row1 in tabla1.Rows,
                                // i2}.
                                bool valoresDistintos = false;
                                for (int i = 0; i < columnasValores.Length; i++)
                                {
                                    if (!object.Equals(row2[columnasValores[i]], row1[columnasValores[i]]))
                                    {
                                        valoresDistintos = true;
                                        break;
                                    }
                                }
                                if (valoresDistintos)
                                {
                                    resultado.Add(new int[] { 0, tabla1.Rows.IndexOf(row1), i2 });
                                }
                            }
                            else
                            {
                                resultado.Add(new int[] { 2, i2 });
                            }
                        }
                    }
                    else
                    {
                        // tabla1 exists but the key or value lists are missing, so all tabla2 rows
                        // count as new, last row first.
                        for (int i2 = tabla2.Rows.Count - 1; i2 >= 0; i2--)
                        {
                            resultado.Add(new int[] { 2, i2 });
                        }
                    }
                }
                else
                {
                    // A null tabla1 makes every tabla2 row new, last row first.
                    for (int i2 = tabla2.Rows.Count - 1; i2 >= 0; i2--)
                    {
                        resultado.Add(new int[] { 2, i2 });
                    }
                }
            }
            
            return resultado;
        }
        /// <summary>
        /// Agrupa por columnsKey y suma columnsSuma, el resto elimina.
        /// </summary>
        public static DataTable AgrupaFilas(DataTable tabla, string[] colsSuma, params string[] colsKey)
        {
            // Distinct key combinations come from tabla.DefaultView, so any filter or sort active
            // on the default view decides which groups exist and their order.
            DataTable result = tabla.DefaultView.ToTable(true, colsKey);
            foreach (string columnaSuma in colsSuma)
            {
                // Sum columns keep the source column's data type and start empty. Conv.Num with
                // default 0 supplies the starting value on the first addition.
                result.Columns.Add(columnaSuma, tabla.Columns[columnaSuma].DataType);
            }
            // Each group scans every row of tabla.Rows, so the cost is groups × rows. Keys are
            // compared by their string forms, with null read as empty.
            for (int i = 0; i < result.Rows.Count; i++)
            {
                foreach (DataRow row in tabla.Rows)
                {
                    bool keyIgual = true;
                    foreach (string key in colsKey)
                    {
                        if (!Conv.Str(row[key], string.Empty).Equals(Conv.Str(result.Rows[i][key], string.Empty)))
                        {
                            keyIgual = false;
                            break;
                        }
                    }
                    if (keyIgual)
                    {
                        foreach (string columnaSuma in colsSuma)
                        {
                            // Example: rows (A,5), (A,3) and (B,2), keyed on the first column,
                            // give group A=8 and group B=2. Any column not listed in colsKey or
                            // colsSuma is absent from the result.
                            result.Rows[i][columnaSuma] = Conv.Num(result.Rows[i][columnaSuma], 0) + Conv.Num(row[columnaSuma], 0);
                        }
                    }
                }
            }
            return result;
        }

        #endregion


        /// <summary>
        /// <b>SEGURO</b> Opción segura para obtener el NOMBRE de la columna repetida<br/>
        /// <b>pos=1 (devuelve primera columna repetida)</b>
        /// </summary>
        /// <remarks>no diferencía mayusculas ni minúsculas ni al inicio o espacios</remarks>
        public static string GetNomColumnaRepetida(string nombre, int pos)
        {
            // Example: pos=1 returns nombre unchanged, pos=3 returns nombre followed by 3.
            return nombre + (pos == 1 ? string.Empty : pos.ToString());
        }
        /// <summary>
        /// Evalúa si las tablas no son nulas
        /// </summary>
        public static bool Existe(params DataTable[] tablas)
        {
            // A null or empty list of tables counts as existing, so the method returns true.
            bool exist = true;
            if (Test.ArrayExist(tablas, false))
            {
                int count = 0;
                foreach (DataTable tabla in tablas)
                {
                    // count is the 1-based position of the table in the argument list and is used
                    // in the error message. All tables are checked and each failure is logged, not
                    // just the first.
                    count++;
                    if (tabla == null || tabla.Rows.Count == 0)
                    {
                        Log.Error(string.Format(TxT.errorTablaVacia, count, tabla != null ? tabla.TableName : null), false);
                        exist = false;
                    }
                }
            }

            return exist;
        }
        /// <param name="columnas">nombre columna, es opcional ingresar el tipo con .GetType. <b>Por defecto es string</b></param>
        public static DataTable CreaTabla(params object[] columnas)
        {
            // The same array serves as names and captions.
            return CreaTablaCaption(columnas, columnas);
        }
        /// <param name="columnas">nombre columna, es opcional ingresar el tipo con .GetType. <b>Por defecto es string</b></param>
        public static DataTable CreaTablaCaption(object[] columnas, object[] captions)
        {
            DataTable tabla = new DataTable();
            // With no captions given, the column names are reused as captions.
            if(!Test.ArrayExist(captions, false))
                captions = columnas;
            for (int i = 0; i < columnas.Length; i++)
            {
                string columnName = Conv.Str(columnas[i]);
                string caption = Conv.Str(captions.Length > i ? captions[i] : columnas[i]);
                Type type = typeof(string);
                // A Type right after a name sets that column's type and is consumed. For example,
                // ("ID", typeof(int), "NOMBRE") gives ID as int and NOMBRE as string. A name not
                // followed by a Type becomes a string column.
                if (i + 1 < columnas.Length && columnas[i + 1] is Type)
                {
                    type = (Type)columnas[i + 1];
                    i++;
                }
                tabla.Columns.Add(columnName, type).Caption = caption;
            }

            return tabla;
        }
        /// <summary>
        /// Busca las columnas indicadas en la tabla y configura una tabla simple<br/>
        /// Ejemplo: [*HOLA*],[*COMO ES*] Pepe
        /// </summary>
        /// <param name="tabla">Tabla a convertir</param>
        /// <param name="columnas">Para búsqueda de filas que contengan estos valores</param>
        public static DataTable ConvertirTablaSimple(DataTable tabla, params string[] columnas)
        {
            // Result columns are the requested names as string columns, in the order given.
            DataTable result = CreaTabla(columnas);
            List<int> l_columnIndex = new List<int>();
            for(int i = 0; i < tabla.Rows.Count; i++)
            {
                // Rows whose first cell is empty are skipped entirely.
                if (!Test.IsEmpty(tabla.Rows[i][0]))
                {
                    // A first cell starting with TxT.acorc marks a header row. Positions are
                    // collected anew for every cell equal to a requested name wrapped in TxT.acorc
                    // and TxT.corc, in the order of columnas.
                    if (Conv.Str(tabla.Rows[i][0]).StartsWith(TxT.acorc))
                    {
                        l_columnIndex.Clear();
                        foreach (string columna in columnas)
                        {
                            for (int j = 0; j < tabla.Rows[i].ItemArray.Length; j++)
                            {
                                if (Conv.Str(tabla.Rows[i].ItemArray[j]) == (TxT.acorc + columna + TxT.corc))
                                {
                                    l_columnIndex.Add(j);
                                }
                            }
                        }
                    }
                    else if (l_columnIndex.Count == columnas.Length)
                    {
                        // Data rows are copied only while the number of positions recorded by the
                        // last header equals the number of requested columns. Rows before any
                        // header, or after a header missing a name, are skipped.
                        DataRow newRow = result.NewRow();
                        for (int j = 0; j < l_columnIndex.Count; j++)
                        {
                            // Cell j of the new row takes the source cell at the j-th recorded
                            // position, so result columns follow the order of columnas.
                            newRow[j] = tabla.Rows[i][l_columnIndex[j]];
                        }
                        result.Rows.Add(newRow);
                    }
                }
            }
            return result;
        }

        #region Tabla Configuracion que existe por defecto al configurar Log. Acceso directo a DATATABLES

        /// <summary>
        /// Va a buscar en la tabla CONFIG del DIC
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        public static T GetValorConf<T>(string key)
        {
            // T's default is the fallback when the key is absent.
            return GetValorConf(key, Conv.Default<T>());
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        /// <param name="def">Valor por defecto si no lo encontrase</param>
        public static T GetValorConf<T>(string key, T def)
        {
            // The static dicTablas must be set first. Its indexer throws KeyNotFoundException when
            // no table is registered under Key.tablaConfig.
            if (dicTablas == null) throw new Exception(SLang.DIC_Indicar1);
            return GetValorConf(dicTablas[Key.tablaConfig], key, def);
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="dicTablas">diccionario opcional</param>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        public static T GetValorConf<T>(Dictionary<string, DataTable> dicTablas, string key)
        {
            // Reads from the configuration table of the given dictionary, with T's default as the
            // fallback.
            return GetValorConf(dicTablas[Key.tablaConfig], key, Conv.Default<T>());
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="dicTablas">diccionario opcional</param>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        /// <param name="def">Valor por defecto si no lo encontrase</param>
        public static T GetValorConf<T>(Dictionary<string, DataTable> dicTablas, string key, T def)
        {
            // Same checks as the static-dictionary overload, but on the dictionary passed in.
            if (dicTablas == null) throw new Exception(SLang.DIC_Indicar1);
            return GetValorConf(dicTablas[Key.tablaConfig], key, def);
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="tabla">Tabla donde buscará la key</param>
        /// <param name="key">Clave con la que lo buscará en la tabla indicada (generalmente donde buscará es "CONFIG")</param>
        public static T GetValorConf<T>(DataTable tabla, string key)
        {
            // Default of T as the fallback when the key is not found.
            return GetValorConf(tabla, key, Conv.Default<T>());
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <typeparam name="T">Tipo Generico</typeparam>
        /// <param name="tabla">Tabla donde buscará la key</param>
        /// <param name="key">Clave con la que lo buscará en la tabla indicada (generalmente donde buscará es "CONFIG")</param>
        /// <param name="def">Valor por defecto si no lo encontrase</param>
        public static T GetValorConf<T>(DataTable tabla, string key, T def)
        {
            if (tabla == null)
                return def;
            // Finds the first row matching the Key.key filter template formatted with
            // Conv.SqlStr(key), reads its Key.valorCol cell, and converts it to T, falling back to
            // def. A null table also yields def.
            return Conv.Generic<T>(GetCol<object>(tabla, Key.valorCol, Key.key, Conv.SqlStr(key)), def);
        }

        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        public static void SetValorConf(string key, object valor)
        {
            // Throws when the static dicTablas is unassigned, then writes into its configuration
            // table.
            if (dicTablas == null) throw new Exception(SLang.DIC_Indicar1);
            SetValorConf(dicTablas[Key.tablaConfig], key, valor);
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <param name="key">Clave con la que lo buscará en la tabla CONFIG</param>
        public static void SetValorConf(Dictionary<string, DataTable> dicTablas, string key, object valor)
        {
            if (dicTablas == null) throw new Exception(SLang.DIC_Indicar1);
            // Same write path as the static overload, on the dictionary passed in.
            SetValorConf(dicTablas[Key.tablaConfig], key, valor);
        }
        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <param name="key">Clave con la que lo buscará en la tabla indicada (generalmente donde buscará es "CONFIG")</param>
        public static void SetValorConf(DataTable tabla, string key, object valor)
        {
            if (tabla == null)
                return;
            // Uses the same key filter as GetValorConf, so reads and writes address the same row.
            DataRow row = GetRow(tabla, Key.key, Conv.SqlStr(key));
            if (row == null)
            {
                // The new row is added by position, so the table's first column must be the key
                // and the second the value, as GetDatatableConf builds it.
                tabla.Rows.Add(key, valor);
            }
            else
            {
                // An existing key only has its value cell replaced; no duplicate row is added.
                row[Key.valorCol] = valor;
            }
        }

        /// <summary>
        /// <inheritdoc cref="GetValorConf{T}(string)"/>
        /// </summary>
        /// <remarks>Utilizar este método cuando vayas a realizar los cambios en la misma tabla de CONFIG </remarks>
        /// <param name="key">Key con la que buscará la tabla en el Dictionary.<br/>
        /// Si no lo encuentra lo creará con la cabecera indicada en valores de forma predeterminada</param>
        public static DataTable GetDatatableConf(string key, params string[] valores)
        {
            // The template has one row per listed key with a null value. It is stored only when no
            // table is registered under key yet; otherwise it is discarded and the existing table
            // returned.
            DataTable tablaNueva = CreaTabla(Key.keyCol, Key.valorCol);
            foreach (string val in valores)
            {
                tablaNueva.Rows.Add(val, null);
            }
            return GetDatatable(key, tablaNueva);
        }
        /// <inheritdoc cref="GetDatatable(string,System.Data.DataTable)"/> 
        public static DataTable GetDatatable(string key, params string[] colums)
        {
            // Builds a template table of string columns (or typed ones, following CreaTabla's
            // name/Type pairs) in case none is registered.
            return GetDatatable(key, CreaTabla(colums));
        }
        /// <summary>
        /// Busca la tabla en dicTablas y, si no existe, la añade
        /// </summary>
        /// <param name="key">Key con la que buscará la tabla en el Dictionary. 
        /// Si no lo encuentra lo creará con la cabecera indicada en "tablaNueva"</param>
        /// <returns>Te devuelve la tabla con la cabecera indicada si no existiera</returns>
        public static DataTable GetDatatable(string key, DataTable tablaNueva)
        {
            // The key is normalized with Conv.Remove(key, 31) before both lookup and insertion, so
            // raw keys that normalize to the same text share one table.
            key = Conv.Remove(key, 31);
            DataTable tabla = null;
            // Requires dicTablas to have been assigned. tablaNueva itself becomes the stored
            // table, so later changes through either reference are the same table.
            if (!dicTablas.TryGetValue(key, out tabla))
            {
                dicTablas.Add(key, tablaNueva);
                tabla = tablaNueva;
            }

            // Either the table already registered or the one just added.
            return tabla;
        }

        #endregion

        public static void PrimaryKey(DataTable tabla, params string[] nombresColumnas)
        {
            // A null table or an empty name list leaves the existing primary key unchanged.
            if (tabla == null || !nombresColumnas.Has())
                return;

            DataColumn[] columns = new DataColumn[nombresColumnas.Length];
            for (int i = 0; i < nombresColumnas.Length; i++)
            {
                // DataColumnCollection's string indexer returns null for an unknown name, which is
                // turned here into an ArgumentException naming that column.
                columns[i] = tabla.Columns[nombresColumnas[i]];
                if (columns[i] == null)
                    throw new ArgumentException(TSql.Pk2 + nombresColumnas[i] + TSql.Pk3, "DTable.PrimaryKey");
            }
            // Setting PrimaryKey also adds a uniqueness constraint, so it throws if current rows
            // repeat the key values.
            tabla.PrimaryKey = columns;
        }
        /// <summary>
        /// Global switch for per-row debug logging in the lookups; it starts as true and is shared
        /// by all callers.
        /// </summary>
        public static bool logDetalle = true;
        /// <summary>
        /// Shared registry of named tables used by the configuration accessors and GetDatatable; it
        /// stays null until a caller assigns it.
        /// </summary>
        public static Dictionary<string, DataTable> dicTablas = null;
    }
}
