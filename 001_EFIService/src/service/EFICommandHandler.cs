using System.ServiceProcess;
using System.IO.Ports;
using System.Timers;

namespace EFIService.service
{
}
