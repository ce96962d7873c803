/*
 * Names the base board's register map. It gives an offset for each register and a count for each
 * field that spans several consecutive registers. It also gives the bit masks, shifts and values
 * used to read or build a register's contents. A reader masks a register value with a mask and
 * shifts it right by the matching shift; a writer ORs control masks into the value written at a
 * control offset. Every member is a constant except one mutable static field, which starts at
 * zero.
 */
using System;

namespace EFIService
{
    public class BaseBoardRegisters
    {
        /* 13-09-2017 : KAWI-731 : New update registers */

        public static UInt16 RegUpdControl;

        /// <summary>
        /// Offsets are register indices counted from 0x00. The indices 0x06, 0x07, 0x0E, 0x0F,
        /// 0x33, 0x36 and 0x3C have no name here.
        /// </summary>
        public const UInt16 RegOffsetModuleTypeIdent = 0x00;
        public const UInt16 RegOffsetRegisterInfo = 0x01;
        public const UInt16 RegOffsetRunwareVersion = 0x02;
        public const UInt16 RegOffsetRunwareChkSum = 0x03;
        public const UInt16 RegOffsetLoaderVersion = 0x04;
        public const UInt16 RegOffsetLoaderChkSum = 0x05;
        public const UInt16 RegOffsetFlashControl = 0x08;
        public const UInt16 RegOffsetFlashStatus = 0x09;
        public const UInt16 RegOffsetFlashAddressLw = 0x0A;
        public const UInt16 RegOffsetFlashAddressHw = 0x0B;
        public const UInt16 RegOffsetFlashData = 0x0C;
        public const UInt16 RegOffsetChkSum = 0x0D;
        /// <summary>
        /// The identity fields sit back to back, and each Count is how many consecutive registers a
        /// field spans. The next field therefore starts at offset plus count: 0x10 + 1 = 0x11, 0x12
        /// + 3 = 0x15, 0x15 + 2 = 0x17, 0x17 + 11 = 0x22 and 0x22 + 5 = 0x27. Changing a count
        /// without moving the later offsets makes fields overlap.
        /// </summary>
        public const UInt16 RegOffsetModuleHwIdent = 0x10;
        public const UInt16 RegCountModuleHwIdent = 1;
        public const UInt16 RegOffsetModuleCfgIdent = 0x11;
        public const UInt16 RegCountModuleCfgIdent = 1;
        public const UInt16 RegOffsetModuleArticleNo = 0x12;
        public const UInt16 RegCountModuleArticleNo = 3;
        public const UInt16 RegOffsetModuleHwVersion = 0x15;
        public const UInt16 RegCountModuleHwVersion = 2;
        public const UInt16 RegOffsetModuleTraceIdent = 0x17;
        public const UInt16 RegCountModuleTraceIdent = 11;
        public const UInt16 RegOffsetModuleProdDate = 0x22;
        public const UInt16 RegCountModuleProdDate = 5;
        /// <summary>
        /// The unique identifier is split into a low word and a high word in adjacent registers, in
        /// the same way as the flash address at 0x0A and 0x0B.
        /// </summary>
        public const UInt16 RegOffsetModuleUniqueIdentLw = 0x27;
        public const UInt16 RegOffsetModuleUniqueIdentHw = 0x28;
        public const UInt16 RegOffsetPowerSourceStatus = 0x29;
        public const UInt16 RegOffsetBatLStatus = 0x2A;
        public const UInt16 RegOffsetBatLRSOC = 0x2B;
        public const UInt16 RegOffsetBatHStatus = 0x2C;
        public const UInt16 RegOffsetBatHRSOC = 0x2D;
        public const UInt16 RegOffsetExtSupplyPeakVoltage = 0x2E;
        public const UInt16 RegOffsetExtSupplyVoltage = 0x2F;
        public const UInt16 RegOffsetBatterySupplyVoltage = 0x30;
        public const UInt16 RegOffsetVLineVoltage = 0x31;
        public const UInt16 RegOffsetVLinePower = 0x32;
        public const UInt16 RegOffsetPowerSelectControl = 0x34;
        public const UInt16 RegOffsetPowerSelectStatus = 0x35;
        public const UInt16 RegOffsetSupplyStatus = 0x37;
        public const UInt16 RegOffsetBatRSOCWeakOffset = 0x38;
        public const UInt16 RegOffsetBatRSOCLowOffset = 0x39;
        public const UInt16 RegOffsetSystemControl = 0x3A;
        public const UInt16 RegOffsetSystemStatus = 0x3B;
        public const UInt16 RegOffsetLedRGBControl = 0x3D;
        public const UInt16 RegOffsetButtonState = 0x3E;
        public const UInt16 RegOffsetTestControl = 0x3F;
        public const UInt16 RegOffsetWakeTimerControl = 0x40;
        public const UInt16 RegOffsetWakeTimerStatus = 0x41;
        public const UInt16 RegOffsetBatLVoltage = 0x42;
        public const UInt16 RegOffsetBatHVoltage = 0x43;
        public const UInt16 RegOffsetBatLTemp = 0x44;
        public const UInt16 RegOffsetBatHTemp = 0x45;
        public const UInt16 RegOffsetSmbusBatCmd = 0x46;
        public const UInt16 RegOffsetSmbusBatData = 0x47;
        /// <summary>
        /// This is the same offset as the SMBus data register, so it names the highest register in
        /// the map rather than one past it. A loop over every register must include this value.
        /// </summary>
        public const UInt16 RegOffsetLastRegister = 0x47;

