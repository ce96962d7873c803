using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ProcmanHelperSvc
{
    #region Auxiliary Definitions
    /// <summary>
    /// Operating System messages - used mostly for service - procman communication.
    /// </summary>
    public enum Win32Msg : uint
    {
        None                        = 0x0000, // No message - used mostly for pstMessage structure initialization.
        WM_CLOSE                    = 0x0010, // A window receives this message when the user chooses to close the window (original definition).
        WM_USER                     = 0x0400, // Application user message.
        WM_EFI_NOTIFICATION         = 0x0464, // EFI notification message - to be handled by Procman.
        WM_SVC_NOTIFICATION_BASE    = 0x052C, // Base Service notification.
        WM_SVC_UWF_OVERLAY_BASE     = 0x0536, // UWF Overlay notifications base.
        WM_SVC_UWF_OVERLAY_NORMAL   = 0x0537, // UWF Overlay state back to normal notification.
        WM_SVC_UWF_OVERLAY_WARNING  = 0x0538, // UWF Overlay threshold reached warning notification.
        WM_SVC_UWF_OVERLAY_CRITICAL = 0x0539, // UWF Overlay threshold reached critical notification.
    }

    /// <summary>
    /// Packed properties for EFI error/event notifications.
    /// </summary>
    public enum EFIEventCategory
    {
        Error = 0,
        Notification = 1,
        Unknown = 2,
    }

    public enum EFINotification
    {
        DummyEvent = 0x0000,
        PowerButtonPressed = 0x0001,
        PowerButtonReleased = 0x0002,
        SupplyStatusChanged = 0x0003,
        PowerSupervisorIntervetion = 0x0004,
        PowerSourceStatusChanged = 0x0005,
        ContinuousPowerViolation = 0x0020,
        PeakPowerViolation = 0x0022,
        BatteryTDACondition = 0x0023,
        BatteryOTACondition = 0x0024,
        PowerReductionEnforced = 0x0028,
        DelayedPowerOffInitiated = 0x0030,
        NvDataStored_HostComResumed = 0x0080,
        HostComTemporaryDisabled = 0x0100,
        HostComResumed = 0x0101,
        SystemRebootInitiated = 0x0110,
        HardSystemResetWillHappen = 0x0120,
        JumpingToLoader = 0x0200,
        SwitchedToLoaderUpdater = 0x0210,
        SwitchingToRunware = 0x0220,
        NoEvent = 0xFFF,
    }

    /// <summary>
    /// SMART attributes with Raw Unit... based on INNODISK RPC client code. 
    /// </summary>
    public enum InnoDiskSMARTCode
    {
        // Mandatory SMART attributes 
        ReadErrorRate = 0x01,
        LaterBad = 0x5,
        PowerOnHoursCount = 0x09,
        DrivePowerCycleCount = 0x0C,
        TotalBadBlockCount = 0xA3,
        MaxEraseCount = 0xA5,
        AvgEraseCount = 0xA7,
        DeviceLife = 0xA9,
        SpareBlockCount = 0xAA,
        ProgramFailCount = 0xAB,
        EraseFailCount = 0xAC,
        // Optional SMART attributes
        UnexpectedPowerLossCount = 0xC0,
        Temperature = 0xC2,
    }

    /// <summary>
    /// ProcmanHelper "Service" registry keys.
    /// </summary>
    public enum ProcmanHelperKeyID : uint
    {
        UWFFilterState = 0,
        UWFOverlayConsumption = 1,
        UWFOverlayAvailableSpace = 2,
        ServiceLoggingEnabled = 3,
        // Samsung UWF bug workaround
        SSDDrivePowerCycleCount = 4,
        SSDUnexpectedPowerLossCount = 5,
        SSDPowerOnHoursCount = 6,
    }
    #endregion

    #region UWF handler
    /// <summary>
    /// UWF operations handler.
    /// </summary>
    internal class UWFManagement : IDisposable
    {
        #region UWF Partition Info
        /// <summary>
        /// UWF System Partition definition.
        /// </summary>
        public const string UWF_SYSTEM_PARTITION = "C:";
        /// <summary>
        /// UWF Log source name.
        /// </summary>
        public const string UWF_LOG_SOURCE_NAME = "uwfvol";
        #endregion

        #region Class Fields
        /// <summary>
        /// Base for ProcmanHelper clas.
        /// </summary>
        ProcmanHelper _ProcmanHelper;

        /// <summary>
        /// UWF Volume Management Object - retrieved from the namespace.
        /// </summary>
        ManagementClass UWF_Volume = null;
        /// <summary>
        /// UWF Filter Component.
        /// </summary>
        public UWFFilterComponent UWF_Filter = null;
        /// <summary>
        /// UWF Overlay information.
        /// </summary>
        public UWFOverlayInformation UWF_Overlay = null;
        /// <summary>
        /// Event log consumer - UWF.
        /// </summary>
        EventLog UWF_LogConsumer = null;
        #endregion

        #region Class Methods / Functions
        /// <summary>
        /// Prevent instantiation without parameters.
        /// </summary>
        private UWFManagement() { }
        /// <summary>
        /// Creates UFW management object.
        /// </summary>
        /// <param name="_base"></param>
        public UWFManagement(ProcmanHelper _base)
        {
            _ProcmanHelper = _base;
            // UWF WMI classes live in this embedded namespace, not in the default root\cimv2.
            ManagementScope _scope = new ManagementScope(UWFFilterComponent.UWF_NAMESPACE);
            // Get UWF Volume class.
            UWF_Volume = new ManagementClass(_scope.Path.Path, "UWF_Volume", null);
            UWF_Filter = new UWFFilterComponent();
            UWF_Overlay = new UWFOverlayInformation();

            // Start event log monitoring.
            UWF_LogConsumer = new EventLog();
            // It seems like the Source _IS_ directly available.
            if (!EventLog.SourceExists(UWF_LOG_SOURCE_NAME))
            {
                ProcmanHelper.LogMessage("[ERROR]: UWF Log source does not exist!");
                return;
            }

            UWF_LogConsumer.Source = UWF_LOG_SOURCE_NAME;
            UWF_LogConsumer.Log = "System";
            UWF_LogConsumer.EntryWritten += new EntryWrittenEventHandler(UWFEventLogMonitor);
            // Events are only raised after Log is set and the handler is attached.
            UWF_LogConsumer.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Log monitor to be executed on event written.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void UWFEventLogMonitor(object source, EntryWrittenEventArgs e)
        {
            // Filter UWF event Logs
            if (e.Entry.Source != UWF_LOG_SOURCE_NAME)
                return;

            ProcmanHelper.LogMessage(string.Format("UWF Event Handler: Source [{0}]; Mgs: ID - {1}, Text: {2}",
                e.Entry.Source, e.Entry.InstanceId & 0xFFFF, e.Entry.Message));

            // Get current UWF Overlay information, dump updated overlay params
            UWF_Overlay.ReadOverlayConfiguration();
            ProcmanHelper.LogMessage(string.Format("New OverlayConsumption: {0}", UWF_Overlay.OverlayConsumption));
            ProcmanHelper.LogMessage(string.Format("New AvailableSpace:     {0}", UWF_Overlay.AvailableSpace));

            // Send relevant overlay notification to Procman.
            Win32Msg _osMsg = Win32Msg.None;
            // Only the low 16 bits of InstanceId are compared, so qualifier bits in the upper word
            // do not affect the match. For example 0x40000002 masks to 2 and maps to the critical
            // notification.
            switch (e.Entry.InstanceId & 0xFFFF)
            {
                case 1: _osMsg = Win32Msg.WM_SVC_UWF_OVERLAY_WARNING; break;
                case 2: _osMsg = Win32Msg.WM_SVC_UWF_OVERLAY_CRITICAL; break;
                case 3: _osMsg = Win32Msg.WM_SVC_UWF_OVERLAY_NORMAL; break;
                // Any other UWF event is only logged; Procman gets no message and the registry is
                // not updated.
                default: return;
            }
            // Both figures are passed as message parameters and are also written to the registry
            // below, so Procman can read them either way.
            _ProcmanHelper.SendMessageToProcman(_osMsg, (IntPtr)UWF_Overlay.OverlayConsumption, (IntPtr)UWF_Overlay.AvailableSpace);
            // Update registry runtime info about UWF Overlay, used by ProcmanService
            _ProcmanHelper.RegistrySettings.SetProcmanHelperKeyValue(ProcmanHelperKeyID.UWFOverlayAvailableSpace, checked((int)UWF_Overlay.AvailableSpace));
            _ProcmanHelper.RegistrySettings.SetProcmanHelperKeyValue(ProcmanHelperKeyID.UWFOverlayConsumption, checked((int)UWF_Overlay.OverlayConsumption));
        }

        /// <summary>
        /// UWF Filter enabled state accessor.
        /// </summary>
        /// <returns></returns>
        public bool IsUwfEnabled()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            // The null check keeps the call from throwing before UWF_Filter is created and after
            // it has been released.
            return (UWF_Filter != null) && UWF_Filter.Enabled;
        }

        /// <summary>
        /// Enable UWF Filter to be used on next system restart.
        /// </summary>
        public UInt32 EnableFilter()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            // 1 is returned as a non-zero failure code when no filter component exists. The same
            // rule applies to DisableFilter and ResetFilterSettings.
            return (UWF_Filter != null) ? UWF_Filter.Enable() : 1u;
        }

        /// <summary>
        /// Disable UWF filter to be used on next system restart.
        /// </summary>
        public UInt32 DisableFilter()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            return (UWF_Filter != null) ? UWF_Filter.Disable() : 1u;
        }

        /// <summary>
        /// Returns Filter state to defaults.
        /// </summary>
        public UInt32 ResetFilterSettings()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            return (UWF_Filter != null) ? UWF_Filter.ResetFilterSettings() : 1u;
        }

        /// <summary>
        /// Reads Overlay configuration (used for verification/testing).
        /// </summary>
        /// <returns>Win32 API function result.</returns>
        public UInt32 LogOverlayConfig()
        {
            // This method always reports 0; a failure while reading the overlay shows up as an
            // exception, not as a return code.
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            // Get current status of overlay configuration.
            ProcmanHelper.LogMessage("Current UWF Overlay Properties:");
            UWF_Overlay.ReadOverlayConfiguration();
            ProcmanHelper.LogMessage(string.Format("\tID:                        {0}", UWF_Overlay.OverlayId));
            ProcmanHelper.LogMessage(string.Format("\tType:                      {0}", UWF_Overlay.Type));
            ProcmanHelper.LogMessage(string.Format("\tMaximumSize:               {0}", UWF_Overlay.MaximumSize));
            ProcmanHelper.LogMessage(string.Format("\tCriticalOverlayThreshold:  {0}", UWF_Overlay.CriticalOverlayThreshold));
            ProcmanHelper.LogMessage(string.Format("\tWarningOverlayThreshold:   {0}", UWF_Overlay.WarningOverlayThreshold));
            ProcmanHelper.LogMessage(string.Format("\tOverlayConsumption:        {0}", UWF_Overlay.OverlayConsumption));
            ProcmanHelper.LogMessage(string.Format("\tAvailableSpace:            {0}", UWF_Overlay.AvailableSpace));

            return 0;
        }

        /// <summary>
        /// Protects System volume (C:).
        /// </summary>
        /// <returns>Win32 API function result.</returns>
        public UInt32 ProtectSystemVolume()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            UInt32 retCode = 0;

            try
            {
                // Every volume instance is logged, but only the system drive's next-session
                // instance is changed; if none matches, 0 is returned with nothing done.
                foreach (ManagementObject _volume in UWF_Volume.GetInstances())
                {
                    ProcmanHelper.LogMessage(string.Format("Disk {0}, CurrentSession {1}", Convert.ToString(_volume["DriveLetter"]),
                        _volume["CurrentSession"].ToString()));
                    // System Volume (C:) and we are NOT in the current session..
                    if ((Convert.ToString(_volume["DriveLetter"]) == UWF_SYSTEM_PARTITION) &&
                        _volume["CurrentSession"].Equals(false))
                    {
                        // Invoke method and retrieve result, IDE claims Protect() does not take params..
                        retCode = UInt32.Parse(_volume.InvokeMethod("Protect", null, null)["ReturnValue"].ToString());
                        // Try to bind by drive letter
                        // Get base parameters structure
                        ManagementBaseObject uwfBindParams = _volume.GetMethodParameters("SetBindByDriveLetter");
                        // we want System Volume (C:) to be mounted to UWF_Volume, volumes are still mounted to:
                        // \\?\Volume{GUID}\
                        uwfBindParams["bBindByDriveLetter"] = true;
                        // Invoke SetBindByDriveLetter()
                        _volume.InvokeMethod("SetBindByDriveLetter", uwfBindParams, null);
                    }
                }
            }
            catch (Exception _ex)
            {
                // Any WMI or parse failure is logged and swallowed, so the caller gets 0, or the
                // Protect result if the failure came after it.
                ProcmanHelper.LogMessage(string.Format("{0}: UWF Exception: {1}", MethodBase.GetCurrentMethod().Name, _ex.ToString()));
            }

            // 0 is returned both on success and when no matching volume was found.
            return retCode;
        }

        /// <summary>
        /// Verifies UWF filter exclusion list is not empty (not in default state).
        /// </summary>
        /// <returns></returns>
        public bool VerifyExclusionList()
        {
            ProcmanHelper.LogMessage(">> " + MethodBase.GetCurrentMethod().Name);

            try
            {
                // Get all volumes..
                if ((UWF_Volume.GetInstances() == null) || (UWF_Volume.GetInstances().Count == 0))
                {
                    ProcmanHelper.LogMessage($"[ERROR]: No UWF Volumes found! Filter should be configured!");
                    return false;
                }
                // Enumerate volumes
                foreach (ManagementObject _volume in UWF_Volume.GetInstances())
                {
                    // Filter System Volume (C:) info we are in the current session..
                    if ((Convert.ToString(_volume["DriveLetter"]) == UWF_SYSTEM_PARTITION) && _volume["CurrentSession"].Equals(true))
                    {
                        // In default state Protected property is set to false.
                        if ((_volume["Protected"] == null) || _volume["Protected"].Equals(false))
                        {
                            ProcmanHelper.LogMessage($"[ERROR]: System Volume is NOT Protected! UWF is in Default state and should be configured!");
                            return false;
                        }

                        // Query method definitions not expecting input/output parameters (not applicable).
                        ManagementBaseObject uwfExclusionList = _volume.InvokeMethod("GetExclusions", null, null);
                        // A non-null ExcludedFiles means at least one exclusion is set; any
                        // non-null value counts as configured.
                        if (uwfExclusionList["ExcludedFiles"] != null)
                        {
                            ProcmanHelper.LogMessage("Exclusion list is not empty, UWF is properly configured");
                            return true;
                        }
                        // Exclusion list is empty = UWF default state
                        ProcmanHelper.LogMessage($"[ERROR]: Exclusion list is empty! UWF is in Default state and should be configured!");
                        return false;
                    }
                }
            }
            catch (Exception _ex)
            {
                ProcmanHelper.LogMessage(string.Format("{0}: UWF Exception: {1}",
                    MethodBase.GetCurrentMethod().Name, _ex.ToString()));
            }

            // False is also returned when no current-session system volume was found or when the
            // query threw.
            return false;
        }
        #endregion

        #region The IDisposable pattern implementation
        //bool to track whether Dispose has been called
        private bool disposedValue = false;

        /// <summary>
        /// Disposable object.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls harmless.
            if (!this.disposedValue)
            {
                // Only managed members are held, so nothing is released on the finalizer path.
                if (disposing)
                {
                    //dispose managed state (managed objects)
                    if (UWF_Filter != null) UWF_Filter.Dispose();
                    if (UWF_Overlay != null) UWF_Overlay.Dispose();
                    if (UWF_Volume != null) UWF_Volume.Dispose();
                    if (UWF_LogConsumer != null) UWF_LogConsumer.Dispose();
                }

                this.disposedValue = true;
            }
        }

        /// <summary>
        /// Releases managed resources.
        /// </summary>
        public void Dispose()
        {
            // No finalizer is declared, so GC.SuppressFinalize is not needed here.
            Dispose(true);
        }
        #endregion
    }
    #endregion
}
