/*
 * Finds, measures and ends Windows processes, mostly by walking a process tree through WMI.
 * GetProcesosHijos builds a breadth-first list of a root and all its descendants, and the closing,
 * RAM-reporting and RAM-freeing methods each iterate over that list. Handles come from GetById,
 * which turns exited or unknown ids into null, and Exist re-checks liveness just before each Kill,
 * so processes that end on their own in the meantime are skipped. LiberarRam and RecolectorBasura
 * share one lock and can be throttled by minutosComprobarRam. Failures on single processes are
 * swallowed so that one inaccessible process does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using AccesoFicheros;
using Microsoft.VisualBasic.Devices;

namespace Utilidades
{
	public class Procesos
	{
		/// <summary>
		/// Minutes between RAM checks; zero makes LiberarRam act on every call and RecolectorBasura
		/// never skip a collection.
		/// </summary>
		public static int minutosComprobarRam = 0; //0 = no se usa

		/// <summary>
		/// Last time LiberarRam recorded each process id, keyed by id, used to throttle repeated
		/// trimming of the same process.
		/// </summary>
		private static Dictionary<int, DateTime> ramProcesos = new Dictionary<int, DateTime>();

		/// <summary>
		/// Single lock shared by LiberarRam and RecolectorBasura, so trimming and forced
		/// collections never run at the same time.
		/// </summary>
		private static object bloqueoRam = new object();

		/// <summary>
		/// Id of this process; GetProcesosHijos uses it to keep the current process out of any tree
		/// it builds, and it is refreshed on each duplicate search.
		/// </summary>
		private static int idProcesoActual = 0;

		/// <summary>
		/// Total physical memory in MB, read on the first RamLibre call and then cached; zero means
		/// it has not been read yet.
		/// </summary>
		private static long ramTotal = 0;

		static Procesos()
		{
			idProcesoActual = Process.GetCurrentProcess().Id;
		}

		/// <summary>
		/// Result of RamUsada: ramTotal is the sum in MB of private memory for a process and its
		/// descendants, and listProcesos holds the figure for each process.
		/// </summary>
		public class ConfiguracionRamUsada
		{
			public double ramTotal = 0;
			public Dictionary<Process, double> listProcesos = new Dictionary<Process, double>();
		}

		/// <summary>
		/// One node of the tree from GetProcesosHijos; procesoPadre stays null for the root entry.
		/// </summary>
		public class ConfiguracionProcesosHijos
		{
			public Process procesoPadre = null;
			public Process procesoHijo = null;
		}

		/// <summary>
		/// Closes the other processes that share any of the given names, defaulting to this
		/// process's own name. The first pass only gathers them. If segEspera is positive and some
		/// were found, it waits that long and gathers again, so processes that exited in the
		/// meantime drop out. Whatever remains is killed after a further 3 seconds, each id once.
		/// </summary>
		public static void CerrarProcesosDuplicados(int segEspera, params string[] nombreProcesos)
		{
			List<Process> procesos = new List<Process>();
			if(nombreProcesos == null || nombreProcesos.Length == 0)
			{
				nombreProcesos = new string[] { Process.GetCurrentProcess().ProcessName };
			}
			foreach(string nombreProceso in nombreProcesos)
			{
				BuscarProcesosDuplicados(nombreProceso, procesos);
			}

			if (procesos.Count > 0 && segEspera > 0)
			{
				Thread.Sleep(TimeSpan.FromSeconds(segEspera));
				// Clearing before the second pass keeps only the processes still present, instead
				// of appending them to the first list.
				procesos.Clear();
				//Obtenemos los procesos y si quedan, los mataremos
				foreach (string nombreProceso in nombreProcesos)
				{
					BuscarProcesosDuplicados(nombreProceso, procesos);
				}
			}
			if (procesos.Count > 0)
			{
				Thread.Sleep(3000);
				List<int> listCerrados = new List<int>();
				//Los procesos que queden, los cerramos
				foreach (Process p in procesos)
				{
					try
					{
						if (!Exist(p))
						{
							continue;
						}
						// The same process can be listed twice, for instance when a name is passed
						// twice, so ids already killed are skipped.
						if (listCerrados.Contains(p.Id))
							continue;
						listCerrados.Add(p.Id);
						p.Kill();
						Log.Debug($"Process Cerrado: [{p.Id}]{p.ProcessName}");
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Cierra el proceso actual
		/// </summary>
		/// <param name="proceso">Proceso a cerrar (Opcional)</param>
		public static bool CerrarConHijos(Process proceso = null)
		{
			bool cerrado = false;
			try
			{
				if (proceso == null)
					proceso = Process.GetCurrentProcess();
				// A process that is already gone counts as closed, so true is returned without
				// killing anything.
				if (!Exist(proceso))
					return true;
				// Children, including a console host, are killed first so that none outlive the
				// parent; when proceso is the current process, the Kill that follows ends this
				// program.
				CerrarHijos(proceso, true);
				Log.Debug($"Process Cerrado: [{proceso.Id}]{proceso.ProcessName}");
				proceso.Kill();
				cerrado = true;
			}
			catch (Exception)
			{
			}
			return cerrado;
		}



		/// <summary>
		/// Mata todos los procesos hijos
		/// </summary>
		/// <param name="proceso">Proceso padre, si no se pasa nada se tomará el actual (Opcional)</param>
		/// <param name="cerrarConsola">Indica si queremos matar la consola - si la hay,  en caso de que sea un proceso hijo (Por defecto false)</param>
		public static bool CerrarHijos(Process proceso = null, bool cerrarConsola = false)
		{
			bool cerrado = false;
			try
			{
				if (proceso == null)
					proceso = Process.GetCurrentProcess();
				// GetProcesosHijos returns the root itself as its first entry, which is why the id
				// check below spares proceso.
				foreach (ConfiguracionProcesosHijos procesoMatar in GetProcesosHijos(proceso, false))
				{
					if (proceso.Id != procesoMatar.procesoHijo.Id)
					{
						try
						{
							if (!Exist(procesoMatar.procesoHijo))
								continue;
							// A conhost directly under proceso is its console and is left alone
							// unless cerrarConsola is true; conhost processes deeper in the tree
							// are not spared by this check.
							if (!cerrarConsola && procesoMatar.procesoHijo.ProcessName == "conhost"
								&& procesoMatar.procesoPadre.Id == proceso.Id)
							{
								continue;
							}
							procesoMatar.procesoHijo.Kill();
							cerrado = true;
							Log.Debug($"Proceso padre: [{procesoMatar.procesoPadre.Id}]{procesoMatar.procesoPadre.ProcessName} "
								+ $"- Cerrado proceso hijo: [{procesoMatar.procesoHijo.Id}]{procesoMatar.procesoHijo.ProcessName}");
						}
						catch
						{
						}
					}
				}
			}
			catch (Exception)
			{
			}
			return cerrado;
		}

		/// <summary>
		/// Sums private bytes in MB for a process (the current one by default) and every live
		/// descendant; for example, 104857600 bytes counts as 100 MB. Exited children and children
		/// that throw are left out, and any other failure returns what was summed up to that point.
		/// </summary>
		public static ConfiguracionRamUsada RamUsada(Process proceso = null)
		{
			ConfiguracionRamUsada retorno = new ConfiguracionRamUsada();
			try
			{
				if (proceso == null)
					proceso = Process.GetCurrentProcess();
				Log.Debug($"Obteniendo Ram para el proceso [{proceso.Id}]{proceso.ProcessName}: {Math.Round(((proceso.PrivateMemorySize64 / 1024d) / 1024d))}MB");
				retorno.ramTotal = (proceso.PrivateMemorySize64 / 1024d) / 1024d;
				retorno.listProcesos.Add(proceso, (proceso.PrivateMemorySize64 / 1024d) / 1024d);
				foreach (ConfiguracionProcesosHijos hijo in GetProcesosHijos(proceso, false))
				{
					if (proceso.Id != hijo.procesoHijo.Id)
					{
						try
						{
							if (hijo.procesoHijo.HasExited)
								continue;
							Log.Debug($"Obteniendo Ram para el proceso [{hijo.procesoHijo.Id}]{hijo.procesoHijo.ProcessName}: "
								+ $"{Math.Round(((hijo.procesoHijo.PrivateMemorySize64 / 1024d) / 1024d))}MB");
							retorno.ramTotal += (hijo.procesoHijo.PrivateMemorySize64 / 1024d) / 1024d;
							retorno.listProcesos.Add(hijo.procesoHijo, (hijo.procesoHijo.PrivateMemorySize64 / 1024d) / 1024d);
						}
						catch
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			return retorno;
		}

		/// <summary>
		/// Cierra todos los procesos con el mismo nombre, exceptuando el pasado por parámetros
		/// </summary>
		/// <param name="ruta">Ruta al exe a cerrar</param>
		/// <param name="excluir">El proceso que queremos excluir en el cierre (Opcional)</param>
		public static bool CerrarTodos(string ruta = null, int excluir = 0)
		{
			bool cerrado = false;
			try
			{
				// Without a path, the targets come from BuscarProcesosDuplicados(), which searches
				// by program directory and includes the descendants of matching processes. excluir
				// spares one id, and 0 spares none.
				if (string.IsNullOrEmpty(ruta))
				{
					foreach (Process proceso in BuscarProcesosDuplicados())
					{
						if (excluir == 0 || excluir != proceso.Id)
						{
							try
							{
								if (!Exist(proceso))
									continue;
								proceso.Kill();
								cerrado = true;
								Log.Debug($"Process Cerrado: [{proceso.Id}]{proceso.ProcessName}");
							}
							catch
							{
							}
						}
					}
				}
				else
				{
					foreach (Process proceso in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ruta)))
					{
						// Only processes whose main module path equals ruta exactly, compared
						// case-sensitively, are killed, so copies run from other folders survive.
						// An exception from reading MainModule is caught outside the loop, which
						// ends the checks for the remaining processes.
						if (proceso.MainModule.FileName == ruta)
						{
							if (excluir == 0 || excluir != proceso.Id)
							{
								try
								{
									if (!Exist(proceso))
										continue;
									proceso.Kill();
									cerrado = true;
									Log.Debug($"Process Cerrado: [{proceso.Id}]{proceso.ProcessName}");
								}
								catch
								{
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			return cerrado;
		}

		/// <summary> Busca todos los procesos que se llaman igual que el actual, pero que no sean él </summary>
		private static List<Process> BuscarProcesosDuplicados()
		{
			return BuscarProcesosDuplicados(Constantes.nombreMismoXMLRutaPrograma, null);
		}

		/// <summary> Busca todos los procesos que se llaman igual que el actual, pero que no sean él </summary>
		/// <param name="nombre">Nombre del proceso, si se quieren cerrar los del mismo nombre, pasar null</param>
		private static List<Process> BuscarProcesosDuplicados(string nombre, List<Process> listaProcesos)
		{
			if (listaProcesos == null)
				listaProcesos = new List<Process>();
			// idProcesoActual is refreshed here so that the exclusion in GetProcesosHijos matches
			// the running process.
			Process p = Process.GetCurrentProcess();
			idProcesoActual = p.Id;
			// This branch matches by folder rather than by name: every process from the WMI query
			// whose executable sits in the same directory as
			// Files.GetRutaAbsoluta(Args.nombreAplicacion), other than this one, is added together
			// with all its descendants.
			if (nombre == Constantes.nombreMismoXMLRutaPrograma)
			{
				string ruta = Path.GetDirectoryName(Files.GetRutaAbsoluta(Args.nombreAplicacion));
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(Constantes.consultaProcesos);
				foreach (ManagementObject item in searcher.Get())
				{
					string path = Conv.Str(item[Constantes.xmlProcessExecutablePath]);
					if (path == null)
						continue;
					if (ruta != Path.GetDirectoryName(path))
						continue;
					int idItem = Conv.Int(item[Constantes.xmlProcessId]);
					if (idItem == p.Id)
						continue;
					Process proceso = GetById(idItem);
					if (proceso == null)
						continue;
					// The returned list starts with the matching process itself, so ConvertAll
					// adds that process and then its children.
					List<ConfiguracionProcesosHijos> listProceso = GetProcesosHijos(proceso);
					listaProcesos.AddRange(listProceso.ConvertAll(x => x.procesoHijo));
				}
			}
			else
			{
				//Obtenemos todos los procesos con el mismo nombre que el actual
				foreach (Process proceso in Process.GetProcessesByName(nombre == null ? p.ProcessName : nombre))
				{
					//Si son todos los procesos, nos saltamos el actual
					if (proceso.Id == p.Id)
						continue;
					listaProcesos.Add(proceso);
				}
			}
			return listaProcesos;
		}

		/// <summary> Obtiene el proceso padre a partir del manejador del proceso pasado por parámetros </summary>
		/// <returns>Proceso padre</returns>
		public static Process GetParentProcess()
		{
			return GetParentProcess(Process.GetCurrentProcess().Handle);
		}

		/// <summary> Obtiene el proceso padre a partir del id del proceso pasado por parámetros </summary>
		/// <returns>Proceso padre</returns>
		public static Process GetParentProcess(int id)
		{
			Process proceso = GetById(id);
			if (proceso == null)
				return null;
			return GetParentProcess(proceso.Handle);
		}

		/// <summary> Obtiene el proceso padre a partir del manejador del proceso pasado por parámetros </summary>
		/// <returns>Proceso padre</returns>
		public static Process GetParentProcess(IntPtr handle)
		{
			ParentProcessUtilities pbi = new ParentProcessUtilities();
			// Information class 0 asks ntdll for the basic information block, laid out as
			// ParentProcessUtilities, whose InheritedFromUniqueProcessId is the parent's id. A
			// non-zero NTSTATUS is raised as a Win32Exception.
			var status = NtQueryInformationProcess(handle, 0, ref pbi,
				Marshal.SizeOf(pbi), out int returnLength);
			if (status != 0)
				throw new Win32Exception(status);
			try
			{
				// GetById returns null when the parent has already exited, so callers must handle
				// a null parent.
				return GetById(pbi.InheritedFromUniqueProcessId.ToInt32());
			}
			catch (ArgumentException)
			{
				return null;
			}
		}

		#region MANEJAR EL CONSUMO DE RAM
		[DllImport("ntdll.dll")]
		private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass,
			ref ParentProcessUtilities processInformation, int processInformationLength, out int returnLength);

		/// <summary>
		/// Sequential layout gives six pointer-sized fields in order, so Marshal.SizeOf(pbi) yields
		/// the length the native call expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct ParentProcessUtilities
		{
			// These members must match PROCESS_BASIC_INFORMATION
			internal IntPtr Reserved1;
			internal IntPtr PebBaseAddress;
			internal IntPtr Reserved2_0;
			internal IntPtr Reserved2_1;
			internal IntPtr UniqueProcessId;
			internal IntPtr InheritedFromUniqueProcessId;
		}

		/// <summary>
		/// Trims the working set of the given process; LiberarRam calls it for each process over
		/// the limit.
		/// </summary>
		[DllImport("psapi.dll")]
		public static extern bool EmptyWorkingSet(IntPtr hProcess);

		/// <summary> Obtiene datos sobre la RAM </summary>
		/// <returns>
		/// Posición 0: Porcentaje libre (sobre 100)
		/// Posición 1: En Megabytes libres
		/// Posición 2: En Megabytes total
		/// </returns>
		public static int[] RamLibre()
		{
			try
			{
				if (ramTotal == 0)
				{
					ComputerInfo ci = new ComputerInfo();
					// ComputerInfo reports bytes; dividing twice by 1024 gives MB, so 17179869184
					// bytes becomes 16384.
					ramTotal = (long)ci.TotalPhysicalMemory / 1024 / 1024;
				}
				long ramLibre = MonitorRam.GetRamDisponible();
				// Integer percentage that truncates: 5000 free out of 16384 gives 500000 / 16384 =
				// 30.
				long ramLibreP = (ramLibre * 100) / ramTotal;
				Log.Debug("CPC: Ram disponible: " + ramLibreP.ToString("N0") + "%   (" + ramLibre.ToString("N0") + "MB de " + ramTotal.ToString("N0"));
				return new int[] { (int)ramLibreP, (int)ramLibre, (int)ramTotal };
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			// Any failure, including a ramTotal of zero in the division, is logged and gives null
			// instead of an array.
			return null;
		}

		/// <summary>
		/// Libera la RAM del proceso actual
		/// </summary>
		/// <param name="maxRam">RAM máxima que puede consumir antes de liberar (MB) (Opcional)</param>
		/// <param name="nombre">Comentario sobre la liberación de RAM (Opcional)</param>
		public static bool LiberarRam(int maxRam = int.MinValue, string nombre = null)
		{
			return LiberarRam(Process.GetCurrentProcess(), maxRam, nombre);
		}

		/// <summary>
		/// Libera la RAM del proceso pasado por parámetros
		/// </summary>
		/// <param name="proc">Proceso a liberar</param>
		/// <param name="maxRam">RAM máxima que puede consumir antes de liberar (MB) (Opcional)</param>
		/// <param name="nombre">Comentario sobre la liberación de RAM (Opcional)</param>
		public static bool LiberarRam(Process proc, int maxRam = int.MinValue, string nombre = null)
		{
			if (proc == null)
				return false;

			bool retorno = false;
			lock (bloqueoRam)
			{
				// When a check interval is set, a process is handled only if more than
				// minutosComprobarRam minutes have passed since its id was recorded, with
				// DateTime.MinValue as the fallback time. For example, an interval of 10 with the
				// last check 4 minutes ago skips the work and returns false.
				if (minutosComprobarRam == 0 || (DateTime.Now - Util.GetValorDic(ramProcesos, proc.Id, DateTime.MinValue)).TotalMinutes > minutosComprobarRam)
				{
					Util.SetValorDic(ramProcesos, proc.Id, DateTime.Now);
					DateTime tiIni = DateTime.Now;
					Log.Debug("Ram Inicial:");
					// The tree includes proc itself, so the root is trimmed too, and each child
					// gets its own timestamp, so a later direct call for that child is throttled
					// as well.
					foreach (ConfiguracionProcesosHijos proceso in GetProcesosHijos(proc))
					{
						try
						{
							Util.SetValorDic(ramProcesos, proceso.procesoHijo.Id, DateTime.Now);

							double ramActual = (proceso.procesoHijo.WorkingSet64 / 1024d) / 1024d;
							Log.Debug("   "
								+ (string.IsNullOrEmpty(nombre) ? string.Empty : nombre + " - ")
								+ proceso.procesoHijo.ProcessName
								+ " - " + proceso.procesoHijo.Id.ToString()
								+ " - " + ramActual.ToString("N0"));

							//Liberamos RAM
							if (ramActual > maxRam)
							{
								Log.Debug("Ram Inicial:");
								EmptyWorkingSet(proceso.procesoHijo.Handle);

								// Refresh is needed because Process caches WorkingSet64; without
								// it, the logged figure would be the value from before the trim.
								proceso.procesoHijo.Refresh();
								double ramTrasLiberar = (proceso.procesoHijo.WorkingSet64 / 1024d) / 1024d;
								Log.Debug("   " + ramTrasLiberar.ToString("N0"));
								retorno = true;
							}
						}
						catch (Exception)
						{
						}
					}
					Log.Debug("   " + Conv.TimeToString(DateTime.Now - tiIni, false, true));
				}
			}
			return retorno;
		}
		#endregion
		#region MANEJAR EL USO DE LA RAM POR EL GARBAGE COLLECTOR
		/// <summary>
		/// Records whether the last forced collection with LOH compaction worked: null or true asks
		/// for CompactOnce next time, and false falls back to Default.
		/// </summary>
		private static bool? compactarLOH = null;
		/// <summary>
		/// Recolector de basura
		/// </summary>
		/// <param name="forzar">Pasar true para forzar el uso del GC, aunque acabe de ejecutarse (Opcional)</param>
		/// <param name="workingSetSize">Pasar true para establecer el tamaño del proceso al mínimo posible (Opcional)
		/// Realentiza el garbage collector en gran medida</param>
		public static void RecolectorBasura(bool forzar = false, bool workingSetSize = false)
		{
			lock (bloqueoRam)
			{
				try
				{
					// Unless forzar is set, a collection requested within minutosComprobarRam
					// minutes of the time stored under ULTIMO_GC is skipped.
					if (!forzar && minutosComprobarRam > 0)
					{
						if (Conv.DifDate(Conv.Date(Cache.Get("ULTIMO_GC")), null).TotalMinutes < ((!forzar && minutosComprobarRam > 0) ? minutosComprobarRam : 5))
						{
							return;
						}
					}
					// The time is stored before collecting, so even a run that fails counts toward
					// the throttle.
					Cache.Set(DateTime.Now, "ULTIMO_GC");
					DateTime inicio = DateTime.Now;
					long ramTotalPreviaGC = GC.GetTotalMemory(false);
					//Compactación del LOB
					if (compactarLOH == null || compactarLOH.Value == true)
					{
						// CompactOnce applies only to the next blocking full collection and then
						// resets itself, so it has to be set before each call.
						System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
					}
					else
					{
						System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.Default;
					}
					//Forzar GC
					try
					{
						// Optimized mode lets the runtime skip the collection if it judges it
						// unproductive; waiting for pending finalizers lets their objects be
						// reclaimed by a later collection.
						GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, true);
						GC.WaitForPendingFinalizers();
						compactarLOH = true;
					}
					catch
					{
						compactarLOH = false;
						Log.Error("GC: Error al establecer compactación LOB: ", false);
					}

					//Reajustar RAM
					if (workingSetSize)
					{
						// Passing -1 for both bounds asks Windows to remove as many pages as
						// possible from the working set.
						SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
					}
					// GetTotalMemory(true) collects again before measuring, so the after figure
					// reflects a further collection.
					long ramTotalPosteriorGC = GC.GetTotalMemory(true);
					Log.Info($"GC: Ram previa: {(ramTotalPreviaGC / 1024d).ToString("N0")}KB - Posterior: {(ramTotalPosteriorGC / 1024d).ToString("N0")} - {Conv.DifDate(inicio, null).TotalSeconds.ToString("F2")} segundos");
				}
				catch (Exception ex)
				{
					Log.Error("Procesos.GC", ex);
					// A failure disables LOH compaction for later calls.
					compactarLOH = false;
				}
			}
		}

		[DllImport("kernel32.dll")]
		public static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);
		#endregion
		#region MANEJAR LOS PROCESOS PADRES/HIJOS
		/// <summary>
		/// Obtiene los procesos hijo del actual
		/// </summary>
		/// <param name="log">Pasar true para que se registren todos esos procesos (Opcional)</param>
		public static List<ConfiguracionProcesosHijos> GetProcesosHijos(bool log)
		{
			return GetProcesosHijos(null, log);
		}

		/// <summary>
		/// Obtiene los procesos hijo del proceso pasado por parámetros
		/// </summary>
		/// <param name="proc">Proceso padre a comprobar (Opcional)</param>
		/// <param name="log">Pasar true para que se registren todos esos procesos (Opcional)</param>
		public static List<ConfiguracionProcesosHijos> GetProcesosHijos(Process proc = null, bool log = false)
		{
			if (proc == null)
				proc = Process.GetCurrentProcess();

			// The root sits at index 0 with no parent. The loop below grows the list while
			// iterating over it, so each newly added child is queried in turn, giving a
			// breadth-first walk of the whole tree. For example, root A with child B and
			// grandchild C gives [A, B (parent A), C (parent B)].
			List<ConfiguracionProcesosHijos> lista = new List<ConfiguracionProcesosHijos>()
			{
				new ConfiguracionProcesosHijos()
				{
					procesoHijo= proc
				}
			};

			for (int x = 0; x < lista.Count; x++)
			{
				try
				{
					ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID="
						+ lista[x].procesoHijo.Id);
					foreach (ManagementObject item in searcher.Get())
					{
						try
						{
							int id = Convert.ToInt32(item[Constantes.xmlProcessId]);
							// Skipping ids already listed keeps any process from being added or
							// queried twice.
							if (lista.Exists(y => y.procesoHijo.Id == id))
								continue;
							Process proceso = GetById(id);
							if (proceso == null)
								continue;
							if (log)
								Log.Debug($"Proceso padre: [{lista[x].procesoHijo.Id}]{lista[x].procesoHijo.ProcessName} - Proceso hijo: [{id}]{proceso.ProcessName}");
							// The current process is never added as a child, so closing another
							// process's tree cannot kill it; it still appears as the root when it
							// is proc.
							if (proceso.Id == idProcesoActual)
								continue;
							// A process started before its listed parent had another parent, whose
							// id was later reused, so it is not a child.
							if (proceso.StartTime < lista[x].procesoHijo.StartTime)
								continue;
							lista.Add(new ConfiguracionProcesosHijos()
							{
								procesoPadre = lista[x].procesoHijo,
								procesoHijo = proceso
							});
						}
						catch
						{
						}
					}
				}
				catch (Exception)
				{
				}
			}
			return lista;
		}
		#endregion
		#region MANEJAR CIERRES / INICIO DE PROCESOS
		/// <summary> Indica si el usuario es administrador o no </summary>
		public static bool EsAdministrador()
		{
			// Returns false both for users outside the Administrators role and when the identity
			// cannot be read.
			bool esAdmin = false;
			try
			{
				using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
				{
					WindowsPrincipal principal = new WindowsPrincipal(identity);
					esAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			return esAdmin;
		}

		/// <summary>
		/// Comprueba si un proceso concreto existe y está corriendo (true)
		/// </summary>
		/// <param name="idProceso">Id del proceso</param>
		/// <returns></returns>
		public static bool Exist(int idProceso)
		{
			// True only for an id that GetById resolves to a live process; an exited or unknown id
			// gives false.
			try
			{
				Process proc = GetById(idProceso);
				if (proc != null)
					return true;
			}
			catch (Exception) { }
			return false;
		}
		/// <summary>
		/// Espera a que termine sin superar el tiempo límite (true)
		/// </summary>
		/// <param name="idProceso">Id proceso a esperar</param>
		/// <param name="seg">Tiempo en segundos</param>
		/// <returns></returns>
		public static bool WhaitClose(int idProceso, int seg)
		{
			try
			{
				Process proc = GetById(idProceso);
				if (proc != null)
				{
					// Polls every 250 ms until the process exits or seg seconds pass, returning
					// whether it exited. An id that is not found, or any exception, also gives
					// true, so a missing process is treated as closed.
					DateTime limite = DateTime.Now.AddSeconds(seg);
					while (DateTime.Now < limite && !proc.HasExited)
						System.Threading.Thread.Sleep(250);
					return proc.HasExited;
				}
			}
			catch (Exception) { }
			return true;
		}

		/// <summary>
		/// Comprueba si un proceso sigue corriendo
		/// </summary>
		public static bool Exist(Process proc)
		{
			if (proc != null)
			{
				try
				{
					// HasExited is checked before and after Refresh, which discards cached data so
					// the second check reads the current state. Any exception counts as not
					// running.
					if (!proc.HasExited)
					{
						proc.Refresh();
						return !proc.HasExited;
					}
				}
				catch (Exception)
				{
				}
			}
			return false;
		}

		/// <summary>
		/// Obtiene un proceso de Windows a partir de su Id
		/// </summary>
		/// <param name="idProceso">Id del proceso</param>
		/// <returns></returns>
		public static Process GetById(int idProceso)
		{
			try
			{
				// GetProcessById throws for an id with no running process; both that case and an
				// exited process give null, so callers need only a null check.
				Process retorno = Process.GetProcessById(idProceso);
				if (retorno != null && !retorno.HasExited)
					return retorno;
			}
			catch (Exception) { }
			return null;
		}

		/// <summary>
		/// Abre una web con el navegador por defecto
		/// </summary>
		/// <param name="url">Direccíón de la página web</param>
		public static void AbrirWeb(string url)
		{
			try
			{
				System.Diagnostics.Process proceso = new System.Diagnostics.Process();
				// With the .NET Framework default of shell execution, a URL given as FileName
				// opens in the handler registered for it.
				proceso.StartInfo.FileName = url;
				proceso.Start();
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Runs the commands through cmd.exe /C joined with " &amp;&amp; ", so each one runs only
		/// if the previous one succeeded. Standard output is redirected. When esperar is positive,
		/// all of the output is read and returned, and the call then waits up to esperar seconds;
		/// otherwise the output is read and dropped in the background and null is returned at once.
		/// </summary>
		public static string Start(string workingDirectory, bool visible, int esperar, params string[] compandos)
		{
			Process p = new Process();
			p.StartInfo.FileName = "cmd.exe";
			p.StartInfo.Arguments = "/C " + Conv.Join2(@" && ", compandos);
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.CreateNoWindow = !visible;
			if (!Test.IsEmpty(workingDirectory))
			{
				p.StartInfo.WorkingDirectory = workingDirectory;
			}
			p.Start();

			string resultado = null;
			if (esperar > 0)
			{
				// Reading the output before waiting keeps a full output pipe from blocking cmd;
				// ReadToEnd returns only after cmd closes its output, so the time limit applies
				// only after that.
				resultado = p.StandardOutput.ReadToEnd();
				p.WaitForExit(esperar * 1000);
			}
			else
			{
				// Unread, a full output pipe would block cmd forever.
				p.BeginOutputReadLine();
			}
			return resultado;
		}
		#endregion
	}
}