        /* RegOffsetModuleTypeIdent */
        public const UInt16 RegMaskModuleTypeIdentRunningMode = 3;
        /// <summary>
        /// The running-mode mask keeps the two lowest bits, and the four values cover every
        /// possible result of that mask. For example, 0x0005 &amp; 3 = 1 selects the loader mode.
        /// </summary>
        public const UInt16 RegValueModuleTypeIdentRunningModeRunware = 0;
        public const UInt16 RegValueModuleTypeIdentRunningModeLoader = 1;
        public const UInt16 RegValueModuleTypeIdentRunningModeLoaderUpdate = 2;
        public const UInt16 RegValueModuleTypeIdentRunningModeUndefined = 3;

        // RegOffsetRegisterInfo define
        public const UInt16 RegMaskRegisterInfoRegisterCount = 0xFF00;
        /// <summary>
        /// The register count is in the high byte and the register version is in the low byte, each
        /// read as (value &amp; mask) &gt;&gt; shift. For example, 0x4801 gives count 0x48 and
        /// version 1.
        /// </summary>
        public const UInt16 RegMaskRegisterInfoRegisterVersion = 0x00FF;
        public const UInt16 RegShiftRegisterInfoRegisterCount = 8;
        public const UInt16 RegShiftRegisterInfoRegisterVersion = 0;

        // RegOffsetRunwareVersion and RegOffsetLoaderVersion define
        public const UInt16 RegMaskRelease = 0xF000;
        /// <summary>
        /// Both version registers use this layout. For example, 0x1203 gives release (0x1203 &amp;
        /// 0xF000) &gt;&gt; 12 = 1, version (0x1203 &amp; 0x0F00) &gt;&gt; 8 = 2 and subversion
        /// 0x03.
        /// </summary>
        public const UInt16 RegShiftRelease = 12;
        public const UInt16 RegMaskVersion = 0x0F00;
        public const UInt16 RegShiftVersion = 8;
        public const UInt16 RegMaskSubVersion = 0x00FF;
        public const UInt16 RegShiftSubVersion = 0;

        // RegOffsetFlashControl define
        public const UInt16 RegMaskFlashControlReBoot = 0x4;
        public const UInt16 RegMaskFlashControlHardReBoot = 0x8;
        /// <summary>
        /// Runware and loader actions come in pairs on adjacent bits, 0x40/0x80 and 0x4000/0x8000.
        /// These are the same positions the flash status register uses for update-in-progress and
        /// erased, so a control bit and its status bit share a value.
        /// </summary>
        public const UInt16 RegMaskFlashControlEndUpdateRw = 0x40;
        public const UInt16 RegMaskFlashControlEndUpdateLdr = 0x80;
        public const UInt16 RegMaskFlashControlSwToRun = 0x400;
        public const UInt16 RegMaskFlashControlSwToLdrUpdate = 0x800;
        public const UInt16 RegMaskFlashControlJumpToLdr = 0x2000;
        public const UInt16 RegMaskFlashControlEraseRw = 0x4000;
        public const UInt16 RegMaskFlashControlEraseLdr = 0x8000;

