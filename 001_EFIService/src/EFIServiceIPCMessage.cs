/*
 * Turns one tokenized IPC command into a reply string for a client. The subclass for the command's
 * group does the work in ProcessCommand, and Process wraps it: it clears iExtraFlags, stores the
 * result in Reply, and turns any EFIIPCProtocolException into an error reply. Subclasses check
 * their tokens with ParseParameter and ParseNumber and reach the board through ReadValue,
 * WriteValue or EFIService calls. A bad token or an unreadable register therefore ends as an error
 * reply naming token 0. Register choice is driven by tables, with enum values used as array
 * indexes or dictionary keys.
 */
using System;
using System.Collections.Generic;

namespace EFIService
{
    /// <summary>
    /// Handler of one command group of the IPC protocol. The processor hands it the command split
    /// into tokens; token 0 is the group key. A read answers the value in decimal, a write "OK",
    /// and a failed request "[ERROR]: &lt;TOKEN0&gt;: &lt;reason&gt;".
    /// </summary>
    public abstract class EFIServiceIPCMessage
    {
        /// <summary>
        /// Selects the status and control register pair in EFIServiceControlStatusMessage; no other
        /// handler here reads it.
        /// </summary>
        internal EFICommandGroup _groupID;
        /// <summary>
        /// When true, EFIServiceControlStatusMessage refuses APPLYCONTROLVALUE before it parses the
        /// value token.
        /// </summary>
        internal bool _readonly;
        /// <summary>
        /// Board access for every handler; nothing in this class assigns it, so it must hold a
        /// service before Process runs.
        /// </summary>
        internal EFIService _efiInterface;

        public string Reply { get; protected set; }
        /// <summary>
        /// Set to 1 when an UPDATELDR or UPDATERW command carried HARD or FORCE, else 0; Reply does
        /// not carry this option.
        /// </summary>
        public int iExtraFlags { get; protected set; }

        public bool Process(string[] szHeader)
        {
            // Cleared first, so a flag from an earlier update command on the same instance does
            // not carry over into this one.
            iExtraFlags = 0;
            try
            {
                Reply = ProcessCommand(szHeader);
                return true;
            }
            catch (EFIIPCProtocolException ex)
            {
                // Only protocol exceptions become replies, and token 0 must exist because it names
                // the group, e.g. "BAT:LOWSIDE" gives "[ERROR]: BAT: Unknown
                // EFIBatteryCommandBatteryParameter ''".
                Reply = $"[ERROR]: {szHeader[0]}: {ex.Message}";
                return false;
            }
        }

        protected abstract string ProcessCommand(string[] szHeader);

        #region Helpers

        /// <summary>
        /// Token <paramref name="index"/> as a member of T, by its name or its number.
        /// </summary>
        protected static T ParseParameter<T>(string[] szHeader, int index) where T : struct
        {
            T value;
            // Enum.TryParse ignores case and also accepts numbers, so any digit string parses;
            // IsDefined then rejects numbers that are no member. A missing token fails before any
            // parse, and the error quotes nothing for it.
            if (szHeader.Length <= index || !Enum.TryParse(szHeader[index], true, out value) || !Enum.IsDefined(typeof(T), value))
                throw new EFIIPCProtocolException($"Unknown {typeof(T).Name} '{(szHeader.Length > index ? szHeader[index] : "")}'");
            return value;
        }

        protected static int ParseNumber(string[] szHeader, int index, int maxValue)
        {
            int value;
            // Accepts only 0 to maxValue inclusive. A missing, non-numeric, negative or too large
            // token throws; with maxValue 65535, "65536" parses but fails the range test.
            if (szHeader.Length <= index || !int.TryParse(szHeader[index], out value) || value < 0 || value > maxValue)
                throw new EFIIPCProtocolException($"Invalid number '{(szHeader.Length > index ? szHeader[index] : "")}'");
            return value;
        }

        protected int ReadValue(int register)
        {
            bool readOk;
            // A failed read becomes a protocol error naming the register, so no value is returned
            // for it.
            int value = _efiInterface.ReadRegister(register, out readOk);
            if (!readOk)
                throw new EFIIPCProtocolException($"Register {register} could not be read");
            return value;
        }

        protected string WriteValue(int register, int value)
        {
            // No success flag is checked here; the reply is "OK" once WriteRegister returns.
            _efiInterface.WriteRegister(register, value);
            return "OK";
        }

        #endregion
    }

