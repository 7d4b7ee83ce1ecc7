/*
 * Small helpers shared by the library: dictionary access that never throws on a missing or null
 * key, and the SMTP line end.
 */
using System.Collections.Generic;

namespace Utilidades
{
    public static class Util
    {
        /// <summary>
        /// Value of the key, or def when the key is null or absent (def is not stored).
        /// </summary>
        public static V GetValorDic<K, V>(Dictionary<K, V> dic, K key, V def = default(V))
        {
            V valor;
            if (dic != null && key != null && dic.TryGetValue(key, out valor))
            { return valor; }
            return def;
        }

        /// <summary>
        /// Adds or replaces the value of the key; a null key is ignored.
        /// </summary>
        public static void SetValorDic<K, V>(this Dictionary<K, V> dic, K key, V valor)
        {
            if (dic == null || key == null)
            { return; }
            lock (dic)
            { dic[key] = valor; }
        }

        /// <summary>
        /// Removes the key if present.
        /// </summary>
        public static void DelValorDic<K, V>(Dictionary<K, V> dic, K key)
        {
            if (dic == null || key == null)
            { return; }
            lock (dic)
            { dic.Remove(key); }
        }

        /// <summary>
        /// Line end of the SMTP protocol.
        /// </summary>
        public static string CRLF()
        {
            return "\r\n";
        }
    }
}
