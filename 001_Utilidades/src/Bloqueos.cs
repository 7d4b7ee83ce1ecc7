/*
 * Named in-memory locks of the process. A token is held by one owner at a time; the same owner may
 * take it again (each Espera needs its Libera). A null owner, and the *PorHilo forms, mean the
 * calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Utilidades
{
    public static class Bloqueos
    {
        private class Bloqueo
        {
            internal object propietario;
            internal int veces;
        }

        private static Dictionary<string, Bloqueo> dicBloqueos = new Dictionary<string, Bloqueo>();

        /// <summary>
        /// Waits up to segEspera seconds to own the token. A free token or one held by the same
        /// propietario is taken at once. Returns false on timeout.
        /// </summary>
        public static bool Espera(string token, object propietario, int segEspera)
        {
            DateTime maxEspera = DateTime.Now.AddSeconds(segEspera);
            propietario = propietario ?? Thread.CurrentThread.ManagedThreadId;
            lock (dicBloqueos)
            {
                while (true)
                {
                    Bloqueo b;
                    if (!dicBloqueos.TryGetValue(token, out b))
                    {
                        dicBloqueos[token] = new Bloqueo { propietario = propietario, veces = 1 };
                        return true;
                    }
                    if (Equals(b.propietario, propietario))
                    {
                        b.veces++;
                        return true;
                    }
                    TimeSpan resto = maxEspera - DateTime.Now;
                    if (resto <= TimeSpan.Zero)
                    {
                        Log.Error("Bloqueos.Espera: tiempo de espera agotado para " + token, false);
                        return false;
                    }
                    Monitor.Wait(dicBloqueos, resto);
                }
            }
        }

        /// <summary>
        /// Gives the token back when propietario holds it (every Espera of it has its Libera), or
        /// at once with forzar.
        /// </summary>
        public static void Libera(string token, object propietario, bool forzar)
        {
            propietario = propietario ?? Thread.CurrentThread.ManagedThreadId;
            lock (dicBloqueos)
            {
                Bloqueo b;
                if (!dicBloqueos.TryGetValue(token, out b) || (!forzar && !Equals(b.propietario, propietario)))
                { return; }
                if (forzar || --b.veces <= 0)
                {
                    dicBloqueos.Remove(token);
                    Monitor.PulseAll(dicBloqueos);
                }
            }
        }

        public static bool EsperaPorHilo(string token, int segEspera)
        {
            return Espera(token, Thread.CurrentThread.ManagedThreadId, segEspera);
        }

        public static void LiberaPorHilo(string token)
        {
            Libera(token, Thread.CurrentThread.ManagedThreadId, false);
        }
    }
}
