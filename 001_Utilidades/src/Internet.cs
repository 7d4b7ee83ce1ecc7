/*
 * Asks wininet whether the machine has an internet connection and discards the connection-type
 * flags it returns.
 */
using System.Runtime.InteropServices;

namespace Utilidades
{
    internal class Internet
	{
		/// <summary>
		/// Comprueba si Internet está activo
		/// </summary>
		public static bool Conectado()
		{
			int flags;
			return InternetGetConnectedState(out flags, 0);
		}

		[DllImport("wininet.dll")]
		private static extern bool InternetGetConnectedState(out int Flags, int ReservedValue);
	}
}
