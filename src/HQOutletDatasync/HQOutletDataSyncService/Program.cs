/*
 * Entry point that hands the Windows service host one VSTHQOutletDataSyncService instance to run.
 */
using System.ServiceProcess;

namespace Calleria.HQOutletDataSyncService
{
    static class Program
    {
        /// <summary>entry point of the service</summary>
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new VSTHQOutletDataSyncService() });
        }
    }
}
