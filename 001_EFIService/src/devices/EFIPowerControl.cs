using System.Runtime.Remoting.Messaging;

namespace EFIService.devices
{
} // namespace EFIService.devices
