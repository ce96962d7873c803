/*
 * Wraps a Windows event log that is switched on per event source by a registry flag. The
 * constructor reads the flag, and only when it is set does it bind an EventLog to the shared log
 * name, creating the source first if it does not exist. Otherwise no log object exists and every
 * write is skipped. WriteEntry fills in the default category when none is given.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;


namespace EFIService
{
    public enum EFILoggingTaskCategory : short
    {
        None = 0,
        Main = 1000,
        ServiceIPCMessages = 3000,
        SerialCommunicationMessage = 5000,
        LEDControlMessage = 6000,
        NotificationMessage = 7000,
        ServiceDebugMessage = 9000
    }

    public class EFIServiceLogger : Component
    {
        private EventLog eventLog;

        public const string efiLogName = "EFIServiceLog";

        private EFILoggingTaskCategory _logCategory;

        private bool _bEventLogEnabled;

        /// <summary>
        /// The parameterless constructor is private, so every instance goes through the registry
        /// check.
        /// </summary>
        private EFIServiceLogger() { }
        public EFIServiceLogger(string eventSourceName, EFILoggingTaskCategory category)
        {
            try
            {
                // Reads the value named after the source; for example, source Main reads
                // MainLogEnabled. A missing value yields the default false, and a missing key
                // yields null, which also converts to false. Any exception, such as a denied read,
                // leaves logging off.
                _bEventLogEnabled = Convert.ToBoolean(Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\EFIService\\Parameters",
                                                                                        String.Format("{0}LogEnabled", eventSourceName),
                                                                                        false));
            }
            catch (Exception)
            {
                _bEventLogEnabled = false;
            }

            if (_bEventLogEnabled)
            {
                eventLog = new EventLog();

                if (!EventLog.SourceExists(eventSourceName))
                {
                    EventLog.CreateEventSource(eventSourceName, efiLogName);
                }

                eventLog.Source = eventSourceName;
                eventLog.Log = efiLogName;
                // The default category is stored only on this path, so a disabled logger keeps
                // None.
                _logCategory = category;
            }
            else
            {
                eventLog = null;
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && eventLog != null)
            {
                eventLog.Dispose();
            }
            base.Dispose(disposing);
        }

        public void WriteEntry(String message, EventLogEntryType type, int eventID, EFILoggingTaskCategory category)
        {
            WriteEntry(message, type, eventID, (int)category);
        }

        public void WriteEntry(String message, EventLogEntryType type, int eventID = 0, int category = 0)
        {
            if (category == 0)
            {
                // Zero means no category was passed, so the default category given at construction
                // is used instead.
                category = (short)_logCategory;
            }
            if (eventLog != null)
            {
                // EventLogEntryType.Error is 1 and Warning is 2, both below Information (4), so
                // errors and warnings pass the type test.
                if (_bEventLogEnabled || type < EventLogEntryType.Information) // if either logging is enabled, or it is a part of normal functioning, log it, else, no point to attempt of write to a disabled log
                {
                    eventLog.WriteEntry(message, type, eventID, (short)category);
                }
            }
        }
    }
}
