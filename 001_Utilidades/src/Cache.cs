/*
 * In-memory cache of the process, keyed by the joined key parts. Entries may carry an expiry; an
 * expired entry counts as absent. The *Hilo family keeps separate entries per thread (the thread
 * id is added to the keys), DateTruePeriodico throttles work to once per period, and
 * UsoPermanente marks a key once for the life of the process.
 */
using System;
using System.Collections.Generic;

namespace Utilidades
{
    public static class Cache
    {
        private class Entrada
        {
            internal object valor;
            internal DateTime caducidad;
        }

        private static Dictionary<string, Entrada> dicCache = new Dictionary<string, Entrada>();
        private static Dictionary<string, DateTime> dicPeriodico = new Dictionary<string, DateTime>();

        private static string GetKey(string[] keys)
        {
            return string.Join("|", keys ?? new string[0]);
        }

        /// <summary>
        /// Stored value, or null when the key is absent or expired.
        /// </summary>
        public static object Get(params string[] keys)
        {
            lock (dicCache)
            {
                Entrada e;
                if (dicCache.TryGetValue(GetKey(keys), out e) && e.caducidad > DateTime.Now)
                { return e.valor; }
                return null;
            }
        }

        /// <summary>
        /// Stored value converted to T; a miss gives Conv.Default&lt;T&gt;() (int.MinValue,
        /// DateTime.MinValue...).
        /// </summary>
        public static T Get<T>(params string[] keys)
        {
            return Conv.Generic<T>(Get(keys));
        }

        /// <summary>
        /// Keeps the value for the whole process.
        /// </summary>
        public static void Set(object valor, params string[] keys)
        {
            Set(valor, DateTime.MaxValue, keys);
        }

        /// <summary>
        /// Keeps the value for the given minutes.
        /// </summary>
        public static void Set(object valor, int minutos, params string[] keys)
        {
            Set(valor, DateTime.Now.AddMinutes(minutos), keys);
        }

        /// <summary>
        /// Keeps the value until caducidad.
        /// </summary>
        public static void Set(object valor, DateTime caducidad, params string[] keys)
        {
            lock (dicCache)
            { dicCache[GetKey(keys)] = new Entrada { valor = valor, caducidad = caducidad }; }
        }

        /// <summary>
        /// True when the key is stored and not expired, even with a null value.
        /// </summary>
        public static bool Exist(params string[] keys)
        {
            lock (dicCache)
            {
                Entrada e;
                return dicCache.TryGetValue(GetKey(keys), out e) && e.caducidad > DateTime.Now;
            }
        }

        public static void Del(params string[] keys)
        {
            lock (dicCache)
            { dicCache.Remove(GetKey(keys)); }
        }

        public static T GetHilo<T>(params string[] keys)
        {
            return Get<T>(Conv.ArrayAddHilo(keys));
        }

        public static void SetHilo(object valor, params string[] keys)
        {
            Set(valor, Conv.ArrayAddHilo(keys));
        }

        public static bool ExistHilo(params string[] keys)
        {
            return Exist(Conv.ArrayAddHilo(keys));
        }

        public static void DelHilo(params string[] keys)
        {
            Del(Conv.ArrayAddHilo(keys));
        }

        /// <summary>
        /// True on the first call for the keys and then at most once every minutos minutes; each
        /// true restarts the period.
        /// </summary>
        public static bool DateTruePeriodico(double minutos, params string[] keys)
        {
            string key = GetKey(keys);
            lock (dicPeriodico)
            {
                DateTime ultimo;
                if (dicPeriodico.TryGetValue(key, out ultimo) && ultimo.AddMinutes(minutos) > DateTime.Now)
                { return false; }
                dicPeriodico[key] = DateTime.Now;
                return true;
            }
        }

        /// <summary>
        /// True the first time the keys are used in the process, false afterwards.
        /// </summary>
        public static bool UsoPermanente(params string[] keys)
        {
            lock (dicCache)
            {
                if (Exist(keys))
                { return false; }
                Set(true, keys);
                return true;
            }
        }
    }
}
