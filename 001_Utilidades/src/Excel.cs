/*
 * Loads spreadsheet workbooks into DataTables and writes DataTables back to workbooks, using OLE
 * DB for lowercase .xls paths and EPPlus for everything else. The public readers follow a chain of
 * continuation files (name.ext, then name.1.ext up to name.4.ext) and append their rows. When the
 * per-sheet setting is on, they also pick up name.<sheet>.ext files. Every read goes through the
 * private dictionary-returning reader. The writers split over-long tables into numbered files, or
 * write one file per table, and keep existing formulas and date formats. The public static fields
 * are shared settings that every call reads, so they must be set before calling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace Utilidades {
  public class Excel {
    /// <summary>
    /// When true, header names read through EPPlus are trimmed with Conv.Trim before the empty-name
    /// fallback and bracket removal are applied; the OLE DB path ignores it.
    /// </summary>
    public static bool trimNombresColumnas;
    /// <summary>
    /// Null turns column auto-fit off. An empty array fits every column, one value is passed to
    /// AutoFitColumns as the minimum width, and two values are passed as the minimum and maximum
    /// widths.
    /// </summary>
    public static int[] autoFit;
    /// <summary>
    /// When true, each EPPlus workbook is saved straight after it is read. If that save throws, the
    /// reader returns null, so a file that cannot be written back is treated like a missing one.
    /// </summary>
    public static bool comprobarEscritura;
    /// <summary>
    /// Values above zero split any table with more rows than this into blocks. The first block
    /// stays in the base file and later blocks go to files whose names end in a numeric suffix.
    /// </summary>
    public static int maxFilas;
    /// <summary>
    /// Only compared with zero. Above zero it switches on one-file-per-sheet mode for both reading
    /// and writing; the number itself is not otherwise used here.
    /// </summary>
    public static int excelPorPestañaLimiteFilas;

    #region Métodos

    /// <summary>
    /// Convierte excel a dataTable. 
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="tieneCabecera"></param>
    /// <param name="password">Contraseña apertura excel</param>
    /// <returns>Diccionario nombre, datatable</returns>
    public static Dictionary<string, DataTable> ExcelToDataTable(string rutaFichero, bool tieneCabecera, bool asignarTipos = false, string password = null) {
      // Stays null when the base file is missing or yields no sheets, so callers get null instead
      // of an empty dictionary unless the per-sheet scan below creates one.
      Dictionary<string, DataTable> tablas = null;
      int nPagina = 1;
      string nuevaRuta = null;
      var leidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Five rounds at most. For "C:\d\libro.xlsx" the paths tried are libro.xlsx, libro.1.xlsx,
      // libro.2.xlsx, libro.3.xlsx and libro.4.xlsx. The chain stops at the first file that is
      // missing or reads as empty.
      while (nPagina <= 5) {
        nuevaRuta = Path.ChangeExtension(rutaFichero, null) + (nPagina == 1 ? string.Empty : $".{nPagina - 1}") + Path.GetExtension(rutaFichero);
        nPagina++;
        if (!Files.ExistFile(nuevaRuta, 0, false)) break;
        // A sheet index of -1 with no sheet name makes the private reader return every sheet of
        // the file.
        var tablasPag = ExcelToDataTable(nuevaRuta, tieneCabecera, null, -1, 0, 0, asignarTipos, password);
        if (tablasPag == null || tablasPag.Count == 0) break;
        leidas.Add(Path.GetFileName(nuevaRuta));
        if (tablas == null)
          tablas = tablasPag;
        else
          foreach (var kvp in tablasPag) {
            // Sheets with the same name across continuation files are merged by copying ItemArray.
            // Columns must therefore line up by position with the table from the first file.
            if (tablas.ContainsKey(kvp.Key))
              foreach (DataRow dr in kvp.Value.Rows)
                tablas[kvp.Key].Rows.Add(dr.ItemArray);
            else
              tablas.Add(kvp.Key, kvp.Value);
          }
      }
      // Per-sheet mode: every file matching name.*.ext in the same folder, but the continuation
      // files the chain has read, is read, and its sheets are merged into the result.
      if (excelPorPestañaLimiteFilas > 0) {
        string dirPath = Path.GetDirectoryName(rutaFichero);
        string baseFileName = Path.GetFileNameWithoutExtension(rutaFichero);
        string ext = Path.GetExtension(rutaFichero);
        var files = Directory.GetFiles(dirPath, $"{baseFileName}.*{ext}");
        foreach (string file in files) {
          if (leidas.Contains(Path.GetFileName(file))) continue;
          try {
            var newTablas = ExcelToDataTable(file, tieneCabecera, null, -1, 0, 0, asignarTipos, password);
            if (newTablas == null || newTablas.Count == 0) continue;
            // The text after "name." becomes the sheet key. For example, "libro.Ventas.xlsx" with
            // base "libro" gives "Ventas".
            string nameTab = Path.GetFileNameWithoutExtension(file).Substring(baseFileName.Length + 1);
            if (tablas == null) tablas = new Dictionary<string, DataTable>();
            foreach (var kvp in newTablas) {
              // A sheet named Constantes.Pestaña, the name the writer gives to single-table files,
              // is renamed to the file's suffix. Other sheets keep their own names.
              var newKey = kvp.Key == Constantes.Pestaña ? nameTab : kvp.Key;
              if (tablas.ContainsKey(newKey))
                foreach (DataRow dr in kvp.Value.Rows)
                  tablas[newKey].Rows.Add(dr.ItemArray);
              else {
                // A copy is renamed and stored, so the key and TableName always match.
                var newTbl = kvp.Value.Copy();
                newTbl.TableName = newKey;
                tablas.Add(newKey, newTbl);
              }
            }
          } catch (Exception ex) {
            // A failing file is logged and skipped, and the remaining files are still merged.
            Log.Error($"Fichero {file}{ex.Message}");
          }
        }
      }
      return tablas;
    }

    /// <summary>
    /// Convierte excel a dataTable. 
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="tieneCabecera"></param>
    /// <param name="nombrePestaña"></param>
    /// <param name="rowCabecera">Indica la fila donde están la cabecera empezando desde 0</param>
    /// <param name="rowIni">Indica la fila inicial de datos empezando desde 0</param>
    /// <param name="password">Contraseña apertura excel</param>
    /// <returns></returns>
    public static DataTable ExcelToDataTable(string rutaFichero, bool tieneCabecera, string nombrePestaña, int rowCabecera = 0, int rowIni = 0, bool asignarTipos = false, string password = null) {
      // Reads one named sheet across the continuation chain, appending rows from each later file
      // to the table from the first.
      DataTable tabla = null;
      int nPagina = 1;
      string nuevaRuta = null;
      while (nPagina <= 5) {
        nuevaRuta = Path.ChangeExtension(rutaFichero, null) + (nPagina == 1 ? string.Empty : $".{nPagina - 1}") + Path.GetExtension(rutaFichero);
        nPagina++;
        if (!Files.ExistFile(nuevaRuta, 0, false)) {
          break;
        }
        // The -1 index tells the private reader to select by name; the header and start rows pass
        // through unchanged.
        var tablasPag = ExcelToDataTable(nuevaRuta, tieneCabecera, nombrePestaña, -1, rowCabecera, rowIni, asignarTipos, password);
        if (tablasPag == null || tablasPag.Count == 0) break;
        // Only the first table of each result is used, because a named request yields at most one
        // sheet.
        if (tabla == null)
          tabla = tablasPag.Values.First();
        else
          foreach (DataRow dr in tablasPag.Values.First().Rows)
            tabla.Rows.Add(dr.ItemArray);
      }
      // Only tried when the chain found nothing. It first looks for the file name.<sheet>.ext
      // written by per-sheet mode and reads that file's Constantes.Pestaña sheet. Failing that, it
      // scans all name.*.ext files for a sheet with the requested name, and the first one that
      // yields a table wins.
      if (excelPorPestañaLimiteFilas > 0 && tabla == null) {
        string dirPath = Path.GetDirectoryName(rutaFichero);
        string baseFileName = Path.GetFileNameWithoutExtension(rutaFichero);
        string ext = Path.GetExtension(rutaFichero);
        var otherfile = Path.Combine(dirPath, $"{baseFileName}.{nombrePestaña}{ext}");
        if (File.Exists(otherfile)) {
          var newTablas = ExcelToDataTable(otherfile, tieneCabecera, Constantes.Pestaña, -1, rowCabecera, rowIni, asignarTipos, password);
          if (newTablas != null && newTablas.Count > 0) {
            tabla = newTablas.Values.First();
          }
        }
        else {
          var files = Directory.GetFiles(dirPath, $"{baseFileName}.*{ext}");
          foreach (string file in files) {
            var newTablas = ExcelToDataTable(file, tieneCabecera, nombrePestaña, -1, rowCabecera, rowIni, asignarTipos, password);
            if (newTablas != null && newTablas.Count > 0) {
              tabla = newTablas.Values.First();
              break;
            }
          }
        }
      }
      return tabla;
    }

    /// <summary>
    /// Convierte excel a dataTable. 
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="tieneCabecera"></param>
    /// <param name="numPestaña"></param>
    /// <param name="rowCabecera">Indica la fila donde están la cabecera empezando desde 0</param>
    /// <param name="rowIni">Indica la fila inicial de datos empezando desde 0</param>
    /// <param name="password">Contraseña apertura excel</param>
    /// <returns></returns>
    public static DataTable ExcelToDataTable(string rutaFichero, bool tieneCabecera, int numPestaña, int rowCabecera = 0, int rowIni = 0, bool asignarTipos = false, string password = null) {
      // Same chain logic as the named overload, selecting the sheet by the position numbers
      // GetPestañas returns. There is no per-sheet file lookup on this path.
      DataTable tabla = null;
      int nPagina = 1;
      string nuevaRuta = null;
      while (nPagina <= 5) {
        nuevaRuta = Path.ChangeExtension(rutaFichero, null) + (nPagina == 1 ? string.Empty : $".{nPagina - 1}") + Path.GetExtension(rutaFichero);
        nPagina++;
        if (!Files.ExistFile(nuevaRuta, 0, false)) {
          break;
        }
        var tablasPag = ExcelToDataTable(nuevaRuta, tieneCabecera, null, numPestaña, rowCabecera, rowIni, asignarTipos, password);
        if (tablasPag == null || tablasPag.Count == 0) break;
        if (tabla == null)
          tabla = tablasPag.Values.First();
        else
          foreach (DataRow dr in tablasPag.Values.First().Rows)
            tabla.Rows.Add(dr.ItemArray);
      }
      return tabla;
    }

    /// <summary>
    /// Convierte excel a diccionario que contiene como clave el nombre de cada pestaña
    /// y como valor una tabla con la información de la pestaña
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="tieneCabecera"></param>
    /// <param name="nombrePestaña">Si null se toman todas las pestañas</param>
    /// <param name="password">Contraseña apertura excel</param>
    /// <returns></returns>
    private static Dictionary<string, DataTable> ExcelToDataTable(string rutaFichero, bool tieneCabecera, string nombrePestaña, int numPestaña, int rowCabecera = 0, int rowIni = 0, bool asignarTipos = false, string password = null) {
      #region Comprobaciones
      // A null or missing path returns null, which differs from the empty dictionary returned when
      // reading fails.
      if (rutaFichero == null || !File.Exists(rutaFichero))
        return null;
      #endregion
      // The password is normalised with Conv.Empty before EPPlus receives it; the OLE DB path does
      // not use it.
      password = Conv.Empty(password, null);
      var dic = new Dictionary<string, DataTable>();
      try {
        // The check is case-sensitive, so only paths ending in lowercase ".xls" take the OLE DB
        // path. This branch reads at most one sheet and ignores rowCabecera, rowIni and
        // asignarTipos.
        if (rutaFichero?.EndsWith(".xls") == true) {
          DataTable tabla = null;
          // HDR=YES makes the provider use the first row as column names, and IMEX=1 makes it read
          // mixed-type columns as text.
          string HDR = tieneCabecera ? "YES" : "NO";
          string strCon = "Provider = Microsoft.ACE.OLEDB.12.0;" + @"Data Source=" + rutaFichero+ @";Extended Properties=" + "\"Excel 12.0;HDR=" + HDR + ";IMEX=1\"";
          OleDbConnection excelCon = null;
          OleDbDataAdapter oleAda = null;
          try {
            excelCon = new OleDbConnection(strCon);
            excelCon.Open();
            // With no name given, the sheet list comes from the schema table. Any entry containing
            // "print_titles" raises an exception, which the catch below logs, so the call returns
            // an empty dictionary.
            if (string.IsNullOrEmpty(nombrePestaña)) {
              DataTable dtSheet = excelCon.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, null });
              for (int i = dtSheet.Rows.Count - 1; i >= 0; i--) {
                if (((string)dtSheet.Rows[i]["Table_Name"]).Contains("print_titles")) {
                  throw new Exception($"El excel no está delimitado al completo, compruebe todas las pestañas: {rutaFichero}");
                }
              }
              // numPestaña is 1-based over the schema rows. With no name and no positive index,
              // nothing is read and the dictionary stays empty.
              if (numPestaña > 0 && dtSheet.Rows.Count >= numPestaña)
                nombrePestaña = (string)dtSheet.Rows[numPestaña - 1]["Table_Name"];
              dtSheet.Dispose();
            }
            else
              nombrePestaña = nombrePestaña + "$";
            // Names containing "]" are skipped because they would break the bracketed table
            // reference in the query.
            if (!string.IsNullOrEmpty(nombrePestaña) && !nombrePestaña.Contains("]")) {
              oleAda = new OleDbDataAdapter("SELECT * From [" + nombrePestaña + "]", excelCon);
              tabla = new DataTable();
              oleAda.Fill(tabla);
              // Strips the OLE DB decoration from the name. "'Mis datos$'" loses its leading quote
              // and trailing "$'" to become "Mis datos", and "Hoja1$" becomes "Hoja1".
              if (nombrePestaña.StartsWith("'"))
                tabla.TableName = nombrePestaña.Substring(1, nombrePestaña.Length - 3);
              else
                tabla.TableName = nombrePestaña.Remove(nombrePestaña.Length - 1);
              Log.Debug($"Leído: {Path.GetFileName(rutaFichero)} - {tabla.TableName}: {tabla.Rows.Count} líneas - {tabla.Columns.Count} columnas.");
              dic.Add(tabla.TableName, tabla);
            }
          }
          catch (Exception ex) {
            // Failures are logged and not rethrown, so the caller sees an empty dictionary.
            Log.Error(ex);
          }
          finally {
            // Released in finally, so the connection is closed even when the query or the
            // print_titles check throws.
            if (oleAda != null)
              oleAda.Dispose();
            if (excelCon != null) {
              excelCon.Close();
              excelCon.Dispose();
            }
          }
        }
        else {
          // EPPlus path: the path is made absolute with Files.GetRutaAbsoluta and the workbook is
          // opened with the password.
          using (var package = new ExcelPackage(new FileInfo(Files.GetRutaAbsoluta(rutaFichero)), password)) {
            List<ExcelWorksheet> pestañas = new List<ExcelWorksheet>();
            // Selection by index. A workbook with no sheets returns the empty dictionary at once.
            if (numPestaña != -1) {
              if (package.Workbook.Worksheets.Count == 0)
                return dic;
              pestañas.Add(package.Workbook.Worksheets[numPestaña]);
            }
            else if (nombrePestaña != null)
              pestañas.Add(package.Workbook.Worksheets[nombrePestaña]);
            else {
              // Listing sheets is tried up to three times, 2 seconds apart. The list is reset
              // after each failure so a partial list is never used. After the third failure the
              // error is logged and the list stays empty.
              for (int intento = 0; intento < 3; intento++) {
                try {
                  for (int i = 1; i <= package.Workbook.Worksheets.Count; i++)
                    pestañas.Add(package.Workbook.Worksheets[i]);
                  break;
                }
                catch (Exception ex) {
                  if (intento == 2)
                    Log.Error(ex);
                  Thread.Sleep(2000);
                  pestañas = new List<ExcelWorksheet>();
                }
              }
            }
            foreach (var pestaña in pestañas) {
              try {
                // Sheets with no used range have a null Dimension and are left out of the result
                // altogether.
                if (pestaña.Dimension == null) continue;
                DataTable tabla = new DataTable();
                tabla.TableName = pestaña.Name;
                // rowIni 0 means the default: data starts on row 2 with a header and on row 1
                // without. Any other value is used as a 1-based EPPlus row.
                int filaInicial = (rowIni == 0 ? (tieneCabecera ? 2 : 1) : rowIni);
                if (rowCabecera == 0)
                  rowCabecera = 1;
                // When the sheet ends above the first data row, 0 marks that there are no data
                // rows, which also turns off type sampling.
                if (pestaña.Dimension.End.Row < filaInicial) filaInicial = 0;
                if (tieneCabecera) {
                  // Header detection without an explicit rowIni. Columns are scanned from the
                  // rightmost leftwards, and each column from the top, until a non-empty cell is
                  // found. For example, with a title in A1 and headers in A3:F3, column F is hit
                  // first at row 3, so the header is row 3 and data starts at row 4. This
                  // overrides the rowCabecera passed in.
                  if (rowIni == 0) {
                    bool encontrada = false;
                    for (int j = pestaña.Dimension.End.Column; j >= 1 && !encontrada; j--) {
                      for (int i = 1; i <= pestaña.Dimension.End.Row; i++) {
                        if (!string.IsNullOrEmpty(pestaña.Cells[i, j].GetValue<string>())) {
                          rowCabecera = i;
                          filaInicial = rowCabecera + 1;
                          encontrada = true;
                          break;
                        }
                      }
                    }
                  }
                  for (int j = 1; j <= pestaña.Dimension.End.Column; j++) {
                    string colName = pestaña.Cells[rowCabecera, j].GetValue<string>();
                    if (trimNombresColumnas)
                      colName = Conv.Trim(colName);
                    // An empty header is replaced using the Constantes.columnaSinNombre format
                    // with the 1-based column number, and then surrounding square brackets are
                    // stripped.
                    if (string.IsNullOrEmpty(colName))
                      colName = string.Format(Constantes.columnaSinNombre, j);
                    if (colName.StartsWith("[") && colName.EndsWith("]"))
                      colName = colName.Substring(1, colName.Length - 2);
                    Type tipoCol = typeof(object);
                    // With asignarTipos on, a column's type comes from its first data cell only. A
                    // double whose number format contains "/" is typed as DateTime; empty first
                    // cells leave the column as object.
                    if (asignarTipos && filaInicial > 0 && pestaña.Cells[filaInicial, j].Value != null) {
                      tipoCol = pestaña.Cells[filaInicial, j].Value.GetType();
                      if (tipoCol == typeof(double)) {
                        if (pestaña.Cells[filaInicial, j].Style.Numberformat?.Format.Contains("/") ?? false)
                          tipoCol = typeof(DateTime);
                      }
                    }
                    // Duplicate names get a numeric suffix starting at 2, so three "Importe"
                    // headers become Importe, Importe2 and Importe3.
                    int i2 = 1;
                    while (true) {
                      string nombreCol = colName + (i2 == 1 ? string.Empty : i2.ToString());
                      if (!tabla.Columns.Contains(nombreCol)) {
                        tabla.Columns.Add(nombreCol, tipoCol);
                        break;
                      }
                      i2++;
                    }
                  }
                }
                else {
                  // Without a header, columns are named Col0, Col1 and so on. Type sampling here
                  // skips the date check.
                  for (int j = 1; j <= pestaña.Dimension.End.Column; j++) {
                    Type tipoCol = typeof(object);
                    if (asignarTipos && filaInicial > 0 && pestaña.Cells[filaInicial, j].Value != null)
                      tipoCol = pestaña.Cells[filaInicial, j].Value.GetType();
                    tabla.Columns.Add("Col" + (j - 1), tipoCol);
                  }
                }
                if (filaInicial > 0) {
                  for (int i = filaInicial; i <= pestaña.Dimension.End.Row; i++) {
                    DataRow dr = tabla.NewRow();
                    for (int j = 1; j <= pestaña.Dimension.End.Column; j++) {
                      // Empty cells are skipped and stay DBNull, and the column count guard keeps
                      // the write inside the table.
                      if (pestaña.Cells[i, j].Value != null && tabla.Columns.Count >= j) {
                        if (pestaña.Cells[i, j].Hyperlink != null && !pestaña.Cells[i, j].Text.StartsWith("=")) {
                          dr[j-1] = pestaña.Cells[i, j].Hyperlink.OriginalString.Replace("file:///", string.Empty);
                        }
                        else if(
                          (pestaña.Cells[i, j].Style.Numberformat?.Format.Contains("/") ?? false) ||
                          (pestaña.Cells[i,j].Style.Numberformat?.Format.Contains("y") ?? false) ||
                          (pestaña.Cells[i, j].Style.Numberformat?.Format.Contains("d") ?? false)
                          ) {
                          try {
                            var value = pestaña.Cells[i, j].Value;
                            // DateTime values are kept as they are. Positive numbers are converted
                            // from OLE Automation date serials, and zero, negative or non-numeric
                            // values keep the cell's displayed text. If the assignment throws, for
                            // example because of a typed column mismatch, the error is logged and
                            // the cell stays empty.
                            if(value is DateTime) {
                              dr[j - 1] = value;
                            }
                            else {
                              double serialFecha = Conv.Num(value, alternativo: double.MinValue);
                              if (serialFecha > 0)
                                dr[j - 1] = DateTime.FromOADate(serialFecha);
                              else
                                dr[j - 1] = pestaña.Cells[i, j].Text;
                            }
                          }
                          catch(Exception ex) {
                            Log.Error(ex);
                          }
                        }
                        else {
                          // Other values are stored raw. Strings have the OOXML carriage-return
                          // escape "_x000D_" removed. If storing the raw value throws, the cell's
                          // string value is stored instead.
                          try {
                            dr[j-1] = pestaña.Cells[i, j].Value;
                            if (dr[j - 1] is string && Conv.Str(dr[j - 1]).Contains("_x000D_"))
                              dr[j - 1] = Conv.ReplaceToEmpty(dr[j - 1], new string[] { "_x000D_" });
                          }
                          catch (Exception ex) {
                            Log.Error(ex);
                            dr[j - 1] = pestaña.Cells[i, j].GetValue<string>();
                          }
                        }
                      }
                    }

                    tabla.Rows.Add(dr);
                  }
                }
                Log.Debug($"Leído: {Path.GetFileName(rutaFichero)} - {tabla.TableName}: {tabla.Rows.Count} líneas - {tabla.Columns.Count} columnas.");
                // Keyed by the sheet name. An exception while building a sheet is logged, and that
                // sheet is left out.
                dic.Add(pestaña.Name, tabla);
              }
              catch (Exception ex) {
                Log.Error(ex);
              }
            }

            // The save runs inside the using block before the package is disposed, so it writes
            // back the workbook that was just read.
            if (comprobarEscritura) {
              try {
                package.Save();
              }
              catch (Exception ex) {
                Log.Error(ex);
                return null;
              }
            }
          }
        }
      }
      catch (Exception ex) {
        // Any other failure is logged, and whatever sheets were already added are returned.
        Log.Error(ex);
      }
      return dic;
    }

    /// <summary>
    /// Devuelve las pestañas del excel con el número de pestaña
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="password">Contraseña apertura excel</param>
    /// <returns></returns>
    public static Dictionary<string, int> GetPestañas(string rutaFichero, string password = null) {
      // Returns sheet names mapped to the position numbers that the index-based reader expects.
      Dictionary<string, int> dic = new Dictionary<string, int>();
      try {
        if (rutaFichero?.EndsWith(".xls") == true) {
          string strCon = "Provider = Microsoft.ACE.OLEDB.12.0;" + @"Data Source=" + rutaFichero + @";Extended Properties=" + "\"Excel 12.0;HDR=NO" + ";IMEX=1\"";
          using (OleDbConnection excelCon = new OleDbConnection(strCon)) {
            excelCon.Open();
            DataTable dtSheet = excelCon.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, null });
            // The .xls names keep the OLE DB "$" decoration, and hidden sheets are included. The
            // list is walked from the end, so if a "print_titles" entry throws, the entries after
            // it have already been added and are returned after logging.
            for (int i = dtSheet.Rows.Count - 1; i >= 0; i--) {
              string nombrePestaña = (string)dtSheet.Rows[i]["Table_Name"];
              if (nombrePestaña.Contains("print_titles")) {
                throw new Exception($"El excel no está delimitado al completo, compruebe todas las pestañas: {rutaFichero}");
              }
              dic.Add(nombrePestaña, i + 1);
            }
            dtSheet.Dispose();
          }
        }
        else {
          password = Conv.Empty(password, null);
          using (var package = new ExcelPackage(new FileInfo(Files.GetRutaAbsoluta(rutaFichero)), password)) {
            for (int i = 1; i <= package.Workbook.Worksheets.Count; i++) {
              // Only visible sheets are listed, and each keeps its real position. For example,
              // sheets A, hidden B and C give {A:1, C:3}.
              if (package.Workbook.Worksheets[i].Hidden == eWorkSheetHidden.Visible)
                dic.Add(package.Workbook.Worksheets[i].Name, i);
            }
          }
        }
      }
      catch (Exception ex) {
        Log.Error(ex);
      }
      return dic;
    }

    /// <summary>
    /// Crea un excel y guarda la información de una tabla
    /// </summary>
    /// <param name="tabla"></param>
    /// <param name="cabecera"></param>
    /// <returns></returns>
    public static bool DataTableToExcel(string rutaFichero, DataTable tabla, bool cabecera = true, bool limpiar = true, int rowIni = 0) {
      // Puts the single table under the Constantes.Pestaña sheet name, which the readers look for
      // in per-sheet files.
      return DataTableToExcel(rutaFichero, new Dictionary<string, DataTable> { { Constantes.Pestaña, tabla } }, cabecera, limpiar, rowIni);
    }

    /// <summary>
    /// Crea un excel y guarda la información de diccionario. La clave será el nombre de la pestaña y el 
    /// valor la tabla que se insertará
    /// </summary>
    /// <param name="rutaFichero"></param>
    /// <param name="dic"></param>
    /// <param name="cabecera"></param>
    /// <returns></returns>
    public static bool DataTableToExcel(string rutaFichero, Dictionary<string, DataTable> dic, bool cabecera = true, bool limpiar = true, int rowIni = 0) {
      // Nothing to write returns false without touching any file.
      if (dic == null || dic.Count == 0)
        return false;
      // Per-sheet mode with several tables writes each table to name.<cleaned key>.ext as a single
      // Constantes.Pestaña sheet. Each recursive call has one table, so it takes the normal path
      // below. The result is false if any file fails.
      if (excelPorPestañaLimiteFilas > 0 && dic.Count > 1) {
        bool result = true;
        string dirPath = Path.GetDirectoryName(rutaFichero);
        string baseFileName = Path.GetFileNameWithoutExtension(rutaFichero);
        string ext = Path.GetExtension(rutaFichero);
        foreach (var kvp in dic) {
          var tabName = Files.LimpiaNombreFichero(kvp.Key);
          var otherfile = Path.Combine(dirPath, $"{baseFileName}.{tabName}{ext}");
          var dictTab = new Dictionary<string, DataTable> {
            { Constantes.Pestaña, kvp.Value }
          };
          if (!DataTableToExcel(otherfile, dictTab, cabecera, limpiar, rowIni))
            result = false;
        }
        return result;
      }
      // Maps a file-name suffix to the sheets written into that file; the empty suffix is the base
      // file.
      var dicParaExcels = new Dictionary<string, Dictionary<string, DataTable>>() { { string.Empty, dic } };
      if (maxFilas > 0) {
        // Keys are copied to an array because the loop replaces entries of dic, which is the
        // caller's own dictionary.
        foreach (string key in dic.Keys.ToArray())
          if (dic[key].Rows.Count > maxFilas) {
            DataTable tablaOriginal = dic[key];
            // With maxFilas 1000 and 2500 rows, blocks start at rows 1000 and 2000 and hold 1000
            // and 500 rows. Each block goes into the file keyed by "." + Conv.Tramo(i, maxFilas),
            // the continuation names the readers follow, so blocks of different sheets with the
            // same key share a file.
            for (int i = maxFilas; i < tablaOriginal.Rows.Count; i += maxFilas) {
              if (!dicParaExcels.TryGetValue($".{Conv.Tramo(i, maxFilas)}", out Dictionary<string, DataTable> dicActualExcel)) {
                dicActualExcel = new Dictionary<string, DataTable>();
                dicParaExcels.Add($".{Conv.Tramo(i, maxFilas)}", dicActualExcel);
              }
              DataTable tabla = tablaOriginal.Clone();
              for (int j = i; j < i + maxFilas && j < tablaOriginal.Rows.Count; j++) {
                tabla.Rows.Add(tablaOriginal.Rows[j].ItemArray);
              }
              dicActualExcel.Add(key, tabla);
            }
            // The caller's entry is replaced by a clone holding only the first maxFilas rows,
            // which is what the base file receives.
            DataTable nuevatabla = dic[key] = tablaOriginal.Clone();
            for (int j = 0; j < maxFilas; j++) {
              nuevatabla.Rows.Add(tablaOriginal.Rows[j].ItemArray);
            }
          }
      }

      // At most two rounds. A second round happens only when the first throws
      // OutOfMemoryException, and in that round each target file is deleted before being rebuilt.
      int nVuelta = 0;
      bool resultado;
      while (true) {
        resultado = true;
        nVuelta++;
        try {
          // Called with a key built from the path and 300 in every round, and always paired with
          // LiberaPorHilo in the finally block.
          Bloqueos.EsperaPorHilo($"Excel_{rutaFichero}", 300);
          foreach (var par in dicParaExcels) {
            // The suffix goes between the name and the extension, so "libro.xlsx" with key ".1"
            // becomes "libro.1.xlsx".
            string rutaAbsolutaExcel = Files.GetRutaAbsoluta(Path.ChangeExtension(rutaFichero, null) + par.Key + Path.GetExtension(rutaFichero));
            if (nVuelta == 2) {
              Files.DeleteFile(rutaAbsolutaExcel, false);
            }
            // An existing file is opened rather than replaced, so sheets, styles and formulas not
            // overwritten below survive.
            using (var package = new ExcelPackage(new FileInfo(rutaAbsolutaExcel))) {
              foreach (KeyValuePair<string, DataTable> kvp in par.Value) {
                ExcelWorksheet pestaña = null;
                // A key that Conv.Int turns into -1 is treated as a sheet name; any other key is
                // used as a sheet position.
                int pestañaNumber = Conv.Int(kvp.Key, -1, false);
                bool pestañaNueva = false;
                if (pestañaNumber == -1) {
                  string nombrePestaña = kvp.Key;
                  try {
                    // A failed lookup is swallowed, so a missing name falls through to creating
                    // the sheet.
                    pestaña = package.Workbook.Worksheets[nombrePestaña];
                  }
                  catch { }
                  if (pestaña == null) {
                    pestañaNueva = true;
                    pestaña = package.Workbook.Worksheets.Add(nombrePestaña); //Si no hay celdas con contenido no existe el elemento en Worksheets
                  }
                }
                else {
                  // Missing positions are padded with new sheets. For example, key "3" in a
                  // one-sheet workbook adds Sheet2 and Sheet3.
                  while (pestañaNumber > package.Workbook.Worksheets.Count)
                    package.Workbook.Worksheets.Add($"Sheet{package.Workbook.Worksheets.Count + 1}"); //Si no hay celdas con contenido no existe el elemento en Worksheets
                  pestaña = package.Workbook.Worksheets[pestañaNumber];
                }
                int rowInicioCeldas = (rowIni == 0 ? (cabecera ? 2 : 1) : rowIni);
                // Formulas are captured before the data load overwrites cells. A column is kept
                // only if its first data cell holds a formula, and then one formula per table row
                // is captured. Keys are 1-based columns.
                Dictionary<int, List<string>> formulas = new Dictionary<int, List<string>>();
                for (int i = 0; i < kvp.Value.Columns.Count; i++) {
                  if (!Test.IsEmpty(pestaña.Cells[rowInicioCeldas, i + 1].Formula)) {
                    List<string> listaFormulas = new List<string>();
                    for (int j = 0; j < kvp.Value.Rows.Count; j++) {
                      listaFormulas.Add(pestaña.Cells[rowInicioCeldas + j, i + 1].Formula);
                    }
                    formulas.Add(i + 1, listaFormulas);
                  }
                }
                // Rows are deleted from the bottom up, from the last used row down to the row just
                // after the new data. For example, with data starting at row 2 and 10 rows, rows
                // from the end down to 12 are removed.
                if (limpiar && pestaña.Dimension != null) {
                  for (int i = pestaña.Dimension.End.Row; i >= (rowInicioCeldas + kvp.Value.Rows.Count); i--) {
                    pestaña.DeleteRow(i);
                  }
                }
                if (kvp.Value != null) {
                  if (kvp.Value.Rows.Count > 0) {
                    try {
                      // Only new sheets get DateTime columns formatted with the current culture's
                      // short date and long time patterns, left aligned. These styles are set
                      // before the load.
                      if (pestañaNueva) {
                        int col = 1;
                        foreach (DataColumn dc in kvp.Value.Columns) {
                          if (dc.DataType == typeof(DateTime)) {
                            pestaña.Column(col).Style.Numberformat.Format = DateTimeFormatInfo.CurrentInfo.ShortDatePattern + " " + DateTimeFormatInfo.CurrentInfo.LongTimePattern;
                            pestaña.Column(col).Style.HorizontalAlignment = ExcelHorizontalAlignment.Left;
                          }
                          col++;
                        }
                      }
                      // LoadFromDataTable writes the header, when requested, and the rows starting
                      // at row 1 or at rowIni.
                      pestaña.Cells[rowIni == 0 ? 1 : rowIni, 1].LoadFromDataTable(kvp.Value, cabecera);
                      for (int i = 0; i < kvp.Value.Rows.Count; i++) {
                        for (int j = 0; j < kvp.Value.Columns.Count; j++) {
                          if (kvp.Value.Rows[i][j] is DBNull) {
                            if (pestaña.Cells[(rowIni == 0 ? 1 : rowIni) + i + (cabecera ? 1 : 0), j + 1].Value != null) { //Hay que eliminar los valores anteriores
                              pestaña.Cells[(rowIni == 0 ? 1 : rowIni) + i + (cabecera ? 1 : 0), j + 1].Value = null;
                            }
                          }
                        }
                      }
                    }
                    catch (Exception ex) {
                      // If the bulk load fails, values are written cell by cell from the first
                      // data row, without a header.
                      Log.Error(ex);
                      for (int i = 0; i < kvp.Value.Rows.Count; i++) {
                        for (int j = 0; j < kvp.Value.Columns.Count; j++) {
                          pestaña.Cells[rowInicioCeldas + i, j + 1].Value = kvp.Value.Rows[i][j];
                        }
                      }
                    }
                  }
                  else {
                    // An empty table writes only its column names into row 1, whatever the
                    // cabecera setting.
                    for (int i = 0; i < kvp.Value.Columns.Count; i++) {
                      pestaña.Cells[1, i + 1].Value = kvp.Value.Columns[i].ColumnName;
                    }
                  }
                  // The captured formulas are written back over the loaded values, only for rows
                  // the new table still has.
                  foreach (KeyValuePair<int, List<string>> rc in formulas) {
                    for (int i = 0; i < rc.Value.Count && i < kvp.Value.Rows.Count; i++) {
                      pestaña.Cells[rowInicioCeldas + i, rc.Key].Formula = rc.Value[i];
                    }
                  }

                  // Auto-fit failures are ignored so they never fail the save.
                  if (autoFit != null) {
                    try {
                      if (autoFit.Length == 0)
                        pestaña.Cells.AutoFitColumns();
                      else if (autoFit.Length == 1)
                        pestaña.Cells.AutoFitColumns(autoFit[0]);
                      else
                        pestaña.Cells.AutoFitColumns(autoFit[0], autoFit[1]);
                    }
                    catch (Exception) {
                      //Hay veces que autofit falla
                    }
                  }
                }
              }

              package.Save();

            }
          }
          // Success ends the retry loop after every file has been saved.
          break;
        }
        catch (Exception ex) {
          resultado = false;
          Log.Error(ex);
          // Any failure makes the result false. Only an OutOfMemoryException in the first round
          // leads to another round; everything else stops.
          if (nVuelta == 1 && ex is System.OutOfMemoryException) continue;
          break;
        }
        finally {
          // Runs on every round, including the one abandoned by continue.
          Bloqueos.LiberaPorHilo($"Excel_{rutaFichero}");
        }
      }
      return resultado;
    }

    /// <summary>
    /// Obtiene el nombre de la pestaña según las limitaciones de Excel.
    /// Máximo 31 caracteres
    /// </summary>
    /// <returns></returns>
    public static string GetNombrePestaña(string nombre) {
      // Excel limits sheet names to 31 characters, so longer names are shortened with Conv.Remove.
      return Conv.Remove(nombre, 31, "...");
    }
    #endregion
  }
}
