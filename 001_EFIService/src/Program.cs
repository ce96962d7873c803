/*
 * Runs one EFIService instance under the service control manager and returns when it stops.
 */
using System.ServiceProcess;
using System.IO.Ports;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EFIService
{
    static class Program
    {
        static void Main(string[] args)
        {
            // normal service call
            ServiceBase.Run(new EFIService());
        }
    }
}
