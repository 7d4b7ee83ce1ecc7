/*
 * Loads spreadsheet rows into the database table named by the part of the file name before the
 * first '-'. A regular expression splits each column header into a type tag and a field name: key
 * tags build the update condition, and the other columns supply values. Each row is inserted,
 * updated by key, or inserted and then updated on failure. All rows share one transaction, which
 * is committed only if the table exists and every row succeeds; otherwise it is cancelled and the
 * exception is logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Localization;

namespace Utilidades
{
    public class ExcelBD
    {
        /// <summary>
        /// Convierte un archivo Excel a una tabla de base de datos si se establecen los siguientes parametros en el nombre de archivo:
        /// NombreTablaDestino_TipoAplicacion_XLS.xlsx - TipoAplicacion = (Insert,Update,Update/Insert)
        /// En el caso de los campos el nombre de columna será el siguiente: nombreCampo_TipoCampo. TipoCampo = (D,O)
        /// De tal forma que:
        /// D => es un campo clave o clave de campo. Los campos clave o clave de campo forman una condición (Where) para la actualización o inserción
        /// O => es un elemento afecto a la operación y no se incluirá en la condición para actualizar o insertar la fila
        /// </summary>
        /// <param name="file">Archivo a convertir a tabla de datos formateado con nombreCampo_TipoCampo</param>
        public static void ExcelToBD(string file)
        {
            // Only files with one extension are processed, compared in lower case; any other file
            // is ignored.
            if (System.IO.Path.GetExtension(file).ToLower() == StringTable.Text284())
            {
                string strNombreArchivo = System.IO.Path.GetFileNameWithoutExtension(file);
                Log.Debug(StringTable.Text285() + file);
                string[] arrItemsNombre = strNombreArchivo.Split('-');
                if (arrItemsNombre.Length > 0)
                {
                    bool ok = false;
                    string tabla = arrItemsNombre[0];
                    DataTable dtExcel = Excel.ExcelToDataTable(file, true, 1);
                    // One transaction covers every row, so a single failing row cancels all
                    // earlier ones.
                    BD.IniciaTransaccion(IsolationLevel.ReadUncommitted);
                    try
                    {
                        // If the table does not exist, ok stays false and the empty transaction is
                        // cancelled.
                        if (BD.ExisteTabla(tabla))
                        {
                            // Column names returned for this table are later removed from the
                            // values when an insert falls back to an update.
                            List<string> arrClaves = BD.GetEscalarList<string>(StringTable.Text286(), Conv.SqlStr(tabla));
                            foreach (DataRow drExcel in dtExcel.Rows)
                            {
                                bool insertaUnicaClave = false;
                                List<Object> camposClaves = new List<object>();
                                List<Object> camposCampos = new List<object>();
                                bool algo = false;
                                foreach (DataColumn dcExcel in dtExcel.Columns)
                                {
                                    string tipoCampo = null;
                                    string nombreCampo = dcExcel.ColumnName;
                                    // A match gives the type tag first and the field name second;
                                    // with no match, the whole header is the field name and there
                                    // is no type.
                                    List<string> lTipoNombre = ExpresionRegular.GetResultado(StringTable.Text287(), dcExcel.ColumnName);
                                    if (lTipoNombre != null) { tipoCampo = lTipoNombre[0]; nombreCampo = lTipoNombre[1]; }
                                    // Columns tagged with this type are skipped.
                                    if (tipoCampo != StringTable.Text266())
                                    {
                                        object objValor = Conv.Trim(drExcel[dcExcel], null);
                                        bool v = !Test.IsNull(objValor);
                                        algo |= v;
                                        // Empty cells in either kind of key column become empty
                                        // strings, so the key always takes part in the condition.
                                        if (!v) { if (tipoCampo == StringTable.Text288() || tipoCampo == StringTable.Text289()) { v = true; objValor = string.Empty; } }
                                        if (v)
                                        {
                                            // Both lists hold alternating name and value entries.
                                            // Text288 keys go only into the condition, while
                                            // Text289 keys go into both lists and turn on
                                            // insert-first.
                                            if (tipoCampo == StringTable.Text288() || tipoCampo == StringTable.Text289())
                                            {
                                                if (!insertaUnicaClave && tipoCampo == StringTable.Text289()) { insertaUnicaClave = true; }
                                                camposClaves.Add(nombreCampo);
                                                camposClaves.Add(objValor);
                                            }
                                            if (tipoCampo != StringTable.Text288()) //para que en este momento no se añada la clave sin afectar la operación
                                            {
                                                camposCampos.Add(nombreCampo);
                                                camposCampos.Add(objValor);
                                            }
                                        }
                                    }
                                }
                                if (camposCampos.Count > 0)
                                {
                                    // Insert first when a Text289 key is present or the row has no
                                    // keys at all; otherwise update by the keys only.
                                    if (insertaUnicaClave || camposClaves.Count == 0) 
                                    {
                                        try { BD.Insert(tabla, camposCampos.ToArray()); }
                                        catch (Exception e) 
                                        {
                                            // Example: values [id, 5, name, "x"] with key columns
                                            // [id] become [name, "x"], which are then updated
                                            // where the keys match. Without a Text289 key, the
                                            // error is rethrown.
                                            if (insertaUnicaClave) 
                                            {
                                                foreach (string strClave in arrClaves)
                                                {
                                                    for (int i = 0; i < camposCampos.Count; i += 2)
                                                    {
                                                        if (camposCampos[i].Equals(strClave))
                                                        {
                                                            camposCampos.RemoveAt(i + 1);
                                                            camposCampos.RemoveAt(i);
                                                            break;
                                                        }
                                                    }
                                                }
                                                BD.Update(tabla, camposClaves.ToArray(), camposCampos.ToArray());
                                            }
                                            else { throw e; }
                                        } 
                                    }
                                    else
                                    {
                                        // The update uses the keys as the condition and the
                                        // non-key columns as values.
                                        BD.Update(tabla, camposClaves.ToArray(), camposCampos.ToArray());
                                    }
                                }
                            }
                            // Reached only when every row was written without an unhandled
                            // exception.
                            ok = true;
                        }
                    }
                    catch (Exception e) { Log.Error(e); }
                    finally
                    {
                        // Commit only on full success; otherwise cancel everything this file
                        // wrote.
                        if (ok) { BD.FinalizaTransaccion(true); } else { BD.CancelaTransaccion(); }
                    }
                }
            }
        }
    }
}
