/*
 * Produces random integers that avoid repeats. The Next overloads draw from one shared Random
 * under a lock and, while evitarUltimoValor is on, redraw for up to 3 seconds whenever the result
 * equals the last one returned. Named generators kept in Cache under "RAND" add two modes: one
 * built from a count, which returns each index equally often, and one built from a range, which
 * returns every value once before starting over. Inicializar must be called for a name before
 * Next(string) uses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utilidades
{
	public class Rand
	{
		/// <summary>
		/// State of one named generator: valores set selects count mode, which uses valores and minVeces;
		/// otherwise range mode uses numsUsados and the narrowing bounds iniAct to finAct.
		/// </summary>
		private class ClaseRand
		{
			internal string nombre = null;
			internal int ini = 0;
			internal int fin = 0;
			internal int numValores = 0;
			internal int minVeces = 0;
			internal int iniAct = 0;
			internal int finAct = 0;
			internal int[] valores = null;
			internal List<int> numsUsados = null;
		}

		private static Random rand = new Random();
		/// <summary>
		/// Last value returned, shared by all the Next overloads; -1 means no value has been
		/// returned yet.
		/// </summary>
		private static int valorEvitar = -1;
		public static bool evitarUltimoValor = true;

		public static void Inicializar(string nombre, int numValores, bool reiniciar = false)
		{
			if (!reiniciar && Cache.Exist("RAND", nombre))
				return;

			Cache.Set(new ClaseRand()
			{
				nombre = nombre,
				numValores = numValores,
				valores = new int[numValores]
			}, 300, "RAND", nombre);
		}

		/// <summary>
		/// Inicializa un número generador de forma secuencial
		/// </summary>
		/// <param name="nombre">Nombre del número aleatorio</param>
		/// <param name="ini">Número inferior</param>
		/// <param name="fin">Número superior</param>
		/// <param name="reiniciar">Indica si reiniciamos el número si ya está establecido en caché</param>
		public static void Inicializar(string nombre, int ini, int fin, bool reiniciar = false)
		{
			if (!reiniciar && Cache.Exist("RAND", nombre))
				return;

			Cache.Set(new ClaseRand()
			{
				nombre = nombre,
				ini = ini,
				fin = fin,
				iniAct = ini,
				finAct = fin,
				numValores = fin - ini + 1,
				numsUsados = new List<int>()
			}, 300, "RAND", nombre);
		}

		/// <summary> Random que funciona mucho mejor que el normal, pues este no cabría la posibilidad de repestir números seguidos </summary>
		/// <param name="fin">Límite superior</param>
		public static int Next(int fin)
		{
			return Next(0, fin);
		}

		/// <summary> Random que funciona mucho mejor que el normal, pues este no cabría la posibilidad de repestir números seguidos </summary>
		/// <param name="ini">Límite inferior</param>
		/// <param name="fin">Límite superior</param>
		public static int Next(int ini, int fin)
		{
			// Both bounds are inclusive, unlike Random.Next, hence fin + 1 below; Next(1, 3) can
			// return 1, 2 or 3.
			if (ini >= fin)
				return ini;
			lock (rand)
			{
				DateTime limite = DateTime.Now.AddSeconds(3);
				int val;
				while (true)
				{
					val = rand.Next(ini, fin + 1);
					if (evitarUltimoValor)
					{
						// The 3-second limit bounds the retry loop; once it passes, a repeat is
						// accepted.
						if (val == valorEvitar && DateTime.Now < limite)
							continue;
						else
							valorEvitar = val;
					}
					break;
				}
				return val;
			}
		}

		/// <summary>
		/// Divide la cadena en un array y selecciona un elemento aleatorio
		/// </summary>
		/// <param name="cadena">La cadena</param>
		/// <param name="divisor">El caracter que divide la cadena</param>
		public static T NextSplit<T>(string cadena, char divisor = ';')
		{
			if (Test.IsEmpty(cadena))
				return Conv.Default<T>();

			string[] partes = cadena.Split(divisor);
			return Next<T>(partes);
		}

		/// <summary>
		/// Devuelve uno de los elementos del array aleatoriamente
		/// </summary>
		/// <param name="arr">array de elementos</param>
		public static T Next<T>(IEnumerable<Object >arr)
		{
			if (!Test.ArrayExist(arr))
				return Conv.Default<T>();
			lock (rand)
			{
				DateTime limite = DateTime.Now.AddSeconds(3);
				int val;
				while (true)
				{
					val = rand.Next(0, arr.Count());
					if (evitarUltimoValor)
					{
						// A single-element collection has to repeat, so the check is skipped;
						// valorEvitar holds an index here and is shared with the integer
						// overloads.
						if (arr.Count() > 1)
						{
							if (val == valorEvitar && DateTime.Now < limite)
								continue;
							else
								valorEvitar = val;
						}
					}
					break;
				}
				return Conv.Generic<T>(arr.ElementAtOrDefault(val));
			}
		}

		/// <summary> Random con decimales que funciona mucho mejor que el normal, pues este no cabría la posibilidad de repestir números seguidos </summary>
		/// <param name="ini">Límite inferior, admite 3 decimales</param>
		/// <param name="fin">Límite superior, admite 3 decimales</param>
		public static double Next(double ini, double fin)
		{
			return Next((int)(ini * 1000), (int)(fin * 1000)) / 1000.0;
		}

		/// <summary> Obtiene un número aleatorio no repetido </summary>
		/// <param name="nombre">Nombre que indica en caché el número aleatorio</param>
		public static int Next(string nombre)
		{
			ClaseRand aleatorio = (ClaseRand)Cache.Get("RAND", nombre);
			int retorno = -1;
			lock (aleatorio)
			{
				if (aleatorio.valores != null)
				{
					int intentos = 0;
					int intentosLimite = aleatorio.valores.Length * 5;
					do
					{
						intentos++;
						lock (rand)
							retorno = rand.Next(0, aleatorio.numValores);
					} while (aleatorio.valores[retorno] != aleatorio.minVeces && intentos < intentosLimite);
					aleatorio.valores[retorno]++;
					aleatorio.minVeces = aleatorio.valores[0];
					for (int x = 1; x < aleatorio.valores.Length; x++)
					{
						if (aleatorio.minVeces > aleatorio.valores[x])
							aleatorio.minVeces = aleatorio.valores[x];
					}
				}
				else
				{
					// Range mode: once every value from ini to fin has been returned, the used
					// list and the bounds reset for a new round.
					if (aleatorio.numsUsados.Count == aleatorio.numValores)
					{
						aleatorio.numsUsados.Clear();
						aleatorio.iniAct = aleatorio.ini;
						aleatorio.finAct = aleatorio.fin;
					}
					DateTime limite = DateTime.Now.AddSeconds(3);
					while (true)
					{
						lock (rand)
							retorno = rand.Next(aleatorio.iniAct, aleatorio.finAct + 1);
						if (aleatorio.numsUsados.Contains(retorno))
						{
							// If no unused value turns up within 3 seconds, the last draw is
							// returned even though it repeats, and it is not added to numsUsados.
							if (DateTime.Now > limite)
								break;
							else
								continue;
						}
						aleatorio.numsUsados.Add(retorno);
						break;
					}
					// Drawing the current lower or upper bound moves that bound past any used
					// values, so later draws waste fewer retries; for example, range 1 to 5 with 1
					// and 2 used moves iniAct to 3.
					if (retorno == aleatorio.iniAct)
					{
						while (aleatorio.numsUsados.Contains(aleatorio.iniAct))
							aleatorio.iniAct++;
					}
					else if (retorno == aleatorio.finAct)
					{
						while (aleatorio.numsUsados.Contains(aleatorio.finAct))
							aleatorio.finAct--;
					}
				}
			}
			return retorno;
		}
	}
}
