/*
 * Turns .NET values into SQL literal text for the active connection, returning BD.strNull when the
 * value is null, missing, or a MinValue sentinel. SqlNum normalises numbers and locale-formatted
 * numeric strings to a dot decimal. SqlStr quotes and escapes text, with different escaping for
 * SQLite. SqlDate formats dates with the connection's format or a fixed one, and SqlBool maps to
 * two fixed literals. Sql chooses among these by TypeCode. In most methods an optional alternativo
 * replaces a null-like value through Conv.Null before conversion.
 */
using System;
using System.Globalization;
using Localization;
namespace Utilidades
{
    public class ConvBD
    {
        /// <summary>
        /// Método genérico para conversión con sql de valores numéricos
        /// Admitidos: Decimal, Double, int, string Null Empty o Decimal localized
        /// </summary>
        /// <param name="valor">Valor a convertir</param>
        /// <param name="alternativo">Valor a extraer en caso de nulo por defecto se habrían de definir los valores DEFAULT en BD y no utilizar este tipo de conversiones</param>
        /// <returns></returns>
        public static string SqlNum(object valor, object alternativo=null)
        {
            // This starts as the null literal and stays so when no branch below matches.
            string strValor = BD.strNull;
            if (alternativo != null) { valor = Conv.Null<object>(valor, alternativo); }
            // MinValue of the signed integer types is treated as null. Unsigned types and byte or
            // sbyte have no sentinel and are always written.
            if (valor is int && (int)valor != int.MinValue ||
                valor is short && (short)valor != short.MinValue ||
                valor is long && (long)valor != long.MinValue ||
                valor is ushort ||
                valor is uint ||
                valor is ulong ||
                valor is byte ||
                valor is sbyte)
            {
                strValor = valor.ToString();
            }
            else if (valor is double && (double)valor != double.MinValue && !double.IsNaN((double)valor) ||
                valor is decimal && (decimal)valor != decimal.MinValue ||
                valor is float && (float)valor != float.MinValue)
            {
                // ToString uses the current culture, so a comma decimal is turned into a dot.
                // Example: 1,5 under a comma culture becomes 1.5.
                strValor = valor.ToString().Replace(',', '.');
            }
            else if (valor is string)
            {
                string dec = (string)valor;
                // Text wrapped in one fixed pair of delimiters is rewritten as a fixed prefix
                // followed by the inner text.
                if (dec.StartsWith(StringTable.Text264()) && dec.EndsWith(StringTable.Text265())) { dec = StringTable.Text266() + dec.Substring(1, dec.Length - 2); }
                // If the Text38 separator appears more than once, it is treated as grouping: every
                // occurrence is removed and commas become dots.
                int iPuntoDecimal = dec.LastIndexOf(StringTable.Text38());
                if (iPuntoDecimal != -1 && dec.IndexOf(StringTable.Text38()) != iPuntoDecimal) { dec = dec.Replace(StringTable.Text38(), string.Empty).Replace(',', '.'); }
                else{
                    int iDecimalEuro = dec.LastIndexOf(StringTable.Text54());
                    // Likewise, a repeated Text54 separator is treated as grouping and removed.
                    if (iDecimalEuro != -1 && dec.IndexOf(StringTable.Text54()) != iDecimalEuro) { dec = dec.Replace(StringTable.Text54(), string.Empty); }
                    else if (iPuntoDecimal != -1 || iDecimalEuro != -1)
                    {
                        // With one of each separator, the one that comes first is the grouping
                        // mark and is removed. When Text38 is the one removed, the comma is then
                        // turned into a dot.
                        if (iPuntoDecimal != -1 && iDecimalEuro != -1)
                        {
                            if (iPuntoDecimal < iDecimalEuro)
                            {
                                dec = dec.Replace(StringTable.Text38(), string.Empty).Replace(',', '.');
                            }
                            else
                            {
                                dec = dec.Replace(StringTable.Text54(), string.Empty); 
                            }
                        }
                        else { dec = dec.Replace(',', '.'); }
                    }
                }
                double d = 0;
                // The literal is the normalised text only if it parses under the invariant
                // culture. Otherwise two fixed words, or a bare prefix, map to the same literals
                // SqlBool gives for false and true, and any other text stays the null literal.
                if (double.TryParse(dec, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d)) { strValor = dec; } else if (dec == StringTable.Text266() || ((string)valor).Equals(StringTable.Text267(), StringComparison.OrdinalIgnoreCase)) { strValor = StringTable.Text268(); } else if (((string)valor).Equals(StringTable.Text269(), StringComparison.OrdinalIgnoreCase)) { strValor = StringTable.Text270(); }
            }
            else if (valor is bool)
            {
                // Booleans become numbers: true gives "1" and false gives "0".
                strValor = Convert.ToInt16(valor).ToString();
            }
            else if (alternativo != null && valor != alternativo)
            {
                // An unconvertible value that differs from alternativo falls back to converting
                // alternativo itself.
                strValor = SqlNum(alternativo);
            }
            return strValor;
        }

