namespace EFIService
{
    /// <summary>
    /// Register numbers by function, as EFIService uses them. Values come from the register map in
    /// BaseBoardRegisters, so several names may share one register.
    /// </summary>
    public enum EFIRegister
    {
        FlashStateMachineAddress = BaseBoardRegisters.RegOffsetModuleTypeIdent      // running mode in bits 0-1
        , RunwareMetaData = BaseBoardRegisters.RegOffsetRunwareVersion
        , MetaDataFlashRegister = BaseBoardRegisters.RegOffsetLoaderVersion
        , SystemReset = BaseBoardRegisters.RegOffsetFlashControl
        , HardwareIdent = BaseBoardRegisters.RegOffsetModuleHwIdent
        , ArticleNumber = BaseBoardRegisters.RegOffsetModuleArticleNo
        , HardwareVersion = BaseBoardRegisters.RegOffsetModuleHwVersion
        , TraceIdent = BaseBoardRegisters.RegOffsetModuleTraceIdent
        , ProductionDate = BaseBoardRegisters.RegOffsetModuleProdDate
        , UUID_LO = BaseBoardRegisters.RegOffsetModuleUniqueIdentLw
        , UUID_HI = BaseBoardRegisters.RegOffsetModuleUniqueIdentHw
        , PowerSourceStatus = BaseBoardRegisters.RegOffsetPowerSourceStatus
        , ExternalSupplyVoltage = BaseBoardRegisters.RegOffsetExtSupplyVoltage
        , SecondaryVoltage = BaseBoardRegisters.RegOffsetBatterySupplyVoltage
        , SupplyStatus = BaseBoardRegisters.RegOffsetSupplyStatus
        , BootConfiguration = BaseBoardRegisters.RegOffsetSystemControl
        , BootConfigurationStatus = BaseBoardRegisters.RegOffsetSystemStatus
        , BootOperationStatus = BaseBoardRegisters.RegOffsetSystemStatus
        , LED_Control = BaseBoardRegisters.RegOffsetLedRGBControl
    }

    /// <summary>
    /// Values written to EFIRegister.SystemReset (the flash control register).
    /// </summary>
    public enum EFIDescriptor
    {
        HRESET = BaseBoardRegisters.RegMaskFlashControlHardReBoot
        , SRESET = BaseBoardRegisters.RegMaskFlashControlReBoot
    }
}