    /// <summary>
    /// BASIC:&lt;EFIGenericCommand&gt;[:HARD|:FORCE], and the short forms VERSION and CLOSE.
    /// </summary>
    public class EFIServiceGenericMessage : EFIServiceIPCMessage
    {
        protected override string ProcessCommand(string[] szHeader)
        {
            EFIGenericCommand command;
            // The short forms are matched exactly on token 0 and need no token 1; every other
            // BASIC command takes its command from token 1.
            if (szHeader[0] == "VERSION")
                command = EFIGenericCommand.ServiceVersion;
            else if (szHeader[0] == "CLOSE")
                command = EFIGenericCommand.CloseCommunication;
            else
                command = ParseParameter<EFIGenericCommand>(szHeader, 1);

            // Only an exact HARD or FORCE in token 2 sets the option. It goes to ReBoot, and for
            // the two update commands it goes into iExtraFlags.
            bool bOption = szHeader.Length > 2 && (szHeader[2] == "HARD" || szHeader[2] == "FORCE");

            switch (command)
            {
                case EFIGenericCommand.Ping:
                    return _efiInterface.ErrorCode.ToString();
                case EFIGenericCommand.FWRunningMode:
                    int mode;
                    // A false return means the running mode could not be read, and it becomes an
                    // error reply.
                    if (!_efiInterface.GetSystemHealthElementStatus(SystemHealthElement.EFIRunningMode, out mode))
                        throw new EFIIPCProtocolException("Running mode could not be read");
                    return mode.ToString();
                case EFIGenericCommand.HWStatus:
                    return _efiInterface.GetCurrentSystemHealthStatus();
                case EFIGenericCommand.FWVersion:
                    return _efiInterface.GetHardwareInfoString();
                case EFIGenericCommand.ServiceVersion:
                    return _efiInterface.EFIServiceVersion;
                case EFIGenericCommand.Reboot:
                    _efiInterface.ReBoot(bOption);
                    return "OK";
                case EFIGenericCommand.CloseCommunication:
                    // These three replies are fixed lowercase keywords, not values read from the
                    // board; for the update commands, iExtraFlags carries the HARD or FORCE option
                    // beside them.
                    return "close";
                case EFIGenericCommand.UpdateLDR:
                    iExtraFlags = bOption ? 1 : 0;
                    return "update_ldr";
                // Any command not matched by an earlier case ends here.
                default: // EFIGenericCommand.UpdateRW
                    iExtraFlags = bOption ? 1 : 0;
                    return "update_rw";
            }
        }
    }

    /// <summary>
    /// LED:&lt;EFILedCommandLedId&gt;:&lt;EFILedCommandLedParameter&gt; sets one LED and keeps the others.
    /// </summary>
    public class EFIServiceLedMessage : EFIServiceIPCMessage
    {
        protected override string ProcessCommand(string[] szHeader)
        {
            // The LED id's numeric value is used as a bit shift, and the parameter's value as a
            // 4-bit code; both tokens must name members.
            int shift = (int)ParseParameter<EFILedCommandLedId>(szHeader, 1);
            uint frequency = (uint)ParseParameter<EFILedCommandLedParameter>(szHeader, 2);

            // The LED id is the shift of its 4 frequency bits in the LED control register.
            int reg = ReadValue((int)EFIRegister.LED_Control);
            // Clears that LED's nibble and sets the new code, keeping the others. With 0x030 read,
            // RED (shift 8 in the tests) and BLINK_2_5HZ (5) give (0x030 & ~0xF00) | 0x500 =
            // 0x530. GREEN:OFF then yields 0x500.
            reg = (reg & ~(0xF << shift)) | (int)((frequency & 0xF) << shift);

            // The three nibbles go to ControlLED high to low as separate bytes, e.g. 0x530 as 5, 3
            // and 0.
            _efiInterface.ControlLED((byte)((reg >> 8) & 0xF), (byte)((reg >> 4) & 0xF), (byte)(reg & 0xF), true);
            return "OK";
        }
    }

    /// <summary>
    /// BAT:&lt;EFIBatteryCommandBatteryId&gt;:&lt;EFIBatteryCommandBatteryParameter&gt; reads one battery value.
    /// </summary>
    public class EFIServiceBatteryMessage : EFIServiceIPCMessage
    {
        // [parameter, battery id]
        private static readonly int[,] batteryRegisters =
        {
            { BaseBoardRegisters.RegOffsetBatLStatus, BaseBoardRegisters.RegOffsetBatHStatus },
            { BaseBoardRegisters.RegOffsetBatLRSOC, BaseBoardRegisters.RegOffsetBatHRSOC },
            { BaseBoardRegisters.RegOffsetBatLVoltage, BaseBoardRegisters.RegOffsetBatHVoltage },
            { BaseBoardRegisters.RegOffsetBatLTemp, BaseBoardRegisters.RegOffsetBatHTemp },
        };

        protected override string ProcessCommand(string[] szHeader)
        {
            var battery = ParseParameter<EFIBatteryCommandBatteryId>(szHeader, 1);
            var parameter = ParseParameter<EFIBatteryCommandBatteryParameter>(szHeader, 2);

            // Both enum values index the table directly, so parameter must be 0 to 3 and battery 0
            // or 1; "BAT:1:3" reads RegOffsetBatHTemp.
            return ReadValue(batteryRegisters[(int)parameter, (int)battery]).ToString();
        }
    }

    /// <summary>
    /// EXT:&lt;EFIExtSupplyCommandParameter&gt; reads one supply value.
    /// </summary>
    public class EFIServiceExtSupplyMessage : EFIServiceIPCMessage
    {
        // in the order of EFIExtSupplyCommandParameter
        private static readonly int[] supplyRegisters =
        {
            BaseBoardRegisters.RegOffsetExtSupplyVoltage,
            BaseBoardRegisters.RegOffsetExtSupplyPeakVoltage,
            BaseBoardRegisters.RegOffsetBatterySupplyVoltage,
            BaseBoardRegisters.RegOffsetVLineVoltage,
            BaseBoardRegisters.RegOffsetVLinePower,
        };

