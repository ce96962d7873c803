/*
 * Declares codes shared by the serial protocol: command groups, battery and register parameters,
 * and message descriptor bytes.
 */
using System.Timers;
using System.IO.Ports;

namespace EFIService
{
    /// <summary>
    /// The groups count up from Generic = 0 to Register = 12, and Undef is pinned at 13, just past
    /// them.
    /// </summary>
    public enum EFICommandGroup : uint
    {
        // First 3 group letters
        Generic = 0
        , LED
        , Battery
        , ExtSupply
        , PowerSelect
        , PowerSource
        , System
        , WakeupTimer
        , AutoRun
        , SMBus
        , BatteryWeakThreshold
        , BatteryLowThreshold
        , Register
        , Undef = 13
    }

    public enum EFIBatteryCommandBatteryParameter
    {
        BatteryStatus = 0,
        BatteryRSOC,
        BatteryVoltage,
        BatteryTemperature
    };

    public enum EFIRegisterCommandParameter
    {
        GetValue = 0,
        SetValue = 1
    }

    /// <summary>
    /// Each descriptor is the ASCII byte of one character, so every code is printable.
    /// </summary>
    public enum EFISerialMessageDescriptor : byte
    {
        // Serial interface
        Undef = (byte)'?'
        ,Set = (byte)'S'
        ,Get = (byte)'G'
        ,Return = (byte)'R'
        ,Error = (byte)'!'
        ,Note = (byte)'N'
    }
}
