namespace EFIService.devices
{
} 
