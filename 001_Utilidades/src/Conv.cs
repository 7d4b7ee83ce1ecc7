/*
 * Converts loosely typed values into double, int, long, bool, string, DateTime and TimeSpan, and
 * returns a caller-given or sentinel fallback instead of throwing. Newtonsoft JValue wrappers are
 * unwrapped first by GetFromJValue. Numeric text goes through StringToNum, which makes the group
 * and decimal separators agree before parsing, and date text goes through Date, which tries
 * culture parsing, fixed formats and OLE Automation numbers in turn. String helpers cut, pad,
 * trim, split and join text, and Escape and NoEscape number separator tokens so that Join2, Split
 * and the dictionary helpers round-trip. CSVToTable parses delimited lines into a DataTable,
 * FilaToString and DataTableToString write the same quoting back, and the HTML methods render
 * tables as markup. Shared static state is limited to the format, regex and character-table fields
 * plus the Rand.evitarUltimoValor flag, which Spin switches off while it picks options.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Util;
using static Utilidades.Conv;

namespace Utilidades
{
    /// <summary>
    /// Every member is static, several as extension methods on string, so the fields below are
    /// shared by all callers and are built once when the type is initialised.
    /// </summary>
    public static class Conv
    {
        public static double Num(object valor, double alternativo = double.MinValue, int? decimales = null)
        {
            // Unwrapping first lets a JValue that holds text take the string branch below.
            valor = GetFromJValue(valor);

            // Text returns here, before the rounding step at the end, so decimales does not round
            // string input; NumRound("7.456") comes back unrounded.
            if (valor is string)
            {
                return StringToNum(valor, alternativo);
            }

            double resultado = alternativo;

            // Values that Test.IsNull rejects keep alternativo without any call to Convert.
            if (!Test.IsNull(valor))
            {
                try
                { resultado = Convert.ToDouble(valor); }
                catch
                {
                    if (valor is string)
                    {
                        resultado = StringToNum(valor, alternativo);
                    }
                }
            }

            // Rounding happens only when decimales is supplied, and it uses Math.Round's
            // midpoint-to-even rule, so 0.125 rounded to two decimals gives 0.12. The fallback is
            // rounded too when it was chosen.
            if (decimales.HasValue && decimales != double.MinValue)
            { resultado = Math.Round(resultado, decimales.Value); }

            return resultado;
        }

        /// <summary>
        /// Note the argument order: the decimal count comes second here but third in Num. With the
        /// default of two decimals, 7.456 as a double gives 7.46.
        /// </summary>
        public static double NumRound(object valor, int decimales = 2, double alternativo = double.MinValue)
        {
            return Num(valor, alternativo, decimales);
        }

        /// <summary>
        /// Number format of the culture named by ja.ju.cs(). It is created with user overrides
        /// disabled, so the machine's regional settings cannot change its separators, and NumEN
        /// uses it for every call.
        /// </summary>
        public static NumberFormatInfo numFormatEN = new CultureInfo(ja.ju.cs(), false).NumberFormat;

        public static double Num(object valor, NumberFormatInfo info, double alternativo = double.NaN)
        {
            valor = GetFromJValue(valor);

            if (info == null)
            { return Num(valor, alternativo); }

            double resultado = alternativo;

            try
            { resultado = Convert.ToDouble(valor, info); }
            catch
            {
                if (valor is string)
                {
                    resultado = StringToNum(valor, alternativo);
                }
            }
            return resultado;
        }

        public static double NumEN(object valor, double alternativo = double.NaN)
        {
            valor = GetFromJValue(valor);

            double resultado = alternativo;

            try
            { resultado = Convert.ToDouble(valor, numFormatEN); }
            catch
            {
                if (valor is string)
                {
                    resultado = StringToNum(valor, alternativo);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Passing null as info makes the main overload use NumberFormatInfo.CurrentInfo.
        /// </summary>
        public static double StringToNum(object valor, double alternativo = double.NaN)
        {
            return StringToNum(valor, null, alternativo);
        }

        /// <summary>
        /// part is a flat list: even positions are search values and odd positions replace them. In
        /// Ninguna mode the pairs are plain substring replacements applied one after another to the
        /// running result.
        /// </summary>
        public static string ReplaceMulti(object text, params object[] part)
        {
            return ReplaceMulti(text, Test.TipoComparacion.Ninguna, part);
        }

        /// <summary>
        /// valorElse is returned whenever the result equals the input, which also happens when a
        /// pair matched but replaced text with identical text.
        /// </summary>
        public static string ReplaceMultiElse(object text, object valorElse, params object[] part)
        {
            string resultado = ReplaceMulti(text, Test.TipoComparacion.Ninguna, part);
            if (Str(text) == Str(resultado))
            { return Str(valorElse); }
            else
            { return resultado; }
        }

        /// <summary>
        /// Builds one pair per column: the column name wrapped between ja.ju.BT() and ja.ju.Bt() is
        /// the search value and the row's cell is the replacement. A template that contains those
        /// wrapped names is therefore filled from the row.
        /// </summary>
        public static string ReplaceMulti(object text, DataRow row)
        {
            List<object> list = new List<object>();
            foreach (DataColumn c in row.Table.Columns)
            {
                list.Add(ja.ju.BT() + c.ColumnName + ja.ju.Bt());
                list.Add(row[c]);
            }

            return ReplaceMulti(text, Test.TipoComparacion.Ninguna, list.ToArray());
        }

        /// <summary>
        /// In Igual mode the first pair whose search value equals the whole input, ignoring case,
        /// replaces the entire result. ReplaceMultiIgual("b", "A", "1", "B", "2") returns "2", and
        /// input that matches no pair comes back unchanged.
        /// </summary>
        public static string ReplaceMultiIgual(object text, params object[] part)
        {
            return ReplaceMulti(text, Test.TipoComparacion.Igual, part);
        }

        public static string ReplaceMultiIgualElse(object text, object valorElse, params object[] part)
        {
            string resultado = ReplaceMulti(text, Test.TipoComparacion.Igual, part);
            if (Str(text) == Str(resultado))
            { return Str(valorElse); }
            else
            { return resultado; }
        }

        /// <summary>
        /// In Contiene mode the first pair whose search value occurs anywhere in the input replaces
        /// the whole input with its value, not just the matched part.
        /// </summary>
        public static string ReplaceMultiContiene(object text, params object[] part)
        {
            return ReplaceMulti(text, Test.TipoComparacion.Contiene, part);
        }

        public static string ReplaceMultiContieneElse(object text, object valorElse, params object[] part)
        {
            string resultado = ReplaceMulti(text, Test.TipoComparacion.Contiene, part);
            if (Str(text) == Str(resultado))
            { return Str(valorElse); }
            else
            { return resultado; }
        }

        /// <summary>
        /// Empty text or a missing pair array returns the text as it is. Plain pairs accumulate
        /// their replacements in resultado. A comparison pair tests the untouched input and, on a
        /// match, overwrites resultado, discarding what earlier plain pairs had replaced.
        /// </summary>
        public static string ReplaceMulti(object text, Test.TipoComparacion tipoC, params object[] part)
        {
            string resultado = Str(text);
            if (Test.IsEmpty(resultado) || !Test.ArrayExist(part))
            { return resultado; }

            // The loop steps by two. With an odd count the last search value has no partner and t2
            // stays null.
            for (int i = 0; i < part.Length; i += 2)
            {
                // The mode is reset for every pair, so a marker on one search value changes only
                // that pair.
                Test.TipoComparacion tipoComparacion = tipoC;
                string t1 = Str(part[i]);
                string t2 = null;
                if (i + 1 < part.Length)
                { t2 = Str(part[i + 1]); }

                // A search value that starts and/or ends with ja.ju.BU() switches this pair to a
                // comparison, and one character is cut from each marked end. At both ends it
                // becomes Contiene, only at the start TerminaPor, and only at the end EmpiezaPor.
                // A value that contains it only in the middle keeps the call's mode.
                if (t1.Contains(ja.ju.BU()))
                {
                    if (t1.StartsWith(ja.ju.BU()) && t1.EndsWith(ja.ju.BU()))
                    {
                        tipoComparacion = Test.TipoComparacion.Contiene;
                        t1 = t1.Substring(1, t1.Length - 2);
                    }
                    else if (t1.StartsWith(ja.ju.BU()))
                    {
                        tipoComparacion = Test.TipoComparacion.TerminaPor;
                        t1 = t1.Substring(1);
                    }
                    else if (t1.EndsWith(ja.ju.BU()))
                    {
                        tipoComparacion = Test.TipoComparacion.EmpiezaPor;
                        t1 = t1.Remove(t1.Length - 1);
                    }
                }

                if(tipoComparacion != Test.TipoComparacion.Ninguna)
                {
                    // Matching uses the original text argument and ignores case, so replacements
                    // made by earlier plain pairs do not affect which comparison pair wins.
                    if(!Test.Comparar(text, t1, tipoComparacion, StringComparison.OrdinalIgnoreCase))
                    { continue; }
                    // A matching comparison pair with no replacement value makes the whole call
                    // return null.
                    if(t2 == null)
                    { return null; }
                    resultado = t2;
                    break;
                }

                // In plain mode every occurrence is replaced, and a missing replacement deletes
                // the search value: ReplaceMulti("a-b-c", "-") gives "abc".
                resultado = resultado.Replace(t1, Null(t2, string.Empty));
            }
            return resultado;
        }

        /// <summary>
        /// Null or empty input and an empty search value return the input as it is, because
        /// string.Replace rejects an empty search value.
        /// </summary>
        public static string Replace(object text, string part1, string part2 = "")
        {
            string resultado = Str(text);
            if (Test.IsEmpty(resultado) || string.IsNullOrEmpty(part1) || resultado == null)
            { return resultado; }

            return resultado.Replace(part1, part2);
        }

        /// <summary>
        /// Only the first occurrence is swapped: ReplaceFirst("a.b.c", ".", "-") gives "a-b.c".
        /// Text without the search value is returned unchanged.
        /// </summary>
        public static string ReplaceFirst(object text, string part1, string part2 = "")
        {
            string resultado = Str(text);
            if (Test.IsEmpty(resultado) || string.IsNullOrEmpty(part1) || resultado == null)
            { return resultado; }

            if (resultado.Contains(part1))
            { resultado = resultado.Remove(resultado.IndexOf(part1)) + part2 + resultado.Substring(resultado.IndexOf(part1) + part1.Length); }

            return resultado;
        }

        /// <summary>
        /// Replaces every occurrence and then trims the result; null input gives null.
        /// </summary>
        public static string ReplaceTrim(object text, string part1, string part2 = "")
        {
            return Trim(Replace(text, part1, part2));
        }

        /// <summary>
        /// Each part is replaced in turn by ja.ju.F(), and the result is always trimmed. Null text
        /// skips the replacements, and Trim then returns null.
        /// </summary>
        public static string ReplaceToEmpty(object text, params string[] parts)
        {
            if (!Test.IsNull(text) && parts != null && parts.Length != 0)
            {
                foreach (string p in parts)
                { text = Replace(text, p, ja.ju.F()); }
            }

            return Trim(text);
        }

        /// <summary>
        /// Three patterns are tried in order. A hit on the first or second passes the first result
        /// to StringToNum with the current culture. A hit on only the third goes through Int and so
        /// comes back as a rounded whole number. No hit on any pattern returns alternativo.
        /// </summary>
        public static double RegularExpresionToNum(object valor, double alternativo=double.NaN)
        {
            string resultado = Str(valor);

            var match = ExpresionRegular.GetResultado(ja.ju.Bu(), resultado);
            if (match == null)
            {
                match = ExpresionRegular.GetResultado(ja.ju.BV(), resultado);
                if (match == null)
                {
                    match = ExpresionRegular.GetResultado(ja.ju.Bv(), resultado);
                    if (match == null)
                    { return alternativo; }
                    else
                    { return Int(match[0]); }
                }
            }
            resultado = match[0];
            return StringToNum(resultado, null, alternativo);
        }

        /// <summary>
        /// Turns text into a double after making its separators agree with info's currency group
        /// and decimal separators; numeric non-string values go to Num instead. Any exception is
        /// swallowed and alternativo is returned. This includes null text reaching LastIndexOf and
        /// Double.Parse rejecting the cleaned text.
        /// </summary>
        public static double StringToNum(object valor, NumberFormatInfo info, double alternativo = double.NaN)
        {
            double resultado = alternativo;
            try
            {
                if (!Test.NumType(valor) || valor is string)
                {
                    if (info == null)
                    { info = NumberFormatInfo.CurrentInfo; }
                    string texto = Conv.Trim(valor);
                    // Text that matches the ja.ju.BW() pattern returns alternativo at once,
                    // without parsing.
                    if (texto != null && ExpresionRegular.ValidaCadena(ja.ju.BW(), texto))
                    { return resultado; }

                    // ja.ju.Bw() and ja.ju.BX() are removed before the separators are examined, so
                    // they cannot shift the positions measured below.
                    if (texto != null && texto.Contains(ja.ju.Bw()))
                        texto = texto.Replace(ja.ju.Bw(), string.Empty).Trim();

                    if (texto != null && texto.Contains(ja.ju.BX()))
                        texto = texto.Replace(ja.ju.BX(), string.Empty);

                    // The last positions of the two separators decide how the text is read. With
                    // group ',' and decimal '.': "1.234,56" has both and the group comes last, so
                    // '.' is dropped and ',' becomes '.', giving 1234.56. "1,234.56" is left for
                    // Double.Parse. "1.234.567" repeats the decimal separator, so all of them are
                    // dropped, giving 1234567. A repeated group separator, as in "1,234,567", is
                    // also removed entirely.
                    int lastGS = texto.LastIndexOf(info.CurrencyGroupSeparator);
                    int lastDS = texto.LastIndexOf(info.CurrencyDecimalSeparator);
                    if (lastGS != -1 && lastDS != -1)
                    {
                        if (lastGS > lastDS)
                        { texto = texto.Replace(info.CurrencyDecimalSeparator, string.Empty).Replace(info.CurrencyGroupSeparator, info.CurrencyDecimalSeparator); }
                    }
                    else if (lastDS != -1 && texto.IndexOf(info.CurrencyDecimalSeparator) < lastDS)
                    { texto = texto.Replace(info.CurrencyDecimalSeparator, string.Empty); }
                    else if (lastGS != -1 && texto.IndexOf(info.CurrencyGroupSeparator) < lastGS)
                    { texto = texto.Replace(info.CurrencyGroupSeparator, string.Empty); }
                    else if (lastGS != -1)
                    {
                        // A single group separator is judged by its position. With exactly three
                        // characters after it ("1,234": length 5 minus index 1 is 4) it is a
                        // thousands mark and is removed. Otherwise ("1,5") it becomes the decimal
                        // separator, giving 1.5.
                        if (texto.Length - lastGS == 4)
                        { texto = texto.Replace(info.CurrencyGroupSeparator, string.Empty); }
                        else
                        { texto = texto.Replace(info.CurrencyGroupSeparator, info.CurrencyDecimalSeparator); }
                    }

                    // Parsing still uses info, so the rewritten text must match info's separators;
                    // a rejection lands in the catch and returns alternativo.
                    return Double.Parse(texto, info);
                }
                else
                {
                    return Conv.Num(valor);
                }
            }
            catch (Exception)
            {
            }
            return resultado;
        }

        /// <summary>
        /// Strings are parsed as doubles and rounded with Math.Round's midpoint-to-even rule, so
        /// "2.5" gives 2 and "3.5" gives 4. Other values use Convert.ToInt32, which also rounds to
        /// even. Failures keep alternativo.
        /// </summary>
        public static int Int(object valor, int alternativo = int.MinValue, bool negativoACero = false)
        {
            valor = GetFromJValue(valor);

            int resultado = alternativo;

            if (valor is string)
            { resultado = (int)Math.Round(StringToNum(valor, alternativo)); }
            else if (!Test.IsNull(valor))
            {
                try
                { resultado = Convert.ToInt32(valor); }
                catch
                {
                    // The retry through Num lets values that Convert.ToInt32 rejects still produce
                    // a number. If the retry fails too, for example with a double outside the
                    // Int32 range, alternativo survives.
                    try
                    { resultado = Convert.ToInt32(Conv.Num(valor)); }
                    catch
                    {
                    }
                }
            }

            // The clamp runs after the fallback, so with negativoACero the default int.MinValue
            // for unreadable input becomes 0.
            if (negativoACero && resultado < 0)
            { resultado = 0; }

            return resultado;
        }

        /// <summary>
        /// Same steps as Int for 64-bit values, without the negative clamp. Integer text is read
        /// exactly; other strings travel through StringToNum as a double, which is exact for the
        /// default long.MinValue.
        /// </summary>
        public static long Int64(object valor, long alternativo = long.MinValue)
        {
            valor = GetFromJValue(valor);

            if (valor is string && long.TryParse((string)valor, out long entero))
            { return entero; }
            if (valor is string)
            { return (long)Math.Round(StringToNum(valor, alternativo)); }

            long resultado = alternativo;

            if (!Test.IsNull(valor))
            {
                try
                { resultado = Convert.ToInt64(valor); }
                catch
                {
                    try
                    { resultado = Convert.ToInt64(Conv.Num(valor)); }
                    catch
                    {
                    }
                }
            }

            return resultado;
        }

        public static double? NumNull(object valor)
        {
            double? resultado = null;
            try
            { resultado = Convert.ToDouble(valor); }
            catch
            {
            }
            return resultado;
        }


        /// <summary>
        /// The absolute value is formatted with ja.ju.BY() when it is whole and with ja.ju.Bx()
        /// otherwise. Negatives are then wrapped between ja.ju.By() and ja.ju.BZ(), and other
        /// values get ja.ju.Bz() in front. When Test.IsNull rejects the converted number,
        /// retornaNulo chooses between null and an empty string.
        /// </summary>
        public static string IntToDolar(object valor, bool retornaNulo = true)
        {
            string resultado = null;
            double num = Num(valor);
            if (!Test.IsNull(num))
            {
                resultado = ((int)num == num) ? Math.Abs(num).ToString(ja.ju.BY()) : Math.Abs(num).ToString(ja.ju.Bx());
                if (num < 0)
                { resultado = ja.ju.By() + resultado + ja.ju.BZ(); }
                else
                { resultado = ja.ju.Bz() + resultado; }
            }
            else if (!retornaNulo)
            { resultado = string.Empty; }

            return resultado;
        }

        /// <summary>
        /// With caracterDecimal, a new culture-independent NumberFormatInfo supplies only that
        /// decimal separator, and numDecimales builds the format from ja.ju.bA(). Without either
        /// option the value's own ToString is used, so string input passes through unparsed.
        /// </summary>
        public static string NumToStr(object valor, bool retornaNulo = true, int numDecimales = -1, string caracterDecimal = null)
        {
            string resultado = null;
            if (!Test.IsNull(valor))
            {
                if (caracterDecimal != null)
                {
                    var formatInfo = new NumberFormatInfo();
                    formatInfo.NumberDecimalSeparator = caracterDecimal;
                    if (numDecimales != -1)
                    { resultado = Num(valor).ToString(string.Format(ja.ju.bA(), numDecimales), formatInfo); }
                    else
                    { resultado = Num(valor).ToString(formatInfo); }
                }
                else
                {
                    if (numDecimales != -1)
                    { resultado = Num(valor).ToString(string.Format(ja.ju.bA(), numDecimales)); }
                    else
                    { resultado = valor.ToString(); }
                }
            }
            else if (!retornaNulo)
            { resultado = string.Empty; }

            return resultado;
        }

        /// <summary>
        /// Bounds only from above: Limit(12, 10) is 10, and negative values pass through unchanged.
        /// </summary>
        public static int Limit(int num, int max)
        {
            if (num > max)
            { return max; }
            return num;
        }

        /// <summary>
        /// Uses Default&lt;T&gt; as the fallback, so a failed int conversion returns int.MinValue,
        /// the same value Int itself returns.
        /// </summary>
        public static T Generic<T>(object valor)
        {
            return Generic(valor, Default<T>());
        }

        /// <summary>
        /// The sentinels match the fallbacks of Int, Int64, Num and Date: MinValue for int, long,
        /// double and DateTime, zero for TimeSpan, and default(T) for every other type.
        /// </summary>
        public static T Default<T>()
        {
            if (typeof(T) == typeof(int))
            { return (T)Convert.ChangeType(int.MinValue, typeof(T)); }
            else if (typeof(T) == typeof(long))
            { return (T)Convert.ChangeType(long.MinValue, typeof(T)); }
            else if (typeof(T) == typeof(double))
            { return (T)Convert.ChangeType(double.MinValue, typeof(T)); }
            else if (typeof(T) == typeof(TimeSpan))
            { return (T)Convert.ChangeType(TimeSpan.Zero, typeof(T)); }
            else if (typeof(T) == typeof(DateTime))
            { return (T)Convert.ChangeType(DateTime.MinValue, typeof(T)); }
            else
            { return default(T); }
        }

        /// <summary>
        /// Unwraps JValue, maps DBNull and null to def, and then picks either a direct cast or one
        /// of this class's converters.
        /// </summary>
        public static T Generic<T>(object valor, T def)
        {
            valor = GetFromJValue(valor);

            if (valor is DBNull)
            {
                // When T can hold DBNull, such as object, and def is null, DBNull is returned as
                // the value itself. Otherwise DBNull is treated as null and def is returned.
                if (typeof(T).IsAssignableFrom(typeof(DBNull)) && def == null)
                { return (T)valor; }
                else
                { valor = null; }
            }
            if (valor == null)
                return def;

            object resultado = null;

            // Targets whose TypeCode is Object, such as nullable types, TimeSpan and classes, and
            // values already of type T skip the converters. A nullable target uses
            // Convert.ChangeType to its underlying type, so Generic<int?>("5") gives 5. A DateTime
            // asked for as TimeSpan yields its TimeOfDay. Anything else is cast directly and
            // throws when the types differ.
            if (valor != null && (Type.GetTypeCode(typeof(T)) == TypeCode.Object || valor.GetType() == typeof(T)))
            {
                if (Nullable.GetUnderlyingType(typeof(T)) != null)
                { resultado = (T)Convert.ChangeType(valor, Nullable.GetUnderlyingType(typeof(T))); }
                else if (def is TimeSpan && valor is DateTime)
                { resultado = ((DateTime)valor).TimeOfDay; }
                else
                { resultado = (T)valor; }
            }
            else
            {
                // Primitive targets reuse this class's converters and their sentinel fallbacks.
                // Types without a case, such as decimal or float, throw.
                switch (Type.GetTypeCode(typeof(T)))
                {
                    case TypeCode.String:
                        resultado = Str(valor);
                        break;
                    case TypeCode.Double:
                        resultado = Num(valor);
                        break;
                    case TypeCode.Int32:
                        resultado = Int(valor);
                        break;
                    case TypeCode.Int64:
                        resultado = Int64(valor);
                        break;
                    case TypeCode.DateTime:
                        resultado = Date(valor);
                        break;
                    case TypeCode.Boolean:
                        resultado = Bool(valor);
                        break;
                    case TypeCode.Object:
                        resultado = valor;
                        break;
                    default:
                        throw new Exception(ja.ju.ba() + typeof(T) + ja.ju.bB());
                }
            }
            return (T)resultado;
        }

        /// <summary>
        /// Picks the converter from tipo's TypeCode like Generic&lt;T&gt; does, but has no Int64
        /// case; other codes throw.
        /// </summary>
        public static object Generic(object valor, Type tipo)
        {
            object resultado = null;
            switch (Type.GetTypeCode(tipo))
            {
                case TypeCode.String:
                    resultado = Str(valor);
                    break;
                case TypeCode.Double:
                    resultado = Num(valor);
                    break;
                case TypeCode.Int32:
                    resultado = Int(valor);
                    break;
                case TypeCode.DateTime:
                    resultado = Date(valor);
                    break;
                case TypeCode.Boolean:
                    resultado = Bool(valor);
                    break;
                default:
                    throw new Exception(ja.ju.ba() + tipo + ja.ju.bB());
            }
            return resultado;
        }

        /// <summary>
        /// Counts how many whole blocks of minutos lie between now and fecha, negative for past
        /// dates. The cast truncates TotalMinutes before the integer division, so a date 95 minutes
        /// ahead with 30-minute blocks gives 3. The sentinel dates map straight to the int
        /// extremes. A minutos of 0 is logged and yields 0.
        /// </summary>
        public static int TramoDate(DateTime fecha, int minutos)
        {
            int resultado = 0;
            try
            {
                if (fecha == DateTime.MaxValue)
                { resultado = int.MaxValue; }
                else if (fecha == DateTime.MinValue)
                { resultado = int.MinValue; }
                else
                {
                    resultado = (int)(fecha - DateTime.Now).TotalMinutes / minutos;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return resultado;
        }

        /// <summary>
        /// Integer division truncates, so Tramo(7, 3) is 2. A max of 0 throws inside, is logged and
        /// returns 0.
        /// </summary>
        public static int Tramo(int valor, int max)
        {
            int resultado = 0;
            try
            {
                resultado = valor / max;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            return resultado;
        }

        /// <summary>
        /// Whatever Test.IsNull reports becomes 0; every other value, negatives included, is
        /// returned as it is.
        /// </summary>
        public static int NullToCero(int valor)
        {
            if (!Test.IsNull(valor))
            { return valor; }
            return 0;
        }

        public static double NullToCero(double valor)
        {
            if (!Test.IsNull(valor))
            { return valor; }
            return 0;
        }

        /// <summary>
        /// Negative values become 0 and zero or positive values are returned unchanged.
        /// </summary>
        public static int Positivo(int valor)
        {
            if (valor >= 0)
            { return valor; }
            return 0;
        }

        /// <summary>
        /// NaN fails the &gt;= test, so it is returned as 0 as well.
        /// </summary>
        public static double Positivo(double valor)
        {
            if (valor >= 0)
            { return valor; }
            return 0;
        }

        /// <summary>
        /// Returns trimmed text; null or empty input becomes an empty string through Trim's def.
        /// </summary>
        public static string NullToEmpty(object valor)
        {
            return Trim(valor, string.Empty);
        }

        /// <summary>
        /// Non-empty values come back untrimmed; only values that Test.IsEmpty rejects become null.
        /// </summary>
        public static string EmptyToNull(object valor)
        {
            if (!Test.IsEmpty(valor))
            { return Str(valor); }
            return null;
        }

        /// <summary>
        /// Test.IsNull decides, so the check works for value types as well as references; the value
        /// itself is never converted.
        /// </summary>
        public static T Null<T>(T valor, T alternativo)
        {
            if (Test.IsNull(valor))
            { return alternativo; }
            return valor;
        }

        /// <summary>
        /// When the value converts to 0, or to something Test.IsNull rejects, the first alternative
        /// that Null(i, 0) does not turn into 0 replaces it. NullOrCero("0", 0, 5, 7) gives 5. With
        /// no such alternative the conversion result is kept, possibly Int's int.MinValue fallback.
        /// </summary>
        public static int NullOrCero(object valor, params int[] alternativos)
        {
            int resultado = Int(valor);
            if (Test.IsNull(resultado) || resultado == 0)
            {
                if (Test.ArrayExist(alternativos))
                {
                    foreach (int i in alternativos)
                    {
                        if (Null(i, 0) != 0)
                        {
                            resultado = i;
                            break;
                        }
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Zero, and anything Num cannot read (its fallback here is 0), gives default(T); every
        /// other value goes through Generic&lt;T&gt;.
        /// </summary>
        public static T CeroToNull<T>(object valor)
        {
            if (Num(valor, 0) != 0)
            { return Generic<T>(valor); }
            return default(T);
        }

        /// <summary>
        /// Uses string.IsNullOrEmpty, so whitespace-only text counts as present and is returned as
        /// it is; the alternatives are checked the same way.
        /// </summary>
        public static string NullOrEmpty(object valor, params string[] alternativos)
        {
            string resultado = Str(valor);
            if (string.IsNullOrEmpty(resultado) && Test.ArrayExist(alternativos))
            {
                foreach (string i in alternativos)
                {
                    if (!string.IsNullOrEmpty(i))
                    {
                        resultado = i;
                        break;
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Text is handled first. If nothing is left after GetLetrasYNumeros the result is false. A
        /// case-insensitive equality with ja.ju.bb() gives true and with ja.ju.bC() gives false.
        /// Numeric text is true only above zero, so "-3" is false. Anything else goes to
        /// Boolean.TryParse and then to Convert.ToBoolean.
        /// </summary>
        public static bool Bool(object valor, bool alternativo = false)
        {
            bool resultado = alternativo;

            valor = GetFromJValue(valor);

            if (valor is bool)
            { resultado = (bool)valor; }
            else if (!Test.IsNull(valor))
            {
                if (valor is string)
                {
                    if (Test.IsEmpty(GetLetrasYNumeros(valor, ja.ju.F())))
                    { return false; }

                    if (Test.Comparar(valor, ja.ju.bb(), Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase))
                    { return true; }

                    if (Test.Comparar(valor, ja.ju.bC(), Test.TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase))
                    { return false; }

                    if (Test.Num(valor))
                    { return Num(valor) > 0; }
                }

                // Boolean.TryParse writes false into resultado when it fails, so alternativo no
                // longer applies from here on. A value that is neither numeric nor accepted by
                // Convert.ToBoolean returns false.
                if (!Boolean.TryParse(Str(valor), out resultado))
                {
                    try
                    {
                        // Non-string numbers such as 2 reach this test after TryParse rejects
                        // their text, and they follow the same above-zero rule.
                        if (Test.Num(valor))
                        { return Num(valor) > 0; }

                        resultado = Convert.ToBoolean(valor);
                    }
                    catch
                    {
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// Strings are returned as they are, without trimming. Other values use ToString, and
        /// values Test.IsNull rejects give alternativo.
        /// </summary>
        public static string Str(object valor, string alternativo = null)
        {
            string resultado = alternativo;

            valor = GetFromJValue(valor);

            if (valor is string)
            { resultado = (string)valor; }
            else if (!Test.IsNull(valor))
            { resultado = valor.ToString(); }
            return resultado;
        }

        /// <summary>
        /// The date part comes from fecha and the time of day from hora. The time is added as
        /// fractional minutes, so seconds are kept. A null fecha skips both steps, and then
        /// alternativo, converted by Date, is the only source.
        /// </summary>
        public static DateTime? DateAndTime(object fecha, object hora, object alternativo = null)
        {
            DateTime? resultado = null;
            if (fecha != null)
            {
                resultado = Conv.Date(fecha).Date;
            }

            if (fecha != null)
            {
                if(fecha == null)
                { resultado = DateTime.MinValue; }
                resultado = resultado.Value.AddMinutes(Date(hora).TimeOfDay.TotalMinutes);
            }

            if (!resultado.HasValue && alternativo != null)
            { resultado = Date(alternativo); }

            return resultado;
        }

        public static DateTime Date(object valor, object alternativo = null)
        {
            return Date(valor, null, alternativo);
        }

        /// <summary>
        /// Returns DateTime.MinValue when nothing can be read and logs any unexpected exception, so
        /// callers test the result against that sentinel.
        /// </summary>
        public static DateTime Date(object valor, string formato, object alternativo)
        {
            DateTime resultado = DateTime.MinValue;
            try
            {
                valor = GetFromJValue(valor);

                // Empty returns text, so once an alternativo is supplied even a DateTime input is
                // turned into its string form and parsed again by the branches below.
                if (alternativo != null)
                    valor = Empty(valor, alternativo);

                // A TimeSpan becomes a DateTime on the minimal date, which DateToString later
                // shows as a time only.
                if (valor is DateTime)
                { resultado = (DateTime)valor; }
                else if (valor is TimeSpan)
                { resultado = DateTime.MinValue + (TimeSpan)valor; }
                else
                {
                    // Text that matches ja.ju.bc() has ja.ju.aN() replaced by ja.ju.bD() before
                    // the other tests run.
                    if (valor is string && ExpresionRegular.ValidaCadena(ja.ju.bc(), (string)valor))
                    { valor = (valor as string).Replace(ja.ju.aN(), ja.ju.bD()); }


                    // Doubles are read as OLE Automation dates. So is numeric text that contains
                    // neither ja.ju.bD() nor ja.ju.bd(), does not start with ja.ju.bE() and is not
                    // eight characters long. Eight-character numeric text goes to the text parsers
                    // instead.
                    if (valor is double || (valor != null && valor is string && !(valor as string).Contains(ja.ju.bD()) && !(valor as string).Contains(ja.ju.bd()) && (valor as string).Length != 8 && !(valor as string).StartsWith(ja.ju.bE()) && Test.Num(valor)))
                    {
                        try
                        { resultado = DateTime.FromOADate(Num(valor)); }
                        catch
                        {
                            // When FromOADate rejects the number, it is read as a tick count
                            // shifted by the constant on this line.
                            resultado = new DateTime(new TimeSpan((long)Num(valor) + 621355968000000000).Ticks);
                        }
                    }
                    else
                    {
                        if (valor is string)
                        {
                            // ja.ju.am() is removed from the text here and, in the explicit-format
                            // branch, from the format too, so the two stay aligned.
                            string fe = (valor as string)?.Replace(ja.ju.am(), string.Empty);
                            if (formato == null)
                            {
                                // Culture-sensitive parsing comes first; only text it rejects
                                // reaches the invariant-culture exact formats.
                                if (DateTime.TryParse(fe, out DateTime fechaLeida))
                                {
                                    resultado = fechaLeida;
                                }
                                else
                                {
                                    // When the text contains ja.ju.be(), a time suffix is added to
                                    // both exact formats. The suffix is ja.ju.bG() when ja.ju.bF()
                                    // or ja.ju.bf() appears (ignoring case), and ja.ju.bg()
                                    // otherwise.
                                    string lastTime = string.Empty;
                                    if (fe.Contains(ja.ju.be()))
                                    {
                                        if (fe.IndexOf(ja.ju.bF(), StringComparison.OrdinalIgnoreCase) != -1 || fe.IndexOf(ja.ju.bf(), StringComparison.OrdinalIgnoreCase) != -1)
                                        { lastTime += ja.ju.bG(); }
                                        else
                                        { lastTime = ja.ju.bg(); }
                                    }

                                    if (!DateTime.TryParseExact(fe, ja.ju.bH() + lastTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out resultado))
                                    {
                                        if (!DateTime.TryParseExact(fe, ja.ju.bh() + lastTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out resultado))
                                        {
                                            // As a last resort alternativo is parsed with the same
                                            // format and a null alternativo, which stops the
                                            // recursion after one level. Without an alternativo,
                                            // TryParseExact has already set resultado to
                                            // DateTime.MinValue.
                                            if (alternativo != null)
                                                resultado = Date(alternativo, formato, null);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // ParseExact throws on a mismatch, and that exception is what
                                // sends control to the alternativo retry.
                                try
                                { resultado = DateTime.ParseExact(fe, formato.Replace(ja.ju.am(), string.Empty), System.Globalization.CultureInfo.InvariantCulture); }
                                catch
                                {
                                    if (alternativo != null)
                                        resultado = Date(alternativo, formato, null);
                                }
                            }

                            // A parsed day equal to DateTime's last calendar day is promoted to
                            // DateTime.MaxValue. Comparisons with that sentinel then succeed even
                            // though the parsed value carries a midnight time.
                            if (resultado.Year == 9999 && resultado.Month == 12 && resultado.Day == 31)
                            { resultado = DateTime.MaxValue; }

                        }
                    }
                }
            }
            catch (Exception ex)
            { Log.Error(ex); }
            return resultado;
        }

        /// <summary>
        /// DateTime values give their time of day and TimeSpan values pass through. Text is tried
        /// with TimeSpan.Parse and then read as a date whose time of day is taken. Null or
        /// unreadable input ends as TimeSpan.Zero, because Date returns DateTime.MinValue instead
        /// of throwing.
        /// </summary>
        public static TimeSpan Time(object valor, object alternativo = null)
        {
            TimeSpan resultado = TimeSpan.Zero;

            valor = GetFromJValue(valor);

            if (alternativo != null)
                valor = Empty(valor, alternativo);

            if (valor is DateTime)
            { resultado = ((DateTime)valor).TimeOfDay; }
            else if (valor is TimeSpan)
            { resultado = (TimeSpan)valor; }
            else
            {
                try
                { resultado = TimeSpan.Parse(Str(valor)); }
                catch
                {
                    try
                    {
                        resultado = Date(valor).TimeOfDay;
                    }
                    catch
                    {
                    }
                }
            }
            return resultado;
        }

        /// <summary>
        /// DateTime.MinValue means nothing could be read and gives alternativo or an empty string.
        /// A value on the minimal date with a time, such as one built from a TimeSpan, shows only
        /// the time. Today's dates get ja.ju.bI() before the time. All others use the current
        /// culture's DateTime.ToString.
        /// </summary>
        public static string DateToString(object valor, string alternativo = null)
        {
            DateTime date = Date(valor);
            if (date == DateTime.MinValue)
                return alternativo ?? string.Empty;

            if (date.Date == DateTime.MinValue)
                return Conv.TimeToString(date.TimeOfDay, false, true);
            else if (date.Date == DateTime.Today)
                return ja.ju.bI() + Conv.TimeToString(date.TimeOfDay, false, true);
            else
                return date.ToString();
        }

        /// <summary>
        /// Seconds left of a seg-second period that started at fecha, never below zero. With seg 60
        /// and fecha 20 seconds ago the result is 40.
        /// </summary>
        public static double SegRestantes(double seg, DateTime fecha)
        {
            double todo = seg - Conv.DifDate(fecha).TotalSeconds;
            if (todo < 0)
                todo = 0;
            return todo;
        }

        /// <summary>
        /// Searches from the current moment.
        /// </summary>
        public static DateTime ProximaFecha(params TimeSpan[] horas)
        {
            return ProximaFecha(DateTime.Now, horas);
        }

        /// <summary>
        /// Each hour in horas is taken at minute 0.
        /// </summary>
        public static DateTime ProximaFecha0(params int[] horas)
        {
            return ProximaFecha(0, horas);
        }

        /// <summary>
        /// When every slot of today has passed, the current time is returned instead of tomorrow's
        /// first slot.
        /// </summary>
        public static DateTime ProximaFechaHoy(params TimeSpan[] horas)
        {
            DateTime resultado = ProximaFecha(DateTime.Now, horas);
            if (resultado.Date > DateTime.Today)
                resultado = DateTime.Now;
            return resultado;
        }

        public static DateTime ProximaFecha0Hoy(params int[] horas)
        {
            DateTime resultado = ProximaFecha(0, horas);
            if (resultado.Date > DateTime.Today)
                resultado = DateTime.Now;
            return resultado;
        }

        /// <summary>
        /// Each hour becomes a TimeSpan with the same minutos, so minutos 30 with hours 8 and 14
        /// gives 08:30 and 14:30.
        /// </summary>
        public static DateTime ProximaFecha(int minutos, params int[] horas)
        {
            List<TimeSpan> horas2 = new List<TimeSpan>();
            foreach(int h in horas)
            { horas2.Add(new TimeSpan(h, minutos, 0)); }

            return ProximaFecha(DateTime.Now, horas2.ToArray());
        }

        /// <summary>
        /// horas must be in ascending order, and a past fecha is raised to now. For today, slots
        /// already reached are skipped and the first later slot is returned: at 14:30 with 09:00
        /// and 18:00 the result is 18:00 today, and at 19:00 it is 09:00 tomorrow. A date after
        /// today takes its first slot. An empty horas returns fecha unchanged.
        /// </summary>
        public static DateTime ProximaFecha(DateTime fecha, params TimeSpan[] horas)
        {
            if (fecha < DateTime.Now)
            { fecha = DateTime.Now; }

            bool repetir = true;
            while (repetir)
            {
                repetir = false;
                for (int i = 0; i < horas.Length; i++)
                {
                    if (fecha.Date == DateTime.Today && fecha.TimeOfDay >= horas[i])
                    {
                        if (i < horas.Length - 1)
                        { continue; }
                        else
                        {
                            // After today's last slot the search restarts from tomorrow at
                            // midnight. fecha.Date is then no longer today, so the next pass takes
                            // horas[0].
                            fecha = DateTime.Today.AddDays(1);
                            repetir = true;
                            break;
                        }
                    }
                    else
                    {
                        fecha = fecha.Date.Add(horas[i]);
                        break;
                    }
                }
            }

            return fecha;
        }

        /// <summary>
        /// Both ends go through Date, so strings and JValues are accepted. Either end that cannot
        /// be read counts as DateTime.MinValue, which gives a very large span.
        /// </summary>
        public static TimeSpan DifDate(object fechaIni, object fechaFin = null)
        {
            if (fechaFin == null)
            { fechaFin = DateTime.Now; }
            return Date(fechaFin) - Date(fechaIni);
        }

        /// <summary>
        /// Time elapsed since fechaIni; negative when fechaIni is in the future.
        /// </summary>
        public static TimeSpan DifDateDesde(object fechaIni)
        {
            return Date(DateTime.Now) - Date(fechaIni);
        }

        /// <summary>
        /// Time remaining until fechaFin; negative once it has passed.
        /// </summary>
        public static TimeSpan DifDateHasta(object fechaFin)
        {
            return Date(fechaFin) - Date(DateTime.Now);
        }

        /// <summary>
        /// Always shows at least minutes, because minuto0 is passed as true.
        /// </summary>
        public static string DifDateToString(object fechaIni, object fechaFin = null)
        {
            return TimeToString(DifDate(fechaIni, fechaFin), false, true);
        }

        /// <summary>
        /// Returns a string even when alternative is another type, which is why Date and Time
        /// reparse their input after calling it.
        /// </summary>
        public static string Empty(object valor, object alternative)
        {
            if (Test.IsEmpty(valor))
            { valor = alternative; }
            return Str(valor);
        }

        public static string StrOrEmpty(object valor)
        {
            return Str(valor, string.Empty);
        }

        /// <summary>
        /// For a value Test.IsEmpty reports as empty, null input or a supplied def returns def.
        /// Otherwise the text is trimmed, so empty non-null input with no def comes back as a
        /// trimmed string rather than null.
        /// </summary>
        public static string Trim(object valor, string def = null)
        {
            if(Test.IsEmpty(valor))
            {
                if (valor == null || def != null)
                { return def; }
            }

            return Str(valor)?.Trim();
        }

        /// <summary>
        /// Joins the lines of valor into one line. Each line is trimmed, a trailing copy of the
        /// trimmed separator is cut off, blank lines are skipped, and separador follows every kept
        /// line. Empty input, or input that SplitLineas cannot split, returns def.
        /// </summary>
        public static string TrimUnaLinea(object valor, string def = null, string separador = " ")
        {
            if (Test.IsEmpty(valor))
            {
                return def;
            }

            StringBuilder sb = new StringBuilder();
            var lineas = SplitLineas(valor);
            if (!Test.Has(lineas))
            { return def; }

            foreach(string l in lineas)
            {
                string linea = l.Trim();
                if (!Test.IsEmpty(separador) && linea.EndsWith(separador.TrimEnd()))
                {
                    linea = linea.Remove(linea.LastIndexOf(separador.TrimEnd()));
                }

                if (!Test.IsEmpty(linea))
                {
                    sb.Append(linea + separador);
                }
            }

            return sb.ToString().TrimEnd();
        }
        
        /// <summary>
        /// Returns the text after the first separador, trimmed, so "clave: valor" with ":" gives
        /// "valor". Text without separador is returned untrimmed.
        /// </summary>
        public static string Substring(object texto, string separador)
        {
            string resultado = Str(texto);
            if (resultado != null)
            {
                int pos = resultado.IndexOf(separador);
                if (pos != -1)
                    resultado = resultado.Substring(pos + separador.Length).Trim();
            }
            return resultado;
        }

        /// <summary>
        /// Cuts off the first index characters and trims the rest. An index of 0 or past the length
        /// returns the text untouched, and an index equal to the length gives "".
        /// </summary>
        public static string Substring(object texto, int index)
        {
            string resultado = Str(texto);
            if (index > 0 && resultado != null && resultado.Length >= index)
                resultado = resultado.Substring(index).Trim();
            return resultado;
        }

        /// <summary>
        /// Keeps only what precedes the first separador, trimmed; text without it is returned
        /// untrimmed.
        /// </summary>
        public static string Remove(object texto, string separador)
        {
            string resultado = Str(texto);
            if (resultado != null)
            {
                int pos = resultado.IndexOf(separador);
                if (pos != -1)
                    resultado = resultado.Remove(pos).Trim();
            }
            return resultado;
        }

        /// <summary>
        /// Same as Remove, but cuts at the last occurrence, so "a.b.c" with "." gives "a.b".
        /// </summary>
        public static string RemoveLast(object texto, string separador)
        {
            string resultado = Str(texto);
            if (resultado != null)
            {
                int pos = resultado.LastIndexOf(separador);
                if (pos != -1)
                    resultado = resultado.Remove(pos).Trim();
            }
            return resultado;
        }

        /// <summary>
        /// Shortens text longer than length so that the total, textoFinal included, is at most
        /// length: Remove("abcdefgh", 5, "...") gives "ab...". With trim the text is trimmed before
        /// and after the cut, so spaces at the cut can make the result shorter. Text within length
        /// is returned whole, trimmed when trim is set.
        /// </summary>
        public static string Remove(object texto, int length, string textoFinal = null, bool trim = true)
        {
            string resultado = trim ? Trim(texto) : Str(texto);
            if (!string.IsNullOrEmpty(resultado))
            {
                if (resultado.Length > length)
                {
                    resultado = resultado.Remove(textoFinal==null? length : length - textoFinal.Length);
                    if(trim)
                    { resultado = Trim(resultado); }
                    if (textoFinal != null)
                        resultado += textoFinal;
                }
            }
            return resultado;
        }

        public static string Left(object texto, int length, string textoRecorte=null)
        {
            return Remove(texto, length, textoRecorte, true);
        }

        /// <summary>
        /// Returns the last length characters; shorter text is returned whole.
        /// </summary>
        public static string Right(string texto, int length)
        {
            string resultado = Str(texto);

            if (!string.IsNullOrEmpty(resultado))
            {
                if (resultado.Length > length)
                {
                    resultado = resultado.Substring(resultado.Length - length);
                }
            }
            return resultado;
        }

        /// <summary>
        /// Prepends the whole anadir until the length is reached, so a multi-character anadir can
        /// overshoot: "7" with "ab" to length 4 gives "abab7". Null text returns null.
        /// </summary>
        public static string CompletarLeft(string texto, string anadir, int length)
        {
            if (texto == null)
                return texto;

            while (texto.Length < length)
            {
                texto = anadir + texto;
            }
            return texto;
        }

        /// <summary>
        /// Appends instead of prepending. ListToGerarquiaDic calls it on an empty string to repeat
        /// textoNivel once per level.
        /// </summary>
        public static string CompletarRight(string texto, string anadir, int length)
        {
            if (texto == null)
                return texto;

            while (texto.Length < length)
            {
                texto += anadir;
            }
            return texto;
        }

        /// <summary>
        /// The text comes from DataTableToString. A null encoding means Encoding.Default, the
        /// system ANSI code page on .NET Framework.
        /// </summary>
        public static void TableToCSV(DataTable tabla, string file, bool titulos = true, string delimitador = ";", Encoding encoding = null)
        {
            string texto = DataTableToString(tabla, titulos, delimitador);
            Files.GuardarArchivo(file, texto, false, encoding ?? Encoding.Default);
        }

        /// <summary>
        /// Reads the file's lines with the given encoding and hands them to the list overload with
        /// buscaPrimeraRow set to true.
        /// </summary>
        public static DataTable CSVToTable(string file, char serparador, bool tieneCabecera, Encoding encode)
        {
            return CSVToTable(Files.LeeArchivo(file, encode), serparador, tieneCabecera, true);
        }

        /// <summary>
        /// Names starting with ja.ju.p() are downloaded through Web.ReadUrl and split by
        /// StringReader.ReadLine, which accepts \r\n, \n or \r. Other names are read with
        /// Files.LeeArchivo.
        /// </summary>
        public static DataTable CSVToTable(string file, char serparador = ';', bool tieneCabecera = true, bool buscaPrimeraRow = true)
        {
            List<string> s = null;
            if (file.StartsWith(ja.ju.p()))
            {
                s = new List<string>();
                using (StringReader s1 = new StringReader(Web.ReadUrl(file)))
                {
                    string linea;
                    while ((linea = s1.ReadLine()) != null)
                    { s.Add(linea); }
                }
            }
            else
            {
                s = Files.LeeArchivo(file);
            }
            return CSVToTable(s, serparador, tieneCabecera, buscaPrimeraRow);
        }

        /// <summary>
        /// Empty content gives null rather than an empty table.
        /// </summary>
        public static DataTable CSVToTableString(string contenido, char serparador = ';', bool tieneCabecera = true)
        {
            if (Test.IsEmpty(contenido))
                return null;

            return CSVToTable(SplitLineas(contenido), serparador, tieneCabecera);
        }
        
        /// <summary>
        /// When the text contains ja.ju.bi(), it is split on ja.ju.bJ() and ja.ju.bj() with empty
        /// entries removed, so blank lines vanish. Otherwise it is split on '\n' only, and empty
        /// lines are kept. Empty input returns null.
        /// </summary>
        public static List<string> SplitLineas(object contenido)
        {
            if (Test.IsEmpty(contenido))
            {
                return null;
            }
            List<string> registros = null;
            var s = Str(contenido);
            if (s.Contains(ja.ju.bi()))
            {
                registros = new List<string>(s.Split(new string[] { ja.ju.bJ(), ja.ju.bj() }, StringSplitOptions.RemoveEmptyEntries));
            }
            else
            { registros = new List<string>(s.Split('\n')); }

            return registros;
        }

        public static DataTable CSVToTable(List<string> listFilas, char serparador = ';', bool tieneCabecera = true)
        {
            return CSVToTable(listFilas, serparador, tieneCabecera, true);
        }

        /// <summary>
        /// Parses delimited lines into a table whose header is, by default, the first row with the
        /// most fields. curRow gathers the fields of one logical row. While a quoted field stays
        /// open in columnasMultiples, later physical lines keep adding to that row, and the row is
        /// stored only once the field closes.
        /// </summary>
        public static DataTable CSVToTable(List<string> listFilas, char serparador, bool tieneCabecera, bool buscaPrimeraRow)
        {
            if (!Test.Has(listFilas))
            { return null; }

            DataTable resultado = new DataTable();
            try
            {
                int maxCol = 0;
                int inicio = 0;
                List<List<string>> rows = new List<List<string>>();
                List<string> curRow = new List<string>();
                StringBuilder columnasMultiples = new StringBuilder();

                // Leading and trailing blank lines are removed from the caller's own list, so the
                // list passed in is changed.
                while (listFilas.Count > 0 && Trim(listFilas[0]) == string.Empty)
                    listFilas.RemoveAt(0);

                while (listFilas.Count > 0 && Trim(listFilas[listFilas.Count - 1]) == string.Empty)
                    listFilas.RemoveAt(listFilas.Count - 1);

                foreach (string fila in listFilas)
                {
                    // Empty lines in the middle are skipped and never produce empty rows.
                    if (string.IsNullOrEmpty(fila))
                        continue;

                    // String.Split also cuts inside quoted values; the code below rejoins those
                    // pieces.
                    string[] split = fila.Split(serparador);
                    string textoMultiple = null;
                    foreach (string t in split)
                    {
                        try
                        {
                            // A piece equal to ja.ju.bK(), ignoring trailing spaces, is stored as
                            // an empty field.
                            if (t.TrimEnd() == ja.ju.bK())
                            {
                                curRow.Add(string.Empty);
                                continue;
                            }

                            string texto = t;
                            // A piece that ends with the three characters of ja.ju.bk() has them
                            // replaced by ja.ju.bL(), and one that starts with them gets
                            // ja.ju.bl() in their place.
                            if (texto.EndsWith(ja.ju.bk()))
                            {
                                texto = texto.Remove(texto.Length - 3) + ja.ju.bL(); }
                            if(texto.StartsWith(ja.ju.bk()))
                            { texto = ja.ju.bl() + texto.Substring(3); }

                            // ja.ju.bK() inside the piece is parked as ja.ju.bM() and turned into
                            // ja.ju.bm() once the field is stored. This undoes FilaToString, which
                            // wraps values in ja.ju.bm() and writes inner ones as ja.ju.bK().
                            texto = texto.Replace(ja.ju.bK(), ja.ju.bM());

                            // A piece that opens with ja.ju.bm() and also closes with it is one
                            // complete quoted field and loses its first and last characters. A
                            // single-character piece makes Substring throw. The catch then treats
                            // it as the start of an open field and adds ja.ju.BX(), so
                            // columnasMultiples is not left empty.
                            if (columnasMultiples.Length == 0 && texto.StartsWith(ja.ju.bm()))
                            {
                                if (texto.TrimEnd().EndsWith(ja.ju.bm()))
                                {
                                    try
                                    {
                                        curRow.Add(texto.TrimEnd().Substring(1, texto.TrimEnd().Length - 2).Replace(ja.ju.bM(), ja.ju.bm()));
                                        continue;
                                    }
                                    catch
                                    {
                                        textoMultiple = texto;
                                        columnasMultiples.Append(texto.Substring(1));
                                        if (columnasMultiples.Length == 0)
                                            columnasMultiples.Append(ja.ju.BX());
                                        continue;
                                    }
                                }
                                else
                                {
                                    // A piece with no closing mark starts an open field.
                                    // textoMultiple remembers it so that the next piece can tell
                                    // how the two were split.
                                    textoMultiple = texto;
                                    columnasMultiples.Append(texto.Substring(1));
                                }
                            }
                            else if (columnasMultiples.Length > 0)
                            {
                                // The next piece is joined with the separator when this line
                                // contains the previous piece followed by the separator, meaning
                                // Split cut inside the quotes. Otherwise the field went on to a
                                // new line, and a newline joins the two.
                                columnasMultiples.Append((fila.Contains(textoMultiple + serparador) ? serparador.ToString() : Environment.NewLine) + texto);
                                textoMultiple = texto;

                                // A closing mark ends the field: its last character is dropped and
                                // the parked ja.ju.bM() characters are restored.
                                if (texto.TrimEnd().EndsWith(ja.ju.bm()))
                                {
                                    curRow.Add(columnasMultiples.ToString(0, columnasMultiples.Length - 1).TrimEnd().Replace(ja.ju.bM(), ja.ju.bm()));
                                    columnasMultiples.Clear();
                                }
                            }
                            else
                            { curRow.Add(texto.Replace(ja.ju.bM(), ja.ju.bm())); }
                        }
                        catch (Exception ex)
                        {
                            // A failing piece is logged and skipped, so that row ends up one field
                            // shorter.
                            Log.Error(ex);
                        }
                    }

                    // Rows are committed only when no quoted field is open; otherwise curRow
                    // carries over to the next line.
                    if (columnasMultiples.Length == 0)
                    {
                        rows.Add(curRow);
                        curRow = new List<string>();
                    }
                }

                // When every line is blank, rows is empty and Max throws. The outer catch then
                // returns the empty table rather than null.
                maxCol = rows.Max(a => a.Count);

                // With buscaPrimeraRow the header is the first row with the maximum field count,
                // so preamble lines above it are ignored. Rows with 1, 3 and 3 fields give inicio
                // 1.
                if (maxCol > 0 & buscaPrimeraRow)
                {
                    inicio = rows.IndexOf(rows.First(c => c.Count == maxCol));
                }

                if (tieneCabecera)
                {
                    try
                    {
                        // Repeated header names get a counter, so "Fecha", "Fecha" become "Fecha"
                        // and "Fecha1".
                        foreach (string t in rows[inicio])
                        {
                            int count = 0;
                            string columName = t;
                            while (resultado.Columns.Contains(columName))
                            {
                                count++;
                                columName = t + count;
                            }

                            resultado.Columns.Add(columName);
                        }

                        // Columns named ja.ju.bN() plus their index are added when some row is
                        // wider than the header row.
                        while (resultado.Columns.Count < maxCol)
                        {
                            resultado.Columns.Add(ja.ju.bN() + resultado.Columns.Count);
                        }
                    }
                    catch (Exception)
                    {
                        // If the header cannot be built, generic names are used and inicio is
                        // decremented, so the intended header row is read as data.
                        resultado.Columns.Clear();
                        while (resultado.Columns.Count < maxCol)
                        {
                            resultado.Columns.Add(ja.ju.bN() + resultado.Columns.Count);
                        }

                        inicio --;
                    }
                }
                else
                {
                    resultado.Columns.Clear();
                    while (resultado.Columns.Count < maxCol)
                    {
                        resultado.Columns.Add(ja.ju.bN() + resultado.Columns.Count);
                    }

                    // The decrement makes the data loop start at the widest row itself; rows
                    // before it are still skipped even though no header is read.
                    inicio--;
                }

                for (int i = inicio + 1; i < rows.Count; i++)
                {
                    DataRow row = resultado.NewRow();
                    // Fields beyond the column count are dropped, and short rows leave their
                    // remaining cells unset.
                    for (int t = 0; t < rows[i].Count; t++)
                    {
                        if (resultado.Columns.Count > t)
                            row[t] = rows[i][t];
                    }
                    resultado.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the partly filled table is returned.
                Log.Error(ex);
            }
            return resultado;
        }

        /// <summary>
        /// Keeps space-separated words of at least minLetras characters, plus numeric words when
        /// incluirNumeros is set. They are joined with ja.ju.BX() through Add, which applies its
        /// default trimming, repeat and blank checks.
        /// </summary>
        public static string GePalabras(object texto, int minLetras, bool incluirNumeros)
        {
            string resultado = Str(texto);
            if(Test.IsEmpty(resultado))
            { return resultado; }

            string[] palabras = resultado.Split(' ');
            StringBuilder sb = new StringBuilder();
            foreach (string p in palabras)
            {
                if (p.Length < minLetras && !(incluirNumeros && Test.Num(p)))
                    continue;

                Add(sb, p, ja.ju.BX());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Devuelve solo letras, números y caracteres de puntuación
        /// </summary>
        public static string GetLetrasNumerosyYCaracteres(string texto, bool conservarSaltos = false)
        {
            if (string.IsNullOrEmpty(texto))
            { return texto; }

            string txt = texto;
            // The three line-break forms are swapped for the private-use characters U+E000 to
            // U+E002 before Normalizar and the ja.ju.bn() filter run, and swapped back afterwards.
            // Normalizar also trims and lower-cases the whole text.
            if (conservarSaltos)
                txt = txt.Replace(ja.ju.bi(), '\xE000'.ToString()).Replace(ja.ju.bj(), '\xE001'.ToString()).Replace(ja.ju.bJ(), '\xE002'.ToString());

            txt = Normalizar(txt);

            txt = Regex.Replace(txt, ja.ju.bn(), string.Empty);
            if (conservarSaltos)
                txt = txt.Replace('\xE000'.ToString(), ja.ju.bi()).Replace('\xE001'.ToString(), ja.ju.bj()).Replace('\xE002'.ToString(), ja.ju.bJ());

            return txt.Trim();
        }

        /// <summary>
        /// Devuelve solo las letras y números en minúscula sin tildes
        /// </summary>
        public static string GetLetrasYNumeros(object texto, string reemplazar = "")
        {
            string txt = Str(texto);
            if (string.IsNullOrEmpty(txt))
            { return txt; }
            // Normalizar trims and lower-cases first, and matches of the ja.ju.bO() pattern are
            // then replaced by reemplazar. CaracterRepetido finally collapses runs, so with "-" a
            // gap of several removed characters leaves a single "-".
            return CaracterRepetido(Regex.Replace(Normalizar(txt), ja.ju.bO(), reemplazar, RegexOptions.Compiled), reemplazar);
        }

        /// <summary>
        /// Devuelve solo los números
        /// </summary>
        public static string GetNumeros(object texto, string reemplazar = "")
        {
            string txt = Str(texto);
            if (string.IsNullOrEmpty(txt))
            { return txt; }

            // Unlike the letter variants, the text is not normalised, so case and accents are
            // untouched before the ja.ju.bo() filter.
            return CaracterRepetido(Regex.Replace(txt, ja.ju.bo(), reemplazar, RegexOptions.Compiled), reemplazar);
        }

        /// <summary>
        /// Devuelve solo las letras
        /// </summary>
        public static string GetLetras(object texto, string reemplazar = "")
        {
            string txt = Str(texto);
            if (string.IsNullOrEmpty(txt))
            { return txt; }
            // Normalizar runs first, so the letters come back lower-cased and trimmed.
            return CaracterRepetido(Regex.Replace(Normalizar(txt), ja.ju.bP(), reemplazar, RegexOptions.Compiled), reemplazar);
        }

        /// <summary>
        /// Elimina caracteres repetidos
        /// </summary>
        public static string CaracterRepetido(string texto, string reemplazar)
        {
            // An empty reemplazar returns the text as it is. The loop repeats because one pass
            // over "a---b" with "-" gives "a--b", and only the second pass gives "a-b".
            if (string.IsNullOrEmpty(reemplazar))
            { return texto; }

            string doble = reemplazar + reemplazar;
            while (texto.Contains(doble))
            { texto = texto.Replace(reemplazar + reemplazar, reemplazar); }
            return texto;
        }

        /// <summary>
        /// Rows are separated by Environment.NewLine and items by ja.ju.BP(); null items add no
        /// text but still get their separator.
        /// </summary>
        public static string ListToString(List<object[]> list)
        {
            StringBuilder sb = new StringBuilder();

            bool first1 = true;
            foreach (var item1 in list)
            {
                if (!first1)
                {
                    sb.Append(Environment.NewLine);
                }
                else
                { first1 = false; }

                bool first2 = true;
                foreach (var item2 in item1)
                {
                    if (!first2)
                    { sb.Append(ja.ju.BP()); }
                    else
                    { first2 = false; }
                    sb.Append(Conv.Str(item2));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// With a separador the items are simply joined. Without one, each item goes through the
        /// ja.ju.bp() format with its one-based position, and from the second item on ja.ju.BX() is
        /// passed in front of it.
        /// </summary>
        public static string ListToString(IEnumerable<object> list, string separador = null)
        {
            StringBuilder sb = new StringBuilder();

            int cont = 0;

            foreach (var item in list)
            {
                cont++;
                if (separador != null)
                { sb.Append((sb.Length > 0 ? separador : null) + Str(item)); }
                else
                { sb.Append(string.Format(ja.ju.bp(), sb.Length > 0 ? ja.ju.BX() : null, cont, Str(item))); }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses key=value segments separated by ';' on top of a copy of paramPadre, so entries in
        /// cadena override or extend the parent ones. Empty input with no parent gives null. Only
        /// the first '=' splits a segment, and NoEscape restores the ja.ju.T() and ja.ju.BP()
        /// tokens that DictionaryToString wrote.
        /// </summary>
        public static Dictionary<string, string> StringToDictionary(string cadena, Dictionary<string, string> paramPadre = null, bool reemplazarKeys = true)
        {
            Dictionary<string, string> dic = null;
            if (!string.IsNullOrEmpty(cadena) || (paramPadre != null && paramPadre.Count > 0))
            {
                dic = new Dictionary<string, string>();
                if (paramPadre != null)
                {
                    foreach (var item in paramPadre)
                    {
                        dic.Add(item.Key, item.Value);
                    }
                }
                if (!string.IsNullOrEmpty(cadena))
                {
                    string[] spl = cadena.Split(';');
                    foreach (var par in spl)
                    {
                        int pos = par.IndexOf('=');
                        // A segment without '=' becomes a key with an empty value. An empty
                        // segment, such as the one after a trailing ';', adds the empty key.
                        string key = par;
                        string val = string.Empty;

                        if (pos != -1)
                        {
                            key = NoEscape(par.Remove(pos), ja.ju.T(), ja.ju.BP());
                            val = NoEscape(par.Substring(pos + 1), ja.ju.T(), ja.ju.BP());
                        }
                        else
                        {
                            key = NoEscape(key, ja.ju.T(), ja.ju.BP());
                        }

                        val = NoEscape(val, ja.ju.F(), ja.ju.BP());

                        if (!dic.ContainsKey(key))
                        {
                            dic.Add(key, val);
                        }
                        else if (reemplazarKeys)
                        {
                            dic[key] = val;
                        }
                        else
                        {
                            // With reemplazarKeys false a duplicate key gets ja.ju.bd() and a
                            // counter appended. The counter starts after the number
                            // ExpresionRegular.GetInt finds in the key (0 when there is none) and
                            // rises until the name is free.
                            int c = ExpresionRegular.GetInt(key);
                            if (c == int.MinValue)
                            { c = 0; }

                            do
                            {
                                c++;
                            } while (dic.ContainsKey(key + ja.ju.bd() + c));

                            dic.Add(key + ja.ju.bd() + c, val);
                        }
                    }
                }
            }
            return dic;
        }

        /// <summary>
        /// Writes each pair with key and value escaped and ja.ju.T() between them, ending every
        /// pair with ja.ju.BP(). The last character is cut off at the end. A null or empty
        /// dictionary gives null.
        /// </summary>
        public static string DictionaryToString<T, TT>(Dictionary<T, TT> dic)
        {
            string texto = null;
            if (dic != null && dic.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var par in dic)
                {
                    sb.Append(Escape(Str(par.Key), ja.ju.T(), ja.ju.BP()) + ja.ju.T() + Escape(Str(par.Value), ja.ju.T(), ja.ju.BP()) + ja.ju.BP());
                }
                texto = sb.ToString(0, sb.Length - 1);
            }
            return texto;
        }

        /// <summary>
        /// Works like StringToDictionary but keeps duplicates and order, does no unescaping, and
        /// gives a null value for a segment without '='.
        /// </summary>
        public static List<string[]> StringToList(string cadena)
        {
            List<string[]> list = new List<string[]>();
            if (!string.IsNullOrEmpty(cadena))
            {
                string[] spl = cadena.Split(';');
                foreach (var par in spl)
                {
                    int pos = par.IndexOf('=');
                    string key = par;
                    string val = null;

                    if (pos != -1)
                    {
                        key = par.Remove(pos);
                        val = par.Substring(pos + 1);
                    }
                    list.Add(new string[] { key, val });
                }
            }
            return list;
        }

        /// <summary>
        /// Trims, then replaces ja.ju.bQ() with ja.ju.BX() until none remains, because one pass can
        /// leave new occurrences where runs overlapped.
        /// </summary>
        public static string EspaciosMultiples(string texto)
        {
            if (texto != null)
            {
                texto = texto.Trim();
                while (texto.Contains(ja.ju.bQ()))
                {
                    texto = texto.Replace(ja.ju.bQ(), ja.ju.BX());
                }
            }
            return texto;
        }

        /// <summary>
        /// Null-like values give ja.ju.bq(), and DateTime values go to SqlDate. Other values' text
        /// is placed in the ja.ju.bR() format after ja.ju.br() is replaced by ja.ju.bS(). When Null
        /// rejects valor, alternativo is substituted first.
        /// </summary>
        public static string SqlStr(object valor, object alternativo = null)
        {
            string resultado = ja.ju.bq();

            if (alternativo != null)
                valor = Conv.Null(valor, alternativo);

            if (valor is string)
            {
                resultado = string.Format(ja.ju.bR(), ((string)valor).Replace(ja.ju.br(), ja.ju.bS()));
            }
            else if (valor is DateTime)
            {
                resultado = SqlDate(valor);
            }
            else if (!Test.IsNull(valor))
            { resultado = string.Format(ja.ju.bR(), valor.ToString().Replace(ja.ju.br(), ja.ju.bS())); }
            return resultado;
        }

        /// <summary>
        /// The three replacements must run in this order: the third produces ja.ju.BU(), which the
        /// second would otherwise rewrite again.
        /// </summary>
        public static string SqlStrLike(object valor, object alternativo = null)
        {
            return SqlStr(valor, alternativo).Replace(ja.ju.bs(), ja.ju.bT()).Replace(ja.ju.BU(), ja.ju.bt()).Replace(ja.ju.bU(), ja.ju.BU());
        }

        /// <summary>
        /// A null format makes DateTime.ToString use its general format, and the exact parses fail.
        /// </summary>
        public static string SqlTime(object valor, object alternativo = null)
        {
            return SqlDate(valor, alternativo, null);
        }

        /// <summary>
        /// Dates are written with the ja.ju.bu() format.
        /// </summary>
        public static string SqlDate(object valor, object alternativo = null)
        {
            return SqlDate(valor, alternativo, ja.ju.bu());
        }

        /// <summary>
        /// DateTime.MinValue and TimeSpan.MinValue count as no value and give ja.ju.bq(). Text is
        /// tried with culture parsing, then exactly with formato, then with the part of formato
        /// before its first ja.ju.BX(), so a date without a time still matches. Unreadable
        /// non-empty text is logged and gives ja.ju.bq().
        /// </summary>
        public static string SqlDate(object valor, object alternativo, string formato)
        {
            string resultado = ja.ju.bq();

            if (alternativo != null)
                valor = Conv.Null(valor, alternativo);

            if (valor is DateTime)
            {
                if ((DateTime)valor != DateTime.MinValue)
                    resultado = string.Format(ja.ju.bR(), ((DateTime)valor).ToString(formato).Replace(ja.ju.aN(), ja.ju.be()));
            }
            else if (valor is TimeSpan)
            {
                if ((TimeSpan)valor != TimeSpan.MinValue)
                    resultado = string.Format(ja.ju.bR(), ((TimeSpan)valor).ToString().Replace(ja.ju.aN(), ja.ju.be()));
            }
            else if (valor is string)
            {
                if (DateTime.TryParse((string)valor, out DateTime fechaRetorno))
                {
                    resultado = string.Format(ja.ju.bR(), fechaRetorno.ToString(formato).Replace(ja.ju.aN(), ja.ju.be()));
                }
                else if (DateTime.TryParseExact((string)valor, formato, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out fechaRetorno))
                {
                    resultado = string.Format(ja.ju.bR(), fechaRetorno.ToString(formato));
                }
                else if (DateTime.TryParseExact((string)valor, formato?.Remove(formato.IndexOf(ja.ju.BX())), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out fechaRetorno))
                {
                    resultado = string.Format(ja.ju.bR(), fechaRetorno.ToString(formato));
                }
                else if (((string)valor) != string.Empty)
                {
                    Log.Error(ja.ju.bV() + (string)valor + ja.ju.bv(), false);
                }
            }

            return resultado;
        }

        /// <summary>
        /// Builds the alphabet from ja.ju.bW(), its lower-cased copy and ja.ju.bw() according to
        /// tipo, then draws longitud characters from it with Rand.Next.
        /// </summary>
        public static string Aleatorio(TipoAleatorio tipo, int longitud)
        {
            string letras = string.Empty;
            if (tipo == TipoAleatorio.Letras || tipo == TipoAleatorio.LetrasYNumeros || tipo == TipoAleatorio.LetrasMayosculasMinusculasYNumeros)
                letras = ja.ju.bW();

            if (tipo == TipoAleatorio.LetrasMayosculasMinusculasYNumeros)
                letras += ja.ju.bW().ToLower();

            if (tipo == TipoAleatorio.Numeros || tipo == TipoAleatorio.LetrasYNumeros || tipo == TipoAleatorio.LetrasMayosculasMinusculasYNumeros)
                letras += ja.ju.bw();

            StringBuilder rd = new StringBuilder();
            for (int i = 0; i < longitud; i++)
            {
                rd.Append(letras[Rand.Next(0, letras.Length - 1)]);
            }
            return rd.ToString();
        }

        /// <summary>
        /// Splits on single spaces, drops empty pieces and pieces equal to ja.ju.BX(), and
        /// capitalizes each word, so runs of spaces collapse. Each capitalized word is followed by
        /// ja.ju.BX(), and the final character is cut off. A single word goes to CapitalizeFirst.
        /// </summary>
        public static string Capitalize(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            { return text; }

            var split = text.Split(' ');
            if (split.Length > 1)
            {
                StringBuilder sbRes = new StringBuilder();
                foreach (var s in split)
                {
                    if (s != string.Empty && s != ja.ju.BX())
                    {
                        sbRes.Append(s.Capitalize() + ja.ju.BX());
                    }
                }
                return sbRes.ToString(0, sbRes.Length - 1);
            }
            else
            {
                return text.CapitalizeFirst();
            }
        }

        /// <summary>
        /// Upper-cases the first character and lower-cases the rest with the current culture, so
        /// "mUNDO" becomes "Mundo".
        /// </summary>
        public static string CapitalizeFirst(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            { return text; }

            return char.ToUpper(text[0]).ToString() + (text.Length > 1 ? text.Substring(1).ToLower() : null);
        }

        /// <summary>
        /// Numbers each item from 1 and writes the position, ja.ju.aN(), the item (ja.ju.bq() for
        /// null) and ja.ju.bX(); the last three characters are cut off at the end. MD5 hashes this
        /// text, so both item order and item count change the hash.
        /// </summary>
        public static string Join(params object[] arrObj)
        {
            if (arrObj == null || arrObj.Length == 0)
            { return null; }

            Expandir(ref arrObj);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arrObj.Length; i++)
            {
                sb.Append((i + 1) + ja.ju.aN() + Str(arrObj[i], ja.ju.bq()) + ja.ju.bX());
            }

            if (sb.Length == 0)
            { return string.Empty; }

            return sb.ToString(0, sb.Length - 3);
        }

        /// <summary>
        /// Skips items whose text is empty, trims the rest and escapes separacion inside them, so
        /// Split with the same separator can restore it. No usable items give an empty string.
        /// </summary>
        public static string Join2(string separacion, params object[] arrObj)
        {
            if (arrObj == null || arrObj.Length == 0)
            { return null; }

            Expandir(ref arrObj);

            StringBuilder sb = new StringBuilder();

            if (arrObj != null)
            {
                for (int i = 0; i < arrObj.Length; i++)
                {
                    if (!Test.IsEmpty(Str(arrObj[i])))
                    {
                        sb.Append(Conv.Escape(Conv.Trim(arrObj[i]), separacion) + separacion);
                    }
                }
            }

            if (sb.Length == 0)
            { return string.Empty; }

            return sb.ToString(0, sb.Length - separacion.Length);
        }

        /// <summary>
        /// A single array or list argument is unpacked into the params array, so Join2(",", new[] {
        /// "a", "b" }) handles two items rather than one array. String arrays match the Array test
        /// before the list checks are reached.
        /// </summary>
        private static void Expandir(ref object[] c)
        {
            try
            {
                if (c != null && c.Length == 1)
                {
                    if (c[0] is Array)
                    {
                        c = (c[0] as Array).Cast<object>().ToArray();
                    }
                    else if (c[0] is List<string>)
                    {
                        c = (c[0] as List<string>).Cast<object>().ToArray();
                    }
                    else if (c[0] is List<object>)
                    {
                        c = (c[0] as List<object>).Cast<object>().ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Writes every item, null as empty text, with separacion inside items replaced by
        /// ja.ju.bx(). GetSeparador can then split on separacion and put it back, and the positions
        /// of empty items are kept.
        /// </summary>
        public static string SetSeparador(string separacion, params object[] arrObj)
        {
            Expandir(ref arrObj);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arrObj.Length; i++)
            {
                sb.Append(NullToEmpty(arrObj[i]).Replace(separacion, ja.ju.bx()) + separacion);
            }

            if (sb.Length == 0)
            { return string.Empty; }

            return sb.ToString(0, sb.Length - separacion.Length);
        }

        /// <summary>
        /// StringSplitOptions.None keeps empty items, so positions match what SetSeparador wrote.
        /// Empty text returns a one-element array holding it.
        /// </summary>
        public static string[] GetSeparador(string separacion, string texto)
        {
            if (Test.IsEmpty(texto))
                return new string[] { texto };

            string[] parts = texto.Split(new string[] { separacion }, StringSplitOptions.None);

            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Contains(ja.ju.bx()))
                    parts[i] = parts[i].Replace(ja.ju.bx(), separacion);
            }
            return parts;
        }

        /// <summary>
        /// SHA-256 over the UTF-8 bytes. BitConverter.ToString gives upper-case hex pairs joined by
        /// hyphens, and ja.ju.bd() is then removed from that text. Null or empty input gives null.
        /// </summary>
        public static string GetHashText(string text)
        {
            if (string.IsNullOrEmpty(text))
            { return null; }

            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                string hash = BitConverter.ToString(sha256.ComputeHash(bytes));
                return hash.Replace(ja.ju.bd(), string.Empty);
            }
        }

        /// <summary>
        /// Streams the file instead of loading it whole. Unlike GetHashText the hex is lower-cased
        /// here, and a missing file throws from File.OpenRead.
        /// </summary>
        public static string GetHashFile(string filePath)
        {
            using (var sha256 = SHA256.Create())
            {
                using (var stream = System.IO.File.OpenRead(filePath))
                {
                    return BitConverter.ToString(sha256.ComputeHash(stream)).Replace(ja.ju.bd(), ja.ju.F()).ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of Join's numbered text, so MD5("a", "b") and MD5("ab") differ.
        /// Each byte is written with the ja.ju.bY() format. Empty input gives null, and a failure
        /// is logged and also gives null.
        /// </summary>
        public static string MD5(params object[] arrObj)
        {
            Expandir(ref arrObj);
            string temp = Join(arrObj);
            if (string.IsNullOrEmpty(temp))
            { return null; }

            try
            {
                using (var m = System.Security.Cryptography.MD5.Create())
                {
                    byte[] hash = m.ComputeHash(Encoding.UTF8.GetBytes(temp));
                    StringBuilder sbHash = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sbHash.Append(hash[i].ToString(ja.ju.bY()));
                    }
                    return sbHash.ToString();
                }
            }
            catch (Exception ex)
            { Log.Error(ex); }
            return null;
        }

        /// <summary>
        /// Accented vowels and ñ. IndexOfAny over this set decides whether Normalizar runs its
        /// slower replacements.
        /// </summary>
        static char[] letrasConTilde = new char[] { 'á', 'à', 'ä', 'â', 'é', 'è', 'ë', 'ê', 'í', 'ì', 'ï', 'î', 'ó', 'ò', 'ö', 'ô', 'ú', 'ù', 'ü', 'û', 'ñ' };

        /// <summary>
        /// Always trims and lower-cases with the current culture. The replacements and the six
        /// regexes run only when the text contains one of letrasConTilde, ja.ju.bQ() or ja.ju.br(). A
        /// non-null reemplazar then filters through GetLetrasYNumeros, which calls Normalizar
        /// without reemplazar, so the two never recurse endlessly.
        /// </summary>
        public static string Normalizar(object texto, string reemplazar = null)
        {
            string resultado = Conv.Str(texto);
            if (string.IsNullOrEmpty(resultado))
            { return resultado; }

            resultado = resultado.Trim().ToLower();

            if (resultado.IndexOfAny(letrasConTilde) != -1 || resultado.Contains(ja.ju.bQ()) || resultado.Contains(ja.ju.br()))
            {
                // ja.ju.by() and ja.ju.br() are replaced before the regexes run, so the patterns
                // see the rewritten text.
                resultado = resultado.Replace(ja.ju.by(), ja.ju.bZ()).Replace(ja.ju.br(), ja.ju.bz());
                resultado = reNormalizar1.Replace(resultado, ja.ju.CA());
                resultado = reNormalizar2.Replace(resultado, ja.ju.Ca());
                resultado = reNormalizar3.Replace(resultado, ja.ju.CB());
                resultado = reNormalizar4.Replace(resultado, ja.ju.Cb());
                resultado = reNormalizar5.Replace(resultado, ja.ju.CC());
                resultado = reNormalizar6.Replace(resultado, ja.ju.BX());
            }
            if (reemplazar != null)
            { resultado = Conv.GetLetrasYNumeros(resultado, reemplazar); }
            return resultado;
        }

        /// <summary>
        /// The patterns are compiled once when the class is initialised and shared by every
        /// Normalizar call.
        /// </summary>
        private static Regex reNormalizar1 = new Regex(ja.ju.cc(), RegexOptions.Compiled);
        private static Regex reNormalizar2 = new Regex(ja.ju.cD(), RegexOptions.Compiled);
        private static Regex reNormalizar3 = new Regex(ja.ju.cd(), RegexOptions.Compiled);
        private static Regex reNormalizar4 = new Regex(ja.ju.cE(), RegexOptions.Compiled);
        private static Regex reNormalizar5 = new Regex(ja.ju.ce(), RegexOptions.Compiled);
        private static Regex reNormalizar6 = new Regex(ja.ju.cF(), RegexOptions.Compiled);

        /// <summary>
        /// Cuts the text into pieces of tamaño characters, the last one shorter: "abcdefg" with 3
        /// gives "abc", "def", "g". Null gives a list holding null, and empty text a single empty
        /// piece. A Substring error, for example from a negative tamaño, gives a single piece with
        /// the whole text.
        /// </summary>
        public static List<string> Dividir(int tamaño, object texto)
        {
            List<string> textoDividido = new List<string>();
            string txt = Str(texto);
            if (texto == null)
            {
                textoDividido.Add(null);
            }
            else
            {
                try
                {
                    int curPos = 0;
                    do
                    {
                        textoDividido.Add(txt.Substring(curPos, txt.Length >= curPos + tamaño ? tamaño : txt.Length - curPos));
                        curPos += tamaño;
                    } while (curPos < txt.Length);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    textoDividido.Clear();
                    textoDividido.Add(txt);
                }
            }
            return textoDividido;
        }

        /// <summary>
        /// Time elapsed from fechaIni to now, always shown down to at least minutes.
        /// </summary>
        public static string TimeToString(DateTime fechaIni, bool milesimas = false)
        {
            return TimeToString(DifDate(fechaIni), milesimas, true);
        }

        /// <summary>
        /// The format follows the largest non-zero part: ja.ju.Cc() with days, ja.ju.Cd() with
        /// hours, otherwise ja.ju.CE(), and ja.ju.CD() is added for milliseconds. With minuto0
        /// false, a span under a minute uses ja.ju.CF(), or ja.ju.Ce() when it has no whole
        /// seconds.
        /// </summary>
        public static string TimeToString(TimeSpan time, bool milesimas = false, bool minuto0 = true)
        {
            if (time.Days > 0)
            { return time.ToString(ja.ju.Cc() + (milesimas ? ja.ju.CD() : string.Empty)); }
            else if (time.Hours > 0)
            { return time.ToString(ja.ju.Cd() + (milesimas ? ja.ju.CD() : string.Empty)); }
            else if (time.Minutes > 0 || minuto0)
            { return time.ToString(ja.ju.CE() + (milesimas ? ja.ju.CD() : string.Empty)); }
            else if (time.Seconds == 0)
            { return ja.ju.Ce(); }
            else
            {
                return time.ToString(ja.ju.CF() + (milesimas ? ja.ju.CD() : string.Empty));
            }
        }

        /// <summary>
        /// Uses totals, so 36 hours gives TotalDays 1.5, written with ja.ju.Bx() and followed by
        /// ja.ju.Cf(). Spans under an hour give an empty string.
        /// </summary>
        public static string TimeToStringCorto(TimeSpan time)
        {
            if (time.Days > 0)
            {
                return time.TotalDays.ToString(ja.ju.Bx()) + ja.ju.Cf();
            }
            else if (time.Hours > 0)
            {
                return time.TotalHours.ToString(ja.ju.Bx()) + ja.ju.CG();
            }
            return string.Empty;

        }

        /// <summary>
        /// Wraps text into pieces of at most max characters, returned as alternating entries: even
        /// indexes hold text and odd indexes the break that followed it. Breaks are sought in this
        /// order: the first saltoObligatorio, then the later of ja.ju.bj() and ja.ju.aN(), then the
        /// last ja.ju.BX(). When no break point is found, text longer than max is cut at max;
        /// otherwise the current piece is added with an empty break and the loop ends.
        /// </summary>
        public static List<string> Split(object texto, int max, string saltoObligatorio = null)
        {
            if (Test.IsEmpty(texto))
            {
                return null;
            }

            List<string> lista = new List<string>();
            string t = Str(texto);
            string[] saltos = new string[] { ja.ju.bj(), ja.ju.aN() };

            while (t.TrimEnd().Length > 0)
            {
                // Left trims and cuts to max, so each candidate piece is examined without leading
                // or trailing whitespace.
                string v = Left(t, max);
                int pos = -1;
                string m = string.Empty;

                if (saltoObligatorio != null)
                {
                    pos = v.IndexOf(saltoObligatorio);
                    if (pos != -1)
                    { m = saltoObligatorio; }
                }

                if (pos == -1)
                {
                    foreach (string salto in saltos)
                    {
                        int pos2 = v.LastIndexOf(salto);
                        if (pos2 > pos)
                        {
                            pos = pos2;
                            m = salto;
                        }
                    }
                }

                if (pos == -1)
                {
                    pos = v.LastIndexOf(ja.ju.BX());
                    if (pos != -1)
                        m = ja.ju.BX();
                }

                if(pos == -1 && t.Trim().Length > max)
                { pos = max; }

                if (pos != -1)
                {
                    if (v.Length > pos)
                        v = v.Remove(pos);

                    // The remaining text drops the whitespace Left trimmed, the piece and its
                    // break, so the break characters do not reappear in the next piece.
                    t = t.Substring(t.Length - t.TrimStart().Length + v.Length + m.Length);
                    string sp;
                    string sp2;

                    if (v.Length > 0)
                    {
                        // A trailing match of ja.ju.Cg() moves from the piece into its break, and
                        // a leading match of ja.ju.CH() is appended to the previous break, so
                        // every character stays in the list.
                        sp = ExpresionRegular.GetResultadoUnico(ja.ju.Cg(), v);
                        if (sp != null)
                        {
                            v = v.Remove(v.Length - sp.Length);
                            m = sp + m;
                        }

                        sp2 = ExpresionRegular.GetResultadoUnico(ja.ju.CH(), v);
                        if (sp2 != null)
                        {
                            v = v.Substring(sp2.Length);
                            if (lista.Count > 0)
                                lista[lista.Count - 1] += sp2;
                        }

                        lista.Add(v);
                        lista.Add(m);
                    }
                    else if (lista.Count > 0)
                    {
                        // An empty piece adds its break to the previous entry instead of creating
                        // an empty pair.
                        lista[lista.Count - 1] += m;
                    }
                }
                else
                {
                    lista.Add(v);
                    lista.Add(string.Empty);
                    t = string.Empty;
                }
            }
            return lista;
        }

        /// <summary>
        /// Returns null for a null list instead of throwing.
        /// </summary>
        public static T[] ToArray<T>(List<T> list)
        {
            if (list == null) return null;
            return list.ToArray();
        }

        /// <summary>
        /// Trims the whole text and each piece, and restores split tokens that Escape wrote with
        /// the same separator, which makes it the reading side of Join2. Empty entries are removed
        /// by default. Empty text or an empty separator gives null.
        /// </summary>
        public static List<string> Split(object texto, string split, StringSplitOptions opcion = StringSplitOptions.RemoveEmptyEntries)
        {
            if (Test.IsEmpty(texto) || string.IsNullOrEmpty(split))
            {
                return null;
            }

            List<string> lista = new List<string>();
            foreach (string t in Trim(texto).Split(new string[] { split }, opcion))
            { lista.Add(NoEscape(Trim(t), split)); }
            return lista;
        }

        /// <summary>
        /// Splits the text by split1 and each piece again by split2 unless split2 is null. Inner
        /// values are not trimmed one by one. Tokens are restored with split1 as number 1 and
        /// split2 as number 2.
        /// </summary>
        public static List<string[]> Split(string texto, string split1, string split2, StringSplitOptions opcion = StringSplitOptions.RemoveEmptyEntries)
        {
            if (Test.IsEmpty(texto) || Test.IsEmpty(split1))
            {
                return null;
            }

            List<string[]> lista = new List<string[]>();
            foreach (string t in Trim(texto).Split(new string[] { split1 }, opcion))
            {
                if (split2 == null)
                {
                    lista.Add(new string[] { NoEscape(Trim(t), split1) });
                }
                else
                {
                    lista.Add(NoEscape(Trim(t).Split(new string[] { split2 }, opcion), split1, split2));
                }
            }

            return lista;
        }

        /// <summary>
        /// Each arrValor[i] is replaced by the ja.ju.Ch() format filled with i + 1, and NoEscape
        /// reverses this by the same numbers. Both sides must therefore list the separators in the
        /// same order: a ";" escaped as token 1 comes back as "," if NoEscape is given "," first.
        /// </summary>
        public static string Escape(string text, params string[] arrValor)
        {
            if (Test.IsEmpty(text) || !Test.ArrayExist(arrValor))
            { return text; }

            for (int i = 0; i < arrValor.Length; i++)
            {
                text = Conv.Replace(text, arrValor[i], string.Format(ja.ju.Ch(), i + 1));
            }
            return text;
        }

        /// <summary>
        /// Changes arrText in place and returns the same array.
        /// </summary>
        public static string[] NoEscape(string[] arrText, params string[] arrValor)
        {
            if (!Test.ArrayExist(arrText) || !Test.ArrayExist(arrValor))
                return arrText;

            for (int i = 0; i < arrText.Length; i++)
            {
                for (int i2 = 0; i2 < arrValor.Length; i2++)
                {
                    arrText[i] = Conv.Replace(arrText[i], string.Format(ja.ju.Ch(), i2 + 1), arrValor[i2]);
                }
            }
            return arrText;
        }

        public static string NoEscape(string text, params string[] arrValor)
        {
            if (Test.IsEmpty(text) || !Test.ArrayExist(arrValor))
                return text;

            for (int i2 = 0; i2 < arrValor.Length; i2++)
            {
                text = Conv.Replace(text, string.Format(ja.ju.Ch(), i2 + 1), arrValor[i2]);
            }

            return text;
        }

        /// <summary>
        /// Every group found with ja.ju.Ck() is replaced by one of its '|'-separated options,
        /// chosen with Rand. An optional dictionary, one line per set of synonyms separated by
        /// ja.ju.CI(), first turns the first synonym found in the text into a group of the whole
        /// line. Options listed in excluir (split on '|') are kept instead of being drawn. Text
        /// without any group returns null.
        /// </summary>
        public static string Spin(string spintax, string diccionario = null, string excluir = null)
        {
            if (Test.IsEmpty(spintax))
            { return null; }

            List<string[]> dic = null;
            if (!Test.IsEmpty(diccionario))
            {
                dic = Conv.Split(diccionario, Environment.NewLine, ja.ju.CI(), StringSplitOptions.RemoveEmptyEntries);
            }

            string[] noSpin = null;
            if (!Test.IsEmpty(excluir))
            {
                noSpin = Trim(excluir).Split('|');
            }
            if (dic != null)
            {
                foreach (string[] possibles in dic)
                {
                    foreach (string search in possibles)
                    {
                        if (spintax.IndexOf(search, StringComparison.OrdinalIgnoreCase) != -1)
                        {
                            // The ja.ju.Ci() and ja.ju.CJ() pattern around the word is tried
                            // first, and its match is what gets replaced. Without a match, every
                            // plain occurrence of the word is replaced. Only one synonym per
                            // dictionary line is expanded.
                            var txtEncontrado = ExpresionRegular.GetResultadoUnico(ja.ju.Ci() + search + ja.ju.CJ(), spintax);
                            if (txtEncontrado != null)
                            { spintax = spintax.Replace(txtEncontrado, ja.ju.Cj() + string.Join(ja.ju.CI(), possibles) + ja.ju.CK()); }
                            else
                            { spintax = spintax.Replace(search, ja.ju.Cj() + string.Join(ja.ju.CI(), possibles) + ja.ju.CK()); }
                            break;
                        }
                    }
                }
            }

            var foundItems = ExpresionRegular.GetResultados(ja.ju.Ck(), spintax);
            if (foundItems == null)
            { return null; }

            // evitarUltimoValor is switched off for the draws and set to true afterwards, not back
            // to an earlier value.
            Rand.evitarUltimoValor = false;

            for (int i = 0; i < foundItems.Count; i++)
            {
                string rnd = null;
                // A group's options come from the first element of its regex result.
                string[] options = foundItems[i][0].Split('|');

                if (noSpin != null)
                {
                    foreach (string s in options)
                    {
                        if (Array.Exists(noSpin, a => a == s))
                        {
                            rnd = s;
                            break;
                        }
                    }
                }

                List<string> list;
                if (rnd == null && options.Length == 1)
                {
                    // A single option that matches ja.ju.CL() is read as a range: the two captured
                    // values bound Rand.Next, and the drawn number replaces the group.
                    if ((list = ExpresionRegular.GetResultado(ja.ju.CL(), options[0])) != null)
                    {
                        rnd = Rand.Next(Conv.Int(list[0]), Conv.Int(list[1])).ToString();
                    }
                }

                if (rnd == null)
                {
                    rnd = options[Rand.Next(0, options.Length - 1)];
                }

                if (Test.IsEmpty(rnd) && spintax.Contains(ja.ju.Cl() + foundItems[i][0] + ja.ju.CM()))
                {
                    spintax = spintax.Replace(ja.ju.Cl() + foundItems[i][0] + ja.ju.CK(), Conv.Trim(rnd));
                }
                else
                {
                    // string.Replace swaps every identical group at once. Repeated identical
                    // groups therefore all get the same choice, and their later entries in
                    // foundItems find nothing left to replace.
                    spintax = spintax.Replace(ja.ju.Cj() + foundItems[i][0] + ja.ju.CK(), rnd);
                }
            }

            Rand.evitarUltimoValor = true;

            return spintax;
        }

        /// <summary>
        /// Gives the same text as GetHashText, computed with SHA256Managed.
        /// </summary>
        public static string GetHashSha256(string text)
        {
            if (string.IsNullOrEmpty(text))
            { return null; }

            using (SHA256Managed sha256 = new SHA256Managed())
            {
                var sha = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
                string hash = BitConverter.ToString(sha);
                return hash.Replace(ja.ju.bd(), string.Empty);
            }
        }

        /// <summary>
        /// Only text that matches ja.ju.Cm() is changed. paresHTML holds pairs, raw text at even
        /// entries and the encoded form at odd entries, applied in array order.
        /// </summary>
        public static string EncodeHTML(string texto)
        {
            if (ExpresionRegular.ValidaCadena(ja.ju.Cm(), texto))
            {
                for (int i = 0; i < paresHTML.Length; i += 2)
                { texto = texto.Replace(paresHTML[i], paresHTML[i + 1]); }
            }
            return texto;
        }

        /// <summary>
        /// Runs only when the text contains ja.ju.s(), and replaces each encoded form by its raw
        /// form in the same array order.
        /// </summary>
        public static string DecodeHTML(string texto)
        {
            if (!string.IsNullOrEmpty(texto) && texto.Contains(ja.ju.s()))
            {
                for (int i = 0; i < paresHTML.Length; i += 2)
                { texto = texto.Replace(paresHTML[i+1], paresHTML[i]); }
            }
            return texto;
        }

        /// <summary>
        /// Turns the sequences from ja.ju.CN(), ja.ju.Cn() and ja.ju.CO() into carriage return,
        /// line feed and tab. Null or empty input is returned as it is.
        /// </summary>
        public static string Decode(string data)
        {
            if (string.IsNullOrEmpty(data))
            { return data; }

            return data.Replace(ja.ju.CN(), "\r").Replace(ja.ju.Cn(), "\n").Replace(ja.ju.CO(), "\t");
        }

        /// <summary>
        /// A flat list of pairs, so its length must stay even for the loops that step by two.
        /// </summary>
        private static string[] paresHTML = new string[] { ja.ju.cf(), ja.ju.cG(), ja.ju.cg(), ja.ju.cH(), ja.ju.ch(), ja.ju.cI(), ja.ju.ci(), ja.ju.cJ(), ja.ju.cj(), ja.ju.cK(), ja.ju.ck(), ja.ju.cL(), ja.ju.cl(), ja.ju.cM(), ja.ju.cm(), ja.ju.cN(), ja.ju.cn(), ja.ju.cO(), ja.ju.co(), ja.ju.cP(), ja.ju.by(), ja.ju.cp(), ja.ju.cQ(), ja.ju.cq(), ja.ju.cR(), ja.ju.cr(), ja.ju.CY(), ja.ju.cS() };

        /// <summary>
        /// An empty call returns the seed: int.MaxValue here and int.MinValue in Max.
        /// </summary>
        public static int Min(params int[] nums)
        {
            int resultado = int.MaxValue;
            foreach (int n in nums)
            {
                if (n < resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        public static int Max(params int[] nums)
        {
            int resultado = int.MinValue;
            foreach (int n in nums)
            {
                if (n > resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        /// <summary>
        /// NaN never compares less, so it is skipped; an empty call returns double.MaxValue.
        /// </summary>
        public static double Min(params double[] nums)
        {
            double resultado = double.MaxValue;
            foreach (double n in nums)
            {
                if (n < resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        /// <summary>
        /// The seed double.MinValue is the most negative finite double, so any finite value
        /// replaces it.
        /// </summary>
        public static double Max(params double[] nums)
        {
            double resultado = double.MinValue;
            foreach (double n in nums)
            {
                if (n > resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        /// <summary>
        /// An empty call returns DateTime.MaxValue, and Max returns DateTime.MinValue, the same
        /// sentinels Date uses.
        /// </summary>
        public static DateTime Min(params DateTime[] nums)
        {
            DateTime resultado = DateTime.MaxValue;
            foreach (DateTime n in nums)
            {
                if (n < resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        public static DateTime Max(params DateTime[] nums)
        {
            DateTime resultado = DateTime.MinValue;
            foreach (DateTime n in nums)
            {
                if (n > resultado)
                {
                    resultado = n;
                }
            }
            return resultado;
        }

        /// <summary>
        /// Percentage of num over max, clamped to 0 to 100, with a max of 0 counting as 100.
        /// Math.Round rounds midpoints to even, so 1 of 8 (12.5) shows 12. The result is written
        /// with num and max through the ja.ju.Co() and ja.ju.CP() formats, and errors return null.
        /// </summary>
        public static string PorcentajeString(int num, int max)
        {
            try
            {
                double porc = max == 0 ? 100 : (double)num * 100 / max;
                if (porc > 100 || Test.IsNull(porc))
                { porc = 100; }
                else if (porc < 0)
                { porc = 0; }
                return string.Format(ja.ju.Co(), num.ToString(ja.ju.CP()), max.ToString(ja.ju.CP()), Math.Round(porc));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Formats the current num and then increments it, so a loop can call it once per processed
        /// item.
        /// </summary>
        public static string PorcentajeString(ref int num, int max)
        {
            string val = PorcentajeString(num, max);
            num = num + 1;
            return val;
        }

        /// <summary>
        /// Returns the first element whose text is non-empty, otherwise Default&lt;T&gt;, so an int
        /// array falls back to int.MinValue.
        /// </summary>
        public static T ArrayGetNotEmpty<T>(T[] array)
        {
            if (Test.ArrayExist(array))
            {
                foreach (T t in array)
                {
                    if (!string.IsNullOrEmpty(Conv.Str(t)))
                    { return t; }
                }
            }
            return Default<T>();
        }

        /// <summary>
        /// Array.Resize allocates a new array and copies into it, then points the ref argument at
        /// it; other references to the old array do not see the new item. A null array is not
        /// created, and null is returned.
        /// </summary>
        public static T[] ArrayAdd<T>(ref T[] array, T texto)
        {
            if (array == null)
                return null;
            Array.Resize(ref array, array.Length + 1);
            array[array.Length - 1] = texto;
            return array;
        }

        /// <summary>
        /// Appends the current managed thread id as text; a null or empty array gives null instead.
        /// </summary>
        public static string[] ArrayAddHilo(string[] array)
        {
            if (!Test.ArrayExist(array))
                return null;
            return ArrayAdd(ref array, Thread.CurrentThread.ManagedThreadId.ToString());
        }

        /// <summary>
        /// Uses ja.ju.bj() as the separator between added lines.
        /// </summary>
        public static void AddLine(StringBuilder sb, object texto, bool trim = true, bool espaciosMultiples = true, string[] arrConvertir = null, bool noRepetir = true, bool evitarVacios = true)
        {
            Conv.Add(sb, texto, ja.ju.bj(), trim, espaciosMultiples, arrConvertir, noRepetir, evitarVacios);
        }

        /// <summary>
        /// The steps run in a fixed order. The value is converted to text and the optional
        /// arrConvertir pairs are applied through ReplaceMulti. The repeat check then runs against
        /// the builder's whole content on the untrimmed text. Next come trimming, collapsing spaces
        /// and skipping blank text. Last, the text is appended, with separador in front only when
        /// the builder already holds something.
        /// </summary>
        public static void Add(StringBuilder sb, object texto, string separador = ";", bool trim = true, bool espaciosMultiples = true, string[] arrConvertir = null, bool noRepetir = true, bool evitarVacios = true, bool escape = false)
        {
            if (sb == null)
            { return; }

            string txt = Conv.Str(texto);
            if (arrConvertir != null && arrConvertir.Length != 0)
            {
                txt = Conv.ReplaceMulti(txt, arrConvertir);
            }
            if (txt == null)
            { return; }

            string txtsb = sb.ToString();
            if (noRepetir && Test.CadenaExist(txtsb, txt, separador))
            { return; }

                if (trim)
                txt = Conv.Trim(txt);
            if (espaciosMultiples)
            { txt = Conv.EspaciosMultiples(txt); }
            if (evitarVacios && string.IsNullOrWhiteSpace(txt))
            { return; }

            if (sb.Length > 0)
            {
                sb.Append(separador);
            }
            sb.Append(escape ? Escape(txt, separador) : txt);
        }

        /// <summary>
        /// Same checks as Add, but the text goes to the front. The separator is inserted first and
        /// the text before it, so a builder holding "b" becomes "a;b" when "a" is inserted.
        /// </summary>
        public static void Insert(StringBuilder sb, object texto, string separador = ";", bool trim = true, bool espaciosMultiples = true, string[] arrConvertir = null, bool noRepetir = true, bool evitarVacios = true, bool escape = false)
        {
            if (sb == null)
            { return; }

            string txt = Conv.Str(texto);
            if (arrConvertir != null && arrConvertir.Length != 0)
            {
                txt = Conv.ReplaceMulti(txt, arrConvertir);
            }
            if (txt == null)
            { return; }

            string txtsb = sb.ToString();
            if (noRepetir && Test.CadenaExist(txtsb, txt, separador))
            { return; }

            if (trim)
                txt = Conv.Trim(txt);
            if (espaciosMultiples)
            { txt = Conv.EspaciosMultiples(txt); }
            if (evitarVacios && string.IsNullOrWhiteSpace(txt))
            { return; }

            if (sb.Length > 0)
            {
                sb.Insert(0, separador);
            }
            sb.Insert(0, escape ? Escape(txt, separador) : txt);
        }

        /// <summary>
        /// Returns false for a null list, a null value or a value already in the list; the add
        /// itself runs under a lock on the list.
        /// </summary>
        public static bool Add<T>(List<T> list, T valor)
        {
            if (list == null || valor == null) return false;

            if (list.Contains(valor))
                return false;

            lock (list)
            {
                list.Add(valor);
            }
            return true;
        }

        /// <summary>
        /// A null string is never started, so callers must pass at least an empty string. Otherwise
        /// the steps are those of the StringBuilder Add, with a new string assigned on each append.
        /// </summary>
        public static void Add(ref string sbText, object texto, string separador = ";", bool trim = true, bool espaciosMultiples = true, string[] arrConvertir = null, bool noRepetir = true, bool evitarVacios = true, bool escape = false)
        {
            if (sbText == null)
            { return; }

            string txt = Conv.Str(texto);
            if (arrConvertir != null && arrConvertir.Length != 0)
            {
                txt = Conv.ReplaceMulti(txt, arrConvertir);
            }
            if (txt == null)
            { return; }

            if (noRepetir && Test.CadenaExist(sbText, txt, separador))
            { return; }

            if (trim)
                txt = Conv.Trim(txt);
            if (espaciosMultiples)
            { txt = Conv.EspaciosMultiples(txt); }
            if (evitarVacios && string.IsNullOrWhiteSpace(txt))
            { return; }

            if (sbText.Length > 0)
            {
                sbText += separador;
            }
            sbText += (escape ? Escape(txt, separador) : txt);
        }

        /// <summary>
        /// Joins with ja.ju.bj() and returns the new text instead of changing sb.
        /// </summary>
        public static string AddLine(object sb, object texto, bool unico = true, bool trim = true, bool evitarVacios = true)
        {
            return Conv.Add(sb, texto, ja.ju.bj(), unico, trim, evitarVacios);
        }

        /// <summary>
        /// Returns the new text and leaves cadena untouched. With unico the check is a plain
        /// substring test, so Add("abc", "b") returns "abc" unchanged. A null cadena returns null,
        /// and empty texto returns cadena as it is.
        /// </summary>
        public static string Add(object cadena, object texto, string separador = ";", bool unico = true, bool trim = true, bool evitarVacios = true, bool escape = false)
        {
            string txt = Conv.Str(texto);

            if (cadena != null && !Test.IsEmpty(txt))
            {
                if (trim)
                    txt = Conv.Trim(txt);

                if (evitarVacios && string.IsNullOrWhiteSpace(txt))
                { return Conv.Str(cadena); }

                string txtSb = Conv.Str(cadena);
                if (!unico || !txtSb.Contains(txt))
                {
                    if (txtSb.Length > 0)
                    {
                        txtSb += separador;
                    }
                    txtSb += escape ? Escape(txt.Trim(), separador) : txt.Trim();
                    cadena = txtSb;
                }
            }
            return Conv.Str(cadena);
        }
        #region DATA SOURCE

        /// <summary>
        /// Keeps first occurrences in their order, and null gives an empty list. Each lookup scans
        /// the result, so the cost grows with the square of the count.
        /// </summary>
        public static List<string> Distintos(List<string> list)
        {
            List<string> listResult = new List<string>();
            if (list != null)
            {
                foreach (string p in list)
                {
                    if (!listResult.Contains(p))
                    {
                        listResult.Add(p);
                    }
                }
            }

            return listResult;
        }
        #endregion
        #region LISTA

        /// <summary>
        /// Keeps only the indented texts and drops the keys.
        /// </summary>
        public static List<string> ListToGerarquia(string separadorLista, string textoNivel, List<string> lista)
        {
            return ListToGerarquiaDic(separadorLista, textoNivel, lista).Select(a => a.Value).ToList();
        }

        /// <summary>
        /// Turns separator-joined paths into an indented outline. listAux holds the levels of the
        /// previous path, and from the first level that differs the deeper ones are dropped. New
        /// levels are emitted with textoNivel repeated once per depth. An item's last level carries
        /// the full item as its key, headings carry a null key, and a (null, "") spacer goes before
        /// a heading that follows a leaf.
        /// </summary>
        public static List<KeyValuePair<string, string>> ListToGerarquiaDic(string separadorLista, string textoNivel, List<string> lista, string separadorInicial = null)
        {
            List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
            if (lista.Count > 0)
            {
                List<string> listAux = new List<string>();
                // When the first item contains a separator, later items without one are emitted
                // whole with a null key.
                bool primeroSeparado = lista[0].Contains(separadorLista);

                foreach (string i in lista)
                {
                    var separados = i.Split(new string[] { separadorLista }, StringSplitOptions.None);

                    for (int i2 = 0; i2 < separados.Length; i2++)
                    {
                        if(primeroSeparado && separados.Length == 1)
                        {
                            res.Add(new KeyValuePair<string, string>(null, i));
                            break;
                        }

                        if (listAux.Count > i2 && listAux[i2] != separados[i2])
                        {
                            for (int i3 = listAux.Count - 1; i3 >= i2; i3--)
                            {
                                listAux.RemoveAt(i3);
                            }
                        }

                        if (listAux.Count <= i2)
                        {
                            if (i2 <= separados.Length - 2)
                            {
                                if (res.Count > 0 && res[res.Count - 1].Key != null)
                                {
                                    res.Add(new KeyValuePair<string, string>(null, string.Empty));
                                }
                            }
                            // With "/" and two spaces, "A/x", "A/y" and "B/z" give "A", "  x", "
                            // y", "", "B", "  z". The x, y and z entries have their full paths as
                            // keys, and separadorInicial, when given, precedes every text.
                            res.Add(new KeyValuePair<string, string>(i2 == separados.Length - 1 ? i : null, separadorInicial + CompletarRight(string.Empty, textoNivel, listAux.Count * textoNivel.Length) + separados[i2]));
                            if (i2 < separados.Length - 1)
                            {
                                listAux.Add(separados[i2]);
                            }
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Moves back to day 1 of the month and keeps the time of day: day 17 at 10:00 moves back
        /// 16 days to day 1 at 10:00.
        /// </summary>
        public static DateTime DatePrimerDia(DateTime fecha)
        {
            return fecha.AddDays(fecha.Date.Day * -1 + 1);
        }

        /// <summary>
        /// Returns the last day of the month at midnight, dropping fecha's time; DaysInMonth
        /// accounts for leap years.
        /// </summary>
        public static DateTime DateUltimoDia(DateTime fecha)
        {
            return new DateTime(fecha.Year, fecha.Month, System.DateTime.DaysInMonth(fecha.Year, fecha.Month));
        }

        /// <summary>
        /// Returns the first value that Test.IsEmpty accepts, trimmed, or null when there is none.
        /// </summary>
        public static string NotEmpty(params object[] valores)
        {
            if (Test.Has(valores))
            {
                foreach (var v in valores)
                {
                    if (!Test.IsEmpty(v))
                    { return Conv.Trim(v); }
                }
            }
            return null;
        }

        /// <summary>
        /// Numbers days from Monday: Monday is 0 through Saturday 5, and Sunday is 6 instead of
        /// .NET's 0.
        /// </summary>
        public static int FechaDiaSemanaInt(DateTime fecha)
        {
            if (fecha.DayOfWeek == DayOfWeek.Sunday)
                return 6;
            else
                return (int)fecha.DayOfWeek - 1;
        }

        /// <summary>
        /// Only JValue is unwrapped, to its underlying value. JObject, JArray and other objects
        /// pass through untouched, and an error reading Value is logged and the JValue is returned.
        /// </summary>
        public static object GetFromJValue(object valor)
        {
            if (valor is JValue)
            {
                try
                {
                    valor = (valor as JValue).Value;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }

            return valor;
        }

        /// <summary>
        /// Returns ja.ju.Cp() for every count except exactly 1, so 0 and 1.5 both get it.
        /// </summary>
        public static string AddS(double valor)
        {
            if (valor == 1)
                return string.Empty;
            return ja.ju.Cp();
        }
        #endregion
        #region DATA TABLE
        /// <summary>
        /// Columns are the union of all keys in first-seen order, created through DTable.CreaTabla.
        /// Cells are filled by key name, and keys absent from a dictionary are left unassigned in
        /// that row.
        /// </summary>
        public static DataTable DicToDataTable(List<Dictionary<string, object>> listRows)
        {
            List<string> colums = new List<string>();
            foreach (var list in listRows)
            {
                foreach (string col in list.Keys)
                {
                    if (!colums.Contains(col))
                    { colums.Add(col); }
                }
            }

            DataTable tabla = DTable.CreaTabla(colums.ToArray());
            foreach (var list in listRows)
            {
                DataRow row = tabla.NewRow();
                foreach (var par in list)
                {
                    row[par.Key] = par.Value;
                }
                tabla.Rows.Add(row);
            }

            return tabla;
        }

        /// <summary>
        /// Writes one line per row, produced by DataRowToStringDesc.
        /// </summary>
        public static string DataTableToStringDesc(DataTable tabla)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataRow dr in tabla.Rows)
            {
                sb.AppendLine(Conv.DataRowToStringDesc(dr));
            }
            return sb.ToString();
        }

        public static string DataTableToStringDesc(DataView tabla)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataRowView dvr in tabla)
            {
                sb.AppendLine(Conv.DataRowToStringDesc(dvr));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the quoting that CSVToTable reads: a header or value that contains ja.ju.bm(),
        /// the delimiter or ja.ju.bj() is wrapped in ja.ju.bm(), with inner ones written as
        /// ja.ju.bK(). A null table gives null, and TrimEnd drops the final line break.
        /// </summary>
        public static string DataTableToString(DataTable tabla, bool titulos = true, string delimitador = ";")
        {
            if (tabla == null)
            {
                return null;
            }

            StringBuilder fila = new StringBuilder();
            List<int> listCols = null;

            if (titulos)
            {
                foreach (DataColumn c in tabla.Columns)
                {
                    string col = c.ColumnName;

                    if (col.Contains(ja.ju.bm()) || col.Contains(delimitador) || col.Contains(ja.ju.bj()))
                    { col = ja.ju.bm() + col.Replace(ja.ju.bm(), ja.ju.bK()) + ja.ju.bm(); }

                    fila.Append(delimitador + col);
                    // byte[] columns are recorded by index so that FilaToString writes them with
                    // Files.Serialize. They are found only while titles are written, so with
                    // titulos false they go through ToString like other cells.
                    if (c.DataType == typeof(byte[]))
                    {
                        if (listCols == null)
                        {
                            listCols = new List<int>();
                        }

                        listCols.Add(tabla.Columns.IndexOf(c));
                    }
                }

                if (fila.Length > 0)
                {
                    // Every name was written with the delimiter in front, so the first delimiter
                    // is removed here.
                    fila.Remove(0, delimitador.Length);
                    fila.Append(Environment.NewLine);
                }
            }

            foreach (DataRow row in tabla.Rows)
            {
                fila.AppendLine(FilaToString(row, listCols, delimitador));
            }

            return fila.ToString().TrimEnd();
        }

        /// <summary>
        /// Header names are written without quoting, one leading character is removed, and the
        /// trailing line break is kept. Rows go through DataRowToString, so values are quoted as in
        /// the DataTable overload.
        /// </summary>
        public static string DataTableToString(DataView tabla, bool titulos = true, string delimitador = ";")
        {
            if (tabla == null)
            {
                return null;
            }

            StringBuilder fila = new StringBuilder();

            if (titulos)
            {
                foreach (DataColumn c in tabla.Table.Columns)
                {
                    fila.Append(delimitador + c.ColumnName);
                }
                fila.Remove(0, 1);
                fila.Append(Environment.NewLine);
            }

            foreach (DataRowView dvr in tabla)
            {
                fila.AppendLine(Conv.DataRowToString(dvr.Row, delimitador));
            }

            return fila.ToString();
        }

        /// <summary>
        /// The opening markup, the title row spanning all columns and the header row appear only
        /// when the view has rows. Cell text from Conv.Str has its line breaks replaced by
        /// ja.ju.Cv(), and int columns get ja.ju.Cu() in their cell tag.
        /// </summary>
        public static string DataTableToHTML(string titulo, DataView tabla, bool useColumnCaption = false)
        {
            if (tabla == null)
            {
                return null;
            }

            StringBuilder res = new StringBuilder();

            if (tabla.Count > 0)
            {
                res.Append(ja.ju.CQ());

                if (!string.IsNullOrEmpty(titulo))
                {
                    res.Append(ja.ju.Cq() + tabla.Table.Columns.Count + ja.ju.CR() + titulo + ja.ju.Cr());
                }

                res.Append(ja.ju.CS());

                foreach (DataColumn c in tabla.Table.Columns)
                {
                    string valor = c.ColumnName;
                    if (useColumnCaption)
                    {
                        valor = c.Caption;
                    }

                    res.Append(ja.ju.Cs() + valor + ja.ju.CT());
                }

                res.Append(ja.ju.Ct());
            }

            foreach (DataRowView fila in tabla)
            {
                res.Append(ja.ju.CS());
                for (int i2 = 0; i2 < tabla.Table.Columns.Count; i2++)
                {
                    res.Append(ja.ju.CU() + (tabla.Table.Columns[i2].DataType == typeof(int) ? ja.ju.Cu() : null) + ja.ju.CV() + Conv.Str(fila[i2], string.Empty).Replace(Environment.NewLine, ja.ju.Cv()) + ja.ju.CW());

                }
                res.Append(ja.ju.Ct());
            }

            if (tabla.Count > 0)
            {
                res.Append(ja.ju.Cw());
            }

            return res.ToString();
        }

        /// <summary>
        /// A table with no rows writes nothing. border adds the ja.ju.Cx() attribute only when
        /// above zero, and thNegrita wraps header text in ja.ju.CZ() and ja.ju.Cz(). int and double
        /// columns get ja.ju.cB(), and quitarHora removes every ja.ju.cb() from the finished
        /// markup.
        /// </summary>
        public static string DataTableToHTML(string titulo, DataTable tabla, bool useColumnCaption = false, bool quitarHora = false, List<string[]> listStyle = null, int border =1, bool thNegrita = true)
        {
            StringBuilder res = new StringBuilder();

            if (tabla.Rows.Count > 0)
            {
                res.Append(ja.ju.CX());
                if (border > 0)
                {
                    res.Append(string.Format(ja.ju.Cx(), border));
                }
                res.Append(ja.ju.CY());

                if (!string.IsNullOrEmpty(titulo))
                {
                    res.Append(ja.ju.Cq() + tabla.Columns.Count + ja.ju.CR() + titulo + ja.ju.Cr());
                }

                res.Append(ja.ju.CS());

                foreach (DataColumn c in tabla.Columns)
                {
                    string valor = c.ColumnName;
                    if (useColumnCaption && !Test.IsEmpty(c.Caption))
                    {
                        valor = c.Caption;
                    }

                    res.Append(ja.ju.Cy() + (thNegrita ? ja.ju.CZ() : null) + valor + (thNegrita ? ja.ju.Cz() : null) + ja.ju.cA());
                }

                res.Append(ja.ju.Ct());

                for (int i = 0; i < tabla.Rows.Count; i++)
                {
                    res.Append(ja.ju.CS());
                    for (int i2 = 0; i2 < tabla.Columns.Count; i2++)
                    {
                        string style = null;
                        // listStyle is indexed by row and then by column, so when supplied it
                        // needs an entry for every row and column; a null entry means no extra
                        // style.
                        if(listStyle != null && listStyle[i][i2] != null)
                        {
                            style = ja.ju.ca() + listStyle[i][i2] + ja.ju.bm();
                        }

                        res.Append(ja.ju.CU() + (tabla.Columns[i2].DataType == typeof(int) || tabla.Columns[i2].DataType == typeof(double) ? ja.ju.cB() : null) + style + ja.ju.CY() + Conv.Str(tabla.Rows[i][i2], string.Empty).Replace(Environment.NewLine, ja.ju.Cv()).Replace(ja.ju.bj(), ja.ju.Cv()) + ja.ju.CW());

                    }
                    res.Append(ja.ju.Ct());
                }

                res.Append(ja.ju.Cw());
            }

            string str = res.ToString();
            if (quitarHora) { str = str.Replace(ja.ju.cb(), string.Empty); }
            return str;
        }

        public static string DataRowToStringDesc(DataRowView row)
        {
            return DataRowToStringDesc(row.Row);
        }

        /// <summary>
        /// Each column is written through the ja.ju.cC() format with its name and value, with
        /// semicolons in values turned into '†', and the last two characters are cut off. A null or
        /// empty row, or any logged error, gives an empty string.
        /// </summary>
        public static string DataRowToStringDesc(DataRow row)
        {
            try
            {
                if (row == null || row.ItemArray.Length == 0)
                    return string.Empty;

                StringBuilder sb = new StringBuilder();
                foreach (DataColumn c in row.Table.Columns)
                {
                    sb.Append(string.Format(ja.ju.cC(), c.ColumnName, Conv.Str(row[c], string.Empty).Replace(';', '†')));
                }

                return sb.ToString(0, sb.Length - 2);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return string.Empty;
        }

        public static string DataRowToString(DataRow row, string delimitador = ";")
        {
            return FilaToString(row, null, delimitador);
        }

        /// <summary>
        /// DBNull cells become empty text. Cells in the byte[] columns listed in listCols are
        /// written with Files.Serialize instead of being quoted.
        /// </summary>
        private static string FilaToString(DataRow f, List<int> listCols, string delimitador = ";")
        {
            string[] items = new string[f.ItemArray.Length];
            for (int i = 0; i < items.Length; i++)
            {
                if (listCols == null || !listCols.Contains(i) || f.ItemArray[i] is DBNull)
                {
                    string dato = f.ItemArray[i].ToString();
                    if (dato.Contains(ja.ju.bm()) || dato.Contains(delimitador) || dato.Contains(ja.ju.bj()))
                    { dato = ja.ju.bm() + dato.Replace(ja.ju.bm(), ja.ju.bK()) + ja.ju.bm(); }
                    items[i] = dato;
                }
                else
                {
                    items[i] = Files.Serialize(f.ItemArray[i]);
                }
            }

            return string.Join(delimitador, items);
        }

        /// <summary>
        /// Quotes header names as DataTableToString does, removes one leading character from the
        /// header line and trims the trailing line break.
        /// </summary>
        public static string DataViewToString(DataView dv, string delimitador = ";")
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataColumn c in dv.Table.Columns)
            {
                string col = c.ColumnName;
                if (col.Contains(ja.ju.bm()) || col.Contains(delimitador) || col.Contains(ja.ju.bj()))
                { col = ja.ju.bm() + col.Replace(ja.ju.bm(), ja.ju.bK()) + ja.ju.bm(); }

                sb.Append(delimitador + col);
            }

            sb.Remove(0, 1);
            sb.Append(Environment.NewLine);

            foreach (DataRowView f in dv)
            {
                sb.AppendLine(Conv.DataRowViewToString(f, delimitador));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Quotes each value as FilaToString does, but has no byte[] handling.
        /// </summary>
        public static string DataRowViewToString(DataRowView row, string delimitador = ";")
        {
            string[] items = new string[row.Row.ItemArray.Length];
            for (int i = 0; i < items.Length; i++)
            {
                string dato = row.Row.ItemArray[i].ToString();
                if (dato.Contains(ja.ju.bm()) || dato.Contains(delimitador) || dato.Contains(ja.ju.bj()))
                { dato = ja.ju.bm() + dato.Replace(ja.ju.bm(), ja.ju.bK()) + ja.ju.bm(); }

                items[i] = dato;
            }

            return string.Join(delimitador, items);
        }
        #endregion DATA TABLE

        /// <summary>
        /// These values choose which of ja.ju.bW(), its lower-cased copy and ja.ju.bw() Aleatorio
        /// combines into its alphabet; the exact combinations are the tests in that method.
        /// </summary>
        public enum TipoAleatorio
        {
            Letras = 0,
            Numeros = 1,
            LetrasYNumeros = 2,
            LetrasMayosculasMinusculasYNumeros = 3,
        }
    }
}
