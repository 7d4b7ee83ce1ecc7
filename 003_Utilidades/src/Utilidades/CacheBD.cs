/*
 * Keeps a key/value cache in a database table, using whichever connection is active. Multi-part
 * keys are joined into one string by GetStrKeys. Get and Exist read from the table and refresh a
 * row's access stamp at most periodically. GetLocal and SetLocal add an in-process layer through
 * Cache that stores a value and an expiry time for each key. SetInsertar is the single write path,
 * and it can update, insert, or update then insert.
 */
using System;
using System.Text;
using Localization;

namespace Utilidades
{
    public class CacheBD
    {
        /// <summary>
        /// When true, each read and write logs its key and value at debug level.
        /// </summary>
        public static bool logDetallado = false;

        //GESTION INTERNA CACHE
        public static void Resetear()
        {
            BD.Truncate(StringTable.Text241());
        }

        public static bool Exist(params string[] keys)
        {
            try
            {
                string strKeys = GetStrKeys(keys);
                bool r = BD.GetEscalarTrue(StringTable.Text242(), ConvBD.SqlStr(strKeys));
                // The row's stamp is updated only when Cache.DateTruePeriodico(5, keys) allows it,
                // which limits write traffic on frequent reads.
                if (r && Cache.DateTruePeriodico(5, keys)) { BD.SetUpdate(StringTable.Text243(), ConvBD.SqlStr(strKeys)); }
                return r;
            }
            catch (Exception e) { Log.Error(e); }
            return false;
        }

        /// <summary>
        /// Joins the parts with a fixed separator. A single already-joined key passes through
        /// unchanged, which GetLocal relies on.
        /// </summary>
        public static string GetStrKeys(params string[] keys) { return string.Join(StringTable.Text5(), keys); }

        public static T Get<T>(params string[] keys)
        {
            string strKeys = GetStrKeys(keys);
            if (logDetallado) { Log.Debug(StringTable.Text244() + strKeys); }
            if (!string.IsNullOrEmpty(strKeys))
            {
                try
                {
                    T valor = default(T);
                    // Reads the value for the joined key; as in Exist, the stamp update is
                    // throttled.
                    valor = BD.GetEscalar<T>(StringTable.Text245(), ConvBD.SqlStr(strKeys));
                    if (!Test.IsNull(valor) && Cache.DateTruePeriodico(5, strKeys)) { BD.SetUpdate(StringTable.Text243(), ConvBD.SqlStr(strKeys)); }
                    if (logDetallado) { Log.Debug(string.Format(StringTable.Text246(), strKeys, valor)); }
                    return valor;
                }
                catch (Exception e) { Log.Error(e); }
            }
            // An empty key or a failed read returns Conv.Generic<T>(null).
            return Conv.Generic<T>(null);
        }

        public static T GetLocal<T>(int minutos, bool valorExterno, params string[] keys)
        {
            return GetLocal(minutos, Conv.Default<T>(), valorExterno, keys);
        }

        public static T GetLocal<T>(int minutos, T def, bool valorExterno, params string[] keys)
        {
            string strKeys = GetStrKeys(keys);
            if (logDetallado) { Log.Debug(StringTable.Text247() + strKeys); }
            if (!string.IsNullOrEmpty(strKeys))
            {
                try
                {
                    // Two local entries exist per key: the expiry time (one suffix) and the value
                    // (another suffix). A local value is returned only while its expiry is in the
                    // future.
                    DateTime keyMaxLocal = Cache.Get<DateTime>(strKeys + StringTable.Text248());
                    if (keyMaxLocal > DateTime.Now)
                    {
                        return Cache.Get<T>(strKeys + StringTable.Text249()); //Local
                    }
                    // The database is read when nothing was ever loaded locally (expiry still
                    // DateTime.MinValue), or on every expiry when valorExterno is false.
                    if (keyMaxLocal == DateTime.MinValue || !valorExterno)
                    {
                        T valor = Get<T>(new string[] { strKeys });                                             //Remoto
                        // A null database value is replaced by def, which is also written back to
                        // the database only when valorExterno is false.
                        if (Test.IsNull(valor) && !Test.IsNull(def)) { valor = def; if (!valorExterno) { Set(valor, new string[] { strKeys }); } }
                        Cache.Set(valor, strKeys + StringTable.Text249());              //Local
                        // Example: with minutos 10, the value is served from local memory for the
                        // next 10 minutes.
                        Cache.Set(DateTime.Now.AddMinutes(minutos), strKeys + StringTable.Text248());         //Local                        
                        if (logDetallado) { Log.Debug(string.Format(StringTable.Text250(), strKeys, valor)); }
                        return valor;
                    }
                }
                catch (Exception e) { Log.Error(e); }
            }
            return Conv.Generic<T>(null);
        }

