/*
 * Declares the codes for generic service commands and, in a deprecated region, the parameter enums
 * for supply, status control, battery and LED commands. The LED enums take their values directly
 * from the register constants, so each enum value equals its register code.
 */
namespace EFIService
{
    /// <summary>
    /// Members count up from Ping = 0, so UpdateRW is 8. Inserting a member shifts every later
    /// code.
    /// </summary>
    public enum EFIGenericCommand : uint
    {
        // Generic Commands
        Ping = 0
        , FWRunningMode
        , HWStatus
        , FWVersion
        , ServiceVersion
        , Reboot
        , CloseCommunication
        , UpdateLDR
        , UpdateRW
    }

    #region Deprecated EFI State Machine commands/enums
    public enum EFIExtSupplyCommandParameter
    {
        ExtSupplyVoltage = 0,
        ExtSupplyPeakVoltage,
        BatteryVoltage,
        VLineVoltage,
        VLinePower
    }

    public enum EFIStatusControlCommandParameter
    {
        ApplyControlValue = 0,
        GetStatusValue
    }

    public enum EFIBatteryCommandBatteryId
    {
        LowSide = 0,
        HighSide
    }

    public enum EFILedCommandLedId : uint
    {
        // LED Values
        RED = BaseBoardRegisters.RegMaskLEDId_Red
            , GREEN = BaseBoardRegisters.RegMaskLEDId_Green
            , BLUE = BaseBoardRegisters.RegMaskLEDId_Blue
    }


    public enum EFILedCommandLedParameter : uint
    {
        /// <summary>
        /// BLINK and BLINK_2_5HZ share one value, so converting that value back to a name cannot
        /// tell them apart.
        /// </summary>
        OFF = BaseBoardRegisters.RegMaskLEDFrequencyOFF
        , SOLID_ON = BaseBoardRegisters.RegMaskLEDFrequencySOLID_ON
        , BLINK = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_2_5Hz
        , BLINK_2_5HZ = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_2_5Hz
        , BLINK_FAST_1_66HZ = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_1_66Hz
        , BLINK_1_25HZ = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_1_25HZ
        , BLINK_FAST_1_25HZ = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_1_25Hz
        , BLINK_0_833HZ = BaseBoardRegisters.RegMaskLEDFrequencyBLINK_0_833Hz
    }

    #endregion
}
