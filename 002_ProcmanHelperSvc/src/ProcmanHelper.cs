using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ProcmanHelperSvc
{
    #region Registry Settings
    /// <summary>
    /// ProcmanHelper "Service" registry keys: DWORD values named after ProcmanHelperKeyID.
    /// </summary>
    public class RegistrySettings
    {
        public const string REGISTRY_KEY = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ProcmanHelper\Parameters";

        /// <summary>
        /// A missing value reads as 0.
        /// </summary>
        public int GetProcmanHelperKeyValue(ProcmanHelperKeyID keyID)
        {
            return Convert.ToInt32(Registry.GetValue(REGISTRY_KEY, keyID.ToString(), 0));
        }

        public void SetProcmanHelperKeyValue(ProcmanHelperKeyID keyID, int value)
        {
            Registry.SetValue(REGISTRY_KEY, keyID.ToString(), value, RegistryValueKind.DWord);
        }
    }
    #endregion

    #region Service
    /// <summary>
    /// Watches the UWF filter and reports to Procman and the registry.
    /// </summary>
    public class ProcmanHelper : ServiceBase
    {
        #region Win32 API
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        #endregion

        #region Class Fields
        /// <summary>
        /// Title of the Procman window.
        /// </summary>
        public const string PROCMAN_WINDOW_NAME = "Procman";
        /// <summary>
        /// Service log, written while ServiceLoggingEnabled is non-zero.
        /// </summary>
        const string logFilePath = @"c:\alrinorBatches\ProcmanHelper\ProcmanHelper.log";

        UWFManagement _UWFManagement = null;

        public RegistrySettings RegistrySettings { get; private set; }
        #endregion

        public ProcmanHelper()
        {
            ServiceName = "ProcmanHelper";
            RegistrySettings = new RegistrySettings();
        }

        protected override void OnStart(string[] args)
        {
            LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            _UWFManagement = new UWFManagement(this);
            // Runtime info for Procman: is the filter on in this session.
            RegistrySettings.SetProcmanHelperKeyValue(ProcmanHelperKeyID.UWFFilterState, _UWFManagement.IsUwfEnabled() ? 1 : 0);
            _UWFManagement.LogOverlayConfig();
            _UWFManagement.VerifyExclusionList();
        }

        protected override void OnStop()
        {
            LogMessage(">> " + MethodBase.GetCurrentMethod().Name);
            if (_UWFManagement != null)
            {
                _UWFManagement.Dispose();
                _UWFManagement = null;
            }
        }

        /// <summary>
        /// 128 EnableFilter, 129 DisableFilter, 130 ResetFilterSettings, 131 ProtectSystemVolume. The
        /// result goes to Procman with the command as wParam and the result as lParam.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            LogMessage(string.Format(">> {0}: {1}", MethodBase.GetCurrentMethod().Name, command));
            UInt32 result;
            switch (command)
            {
                case 128: result = _UWFManagement.EnableFilter(); break;
                case 129: result = _UWFManagement.DisableFilter(); break;
                case 130: result = _UWFManagement.ResetFilterSettings(); break;
                case 131: result = _UWFManagement.ProtectSystemVolume(); break;
                default: return;
            }
            SendMessageToProcman(Win32Msg.WM_SVC_NOTIFICATION_BASE, (IntPtr)command, (IntPtr)result);
        }

        /// <summary>
        /// Posts a message to the Procman window, if there is one.
        /// </summary>
        public void SendMessageToProcman(Win32Msg msg, IntPtr wParam, IntPtr lParam)
        {
            IntPtr hWnd = FindWindow(null, PROCMAN_WINDOW_NAME);
            if (hWnd == IntPtr.Zero)
            {
                LogMessage(string.Format("[ERROR]: {0} window not found, {1} not sent", PROCMAN_WINDOW_NAME, msg));
                return;
            }
            if (!PostMessage(hWnd, (uint)msg, wParam, lParam))
            {
                LogMessage(string.Format("[ERROR]: PostMessage {0} failed: {1}", msg, Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// Appends to the service log while ServiceLoggingEnabled is non-zero; failures are ignored.
        /// </summary>
        public static void LogMessage(string msg)
        {
            try
            {
                if (new RegistrySettings().GetProcmanHelperKeyValue(ProcmanHelperKeyID.ServiceLoggingEnabled) != 0)
                {
                    using (StreamWriter streamWriter = File.AppendText(logFilePath))
                    {
                        streamWriter.WriteLine(DateTime.Now + ":  " + msg);
                    }
                }
            }
            catch (Exception)
            {
                //if logging fails just ignore
            }
        }
    }
    #endregion
}
