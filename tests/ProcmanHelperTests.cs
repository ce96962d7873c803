/*
 * Drives ProcmanHelper through its start, stop and custom-command handlers, with all outside state
 * in per-test files. The constructor points UWF_STATE and PROCMAN_MESSAGES at fresh files, turns
 * service logging on in the registry and ensures the uwfvol event source exists. State writes the
 * UWF state as one key=value line per entry, and Get reads a value back. Asserts then check those
 * lines, the messages posted to Procman, the registry values and the service log. OverlayEvent
 * fires a UWF volume event through uwfvol.exe and waits until the service has handled it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ProcmanHelperSvc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ProcmanHelper as the service host runs it, on the WMI stand-in's UWF state file, the local
    /// event log and the Procman window stand-in (libuser32.so).
    /// </summary>
    public class ProcmanHelperTests : IDisposable
    {
        /// <summary>
        /// Exposes the protected service handlers, so the tests can start, stop and command the
        /// service directly.
        /// </summary>
        class TestProcmanHelper : ProcmanHelper
        {
            public void Start() { OnStart(new string[0]); }
            public void StopService() { OnStop(); }
            public void CustomCommand(int command) { OnCustomCommand(command); }
        }

        /// <summary>
        /// Volume 0 is the current session's protected C: with an exclusion; volumes 1 and 2 belong
        /// to the next session, for C: and D:.
        /// </summary>
        const string Volumes = "UWF_Volume.0.CurrentSession=True|UWF_Volume.0.DriveLetter=C:|UWF_Volume.0.Protected=True|UWF_Volume.0.Exclusions=C:\\alrinorBatches|"
                             + "UWF_Volume.1.CurrentSession=False|UWF_Volume.1.DriveLetter=C:|UWF_Volume.1.Protected=False|"
                             + "UWF_Volume.2.CurrentSession=False|UWF_Volume.2.DriveLetter=D:|UWF_Volume.2.Protected=False";
        /// <summary>
        /// Of the two overlay configurations, only the second is in the current session, so its
        /// Type 1 and MaximumSize 1024 are what should be logged.
        /// </summary>
        const string Filter = "UWF_Filter.CurrentEnabled=True|UWF_Filter.NextEnabled=True|UWF_Overlay.Id=RAM|UWF_Overlay.OverlayConsumption=120|"
                            + "UWF_Overlay.AvailableSpace=904|UWF_Overlay.WarningOverlayThreshold=768|UWF_Overlay.CriticalOverlayThreshold=960|"
                            + "UWF_OverlayConfig.0.CurrentSession=False|UWF_OverlayConfig.0.MaximumSize=2048|"
                            + "UWF_OverlayConfig.1.CurrentSession=True|UWF_OverlayConfig.1.Type=1|UWF_OverlayConfig.1.MaximumSize=1024|";
        /// <summary>
        /// A current-session volume with an empty drive letter, used to check that such volumes are
        /// passed over.
        /// </summary>
        const string VolumeWithoutDriveLetter = "UWF_Volume.3.CurrentSession=True|UWF_Volume.3.DriveLetter=|UWF_Volume.3.Protected=False|";

        /// <summary>
        /// A new Guid per test instance gives each test its own state and message files.
        /// </summary>
        readonly string stateFile = Path.Combine(TestRun.Folder, "uwf-state-" + Guid.NewGuid().ToString("N"));
        readonly string messagesFile = Path.Combine(TestRun.Folder, "procman-" + Guid.NewGuid().ToString("N"));
        readonly string logFile = Path.Combine(TestRun.Folder, "C:", "alrinorBatches", "ProcmanHelper", "ProcmanHelper.log");
        readonly TestProcmanHelper service = new TestProcmanHelper();

        public ProcmanHelperTests()
        {
            TestRun.Init();
            Environment.SetEnvironmentVariable("UWF_STATE", stateFile);
            Environment.SetEnvironmentVariable("PROCMAN_MESSAGES", messagesFile);
            File.WriteAllText(messagesFile, "");
            File.Delete(logFile);
            // Logging is turned on so the Log assertions have text to match.
            Registry.SetValue(RegistrySettings.REGISTRY_KEY, "ServiceLoggingEnabled", 1);
            // The uwfvol source must exist in the System log before uwfvol.exe can write overlay
            // events.
            if (!EventLog.SourceExists("uwfvol"))
                EventLog.CreateEventSource("uwfvol", "System");
        }

        public void Dispose()
        {
            // The service is stopped after every test, so the next test starts from a fresh one.
            service.StopService();
        }

        void State(string lines)
        {
            File.WriteAllLines(stateFile, lines.Split('|'));
        }

        string Get(string key)
        {
            // Returns the text after "key="; First throws when the key is missing.
            return File.ReadAllLines(stateFile).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        int RegistryValue(ProcmanHelperKeyID key)
        {
            return service.RegistrySettings.GetProcmanHelperKeyValue(key);
        }

        string Log()
        {
            return TestRun.ReadLog(logFile);
        }

        string[] Messages()
        {
            return File.ReadAllLines(messagesFile);
        }

        void OverlayEvent(int id, int consumption, int available)
        {
            // Runs uwfvol.exe under mono with the event id, the consumption and the available
            // space, then waits until the log shows that event.
            TestRun.Run("mono", $"{TestRun.BinFile("uwfvol.exe")} {id} {consumption} {available}");
            // The registry check applies only to ids up to 3, since higher ids write nothing
            // there.
            Assert.True(TestRun.WaitUntil(() => Log().Contains($"Mgs: ID - {id},") && Log().Contains($"New AvailableSpace:     {available}")
                                                && (id > 3 || RegistryValue(ProcmanHelperKeyID.UWFOverlayConsumption) == consumption)));    // the handler's last step
        }

        [Fact]
        public void StartStoresFilterStateAndLogsTheOverlay()
        {
            State(Filter + Volumes);
            service.Start();

            Assert.Equal(1, RegistryValue(ProcmanHelperKeyID.UWFFilterState));
            Assert.Contains("\tType:                      1", Log());
            Assert.Contains("\tMaximumSize:               1024", Log());
            Assert.Contains("\tOverlayConsumption:        120", Log());
            Assert.Contains("Exclusion list is not empty, UWF is properly configured", Log());
        }

        [Fact]
        public void OverlayEventReachesProcmanAndTheRegistry()
        {
            State(Filter + Volumes);
            service.Start();

            OverlayEvent(2, 900, 124);
            // Each posted line holds a message number, then the consumption and the available
            // space.
            Assert.Equal(new[] { "1337 900 124" }, Messages());     // WM_SVC_UWF_OVERLAY_CRITICAL
            Assert.Equal(900, RegistryValue(ProcmanHelperKeyID.UWFOverlayConsumption));
            Assert.Equal(124, RegistryValue(ProcmanHelperKeyID.UWFOverlayAvailableSpace));
        }

        [Fact]
        public void OverlayEventIdsMapToWarningNormalOrLogOnly()
        {
            State(Filter + Volumes);
            service.Start();

            OverlayEvent(1, 800, 224);
            OverlayEvent(3, 100, 924);
            OverlayEvent(7, 50, 974);
            // Id 1 posts 1336 and id 3 posts 1335, while id 7 posts nothing; available space stays
            // 924 from id 3.
            Assert.Equal(new[] { "1336 800 224", "1335 100 924" }, Messages());
            Assert.Equal(924, RegistryValue(ProcmanHelperKeyID.UWFOverlayAvailableSpace));
        }

        [Fact]
        public void CustomCommandsChangeTheNextSessionAndPostTheResult()
        {
            State(Filter + Volumes);
            service.Start();

            // 129 disables the filter for the next session and 128 enables it; 131 protects
            // next-session volume 1.
            service.CustomCommand(129);
            Assert.Equal("False", Get("UWF_Filter.NextEnabled"));
            service.CustomCommand(128);
            Assert.Equal("True", Get("UWF_Filter.NextEnabled"));
            service.CustomCommand(131);
            Assert.Equal("True", Get("UWF_Volume.1.Protected"));
            service.CustomCommand(130);
            // 130 disables the next-session filter and unprotects volume 1, while CurrentEnabled
            // stays True.
            Assert.Equal("False", Get("UWF_Filter.NextEnabled"));
            Assert.Equal("False", Get("UWF_Volume.1.Protected"));
            Assert.Equal("True", Get("UWF_Filter.CurrentEnabled"));
            service.CustomCommand(132);
            // Each handled command posts 1324 with its number and 0; command 132 posts nothing, so
            // five commands give four lines.
            Assert.Equal(new[] { "1324 129 0", "1324 128 0", "1324 131 0", "1324 130 0" }, Messages());

            // Without PROCMAN_MESSAGES, no Procman window is found, and the service logs an error
            // instead of posting.
            Environment.SetEnvironmentVariable("PROCMAN_MESSAGES", null);   // no Procman window
            service.CustomCommand(128);
            Assert.Contains("[ERROR]: Procman window not found, WM_SVC_NOTIFICATION_BASE not sent", Log());
        }

        [Fact]
        public void ProtectSystemVolumeTouchesOnlyTheNextSessionOfC()
        {
            State(Filter + VolumeWithoutDriveLetter + Volumes.Replace("UWF_Volume.0.Protected=True", "UWF_Volume.0.Protected=False"));
            service.Start();

            service.CustomCommand(131);
            // Only next-session volume 1 becomes protected; current volume 0 and D: stay
            // unprotected.
            Assert.Equal(new[] { "False", "True", "False" }, new[] { "0", "1", "2" }.Select(n => Get($"UWF_Volume.{n}.Protected")));
            Assert.Equal("True", Get("UWF_Volume.1.BindByDriveLetter"));
            // BindByDriveLetter is written for volume 1 alone, not for the volume without a drive
            // letter.
            Assert.Single(File.ReadAllLines(stateFile), l => l.Contains("BindByDriveLetter"));
        }

        [Fact]
        public void VerifyExclusionListOutcomes()
        {
            State(Filter + VolumeWithoutDriveLetter + Volumes);
            using (var management = new UWFManagement(service))
            {
                // The extra volume without a drive letter does not spoil a valid configuration.
                Assert.True(management.VerifyExclusionList());

                State(Filter + Volumes.Replace("UWF_Volume.0.Exclusions=C:\\alrinorBatches", "UWF_Volume.0.Exclusions="));
                Assert.False(management.VerifyExclusionList());
                Assert.Contains("[ERROR]: Exclusion list is empty!", Log());

                // An empty Protected value fails the same way as False.
                State(Filter + Volumes.Replace("UWF_Volume.0.Protected=True", "UWF_Volume.0.Protected="));
                Assert.False(management.VerifyExclusionList());
                Assert.Contains("[ERROR]: System Volume is NOT Protected!", Log());
                State(Filter + Volumes.Replace("UWF_Volume.0.Protected=True", "UWF_Volume.0.Protected=False"));
                // The log is deleted first, so the next Contains proves the message is logged
                // anew.
                File.Delete(logFile);
                Assert.False(management.VerifyExclusionList());
                Assert.Contains("[ERROR]: System Volume is NOT Protected!", Log());

                // With the volume lines removed, the check fails with its own message.
                State(Filter.TrimEnd('|'));
                Assert.False(management.VerifyExclusionList());
                Assert.Contains("[ERROR]: No UWF Volumes found!", Log());
            }
        }
    }
}