        // RegOffsetFlashStatus define
        public const UInt16 RegMaskFlashStatusUpdateRwInPro = 0x040;
        public const UInt16 RegMaskFlashStatusUpdateLdrInPro = 0x080;
        public const UInt16 RegMaskFlashStatusUpdateRwErased = 0x4000;
        public const UInt16 RegMaskFlashStatusUpdateLdrErased = 0x8000;

        // RegOffsetPowerSourceStatus define
        public const UInt16 RegMaskBatLAuthenticated = 1;
        public const UInt16 RegMaskBatLRsocLow = 2;
        public const UInt16 RegMaskBatLRsocWeak = 4;
        public const UInt16 RegMaskBatHAuthenticated = 16;
        public const UInt16 RegMaskBatHRsocLow = 32;
        public const UInt16 RegMaskBatHRsocWeak = 64;
        public const UInt16 RegMaskBatSplyDet = 256;
        public const UInt16 RegMaskExtSupplyDetected = 4096;
        public const UInt16 RegMaskExtSupplyVoltageLow = 8192;
        public const UInt16 RegMaskExtSupplyWeak = 16384;
        public const UInt16 RegMaskExtSupplyExtSplyVoltOver = 32768;

        // RegOffsetBatLStatus define
        public const UInt16 RegMaskBatStatus_FULLY_DISCHARGED = 0x0010;      // Fully discharge alarm
        public const UInt16 RegMaskBatStatus_FULLY_CHARGED    = 0x0020;      // Fully charge alarm
        public const UInt16 RegMaskBatStatus_DISCHARGING      = 0x0040;      // Discharge in progress
        public const UInt16 RegMaskBatStatus_INITIALIZED      = 0x0080;      // Initialization complete
        public const UInt16 RegMaskBatStatus_RTA              = 0x0100;      // Remaining time alarm status
        public const UInt16 RegMaskBatStatus_RCA              = 0x0200;      // Remaining capacity alarm status
        public const UInt16 RegMaskBatStatus_TDA              = 0x0800;      // Terminate discharge alarm status
        public const UInt16 RegMaskBatStatus_OVER_TEMP_ALARM  = 0x1000;      // Over temperature alarm
        public const UInt16 RegMaskBatStatus_TCA              = 0x4000;      // Terminate charge alarm status
        public const UInt16 RegMaskBatStatus_OCA              = 0x8000;      // Over charge alarm status

        // RegOffsetPowerSelectControl define
        public const UInt16 RegMaskSelectExtSupply = 1;
        /// <summary>
        /// Power selection control and power selection status use the same bits: 1 for external
        /// supply and 2 for battery. A selection that was written can therefore be compared
        /// directly with the status read back, and the status register adds a single-mode flag at
        /// bit 8.
        /// </summary>
        public const UInt16 RegMaskSelectBatt = 2;

        // RegOffsetPowerSelectStatus define
        public const UInt16 RegMaskExtSplyIsOn = 1;
        public const UInt16 RegMaskBatSplyIsOn = 2;
        public const UInt16 RegMaskSingleMode = 256;

        // RegOffsetSupplyStatus define
        public const UInt16 RegMaskSupplyStatusV22_PGOOD = 1;      // 0x0001 CUSTOM P22_PGOOD level
        public const UInt16 RegMaskSupplyStatusKREAPwrFail = 2;      // 0x0002 CUSTOM KREAPwrFail msec filtered level
        public const UInt16 RegMaskSupplyStatusSysPwrMiss = 16;      // 0x0010 CUSTOM SysPwrMiss msec filtered level
        public const UInt16 RegMaskSupplyStatusVextPwrFail = 256;     // 0x0100 CUSTOM VextPwrFail msec filtered level
        public const UInt16 RegMaskSupplyStatusVextFaul = 512;     // 0x0200 CUSTOM Vext Fault status(BatPwrEn is set in 2s)

