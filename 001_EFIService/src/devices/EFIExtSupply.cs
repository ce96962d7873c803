namespace EFIService.devices
{
}
