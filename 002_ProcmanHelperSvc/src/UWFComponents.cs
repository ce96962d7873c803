/*
 * Reads and changes the write filter through its WMI classes. UWFFilterComponent reports the
 * filter state of the current session and calls the filter's Enable, Disable and ResetSettings
 * methods, returning their ReturnValue. UWFOverlayInformation copies overlay usage and the current
 * session's overlay configuration into properties when ReadOverlayConfiguration is called. Each
 * class holds its ManagementClass objects until Dispose, and the instances are queried again on
 * every use.
 */
using System;
using System.Linq;
using System.Management;

namespace ProcmanHelperSvc
{
    #region UWF Filter
    /// <summary>
    /// The UWF_Filter WMI instance. Enable, Disable and ResetSettings take effect after restart.
    /// </summary>
    internal class UWFFilterComponent : IDisposable
    {
        /// <summary>
        /// WMI namespace of the UWF classes.
        /// </summary>
        public const string UWF_NAMESPACE = @"root\standardcimv2\embedded";

        /// <summary>
        /// Held until Dispose; the instances are fetched from it again each time Filter is read.
        /// </summary>
        ManagementClass _filterClass = new ManagementClass(UWF_NAMESPACE, "UWF_Filter", null);

        /// <summary>
        /// Filter state of the current session.
        /// </summary>
        public bool Enabled
        {
            // The cast assumes CurrentEnabled holds a bool; the instance is queried anew on each
            // read.
            get { return (bool)Filter["CurrentEnabled"]; }
        }

        public UInt32 Enable()
        {
            return InvokeFilterMethod("Enable");
        }

        public UInt32 Disable()
        {
            return InvokeFilterMethod("Disable");
        }

        public UInt32 ResetFilterSettings()
        {
            return InvokeFilterMethod("ResetSettings");
        }

        ManagementObject Filter
        {
            // Queries the instances on every access and takes the first; First throws when there
            // is none.
            get { return _filterClass.GetInstances().Cast<ManagementObject>().First(); }
        }

        UInt32 InvokeFilterMethod(string methodName)
        {
            // Calls the WMI method with no input parameters and returns its ReturnValue output as
            // an unsigned number.
            return Convert.ToUInt32(Filter.InvokeMethod(methodName, null, null)["ReturnValue"]);
        }

        public void Dispose()
        {
            _filterClass.Dispose();
        }
    }
    #endregion

    #region UWF Overlay
    /// <summary>
    /// UWF_Overlay figures and the current session's UWF_OverlayConfig, sizes in MB.
    /// </summary>
    internal class UWFOverlayInformation : IDisposable
    {
        ManagementClass _overlayClass = new ManagementClass(UWFFilterComponent.UWF_NAMESPACE, "UWF_Overlay", null);
        ManagementClass _overlayConfigClass = new ManagementClass(UWFFilterComponent.UWF_NAMESPACE, "UWF_OverlayConfig", null);

        public string OverlayId { get; private set; }
        public UInt32 OverlayConsumption { get; private set; }
        public UInt32 AvailableSpace { get; private set; }
        public UInt32 WarningOverlayThreshold { get; private set; }
        public UInt32 CriticalOverlayThreshold { get; private set; }
        /// <summary>
        /// 0 RAM, 1 disk.
        /// </summary>
        public UInt32 Type { get; private set; }
        public UInt32 MaximumSize { get; private set; }

        public void ReadOverlayConfiguration()
        {
            // If several overlay instances exist, the last one's values remain; with none, the
            // properties keep their earlier values.
            foreach (ManagementObject overlay in _overlayClass.GetInstances())
            {
                OverlayId = Convert.ToString(overlay["Id"]);
                OverlayConsumption = Convert.ToUInt32(overlay["OverlayConsumption"]);
                AvailableSpace = Convert.ToUInt32(overlay["AvailableSpace"]);
                WarningOverlayThreshold = Convert.ToUInt32(overlay["WarningOverlayThreshold"]);
                CriticalOverlayThreshold = Convert.ToUInt32(overlay["CriticalOverlayThreshold"]);
            }
            foreach (ManagementObject config in _overlayConfigClass.GetInstances())
            {
                // Only the configuration of the current session is copied; e.g. of two
                // configurations with MaximumSize 2048 and 1024, only the one marked
                // CurrentSession true gives its 1024.
                if (config["CurrentSession"].Equals(true))
                {
                    Type = Convert.ToUInt32(config["Type"]);
                    MaximumSize = Convert.ToUInt32(config["MaximumSize"]);
                }
            }
        }

        public void Dispose()
        {
            // Both classes are released; the properties read earlier stay readable after Dispose.
            _overlayClass.Dispose();
            _overlayConfigClass.Dispose();
        }
    }
    #endregion
}
