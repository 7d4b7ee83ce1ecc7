/*
 * Reads typed values out of dynamic JSON tokens with a caller-supplied fallback, and writes values
 * back out as JSON literal text. Get walks a dotted path by indexing the token one segment at a
 * time, then hands the result to Conv for the typed conversion. The GetX readers try a direct cast
 * first and fall back to Conv only when the cast throws. All readers and Serialize treat anything
 * IsNull accepts as missing: null, empty arrays or objects, and minimum-value numbers and dates.
 * The SetX writers produce literal fragments to be concatenated into JSON text.
 */
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace Utilidades
{
  /// <summary>Métodos relacionados con JSON (no lo conviertas de 'static class')</summary>
  public class JSon
  {
    #region GET OBJECT

    public static T Get<T>(dynamic json, string path = null)
    {
      // With no explicit fallback, the default comes from Conv.Default<T>().
      return Get<T>(json, path, Conv.Default<T>());
    }
    public static T Get<T>(dynamic json, string path, T def)
    {
      // Si path viene relleno voy deconstruyéndolo
      if (path.IsEmpty() == false)
      {
        try
        {
          // A path such as "a.b" becomes json["a"]["b"].
          string[] paths = path.Split('.');
          foreach (string campo in paths)
          {
            // The walk stops on a null so that the next index is never applied to nothing; the
            // null itself then goes to Conv.Generic.
            if (json == null)
              break;
            else
              json = json[campo];
          }
        }
        catch { }// Si algo falla suponemos que no hay más jerarquía
      }

      // If an index throws, the walk has already stopped, and the value reached so far is what
      // gets converted here.
      return Conv.Generic<T>(json, def);
    }

    #endregion GET OBJECT

    #region GET VALUE NUMBER

    /// <summary>
    /// Because IsNull runs first, an Integer token holding long.MinValue, or an empty array or
    /// object, returns def without any conversion being tried.
    /// </summary>
    public static int GetInt(dynamic value, int def = 0)
    {
      // Comprobamos si es nulo
      if (IsNull(value))
        return def;
      // Intentamos sacar un int silenciando excepciones
      try { return (int)value; }
      // Si falla, convertimos a int silenciando excepciones
      catch { return Conv.Int(value, def); }
    }

    public static double GetNum(dynamic value, double def = 0)
    {
      // Comprobamos si es nulo
      if (IsNull(value))
        return def;
      // Intentamos sacar un double silenciando excepciones
      try { return (double)value; }
      // Si falla, convertimos a número silenciando excepciones
      catch { return Conv.Num(value, def); }
    }

    #endregion GET VALUE NUMBER

    #region GET VALUE ORDINARY

    public static bool GetBool(dynamic value, bool def = false)
    {
      // Comprobamos si es nulo
      if (IsNull(value))
        return def;
      // Intentamos sacar un bool silenciando excepciones
      try { return (bool)value; }
      // Si falla, convertimos a bool silenciando excepciones
      catch { return Conv.Bool(value, def); }
    }

    /// <summary>
    /// A Date token equal to DateTime.MinValue counts as null here, so def comes back instead of
    /// the stored date.
    /// </summary>
    public static DateTime GetDate(dynamic value, DateTime def)
    {
      // Comprobamos si es nulo
      if (IsNull(value))
        return def;
      // Intentamos sacar un DateTime silenciando excepciones
      try { return (DateTime)value; }
      // Intentamos sacar un DateTime silenciando excepciones
      catch { return Conv.Date(value, def); }
    }

    /// <summary>
    /// A TimeSpan token of zero length counts as null and yields def rather than its text.
    /// </summary>
    public static string GetStr(dynamic value, string def = null)
    {
      // Comprobamos si es nulo
      if (IsNull(value))
        return def;
      // Intentamos sacar un string silenciando excepciones
      try { return (string)value; }
      // Si falla, convertimos a string silenciando excepciones
      catch { return Conv.Str(value, def); }
    }

    #endregion GET VALUE ORDINARY

    #region IS NULL

    /// <summary>Comprueba si el objeto es nulo, o si está vacío (tiene 0 items) o si tiene el valor mínimo si es un número, fecha o intervalo</summary>
    public static bool IsNull(dynamic item)
    {
      // Nulo
      if (item == null)
        return true;

      // Contenedor vacío
      if (item is JArray && ((JArray)item).Count == 0) return true;
      // An empty container counts as null whatever its kind, so the readers return their fallbacks
      // for it.
      if (item is JObject && ((JObject)item).Count == 0) return true;

      // Algunos tipos
      if (item is JValue)
      {
        try
        {
          // Only these four token kinds have a sentinel; strings, booleans and other scalars are
          // never null once they reach this point.
          JValue value = item as JValue;
          switch (value.Type) // segun el tipo
          {
            case JTokenType.Date: if ((DateTime)value == DateTime.MinValue) return true; break;
            // Float tokens are cast to float before comparing. Only float.MinValue or negative
            // infinity count as null.
            case JTokenType.Float: if ((float)value == float.MinValue || (float)value == float.NegativeInfinity) return true; break;
            case JTokenType.Integer: if ((long)value == long.MinValue) return true; break;
            // A zero-length interval is treated like a missing value.
            case JTokenType.TimeSpan: if ((TimeSpan)value == TimeSpan.Zero) return true; break;
          }
        }
        catch (Exception error) { Log.Error(error); }
      }

      // Default
      return false;
    }

    /// <summary>Comprueba si el objeto es nulo o si su texto está vacío</summary>
    public static bool IsEmpty(dynamic item)
    {
      // Comprobamos si tiene valor
      dynamic empty = IsNull(item);
      // Y en caso de tener comprobamos si tiene contenido
      empty = empty || string.IsNullOrEmpty(GetStr(item));
      // Devolvemos resultado
      return empty;
    }

    #endregion IS NUL

    #region TYPE VARIOUS

    /// <summary>Devuelve el número de elementos de un array u objeto JSON</summary>
    public static int GetCount(dynamic item)
    {
      // Si no tiene valor, devolvemos cero
      if (IsNull(item)) return 0;
      // Devolvemos su longitud
      if (item is JArray) return ((JArray)item).Count;
      if (item is JObject) return ((JObject)item).Count;
      // Scalars that are not null, such as strings or numbers, also count as zero items.
      return 0;
    }

    /// <summary>Convierte un string json en un dynamic (si no es un JSon devuelve null)</summary>
    public static dynamic GetDynamic(string jSonStr)
    {
      dynamic data = null;
      // Null, empty or unparsable text all return null. Only the parse failure is logged, together
      // with the offending text.
      if (jSonStr != null && jSonStr.IsEmpty() == false)
        try
        {
          // JToken.Parse can return an object, an array or a plain value, depending on the text.
          data = JToken.Parse(jSonStr);
        }
        catch (Exception error) { Log.Error(jSonStr, error); }

      return data;
    }

    #endregion TYPE VARIOUS

    #region SET VALUE

    public static string SetStr(object valor)
    {
      // Buscamos nulo
      string texto = Conv.Str(valor, null);
      // Null is emitted as the bare null literal, never quoted.
      if (texto == null || texto == A.STR_NULL) return A.STR_NULL;
      // Comprimimos las comillas y devolvemos
      return "\"" + SetStrSinComillas(valor) + "\"";
    }

    public static string SetStrSinComillas(object valor)
    {
      // Buscamos nulo
      string texto = Conv.Str(valor, null);
      // A backslash is doubled, a double quote becomes two single quotes, a line feed becomes
      // "<br>", and a carriage return or a tab becomes a backslash followed by r or t. For
      // example, a"b turns into a''b.
      if (texto == null || texto == A.STR_NULL) return A.STR_NULL;
      // Pasamos default (en json si no ponemos un valor por defecto nos pasa cual cadena vacia), reemplazamos comillas por unsigned
      return texto.Replace("\\", "\\\\").Replace("\"", "''").Replace("\n", "<br>").Replace("\r", "\\" + "r").Replace("\t", "\\" + "t") ?? A.STR_BLANCO;
    }

    /// <summary>
    /// double.ToString() follows the current culture, which is why a decimal comma has to be
    /// swapped for a point.
    /// </summary>
    public static string SetNum(object valor)
    {
      // Pasamos a número silenciando excepciones
      double valor_numero = Conv.Num(valor, double.MinValue);
      // Buscamos nulo
      if (Test.IsNull(valor)) return A.STR_NULL;
      // Primero convertimos el número a string, decimales y tal, y depues ponemos punto en vez comas para json
      return valor_numero.ToString().Replace(A.CHR_COMA, A.CHR_PUNTO);
    }

    /// <summary>
    /// A value that is not null but cannot be converted is written as whatever Conv.Int returns
    /// with int.MinValue as its fallback.
    /// </summary>
    public static string SetInt(object valor)
    {
      // Pasamos a entero silenciando excepciones
      int valor_int = Conv.Int(valor, int.MinValue);
      // Buscamos nulo
      if (Test.IsNull(valor)) return A.STR_NULL;
      // Primero convertimos el número a string y la devolvemos
      return valor_int.ToString();
    }

    public static string SetBool(object valor)
    {
      // Pasamos bool silencioso
      bool valor_bool = Conv.Bool(valor, false);
      // Convert a string
      return valor_bool == false ? A.STR_FALSE : A.STR_TRUE;
    }

    #endregion SET VALUE

    #region SET JSON

    public static string Serialize(dynamic dyn)
    {
      // Empty containers and sentinel values are written as the null literal, not as [] or {}.
      if (IsNull(dyn)) return A.STR_NULL;
      return JsonConvert.SerializeObject(dyn);
    }

    #endregion SET JSON
  }
}
