/*
 * Indexes the identity fields read from the hardware, numbered 0 to 4 in declaration order.
 */
namespace EFIService
{
    public enum HardwareInfoField
    {
        HardwareIdent = 0,      // Flex.Distributed.KAWI.Firmware.Base
        ArticleNumber,          // P4.1432718-.24-06-00.0
        HardwareVersion,        // 00.01
        TraceIdent,             // TAA12345678
        ProductionDate          // 2017-08-24-ES
    }


}