        public static void Set(object valor, params string[] keys)
        {
            SetInsertar(valor, null, keys);
        }

        /// <summary>
        /// Establece un valor en caché temporal de momento en local y en externa a posteriori
        /// </summary>
        /// <param name="minutos">Minutos para disponer el valor en local</param>
        /// <param name="valor">Valor a establecer</param>
        /// <param name="keys">Claves del valor a guardar</param>
        public static void SetLocal(int minutos, object valor, params string[] keys)
        {
            // The local copy is written first, so reads in this process see the value before the
            // database write finishes.
            Cache.Set(valor, GetStrKeys(keys) + StringTable.Text249());                                 //Local
            Cache.Set(DateTime.Now.AddMinutes(minutos), GetStrKeys(keys) + StringTable.Text248());   //Local 
            SetInsertar(valor, null, keys);
        }

        /// <summary>
        /// insertar null means update, then insert if no row changed; false means update only; true
        /// means insert only. A null value is stored as an empty string.
        /// </summary>
        public static void SetInsertar(object valor, bool? insertar, params string[] keys)
        {
            if (valor == null) { valor = string.Empty; }
            string strKeys = GetStrKeys(keys);
            if (logDetallado) { Log.Debug(StringTable.Text251() + strKeys); }
            if (insertar == null || !(bool)insertar)
            {
                if (BD.SetUpdate(StringTable.Text252(), ConvBD.SqlStr(strKeys), ConvBD.SqlStr(valor)) == 0 && insertar == null) { insertar = true; }
            }
            if (insertar != null && (bool)insertar)
            {
                try { BD.SetUpdate(StringTable.Text253(), ConvBD.SqlStr(strKeys), ConvBD.SqlStr(valor)); }
                catch (Exception e) { if (!e.Message.Contains(StringTable.Text254()) && !e.Message.Contains(StringTable.Text255())) { Log.Error(e); } }
            }
            if (logDetallado) { Log.Debug(string.Format(StringTable.Text256(), strKeys, valor)); }
        }

        /// <summary>
        /// Writes pairs matched by index with insert only, so arrValues needs at least as many
        /// entries as arrKeys. The whole batch runs between StartAnidados and EndAnidados.
        /// </summary>
        public static void SetArray(string[] arrKeys, string[] arrValues)
        {
            if (arrKeys == null || arrKeys.Length == 0 || arrValues == null || arrValues.Length == 0) { return; }            
            BD.StartAnidados(StringTable.Text257());
            for (int i = 0; i < arrKeys.Length; i++)
            {
                SetInsertar(arrValues[i], true, arrKeys[i]);
            }
            BD.EndAnidados();
        }

        public static void DeleteArray(params string[] arrKeys)
        {
            if (arrKeys == null || arrKeys.Length == 0) { return; }
            StringBuilder strWhere = new StringBuilder();
            foreach (string key in arrKeys) { strWhere.Append(ConvBD.SqlStr(key) + StringTable.Text54()); }
            // Each key is followed by a separator, so ToString(0, Length - 1) drops the final
            // character to remove the trailing one.
            BD.SetUpdate(StringTable.Text258(), strWhere.ToString(0, strWhere.Length - 1));
        }

        public static void DeleteArrayLike(params string[] arrKeys)
        {
            if (arrKeys == null || arrKeys.Length == 0) { return; }
            foreach (string key in arrKeys)
            {
                // Runs one pattern-matching delete per key, with a fixed suffix added to the key
                // before quoting.
                BD.SetUpdate(StringTable.Text259() + ConvBD.SqlStr(key + StringTable.Text260()) + StringTable.Text5());
            }
        }

        public static void Delete(params string[] keys)
        {
            BD.SetUpdate(StringTable.Text261(), ConvBD.SqlStr(GetStrKeys(keys)));
        }

        public static void DeleteStart(params string[] keys)
        {
            // Deletes every row whose joined key starts with the given parts, using a fixed suffix
            // added to the pattern.
            BD.SetUpdate(StringTable.Text262(), ConvBD.SqlStr(GetStrKeys(keys) + StringTable.Text263()));
        }
    }
}
