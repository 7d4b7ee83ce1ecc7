/*
 * Memory figures of the machine.
 */
using Microsoft.VisualBasic.Devices;

namespace AccesoFicheros
{
    public static class MonitorRam
    {
        /// <summary>
        /// Free physical memory in MB.
        /// </summary>
        public static long GetRamDisponible()
        {
            return (long)(new ComputerInfo().AvailablePhysicalMemory / 1024 / 1024);
        }
    }
}
