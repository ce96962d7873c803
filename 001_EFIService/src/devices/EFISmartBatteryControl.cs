using System.Security.Cryptography;

namespace EFIService.devices
{
}
