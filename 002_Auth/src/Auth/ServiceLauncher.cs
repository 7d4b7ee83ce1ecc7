/*
 * Builds one StockFarmaciaWS service from the arguments, then runs it in the console when
 * interactive, or hands it to the Windows service controller.
 */
using StockFarmaciaWS;
using System.ServiceProcess;

namespace Auth
{
    static class ServiceLauncher
    {
        private static void Main(string[] args)
        {
            StockFarmaciaWS.StockFarmaciaWS service = new StockFarmaciaWS.StockFarmaciaWS(args);
            if (System.Environment.UserInteractive)
            {
                service.RunConsole(args);
            } 
            else
            {
                // Blocks while the service controller runs the service.
                ServiceBase.Run(new ServiceBase[] {service});
            }
        }
    }
}
