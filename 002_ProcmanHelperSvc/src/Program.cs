/*
 * Starts the ProcmanHelper Windows service under the service control manager.
 */
using System.ServiceProcess;

namespace ProcmanHelperSvc
{
    static class Program
    {
        static void Main()
        {
            // Blocks until all services in the array have stopped.
            ServiceBase.Run(new ServiceBase[]
            {
                new ProcmanHelper()
            });
        }
    }
}