        // RegOffsetSystemControl define
        public const UInt16 RegMaskSystemControlForceSysRst = 1;
        public const UInt16 RegMaskSystemControlSysShutDown = 2;
        public const UInt16 RegMaskSystemControlSysShutDnForce = 4;
        /// <summary>
        /// Auto-run is set through 0x80 and cleared through 0x8000, so the two actions are separate
        /// bits in one write. The system status register reports the result at 0x80.
        /// </summary>
        public const UInt16 RegMaskSystemControlSetAutoRun = 0x80;
        public const UInt16 RegMaskSystemControlClrAutoRun = 0x8000;

        // RegOffsetSystemStatus define
        public const UInt16 RegMaskSystemStatusFPGAReadySet = 1;
        public const UInt16 RegMaskSystemStatusHPSReadySet = 2;
        public const UInt16 RegMaskSystemStatusSYMELORReadySet = 4;
        public const UInt16 RegMaskSystemStatusAutoRunSet = 0x80;
        public const UInt16 RegMaskSystemStatusV22ON = 0x100;
        public const UInt16 RegMaskSystemStatusSysPwrOn = 0x200;
        public const UInt16 RegMaskSystemStatusKAWI_RES1 = 0x4000; // V2.1
        public const UInt16 RegMaskSystemStatusKAWI_RES2 = 0x8000; // V2.2

        // RegOffsetButtonState define
        public const UInt16 RegMaskOnOffButton = 1;

        #region RegOffsetLedRGBControl define
        /// <summary>
        /// The LED codes are bytes, unlike the 16-bit values in the rest of the class. BLINK_1_25HZ
        /// (0x0A) and BLINK_1_25Hz (13) differ only in letter case but carry different values, so
        /// choose between them by value.
        /// </summary>
        public const byte RegMaskLEDFrequencyOFF = 0;
        public const byte RegMaskLEDFrequencySOLID_ON = 3;
        public const byte RegMaskLEDFrequencyBLINK_2_5Hz = 0x05;
        public const byte RegMaskLEDFrequencyBLINK_1_25HZ = 0x0A;
        public const byte RegMaskLEDFrequencyBLINK_0_833Hz = 15;
        public const byte RegMaskLEDFrequencyBLINK_1_66Hz = 9;
        public const byte RegMaskLEDFrequencyBLINK_1_25Hz = 13;

        // RegOffsetLedRGBControl define
        public const byte RegMaskLEDId_Blue = 0;
        public const byte RegMaskLEDId_Green = 4;
        public const byte RegMaskLEDId_Red = 8;
        #endregion

        #region OneWire Register define
        // RegOffsetTestControl define - Read status
        public const UInt16 RegMaskExtSupplyOneWireDataReady = 0x1000;
        /// <summary>
        /// The data-ready flags are in bits 12 to 14 and the matching refresh locks are in bits 8
        /// to 10. Both follow the order external supply, battery 1, battery 2, and each ready flag
        /// equals its lock shifted left by four, for example 0x0100 &lt;&lt; 4 = 0x1000.
        /// </summary>
        public const UInt16 RegMaskBatt1OneWireDataReady = 0x2000;
        public const UInt16 RegMaskBatt2OneWireDataReady = 0x4000;

        // RegOffsetTestControl define - Set WR controls
        public const UInt16 RegMaskExtSupplyOneWireRefreshLock = 0x0100;
        public const UInt16 RegMaskBatt1OneWireRefreshLock = 0x0200;
        public const UInt16 RegMaskBatt2OneWireRefreshLock = 0x0400;
        /// <summary>
        /// The low two bits select which one-wire device is accessed. The three mappings 1 to 3 fit
        /// within this mask, and 0 has no name here.
        /// </summary>
        public const UInt16 RegMaskOneWireAccessMapping =  0x03;
        public const UInt16 RegOneWireMappingExtSupply = 1;
        public const UInt16 RegOneWireMappingBatt1 = 2;
        public const UInt16 RegOneWireMappingBatt2 = 3;
        #endregion
        /* 13-09-2017 : KAWI-731 : End of update registers*/
     }
}
