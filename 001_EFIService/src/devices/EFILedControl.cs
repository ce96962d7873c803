namespace EFIService.devices
{
} // namespace EFIService.devices
