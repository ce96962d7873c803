/*
 * Runs as a ServiceBase service that talks to the EFI hardware over a serial link by reading and
 * writing 16-bit registers through EFICommunication, and passes the results to client applications
 * through EFIServiceIPC. The constructor reads the file-logging setting from the registry and
 * creates the IPC object. OnStart reads the COM port and baud rate, connects, and on failure
 * starts a 500 ms timer that retries with the other of two baud rates; IPC starts in either case.
 * Every property and helper that queries the board goes through ReadRegister or WriteRegister, so
 * each one needs a live _efiCommunication. Asynchronous board messages arrive in
 * AsyncMessageReceived, which logs them and forwards them to clients; OnStop tears down IPC, the
 * timer and the connection in that order.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Runtime.CompilerServices;

namespace EFIService
{
    /// <summary>
    /// The service holds one EFICommunication from InitializeEFICommunication until
    /// DisconnectFromEFI, and locks on that instance to keep the reconnect timer and OnStop from
    /// interleaving.
    /// </summary>
    public class EFIService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        private System.Diagnostics.EventLog eventLog;

        /// <summary>
        /// Event-log writer used throughout the class; LogMessage writes the optional text file
        /// separately, so many events are recorded in both places.
        /// </summary>
        private EFIServiceLogger _efiMainLogger;
        /// <summary>
        /// Created once in InitializeEFICommunication and set to null by DisconnectFromEFI; it is
        /// also the lock object shared by RetryConnectToEFI and OnStop.
        /// </summary>
        private EFICommunication _efiCommunication;
        /// <summary>
        /// Non-null only while the reconnect loop is active; ErrorCode reports 1 whenever it
        /// exists, and RetryConnectToEFI treats null as the sign that the loop has ended.
        /// </summary>
        private Timer _efiCommunicationTimer;
        /// <summary>
        /// Counts ticks of the reconnect loop and is only ever incremented, so attempt 1 is the
        /// first tick after the failed connect in OnStart.
        /// </summary>
        private int _efiReconnectAttempt = 0;
        private EFIServiceIPC _efiServiceIPC;
        /// <summary>
        /// COM port number read from the registry in InitializeEFICommunication and copied to the
        /// communication object on each ConnectToEFI call.
        /// </summary>
        int _comPortNr;

        /// <summary>
        /// Set to true by the N110 notification; ProcessShutdown then only logs instead of writing
        /// the shutdown bit. Nothing in this class sets it back to false.
        /// </summary>
        private bool _bSoftResetInProgress;
        /// <summary>
        /// DateTime ticks (100 ns units) recorded by ReBoot; the N110 handler logs the difference
        /// from this value and then resets it to zero.
        /// </summary>
        private long _profileTicks;

        /// <summary>
        /// Text returned by GetHardwareInfoString; it holds only a header until ConnectToEFI
        /// rebuilds it with the running mode, the versions and, in runware mode, the identity
        /// fields.
        /// </summary>
        private string _szKABAModuleInformation;

        /// <summary>
        /// Off unless the registry enables it; LogMessage writes only when this is true or when the
        /// caller forces the write.
        /// </summary>
        private bool _bFileLoggingEnabled = false;
        private const string logFilePath = @"c:\alrinorBatches\EFIService\EFIService.log";

        /// <summary>
        /// Parameters key that is read for EnableFileLogging, EFIComPortNumber and
        /// EFIComPortBaudrate, and written with the last baud rate that worked.
        /// </summary>
        public const string registryKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\EFIService\Parameters";

        // Default number as per registry
        const int DEFAULT_EFI_PORT_NUMBER = 4;
        /// <summary>
        /// With the 500 ms timer period, this limits the retry loop to 20 connect attempts, about
        /// ten seconds plus the time each attempt takes; tick 21 stops the timer.
        /// </summary>
        const int MAX_RECONNECT_ATTEMPTS = 20;

        /// <summary>
        /// Runs before OnStart; it prepares logging and the IPC object but does not open the serial
        /// port.
        /// </summary>
        public EFIService()
        {
            InitializeComponent();

            _efiCommunicationTimer = null;

            // Created first so that the remaining constructor steps and their failures can be
            // logged.
            _efiMainLogger = new EFIServiceLogger("EFIServiceMain", EFILoggingTaskCategory.Main);
            _bSoftResetInProgress = false;
            _efiMainLogger.WriteEntry($"EFI Service Class instantiated, Version: {EFIServiceVersion}", EventLogEntryType.Information, 0);

            //
            // Open Registry key "HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\EFIService\Parameters"
            //
            try
            {
                // Registry.GetValue returns null when the key is missing, and
                // Convert.ToBoolean(null) is false. A DWORD is true when nonzero; a string must
                // read as True or False, otherwise the exception is logged and file logging stays
                // off.
                _bFileLoggingEnabled = Convert.ToBoolean(Registry.GetValue(registryKey, "EnableFileLogging", false));

                _efiMainLogger.WriteEntry($"Additional File logging: {_bFileLoggingEnabled}", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _efiMainLogger.WriteEntry($">> Exception reading registry: {ex.Message}", EventLogEntryType.Error);
            }

            if (_bFileLoggingEnabled == true)
            {
                // The file is created only if absent. Existing logs are appended to, never
                // truncated. A file that cannot be created costs only the file log, not the start.
                try
                {
                    if (!File.Exists(logFilePath))
                    {
                        using (StreamWriter streamWriter = File.CreateText(logFilePath))
                        {
                            streamWriter.WriteLine("");
                        }
                    }
                }
                catch (Exception ex)
                {
                    _efiMainLogger.WriteEntry($">> Exception creating log file: {ex.Message}", EventLogEntryType.Error);
                }
            }
            // Reaches the file only when file logging was enabled above, because this call does
            // not pass bUnconditional.
            LogMessage($"EFI Service Class instantiated, Version: {EFIServiceVersion}");

            // Header-only text, so GetHardwareInfoString returns a value even before any
            // connection succeeds.
            _szKABAModuleInformation = "KABA Basic Identification Information:\n";

            //
            // Start or prepare IPC services to accepts requests from client applications
            //
            _efiServiceIPC = new EFIServiceIPC(this);
        }

        /// <summary>
        /// The order matters: the connection is tried first, a failure starts the retry timer
        /// instead of failing the start, and IPC runs either way, so clients can connect while the
        /// board is still unreachable.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            _efiMainLogger.WriteEntry($"EFI Service Started", EventLogEntryType.Information);
            LogMessage($"EFI Service Started");

            //
            // open the underlying serial port and create the protocol entry points
            //
            InitializeEFICommunication();

            try
            {
                // Throws when the port cannot be opened or the running-mode register cannot be
                // read; both cases land in the catch below.
                ConnectToEFI();
            }
            catch (Exception ex)
            {
                // Null here means InitializeEFICommunication did not create the communication
                // object, so there is no baud rate to report.
                if (_efiCommunication == null)
                {
                    LogMessage($@"ERROR: Exception during Service Start, EFICommunication class cannot be instantiated! Exception info: ""{ex.Message}""", true);
                }
                else
                {
                    LogMessage($@"ERROR: Exception during Service Start, COM{_comPortNr} cannot be opened! Baudrate: {_efiCommunication.BaudRate}; Exception info: ""{ex.Message}""", true);
                    _efiMainLogger.WriteEntry($@"[WARN]: Exception during Service Start, COM{_comPortNr} cannot be opened! Baudrate: {_efiCommunication.BaudRate}; Exception info: ""{ex.Message}""", EventLogEntryType.Warning);
                }

                // The first tick comes after 500 ms and then every 500 ms. Each tick runs
                // RetryConnectToEFI on a thread-pool thread, and the lock inside it keeps ticks
                // from overlapping.
                _efiCommunicationTimer = new Timer(RetryConnectToEFI, null, 500, 500);
            }
            // Cleared here, so an N110 that arrives without a preceding ReBoot logs the raw
            // current tick count as the elapsed time.
            _profileTicks = 0;

            //
            // run the service so that client applications can connect to it's service pipe
            //
            _efiServiceIPC.RunEFIServiceIPC();
        }

        /// <summary>
        /// IPC stops first so that no client command reaches the board while the timer and the
        /// connection are being torn down. DisconnectFromEFI comes last and leaves
        /// _efiCommunication null.
        /// </summary>
        protected override void OnStop()
        {

            // Stop the service pipe from receiving commands
            _efiServiceIPC.StopEFIServiceIPC();

            _efiMainLogger.WriteEntry("EFI Service Stopped", EventLogEntryType.Information);
            LogMessage("EFI Service Stopped");

            // The timer is stopped before it is disposed so that no further callback fires. The
            // lock waits for a retry that is running, and one still queued finds no timer.
            lock (_efiCommunication)
            {
                if (_efiCommunicationTimer != null)
                {
                    _efiCommunicationTimer.Change(-1, -1);
                    _efiCommunicationTimer.Dispose();
                    _efiCommunicationTimer = null;
                }
            }

            DisconnectFromEFI();

        }

        /// <summary>
        /// Custom control codes from the service controller are each logged with the code as the
        /// event id; only 250 triggers an action, the SystemReboot setter.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            _efiMainLogger.WriteEntry($"Received CMD ID: {command}", EventLogEntryType.Information, command);
            LogMessage($"Received CMD ID: {command}");

            if (command == 250)
            {
                SystemReboot = true;
            }

        }

        /// <summary>
        /// Processes notifications about changes in the power status of the computer.
        /// </summary>
        /// <remarks>
        /// User scenarios might trigger actions whenever the EFI System detects the request automatically.
        /// For example:
        /// * Command button is pushed
        /// * box gets closed by UI operator - lightbox should be turned off - safe energy etc.
        /// * If the computer supports the detection of suspend and resume events, the service can
        ///   perform appropriate operations when it receives these events. For example, a sample service
        ///   logs an event when it receives power event notifications.
        ///   Note that the computer supports these events only if the computer's BIOS reports the
        ///   associated ACPI events.
        ///   There are instructions!
        /// </remarks>
        /// <param name="powerStatus">
        /// An object that identifies the power status event that occurred (BatteryLow, OemEvent, PowerStatusChange, QuerySuspend, QuerySuspendFailed, ResumeAutomatic, ResumeCritical, ResumeSuspend, Suspend).
        /// </param>
        /// <returns>
        /// A Boolean that represents the action that the service takes. A return value
        /// of true tells the system that the service handled the event.
        /// </returns>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // The enum value is logged as a number, and the handling is left to the base class.
            LogMessage($"Received Power Notification {(int)powerStatus}");

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// OnShutDown() is not triggered post OnStop() is executed!!!!
        /// </summary>
        protected override void OnShutdown()
        {
            LogMessage($"Received Shutdown Notification");

            // Makes the shutdown decision before the base handler runs; ProcessShutdown explains
            // how an earlier N110 changes that decision.
            ProcessShutdown();
            base.OnShutdown();
        }

        /// <summary>
        /// return the Version of the current EFIService
        /// </summary>
        public string EFIServiceVersion
        {
            get
            {
                // Reads the version resource of the running assembly's file on every access;
                // nothing is cached.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            }
            private set { }
        }

        /// <summary>
        /// return the Error Code of the current EFIService
        /// </summary>
        public uint ErrorCode
        {
            // 0 means healthy: no reconnect loop is running and the link reports connected. Any
            // other state, including a retry still in progress, gives 1.
            get
            {
                //
                // this will also detect any com error (e.g. wire-off) and com port errors like not connected
                //
                if ((_efiCommunicationTimer == null) && (_efiCommunication.Connected))
                {
                    return 0;
                }
                else
                {
                    return 1;
                }
            }
            private set { }
        }

        /// <summary>
        /// The getter always returns true. Setting true writes the shutdown mask to the system
        /// control register; setting false does nothing.
        /// </summary>
        public bool SystemShutdown
        {
            private get { return true; }
            set
            {
                if (value == true)
                {
                    this.WriteRegister(BaseBoardRegisters.RegOffsetSystemControl, BaseBoardRegisters.RegMaskSystemControlSysShutDown);
                }
            }
        }

        /// <summary>
        /// Setting true chooses the reset path from the current running mode. Setting false, or a
        /// failed running-mode read, writes nothing.
        /// </summary>
        public bool SystemReboot
        {
            private get { return true; }
            set
            {
                if (value == true)
                {
                    int eFIValue;

                    // The masked running-mode value is compared directly with the loader and
                    // runware constants, so those constants are values inside
                    // RegMaskModuleTypeIdentRunningMode.
                    if (GetSystemHealthElementStatus(SystemHealthElement.EFIRunningMode, out eFIValue))
                    {
                        if (eFIValue == BaseBoardRegisters.RegValueModuleTypeIdentRunningModeLoader)
                        {
                            // In loader mode the reboot goes through the flash control register
                            // rather than the system control register.
                            this.WriteRegister(BaseBoardRegisters.RegOffsetFlashControl, BaseBoardRegisters.RegMaskFlashControlReBoot);
                        }
                        else if (eFIValue == BaseBoardRegisters.RegValueModuleTypeIdentRunningModeRunware)
                        {
                            this.WriteRegister(BaseBoardRegisters.RegOffsetSystemControl, BaseBoardRegisters.RegMaskSystemControlForceSysRst);
                        }
                        else
                        {
                            var szErrorMsg = $@"[ERROR]: EFI HW is in incorrect running mode! Current mode is {eFIValue}!";

                            _efiMainLogger.WriteEntry(szErrorMsg, EventLogEntryType.Error, 1000);
                            LogMessage(szErrorMsg, true);

                            // An unrecognized mode is logged as an error but gets the same forced
                            // system reset as runware mode.
                            this.WriteRegister(BaseBoardRegisters.RegOffsetSystemControl, BaseBoardRegisters.RegMaskSystemControlForceSysRst); // Set it to normal state...
                        }
                    }
                }
            }

        }

        /// <summary>
        /// return the Version of the Runware
        /// </summary>
        public Version RunwareVersion
        {
            get
            {
                // One register carries all three parts: release and version are masked and shifted
                // down, and the sub-version is the masked low field with no shift. A failed read
                // returns 0, which shows as version 0.0.0.
                int aVersId = ReadRegister((int)EFIRegister.RunwareMetaData);
                int major = (aVersId & BaseBoardRegisters.RegMaskRelease) >> BaseBoardRegisters.RegShiftRelease;
                int minor = (aVersId & BaseBoardRegisters.RegMaskVersion) >> BaseBoardRegisters.RegShiftVersion;
                int build = aVersId & BaseBoardRegisters.RegMaskSubVersion;
                return new Version(major, minor, build);
            }
        }

        /// <summary>
        /// return the version of the Loader
        /// </summary>
        public Version LoaderVersion
        {
            get
            {
                // Same decoding as RunwareVersion, applied to the flash meta-data register.
                int aVersId = ReadRegister((int)EFIRegister.MetaDataFlashRegister);
                int major = (aVersId & BaseBoardRegisters.RegMaskRelease) >> BaseBoardRegisters.RegShiftRelease;
                int minor = (aVersId & BaseBoardRegisters.RegMaskVersion) >> BaseBoardRegisters.RegShiftVersion;
                int build = aVersId & BaseBoardRegisters.RegMaskSubVersion;
                return new Version(major, minor, build);
            }
        }

        /// <summary>
        /// return the number of available registers
        /// </summary>
        public int RegisterCount
        {
            get
            {
                // The count is a bit field of the register-info register, isolated by mask and
                // shift; a failed read gives 0.
                int aVersId = ReadRegister(BaseBoardRegisters.RegOffsetRegisterInfo);
                int count = (aVersId & BaseBoardRegisters.RegMaskRegisterInfoRegisterCount) >> BaseBoardRegisters.RegShiftRegisterInfoRegisterCount;
                return count;
            }
        }

        /// <summary>
        /// Read or write controlled restart after an watchdog timeout
        /// </summary>
        public bool AutoRun
        {
            // Turning the flag on or off writes a different mask to the same boot configuration
            // register. The reply is awaited because WriteRegister waits by default.
            set
            {
                if (value == true)
                {
                    WriteRegister((int)EFIRegister.BootConfiguration, BaseBoardRegisters.RegMaskSystemControlSetAutoRun);
                }
                else
                {
                    WriteRegister((int)EFIRegister.BootConfiguration, BaseBoardRegisters.RegMaskSystemControlClrAutoRun);
                }
                // allow eeprom to store configuration...
                Thread.Sleep(50);
            }
            get
            {
                // This value not useful, read back from EFI-EEPROM directly
                uint theAutoRunConfig = (uint)ReadRegister((int)EFIRegister.BootConfigurationStatus);
                // The getter reads a separate status register rather than the one the setter
                // writes. The result is true only when every bit of the AutoRun-set mask is
                // present.
                return ((theAutoRunConfig & BaseBoardRegisters.RegMaskSystemStatusAutoRunSet) == BaseBoardRegisters.RegMaskSystemStatusAutoRunSet);
            }
        }


        /// <summary>
        /// Get the unique EFI Id
        /// </summary>
        public uint UniqueId
        {
            get
            {
                // Combines two 16-bit halves, the high word shifted up by 16 plus the low word;
                // for example hi 0x1234 and lo 0x5678 give 0x12345678. The two reads are separate
                // exchanges with the board.
                int lo = ReadRegister((int)EFIRegister.UUID_LO);
                int hi = ReadRegister((int)EFIRegister.UUID_HI);
                return (uint)((hi << 16) + lo);
            }
        }

        /// <summary>
        /// return true if EFIServer is updating...
        /// </summary>
        public bool UpdateInProgress { get; set; }

        /// <remarks>
        /// consider to do this over a command instead of SW-Reset but there is no USB-VCOM driver in ice and so the service can not be informed!
        /// </remarks>
        public void ReBoot(bool hardReboot)
        {
            if (hardReboot == true) // trigdet RESET via UCC
            {
                // Both variants write to the same reset register and differ only in the descriptor
                // value written.
                WriteRegister((int)EFIRegister.SystemReset, (int)EFIDescriptor.HRESET);
            }
            else  // SW Reset
            {
                WriteRegister((int)EFIRegister.SystemReset, (int)EFIDescriptor.SRESET);
            }

            // Timestamp for the elapsed time that the N110 notification logs once the reset has
            // completed.
            _profileTicks = DateTime.Now.Ticks;
        }

        public void ControlLED(byte ledRedFreq, byte ledGreenFreq, byte ledBlueFreq, bool bWaitForReply = false)
        {
            ushort reg = 0;

            // Three 4-bit frequencies are packed into one register: red in bits 8-11, green in
            // bits 4-7, blue in bits 0-3. For red 3, green 0x1F and blue 2 the result is 0x300 |
            // 0xF0 | 0x2 = 0x3F2, because the upper nibble of green is dropped.
            ushort redFreq = (ushort)((ledRedFreq & 0xF) << 8);
            ushort greenFreq = (ushort)((ledGreenFreq & 0xF) << 4);
            ushort blueFreq = (ushort)((ledBlueFreq & 0xF) << 0);

            reg = (ushort)(redFreq | greenFreq | blueFreq);

            // Unlike WriteRegister, ControlLED defaults to not waiting, so the write goes through
            // SendOnly unless the caller asks for a reply.
            WriteRegister((int)EFIRegister.LED_Control, reg, bWaitForReply);
        }

        /// <summary>
        /// Retrieve hardware info
        /// </summary>
        public string GetHardwareInfo(HardwareInfoField theHardwareInfoField)
        {
            // Each field occupies a fixed run of registers at its own start address, and the
            // switch chooses the start and the count. An unknown field is logged and returns an
            // empty string without any read.
            string id = "";

            int startReg;
            int regCount;

            switch (theHardwareInfoField)
            {
                case HardwareInfoField.HardwareIdent:
                    startReg = (int)EFIRegister.HardwareIdent;
                    regCount = BaseBoardRegisters.RegCountModuleHwIdent;
                    break;
                case HardwareInfoField.ArticleNumber:
                    startReg = (int)EFIRegister.ArticleNumber;
                    regCount = BaseBoardRegisters.RegCountModuleArticleNo;
                    break;
                case HardwareInfoField.HardwareVersion:
                    startReg = (int)EFIRegister.HardwareVersion;
                    regCount = BaseBoardRegisters.RegCountModuleHwVersion;
                    break;
                case HardwareInfoField.TraceIdent:
                    startReg = (int)EFIRegister.TraceIdent;
                    regCount = BaseBoardRegisters.RegCountModuleTraceIdent;
                    break;
                case HardwareInfoField.ProductionDate:
                    startReg = (int)EFIRegister.ProductionDate;
                    regCount = BaseBoardRegisters.RegCountModuleProdDate;
                    break;
                default:
                    _efiMainLogger.WriteEntry("HardwareInfoField not available", EventLogEntryType.Error);
                    return string.Empty;
            }

            if (theHardwareInfoField == HardwareInfoField.HardwareIdent)
            {
                // The identifier is a single register formatted as a decimal number; regCount is
                // not used for this field.
                id = $"{ReadRegister(startReg)}";
            }
            else
            {
                // The other fields are text, two ASCII characters per register, joined in register
                // order; Trim then removes padding at either end. A failed read returns 0, which
                // becomes two dashes.
                for (int i = 0; i < regCount; i++)
                {
                    int tmp = ReadRegister(startReg + i);
                    id += ConvertRegisterToTwoCharString((ushort)tmp);
                }
            }

            return id.Trim();
        }

        /// <summary>
        /// retrieve EFI's Hardware Information String 
        /// </summary>
        public string GetHardwareInfoString()
        {
            // Returns the text cached by the last successful ConnectToEFI without contacting the
            // board.
            return _szKABAModuleInformation;
        }

        /// <summary>
        /// Maps each element to a register and a bit mask, reads once and keeps only the masked
        /// bits, so a flag comes back as the bit's own value, such as 0x0004, not as 1. The return
        /// value tells whether the board answered with a Return message; an unknown element returns
        /// false with value 0 and performs no read.
        /// </summary>
        public bool GetSystemHealthElementStatus(SystemHealthElement checkpoint, out int value)
        {
            int register, mask;
            bool accessOk = false;
            value = 0;

            switch (checkpoint)
            {
                case SystemHealthElement.EFIRunningMode:
                    register = (int)EFIRegister.FlashStateMachineAddress;
                    mask = BaseBoardRegisters.RegMaskModuleTypeIdentRunningMode;
                    break;
                case SystemHealthElement.FPGAReady:
                    register = (int)EFIRegister.BootOperationStatus;
                    mask = BaseBoardRegisters.RegMaskSystemStatusFPGAReadySet;
                    break;
                case SystemHealthElement.HPSReady:
                    register = (int)EFIRegister.BootOperationStatus;
                    mask = BaseBoardRegisters.RegMaskSystemStatusHPSReadySet;
                    break;
                case SystemHealthElement.SYMELORReady:
                    register = (int)EFIRegister.BootOperationStatus;
                    mask = BaseBoardRegisters.RegMaskSystemStatusSYMELORReadySet;
                    break;
                default:
                    return false;
            }

            value = ReadRegister(register, out accessOk);

            // read back status flags 
            value = value & mask;

            return accessOk;
        }

        public string GetCurrentSystemHealthStatus()
        {
            // Builds one name:value entry per element in a fixed order; a failed read is reported
            // as 0, the same as a cleared flag.
            string szSystemCheckStatus = "";

            SystemHealthElement[] chkpointArray = { SystemHealthElement.EFIRunningMode, SystemHealthElement.FPGAReady, SystemHealthElement.HPSReady, SystemHealthElement.SYMELORReady };
            foreach (SystemHealthElement aHealthElement in chkpointArray)
            {
                int value;
                // Execute System Check
                if (GetSystemHealthElementStatus(aHealthElement, out value))
                {
                    // Flags are reduced to 0 or 1 because the masked value is the bit itself; the
                    // running mode keeps its masked numeric value.
                    if (aHealthElement != SystemHealthElement.EFIRunningMode)
                    {
                        // The result is a comma-terminated list such as
                        // "EFIRunningMode:0,FPGAReady:1,HPSReady:1,SYMELORReady:0,".
                        szSystemCheckStatus += $"{Enum.GetName(typeof(SystemHealthElement), aHealthElement)}:{(value > 0 ? 1 : 0)},";
                    }
                    else
                    {
                        szSystemCheckStatus += $"{Enum.GetName(typeof(SystemHealthElement), aHealthElement)}:{value},";
                    }
                }
                else
                {
                    szSystemCheckStatus += $"{Enum.GetName(typeof(SystemHealthElement), aHealthElement)}:{0},";
                }
            }

            return szSystemCheckStatus;
        }

        /// <summary>
        /// Reads the port and baud rate from the registry, each with its own fallback, then creates
        /// the communication object only if none exists. A second call updates _comPortNr but
        /// leaves the existing object's baud rate and event subscription unchanged. The port is not
        /// opened here; ConnectToEFI opens it.
        /// </summary>
        public void InitializeEFICommunication()
        {
            // Used when the registry value is missing or cannot be converted.
            int baudrate = 115200;

            //
            // Open Registry key "HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\EFIService\Parameters"
            //
            try
            {
                // If the Parameters key is missing, GetValue returns null, so the default applies
                // to a missing key as well as to a missing value.
                _comPortNr = Convert.ToInt32(Registry.GetValue(registryKey, "EFIComPortNumber", DEFAULT_EFI_PORT_NUMBER) ?? DEFAULT_EFI_PORT_NUMBER);

                _efiMainLogger.WriteEntry($"COM Port ID from registry: COM{_comPortNr}", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // A value that Convert.ToInt32 rejects, such as non-numeric text, ends up here,
                // and the default port is used.
                _efiMainLogger.WriteEntry($">> Exception reading registry: {ex.Message}", EventLogEntryType.Error);

                // set to default port number...
                _comPortNr = DEFAULT_EFI_PORT_NUMBER;
            }

            try
            {
                baudrate = Convert.ToInt32(Registry.GetValue(registryKey, "EFIComPortBaudrate", 115200) ?? 115200);

                _efiMainLogger.WriteEntry($"COM Port Baudrate from registry: {baudrate}", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                _efiMainLogger.WriteEntry($">> Exception reading registry: {ex.Message}", EventLogEntryType.Error);

            }

            if (_efiCommunication == null)
            {
                _efiCommunication = new EFICommunication();
                _efiCommunication.BaudRate = baudrate;
                // Subscribed only when the object is created, so each asynchronous message reaches
                // AsyncMessageReceived once.
                _efiCommunication.AsyncNoteMsgRx += new EventHandler<MessageArgs>(AsyncMessageReceived);
            }

            // Only reports the chosen port; nothing has been opened yet.
            _efiMainLogger.WriteEntry($"Create EFI communication at COM{_comPortNr}", EventLogEntryType.Information, 0, 5000);
        }

        /// <summary>
        /// Timer callback for the reconnect loop. Each tick first decides whether to stop: when the
        /// link is up or the attempt count exceeds MAX_RECONNECT_ATTEMPTS, it stops the timer and,
        /// on success, saves the working baud rate. Otherwise it calls ConnectToEFI again,
        /// switching the baud rate on the first tick only. A failed attempt throws out of
        /// ConnectToEFI and is only logged by the outer catch, so the timer keeps running.
        /// </summary>
        private void RetryConnectToEFI(object state)
        {
            try
            {
                // Locking the communication object serializes ticks with each other and with
                // OnStop; a slow attempt makes later ticks wait here instead of running in
                // parallel.
                lock (this._efiCommunication)
                {
                    // A callback queued behind the one that stopped the timer has nothing to do.
                    if (_efiCommunicationTimer == null)
                        return;
                    _efiReconnectAttempt++;

                    // Success is detected one tick after the connect that achieved it, because a
                    // successful connect does not stop the timer itself.
                    if (_efiCommunication.Connected || (_efiReconnectAttempt > MAX_RECONNECT_ATTEMPTS))
                    {
                        LogMessage($@"EFI re-connect stopped after {_efiReconnectAttempt} attempts, COM{_comPortNr} is {(_efiCommunication.Connected ? "Connected" : "Not Available")}", true);

                        _efiCommunicationTimer.Change(-1, -1);
                        _efiCommunicationTimer.Dispose();
                        _efiCommunicationTimer = null;

                        if (_efiCommunication.Connected == true)
                        {
                            //
                            // update registry to the working Baudrate so that the EFIService will directly connect to it the next time...
                            //
                            try
                            {
                                // Storing the working rate lets InitializeEFICommunication pick it
                                // up on the next start, so the first connect in OnStart can
                                // succeed without the toggle.
                                Registry.SetValue(registryKey, "EFIComPortBaudrate", _efiCommunication.BaudRate, RegistryValueKind.DWord);

                                LogMessage($"COM Port Baudrate {_efiCommunication.BaudRate} stored to registry", true);
                                _efiMainLogger.WriteEntry($"COM Port Baudrate {_efiCommunication.BaudRate} stored to registry", EventLogEntryType.Information);
                            }
                            catch (Exception ex)
                            {
                                _efiMainLogger.WriteEntry($"[ERROR]: Exception writing registry: {ex.Message}", EventLogEntryType.Error);
                            }
                        }
                        else
                        {
                            _efiMainLogger.WriteEntry($@"EFI re-connect stopped after {_efiReconnectAttempt} attempts, COM{_comPortNr} is Not Available!

Communication to the EFI HW would not be possible at all!
Please inspect your COM port settings in the Registry, especially the COM port number.

After resolving the issue, please either power cycle the Scanner or restart the EFIService.

NOTE: If the COM port number is properly set, then it might be that the EFI HW Component is faulty and should be replaced.", EventLogEntryType.Error, 9999);

                            LogMessage($@"EFI re-connect stopped after {_efiReconnectAttempt} attempts, COM{_comPortNr} is Not Available!

Communication to the EFI HW would not be possible at all!
Please inspect your COM port settings in the Registry, especially the COM port number.

After resolving the issue, please either power cycle the Scanner or restart the EFIService.

NOTE: If the COM port number is properly set, then it might be that the EFI HW Component is faulty and should be replaced.", true);
                        }

                        return;
                    }

                    // The baud rate is switched only on the first tick and then kept for every
                    // later attempt.
                    if (_efiReconnectAttempt == 1)
                    {
                        //
                        // Eventualy toggle COM Port Baudrate from registry
                        //
                        int baudrate = 115200;
                        try
                        {
                            baudrate = Convert.ToInt32(Registry.GetValue(registryKey, "EFIComPortBaudrate", 115200) ?? 115200);

                            _efiMainLogger.WriteEntry($"COM Port Baudrate from registry: {baudrate}", EventLogEntryType.Information);
                        }
                        catch (Exception ex)
                        {
                            _efiMainLogger.WriteEntry($"[ERROR]: Exception reading registry: {ex.Message}", EventLogEntryType.Error);
                        }

                        // The first retry uses the opposite of the stored rate: a stored 9600
                        // tries 115200, and any other stored value, including the 115200 default,
                        // tries 9600.
                        if (baudrate == 9600)
                        {
                            _efiCommunication.BaudRate = 115200;
                        }
                        else
                        {
                            _efiCommunication.BaudRate = 9600;
                        }

                        _efiMainLogger.WriteEntry($"Changed the COM Port Baudrate to: {_efiCommunication.BaudRate}", EventLogEntryType.Information);
                    }

                    // Throws on failure; the catch below logs the attempt, and the timer fires
                    // again 500 ms later.
                    ConnectToEFI();
                }
            }
            catch (Exception ex)
            {
                LogMessage($@"ERROR: Exception during EFI re-connect, attempt {_efiReconnectAttempt}, COM{_comPortNr} cannot be opened! Exception info: ""{ex.Message}""", true);
            }
        }

        /// <summary>
        /// Opens the port, then checks the link by reading the running-mode register; if that read
        /// fails, it closes the port again and throws. A wrong running mode is only logged and the
        /// information string is still rebuilt, but the UUID, the AutoRun flag and the hardware
        /// fields are added only in runware mode.
        /// </summary>
        private void ConnectToEFI()
        {
            // Copied on every connect, because the retry loop reconnects the same object.
            _efiCommunication.ComPortNr = _comPortNr;
            _efiCommunication.Connect(true);

            //
            // check the Communication and EFI Running mode
            //
            int eFIValue = 0;
            if (GetSystemHealthElementStatus(SystemHealthElement.EFIRunningMode, out eFIValue) == false)
            {
                // Closes the port before throwing, so the next retry starts from a closed port.
                _efiCommunication.Connect(false);
                _efiMainLogger.WriteEntry("[ERROR]: Cannot communicate to EFI HW! COM port would be disconnected...", EventLogEntryType.Error, 1000, 5000);

                throw new Exception("Cannot connect to EFI HW!");
            }

            string szEFIModeString;

            if (eFIValue != BaseBoardRegisters.RegValueModuleTypeIdentRunningModeRunware)
            {
                switch (eFIValue)
                {
                    case BaseBoardRegisters.RegValueModuleTypeIdentRunningModeLoader:
                        szEFIModeString = "[EFI Loader]";
                        break;
                    case BaseBoardRegisters.RegValueModuleTypeIdentRunningModeLoaderUpdate:
                        szEFIModeString = "[EFI Loader Update]";
                        break;
                    default:
                        szEFIModeString = "[UNKNOWN]";
                        break;
                }

                var szErrorMsg = "[ERROR]: EFI HW is in incorrect running mode! Current mode is " + szEFIModeString;

                _efiMainLogger.WriteEntry(szErrorMsg, EventLogEntryType.Error, 1000);
                LogMessage(szErrorMsg, true);
            }
            else
            {
                szEFIModeString = "[Normal Runware]";
            }

            //
            // Prepare the string with EFI's Hardware Information
            //
            _szKABAModuleInformation = "KABA Basic Identification Information:\n";
            _szKABAModuleInformation += "\tEFI Running Mode: " + szEFIModeString + "\n";
            // Each version property reads its register on every access, so these two lines issue
            // six register reads.
            _szKABAModuleInformation += $"\tEFI Loader Version: {LoaderVersion.Major}.{LoaderVersion.Minor}.{LoaderVersion.Build}" + "\n";
            _szKABAModuleInformation += $"\tEFI Runware Version: {RunwareVersion.Major}.{RunwareVersion.Minor}.{RunwareVersion.Build}" + "\n";

            if (eFIValue == BaseBoardRegisters.RegValueModuleTypeIdentRunningModeRunware)
            {
                _szKABAModuleInformation += $"\tUUID: 0x{UniqueId:x8}" + "\n";
                _szKABAModuleInformation += $"\tAutoRun flag: {AutoRun}" + "\n";

                HardwareInfoField[] theCTUHWInfoFields = { HardwareInfoField.HardwareIdent, HardwareInfoField.ArticleNumber, HardwareInfoField.HardwareVersion, HardwareInfoField.TraceIdent, HardwareInfoField.ProductionDate };
                // Each field is wrapped in single quotes and followed by a space, so an empty
                // field still shows up as ''.
                string theCTUHWInfoFieldValueString = theCTUHWInfoFields.Aggregate("", (current, hardwareInfoField) => current + "'" + GetHardwareInfo(hardwareInfoField) + "' ");

                _szKABAModuleInformation += $"\tHardware Info: {theCTUHWInfoFieldValueString}";
            }

            // The finished text is written to the event log on every successful connect, including
            // each reconnect.
            _efiMainLogger.WriteEntry(_szKABAModuleInformation, EventLogEntryType.Information, 1000, 5000);
        }

        /// <summary>
        /// Afterwards the field is null, so no register access may follow until
        /// InitializeEFICommunication creates a new object.
        /// </summary>
        private void DisconnectFromEFI()
        {
            _efiCommunication.Connect(false);
            _efiCommunication.Dispose();
            _efiCommunication = null;
        }

        /// <summary>
        /// Sends a Get for the register and returns the reply's data. With no reply the result is
        /// 0, which cannot be told apart from a register that holds 0; the overload with
        /// readAccessOkay makes that difference visible.
        /// </summary>
        public virtual int ReadRegister(int aRegisterNr)
        {
            EFISerialMessage txmsg = new EFISerialMessage(EFISerialMessageDescriptor.Get, (ushort)aRegisterNr);
            EFISerialMessage rxmsg = _efiCommunication.SendAndReceive(txmsg);

            if (rxmsg != null)
            {
                return rxmsg.Data;
            }
            else
            {
                return 0;
            }
        }

        public virtual int ReadRegister(int aRegisterNr, out bool readAccessOkay)
        {
            EFISerialMessage txmsg = new EFISerialMessage(EFISerialMessageDescriptor.Get, (ushort)aRegisterNr);
            EFISerialMessage rxmsg = _efiCommunication.SendAndReceive(txmsg);

            if (rxmsg != null)
            {
                // SendAndReceive gives only a Return from the requested address; an error or any
                // other reply comes back as null.
                readAccessOkay = rxmsg.Descriptor == EFISerialMessageDescriptor.Return;
                return rxmsg.Data;
            }
            else
            {
                readAccessOkay = false;
                return 0;
            }
        }

        public virtual void WriteRegister(int aRegisterNr, int aRegisterValue, bool bWaitForReply = true)
        {
            // Address and value are cast to ushort, so only their low 16 bits are sent. With
            // bWaitForReply the reply is awaited but discarded.
            EFISerialMessage txmsg = new EFISerialMessage(EFISerialMessageDescriptor.Set, (ushort)aRegisterNr, (ushort)aRegisterValue);

            if (bWaitForReply == true)
            {
                _efiCommunication.SendAndReceive(txmsg);
            }
            else
            {
                _efiCommunication.SendOnly(txmsg);
            }
        }

        /// <summary>
        /// Handles asynchronous messages from the board. An error message is classed as a
        /// communication or a general error by its data; otherwise the message string selects the
        /// notification, and some notifications read further registers before logging. Whichever
        /// branch runs, the message string is then forwarded to IPC clients.
        /// </summary>
        protected void AsyncMessageReceived(object sender, MessageArgs theRxMsgArgs)
        {
            //
            // Log received notification to the EventLog
            //
            if ((theRxMsgArgs.Message.Descriptor == EFISerialMessageDescriptor.Error) && EFIErrorCode.IsComError(theRxMsgArgs.Message.Data))
            {
                _efiMainLogger.WriteEntry($@"Communication error received ({theRxMsgArgs.Message.MsgString})", System.Diagnostics.EventLogEntryType.Warning, theRxMsgArgs.Message.Address, 7000);
            }
            else if ((theRxMsgArgs.Message.Descriptor == EFISerialMessageDescriptor.Error) && !EFIErrorCode.IsComError(theRxMsgArgs.Message.Data))
            {
                _efiMainLogger.WriteEntry($@"General error received ({theRxMsgArgs.Message.MsgString})", System.Diagnostics.EventLogEntryType.Warning, theRxMsgArgs.Message.Address, 7000);
            }
            else if (String.Equals(theRxMsgArgs.Message.MsgString, "N003"))
            {
                // The register value is fetched with a synchronous read from inside the event
                // handler before the entry is logged.
                int ssReg = ReadRegister((int)EFIRegister.SupplyStatus);

                _efiMainLogger.WriteEntry($"Notification received ({theRxMsgArgs.Message.MsgString}). SupplyStatus = 0x{ssReg:X4}", System.Diagnostics.EventLogEntryType.Information, theRxMsgArgs.Message.Address, 7000);
            }
            else if (String.Equals(theRxMsgArgs.Message.MsgString, "N005"))
            {
                int psReg = ReadRegister((int)EFIRegister.PowerSourceStatus);

                _efiMainLogger.WriteEntry($"Notification received ({theRxMsgArgs.Message.MsgString}). PowerSourceStatus = 0x{psReg:X4}", System.Diagnostics.EventLogEntryType.Information, theRxMsgArgs.Message.Address, 7000);
            }
            else if (String.Equals(theRxMsgArgs.Message.MsgString, "N004"))
            {
                // This notification is logged as a warning and also reads two voltages; a failed
                // read shows up as 0 mV.
                int psReg = ReadRegister((int)EFIRegister.PowerSourceStatus);

                _efiMainLogger.WriteEntry($"Notification received ({theRxMsgArgs.Message.MsgString}). PowerSourceStatus = 0x{psReg:X4}", System.Diagnostics.EventLogEntryType.Warning, theRxMsgArgs.Message.Address, 7000);

                int supplyVoltage = ReadRegister((int)EFIRegister.ExternalSupplyVoltage);
                int batteryVoltage = ReadRegister((int)EFIRegister.SecondaryVoltage);

                _efiMainLogger.WriteEntry($"PowerSupervisorIntervention: ExtSupply/Battery(L+H) Voltage {supplyVoltage}/{batteryVoltage}mV", System.Diagnostics.EventLogEntryType.Warning, theRxMsgArgs.Message.Address, 7000);
            }
            else if (String.Equals(theRxMsgArgs.Message.MsgString, "N110"))
            {
                //
                // reset completed...
                //
                var ticks = DateTime.Now.Ticks;

                // The elapsed time is in 100 ns ticks; for example 15,000,000 ticks means 1.5 s
                // since ReBoot recorded _profileTicks.
                _efiMainLogger.WriteEntry($"Notification received ({theRxMsgArgs.Message.MsgString}), elapsed time {ticks - _profileTicks} ticks", System.Diagnostics.EventLogEntryType.Information, theRxMsgArgs.Message.Address, 7000);

                //
                // reset reboot flags
                //
                _bSoftResetInProgress = true;
                // From here on the flag stays true, so a later OnShutdown only logs and no longer
                // writes the shutdown bit.
                _profileTicks = 0;
            }
            else  // general notifications...
            {
                _efiMainLogger.WriteEntry($"Notification received ({theRxMsgArgs.Message.MsgString})", System.Diagnostics.EventLogEntryType.Information, theRxMsgArgs.Message.Address, 7000);
            }

            //
            // forward to possible IPC clients
            //
            _efiServiceIPC.SendNotificationToClient(theRxMsgArgs.Message.MsgString);
        }

        /// <summary>
        /// Appends one timestamped line to the log file, opening and closing the file on every
        /// call. With file logging off, only calls that pass bUnconditional write anything. Any I/O
        /// failure is swallowed, so logging never throws to the caller.
        /// </summary>
        public void LogMessage(string msg, bool bUnconditional = false)
        {
            //log messages if logging enabled or messages are mandantory
            if (_bFileLoggingEnabled | bUnconditional)
            {
                try
                {
                    using (StreamWriter streamWriter = File.AppendText(logFilePath))
                    {
                        streamWriter.WriteLine(DateTime.Now.ToString() + ":  " + msg);
                    }
                }
                catch (Exception)
                {
                    //if logging fails just ignore
                }
            }

        }

        /// <summary>
        /// Chooses between writing the shutdown bit and only logging, depending on whether an N110
        /// notification has arrived since construction.
        /// </summary>
        private void ProcessShutdown()
        {
            if (_bSoftResetInProgress == false)
            {
                LogMessage("System shutdown would be performed");
                SystemShutdown = true;
            }
            else
            {
                LogMessage("System reboot would be performed");
            }
        }

        private int Bcd2Int(byte bcd)
        {
            int lo = (bcd >> 0) & 0xF;
            int hi = (bcd >> 4) & 0xF;

            return lo + 10 * hi;
        }

        private byte Int2Bcd(int val)
        {
            int lo = val % 10;
            int hi = val / 10;

            return (byte)((hi << 4) + lo);
        }

        /// <summary>
        /// The low byte becomes the first character and the high byte the second, so 0x4241 gives
        /// AB. A byte below 32 or above 127 is replaced by a dash, so 0x0041 gives A followed by a
        /// dash.
        /// </summary>
        private static string ConvertRegisterToTwoCharString(ushort theTwoAsciiCharUInt16)
        {
            string id = "";

            byte lo = (byte)((theTwoAsciiCharUInt16 >> 0) & 0xFF);
            if ((lo > 127) || (lo < 32)) lo = Convert.ToByte('-');

            byte hi = (byte)((theTwoAsciiCharUInt16 >> 8) & 0xFF);
            if ((hi > 127) || (hi < 32)) hi = Convert.ToByte('-');

            id += Convert.ToChar(lo).ToString();
            id += Convert.ToChar(hi).ToString();

            return id;
        }

        /// <summary>
        /// When disposing, releases the communication object, the timer, the logger and the
        /// designer components; each is checked for null because DisconnectFromEFI may already have
        /// cleared the connection.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_efiCommunication != null)
                {
                    _efiCommunication.Dispose();
                }

                if (_efiCommunicationTimer != null)
                {
                    _efiCommunicationTimer.Dispose();
                }

                if (_efiMainLogger != null)
                {
                    _efiMainLogger.Dispose();
                }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// CanHandlePowerEvent and CanShutdown make the service controller call OnPowerEvent and
        /// OnShutdown. AutoLog false stops ServiceBase from writing its own start and stop entries,
        /// which the logger writes instead.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            this.eventLog.BeginInit();
            this.CanHandlePowerEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "EFIService";
            this.AutoLog = false;
            this.eventLog.EndInit();
        }
    }
}