        /// <summary>
        /// Conversión genérica sql en función de un objeto cualquiera (valor)
        /// </summary>
        /// <param name="valor">Valor a convertir</param>
        /// <returns></returns>
        public static string Sql(object valor)
        {
            // valor must not be null, because its runtime type chooses the conversion; use the
            // overload that takes a type for nullable input.
            return Sql(valor, valor.GetType());
        }

        /// <summary>
        /// Conversión genérica sql en función de un tipo de objeto concreto (tipo) con un valor Determinado (valor).
        /// </summary>
        /// <param name="valor">Valor a convertir</param>
        /// <param name="tipo">Tipo a convertir</param>
        /// <returns></returns>
        public static string Sql(object valor, Type tipo)
        {
            string sql = null;
            // Object and String both go through SqlStr; every numeric TypeCode goes through
            // SqlNum.
            switch (Type.GetTypeCode(tipo))
            {
                case TypeCode.Object:
                case TypeCode.String:
                    sql = SqlStr(valor); break;
                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // A numeric-typed string containing a fixed marker text is treated as null.
                    if (valor is string && ((string)valor).Contains(StringTable.Text271())) { valor = null; }
                    sql = SqlNum(valor);
                    break;
                case TypeCode.DateTime:
                    sql = SqlDate(valor);
                    break;
                case TypeCode.Boolean:
                    sql = SqlBool(valor);
                    break;
                default:
                    // Any TypeCode not listed, such as Char, DBNull or Empty, throws.
                    throw new Exception(StringTable.Text272() + tipo + StringTable.Text95());
            }
            return sql;
        }

        public static string SqlStrTrim(object valor, object alternativo = null)
        {
            return SqlStr(Conv.Trim(valor), alternativo);
        }

        public static string SqlStr(object valor, object alternativo = null)
        {
            string strValor = BD.strNull;
            if (alternativo != null) { valor = Conv.Null(valor, alternativo); }// Hay que pasar el null por que si no se produce un error.
            // After the alternativo substitution, null gives the null literal immediately.
            if (valor == null) { return strValor; }
            // A DateTime is quoted as a date rather than as text.
            if (valor is DateTime) { strValor = SqlDate(valor); }
            else if (valor is string || !Test.IsNull(valor))
            {
                try
                {
                    string strAuxiliar = valor as string ?? Convert.ToString(valor);
                    if (strAuxiliar == null) { return strValor; }
                    BD.ConfiguracionBD confBD = BD.GetInfo();
                    // A missing configuration is logged, and the text is still quoted using the
                    // escaping for engines other than SQLite.
                    if (confBD == null) { Log.Error(StringTable.Text273(), false); }
                    if (confBD != null && confBD.tipo == BD.ConfiguracionBD.TipoBD.SQLite)
                    {
                        // SQLite gets a single replacement inside the quotes; other engines first
                        // get one more replacement.
                        strValor = string.Format(StringTable.Text274(), strAuxiliar.Replace(StringTable.Text170(), StringTable.Text275()));
                    }
                    else
                    {
                        strValor = string.Format(StringTable.Text274(), strAuxiliar.Replace(StringTable.Text276(), StringTable.Text277()).Replace(StringTable.Text170(), StringTable.Text278()));
                    }
                }
                catch (Exception e) { Log.Error(StringTable.Text279() + (valor != null ? valor.ToString() : null), e); if (valor != null) { try { Log.Error(StringTable.Text279() + (valor != null ? valor.ToString() : null) + StringTable.Text46() + valor.GetType()?.ToString() + StringTable.Text46() + (valor as string), false); } catch { }} }
            }
            return strValor;
        }

        /// <summary>
        /// Prepends one fixed operator text before the null literal and a different one before any
        /// other value, so the result can follow a column name directly.
        /// </summary>
        public static string SqlStrOperador(object valor, object alternativo = null)
        {
            string strValor = SqlStr(valor, alternativo);
            if (strValor == BD.strNull)
            {
                strValor = StringTable.Text280() + strValor;
            }
            else
            {
                strValor = StringTable.Text138() + strValor;                
            }
            return strValor;
        }