        protected override string ProcessCommand(string[] szHeader)
        {
            // The parameter's enum value is the array index, so value 4 selects
            // RegOffsetVLinePower and the array must follow the enum's order.
            return ReadValue(supplyRegisters[(int)ParseParameter<EFIExtSupplyCommandParameter>(szHeader, 1)]).ToString();
        }
    }

    /// <summary>
    /// &lt;KEY&gt;:GETSTATUSVALUE reads the group's status register, &lt;KEY&gt;:APPLYCONTROLVALUE:&lt;v&gt; writes
    /// its control register. AUTORUN goes through EFIService.AutoRun.
    /// </summary>
    public class EFIServiceControlStatusMessage : EFIServiceIPCMessage
    {
        // group -> { status register, control register }
        private static readonly Dictionary<EFICommandGroup, int[]> groupRegisters = new Dictionary<EFICommandGroup, int[]>()
        {
            { EFICommandGroup.PowerSelect, new int[] { BaseBoardRegisters.RegOffsetPowerSelectStatus, BaseBoardRegisters.RegOffsetPowerSelectControl } },
            { EFICommandGroup.PowerSource, new int[] { BaseBoardRegisters.RegOffsetPowerSourceStatus, BaseBoardRegisters.RegOffsetPowerSourceStatus } },
            { EFICommandGroup.System, new int[] { BaseBoardRegisters.RegOffsetSystemStatus, BaseBoardRegisters.RegOffsetSystemControl } },
            { EFICommandGroup.WakeupTimer, new int[] { BaseBoardRegisters.RegOffsetWakeTimerStatus, BaseBoardRegisters.RegOffsetWakeTimerControl } },
            { EFICommandGroup.BatteryWeakThreshold, new int[] { BaseBoardRegisters.RegOffsetBatRSOCWeakOffset, BaseBoardRegisters.RegOffsetBatRSOCWeakOffset } },
            { EFICommandGroup.BatteryLowThreshold, new int[] { BaseBoardRegisters.RegOffsetBatRSOCLowOffset, BaseBoardRegisters.RegOffsetBatRSOCLowOffset } },
        };

        protected override string ProcessCommand(string[] szHeader)
        {
            // Any parameter other than GetStatusValue is taken as a request to apply a control
            // value.
            if (ParseParameter<EFIStatusControlCommandParameter>(szHeader, 1) == EFIStatusControlCommandParameter.GetStatusValue)
            {
                // AutoRun has no dictionary entry, so it is answered from EFIService.AutoRun
                // before any lookup.
                if (_groupID == EFICommandGroup.AutoRun)
                    return _efiInterface.AutoRun ? "1" : "0";
                return ReadValue(groupRegisters[_groupID][0]).ToString();
            }

            // Read-only groups fail before the value token is parsed, so
            // PWRSOURCE:APPLYCONTROLVALUE:1 gets this error and not a number error.
            if (_readonly)
                throw new EFIIPCProtocolException("Read only, no control value can be applied");

            // Values range from 0 to 65535; AUTORUN counts any non-zero value as on.
            int value = ParseNumber(szHeader, 2, UInt16.MaxValue);
            if (_groupID == EFICommandGroup.AutoRun)
            {
                _efiInterface.AutoRun = value != 0;
                return "OK";
            }
            // For PowerSource and the two battery thresholds, index 1 holds the same offset as
            // index 0.
            return WriteValue(groupRegisters[_groupID][1], value);
        }
    }

    /// <summary>
    /// REG:GETVALUE:&lt;n&gt; and REG:SETVALUE:&lt;n&gt;:&lt;v&gt; for any register below RegisterCount.
    /// </summary>
    public class EFIServiceRegisterMessage : EFIServiceIPCMessage
    {
        protected override string ProcessCommand(string[] szHeader)
        {
            var parameter = ParseParameter<EFIRegisterCommandParameter>(szHeader, 1);
            // The register number is parsed before the parameter is used, so GETVALUE needs token
            // 2 as well. With RegisterCount 72, register 71 is the last one accepted.
            int register = ParseNumber(szHeader, 2, _efiInterface.RegisterCount - 1);

            if (parameter == EFIRegisterCommandParameter.GetValue)
                return ReadValue(register).ToString();

            // SETVALUE needs token 3, from 0 to 65535; "REG:SETVALUE:1" fails at token 2, before
            // the value.
            return WriteValue(register, ParseNumber(szHeader, 3, UInt16.MaxValue));
        }
    }

    //=========================================================================

    [Serializable()]
    public class EFIIPCProtocolException : System.Exception
    {
        public EFIIPCProtocolException() : base() { }
        /// <summary>
        /// The message text of this constructor is what Process puts after the group name in the
        /// error reply.
        /// </summary>
        public EFIIPCProtocolException(string message) : base(message) { }
        public EFIIPCProtocolException(string message, System.Exception innerException) : base(message, innerException) { }
    }
}
