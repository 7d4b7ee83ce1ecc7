/*
 * Checks shared by the whole library: null and empty values (including the "no value" sentinels
 * that Conv.Default returns), arrays and lists with content, membership and text comparisons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Utilidades
{
    public static class Test
    {
        /// <summary>
        /// Ninguna means a plain replace with no comparison (Conv.ReplaceMulti).
        /// </summary>
        public enum TipoComparacion
        {
            Ninguna,
            Igual,
            Contiene,
            EmpiezaPor,
            TerminaPor
        }

        /// <summary>
        /// True for null, DBNull and the sentinels of Conv.Default: int.MinValue, long.MinValue,
        /// double.MinValue and DateTime.MinValue.
        /// </summary>
        public static bool IsNull(object valor)
        {
            return valor == null || valor is DBNull
                || (valor is int && (int)valor == int.MinValue)
                || (valor is long && (long)valor == long.MinValue)
                || (valor is double && (double)valor == double.MinValue)
                || (valor is DateTime && (DateTime)valor == DateTime.MinValue);
        }

        /// <summary>
        /// True when IsNull holds or the value's text is empty or only white space.
        /// </summary>
        public static bool IsEmpty(this object valor)
        {
            return IsNull(valor) || string.IsNullOrWhiteSpace(Conv.Str(valor));
        }

        /// <summary>
        /// Non-null with at least one element.
        /// </summary>
        public static bool ArrayExist(IEnumerable array)
        {
            return array != null && array.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// Non-null with at least one element; with todosConValor every element must also be
        /// non-empty.
        /// </summary>
        public static bool ArrayExist<T>(T[] array, bool todosConValor)
        {
            return ArrayExist(array) && (!todosConValor || array.All(x => !IsEmpty(x)));
        }

        /// <summary>
        /// The value is one of the array's elements (text compared ignoring case).
        /// </summary>
        public static bool ArrayExist<T>(T valor, T[] array)
        {
            return array != null && array.Any(x => Comparar(x, valor, TipoComparacion.Igual, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Non-null and not empty.
        /// </summary>
        public static bool Has(this IEnumerable lista)
        {
            return ArrayExist(lista);
        }

        /// <summary>
        /// The value is a number or text that reads as one (invariant or current culture).
        /// </summary>
        public static bool Num(object valor)
        {
            if (NumType(valor))
            { return true; }
            string texto = Conv.Str(valor);
            double d;
            return !string.IsNullOrWhiteSpace(texto) && (double.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out d) || double.TryParse(texto, NumberStyles.Any, CultureInfo.CurrentCulture, out d));
        }

        /// <summary>
        /// The value's runtime type is numeric.
        /// </summary>
        public static bool NumType(object valor)
        {
            switch (Type.GetTypeCode(valor == null ? null : valor.GetType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the texts of valor and patron: equal, contains, starts with or ends with.
        /// siNulo1 and siNulo2 replace a null valor or patron; two nulls are equal.
        /// </summary>
        public static bool Comparar(object valor, object patron, TipoComparacion tipo = TipoComparacion.Igual, StringComparison comparacion = StringComparison.Ordinal, object siNulo1 = null, object siNulo2 = null)
        {
            string t1 = Conv.Str(valor, Conv.Str(siNulo1));
            string t2 = Conv.Str(patron, Conv.Str(siNulo2));
            if (t1 == null || t2 == null)
            { return t1 == t2 && tipo == TipoComparacion.Igual; }
            switch (tipo)
            {
                case TipoComparacion.Contiene:
                    return t1.IndexOf(t2, comparacion) >= 0;
                case TipoComparacion.EmpiezaPor:
                    return t1.StartsWith(t2, comparacion);
                case TipoComparacion.TerminaPor:
                    return t1.EndsWith(t2, comparacion);
                default:
                    return string.Equals(t1, t2, comparacion);
            }
        }

        /// <summary>
        /// The item is already one of the entries of the separator-delimited list (a whole entry,
        /// not a substring).
        /// </summary>
        public static bool CadenaExist(string lista, string item, string separador)
        {
            if (lista == null || item == null)
            { return false; }
            return lista.Split(new string[] { separador }, StringSplitOptions.None).Contains(item);
        }

        /// <summary>
        /// The value contains one of the listed texts, ignoring case.
        /// </summary>
        public static bool Contiene(string valor, string[] lista)
        {
            return lista != null && lista.Any(x => Comparar(valor, x, TipoComparacion.Contiene, StringComparison.OrdinalIgnoreCase));
        }
    }
}