        /// <summary>
        /// Same pattern as SqlStrOperador, but a different fixed text goes before the null literal.
        /// </summary>
        public static string SqlStrWhere(object valor, object alternativo = null)
        {
            string strValor = SqlStr(valor, alternativo);
            if (strValor != BD.strNull)
            {
                strValor = StringTable.Text138() + strValor;
            }
            else
            {
                strValor = StringTable.Text139() + strValor;               
            }
            return strValor;
        }

        public static string SqlTimeGenerico(object valor, object alternativo = null)
        {
            // A null format makes DateTime use its default format, and a fixed character is then
            // replaced in the result.
            return SqlDate(valor, alternativo, null).Replace(StringTable.Text170(), StringTable.Text12());
        }

        public static string SqlDate(object valor, object alternativo = null)
        {
            BD.ConfiguracionBD confBD = BD.GetInfo();
            // Needs an active configuration, because its date-time format is read without a null
            // check.
            return SqlDate(valor, alternativo, confBD.FormatoFechaHora());
        }

        public static string SqlDateGenerico(object valor, object alternativo = null)
        {
            // Uses a fixed format whatever the connection is.
            return SqlDate(valor, alternativo, StringTable.Text169());
        }

        public static string SqlDate(object valor, object alternativo, string formato)
        {
            string strValor = BD.strNull;
            if (alternativo != null) { valor = Conv.Null<object>(valor, alternativo); }
            if (valor is DateTime)
            {
                // DateTime.MinValue stays the null literal; otherwise the formatted value has
                // Text38 replaced with Text151 and is quoted.
                if (((DateTime)valor) != DateTime.MinValue) { strValor = string.Format(StringTable.Text274(), ((DateTime)valor).ToString(formato).Replace(StringTable.Text38(), StringTable.Text151())); }
            }
            else if (valor is TimeSpan)
            {
                // TimeSpan uses its own ToString rather than the format, with the same replacement
                // and quoting.
                if (((TimeSpan)valor) != TimeSpan.MinValue) { strValor = string.Format(StringTable.Text274(), ((TimeSpan)valor).ToString().Replace(StringTable.Text38(), StringTable.Text151())); };
            }
            else if (valor is string)
            {
                // One fixed word, in any case, maps to the connection's expression for the current
                // time.
                if (((string)valor).Equals(StringTable.Text281(), StringComparison.OrdinalIgnoreCase)) { strValor = BD.GetInfo().Now(); }
                else
                {
                    DateTime dt = DateTime.MinValue;
                    // Three parses are tried in order: culture-general, exact format, and exact
                    // format cut at the first Text112. Failure is logged unless the string is
                    // empty.
                    if (!DateTime.TryParse((string)valor, out dt) && !DateTime.TryParseExact((string)valor, formato, CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) && !DateTime.TryParseExact((string)valor, formato?.Remove(formato.IndexOf(StringTable.Text112())), CultureInfo.CurrentCulture, DateTimeStyles.None, out dt) && (string)valor != string.Empty) { Log.Error(StringTable.Text282() + (string)valor + StringTable.Text283(), false); }
                    // When every parse fails, dt is DateTime.MinValue.
                    if (!Test.IsNull(dt)) { strValor = string.Format(StringTable.Text274(), dt.ToString(formato).Replace(StringTable.Text38(), StringTable.Text151())); }
                }
            }
            return strValor;
        }

        public static string SqlBool(object valor, object alternativo = null)
        {
            string strValor = BD.strNull;
            bool? bValor = null;
            if (alternativo != null) { valor = Conv.Null<object>(valor, alternativo); }
            if (valor is bool) { bValor = (bool)valor; }
            else if (valor is string)
            {
                // The two boolean literals pass through unchanged, so output from SqlBool can be
                // passed back in.
                if ((string)valor == StringTable.Text268() || (string)valor == StringTable.Text270()) { return (string)valor; }
                // bool.TryParse accepts "true" or "false" in any case; any other text leaves the
                // null literal.
                if(bool.TryParse((string)valor, out bool b)) { bValor = b; }
            }
            else if(valor != null) { try { bValor = Convert.ToBoolean(valor); } catch { } }
            if (bValor != null)
            {
                if ((bool)bValor) { strValor = StringTable.Text270(); } else { strValor = StringTable.Text268(); }
            }
            return strValor;
        }
    }
}
