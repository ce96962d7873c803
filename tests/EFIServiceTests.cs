/*
 * Runs EFIService against the fixture's board end and checks each IPC command group end to end. A
 * PipeClient sends a command and gets its reply. fixture.BoardReceived and BoardGets show which
 * serial messages the board got, and BoardSends injects board messages that reach the client as
 * notifications. Before acting, tests take a count of board lines and pass it as skip, so only
 * output from that step is matched, and private service state is reached by reflection through
 * EFIServiceFixture.Field. EFICommunicationTests drives the serial layer over a socat pty pair,
 * and EFISerialMessageTests checks message formatting, parsing and error classes on their own.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EFIService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection share the fixture and run one after another, so the shared
    /// service and board are never used by two tests at once.
    /// </summary>
    [Collection("EFIService")]
    public class EFIServiceTests
    {
        readonly EFIServiceFixture fixture;

        public EFIServiceTests(EFIServiceFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Builds a path in the test folder's C: tree, where the update packages and the service
        /// log lie.
        /// </summary>
        string UpdatePackage(string name)
        {
            return Path.Combine(TestRun.Folder, "C:", "alrinorBatches", "EFIService", name);
        }

        [Fact]
        public void StartReadsTheIdentificationFromTheBoard()
        {
            using (var client = new PipeClient(fixture))
            {
                // PING answers the service's error code, which must still be 0 right after start.
                Assert.Equal("0", client.Send("BASIC:PING"));
                Assert.Equal("KABA Basic Identification Information:\n\tEFI Running Mode: [Normal Runware]\n"
                             + "\tEFI Loader Version: 1.1.5\n\tEFI Runware Version: 1.2.3\n\tUUID: 0x12345678\n\tAutoRun flag: False\n"
                             + "\tHardware Info: '17' 'P4.143' '01.2' 'TAA12345678' '2017-08-24' ", client.Send("BASIC:FWVERSION"));
            }
            Assert.Contains("EFI Service Started", fixture.ReadFileLog());

            // Without the log folder the service still starts: only the file log is lost.
            string logFolder = Path.GetDirectoryName(UpdatePackage("EFIService.log"));
            // Moves the log folder away, then builds and disposes a second service; the test fails
            // if that throws. The finally block moves the folder back for later tests.
            Directory.Move(logFolder, logFolder + ".away");
            try
            {
                new EFIService.EFIService().Dispose();
            }
            finally
            {
                Directory.Move(logFolder + ".away", logFolder);
            }
        }

        [Fact]
        public void BasicCommands()
        {
            using (var client = new PipeClient(fixture))
            {
                Assert.Equal("0", client.Send("basic:fwrunningmode"));
                // The pipe sign also works as a token separator here, as the expected reply shows.
                Assert.Equal("EFIRunningMode:0,FPGAReady:1,HPSReady:1,SYMELORReady:1,", client.Send("BASIC|HWSTATUS"));
                Assert.Equal(fixture.Service.EFIServiceVersion, client.Send("BASIC:SERVICEVERSION"));
                Assert.Equal(fixture.Service.EFIServiceVersion, client.Send("VERSION"));

                // Counts the board's lines before the command, so BoardGets matches only lines
                // sent after it.
                int skip = fixture.BoardReceived().Count;
                Assert.Equal("OK", client.Send("BASIC:REBOOT:HARD"));
                // HARD sets the option passed to ReBoot, and the board must then get this Set
                // message.
                Assert.True(fixture.BoardGets("S0080008", skip));
            }
        }

        [Fact]
        public void LedCommandChangesOnlyThatLed()
        {
            using (var client = new PipeClient(fixture))
            {
                // Register 61 is set first, so the LED command's read-modify-write starts from a
                // known value.
                Assert.Equal("OK", client.Send("REG:SETVALUE:61:48"));   // green solid on (0x030)
                Assert.Equal("OK", client.Send("LED:RED:BLINK_2_5HZ"));
                Assert.Equal("1328", client.Send("REG:GETVALUE:61"));    // 0x530
                Assert.Equal("OK", client.Send("LED:GREEN:OFF"));
                Assert.Equal("1280", client.Send("REG:GETVALUE:61"));    // 0x500
                // YELLOW is no member of the LED id enum, so ParseParameter fails and the group
                // name heads the error.
                Assert.StartsWith("[ERROR]: LED: ", client.Send("LED:YELLOW:OFF"));
            }
        }

        [Fact]
        public void BatteryAndSupplyCommandsReadTheirRegisters()
        {
            using (var client = new PipeClient(fixture))
            {
                Assert.Equal("87", client.Send("BAT:LOWSIDE:BATTERYRSOC"));
                // Numeric tokens pass because Enum.TryParse accepts numbers and IsDefined keeps
                // them to members: battery 1, parameter 3.
                Assert.Equal("301", client.Send("BAT:1:3"));              // high side temperature
                Assert.Equal("24000", client.Send("EXT:EXTSUPPLYVOLTAGE"));
                Assert.Equal("1500", client.Send("EXT:VLINEPOWER"));
                // Without token 2 the parameter parse fails, and the reply is an error, not an
                // exception.
                Assert.StartsWith("[ERROR]: BAT: ", client.Send("BAT:LOWSIDE"));
            }
        }

        [Fact]
        public void ControlStatusCommands()
        {
            using (var client = new PipeClient(fixture))
            {
                Assert.Equal("1", client.Send("PWRSELECT:GETSTATUSVALUE"));
                Assert.Equal("OK", client.Send("WAKEUPTIMER:APPLYCONTROLVALUE:300"));
                // The control write of WAKEUPTIMER is read back as plain register 64.
                Assert.Equal("300", client.Send("REG:GETVALUE:64"));
                Assert.Equal("4113", client.Send("PWRSOURCE:GETSTATUSVALUE"));
                Assert.Equal("[ERROR]: PWRSOURCE: Read only, no control value can be applied", client.Send("PWRSOURCE:APPLYCONTROLVALUE:1"));
                Assert.Equal("OK", client.Send("AUTORUN:APPLYCONTROLVALUE:1"));
                Assert.Equal("1", client.Send("AUTORUN:GETSTATUSVALUE"));
                Assert.Equal("OK", client.Send("AUTORUN:APPLYCONTROLVALUE:0"));
                Assert.Equal("0", client.Send("AUTORUN:GETSTATUSVALUE"));
                // 65536 is one above UInt16.MaxValue, so ParseNumber refuses it.
                Assert.StartsWith("[ERROR]: SYSTEM: ", client.Send("SYSTEM:APPLYCONTROLVALUE:65536"));
            }
        }

        [Fact]
        public void RegisterCommandsStayBelowRegisterCount()
        {
            using (var client = new PipeClient(fixture))
            {
                Assert.Equal("OK", client.Send("REG:SETVALUE:71:4660"));
                Assert.Equal("4660", client.Send("REG:GETVALUE:71"));
                // 72 is outside 0 to RegisterCount - 1 and is refused before any read.
                Assert.StartsWith("[ERROR]: REG: ", client.Send("REG:GETVALUE:72"));
                Assert.StartsWith("[ERROR]: REG: ", client.Send("REG:SETVALUE:1"));
            }
        }

        [Fact]
        public void UnknownOrEmptyCommandIsAnError()
        {
            using (var client = new PipeClient(fixture))
            {
                // Spaces and case are normalised before lookup, and errors found before any group
                // is chosen name "Processor" in place of token 0.
                Assert.Equal("[ERROR]: Processor: Unknown Command FOO!", client.Send(" foo:bar "));
                Assert.Equal("[ERROR]: Processor: Message string cannot be interpreted!", client.Send("::"));
                Assert.StartsWith("[ERROR]: BASIC: ", client.Send("BASIC:NOSUCHCOMMAND"));
                // After several error replies, the same connection still answers normal commands.
                Assert.Equal("0", client.Send("BASIC:PING"));
            }
        }

        [Fact]
        public void BoardNotificationReachesTheClient()
        {
            using (var client = new PipeClient(fixture))
            {
                int skip = fixture.BoardReceived().Count;
                fixture.BoardSends("N005");
                Assert.NotNull(client.WaitForNotification(n => n == "N005"));
                // Besides forwarding the note, the service reads a register from the board, which
                // must show up as this Get message.
                Assert.True(fixture.BoardGets("G029", skip));   // the service reads PowerSourceStatus for it
                // Error messages from the board are forwarded to the client as notifications too.
                fixture.BoardSends("!0000101");
                Assert.NotNull(client.WaitForNotification(n => n == "!0000101"));
            }
        }

        [Fact]
        public void CustomCommand250RebootsByRunningMode()
        {
            int skip = fixture.BoardReceived().Count;
            // The result of command 250 depends on register 0: with 0 one Set message is sent, and
            // with 1 another.
            fixture.Service.CustomCommand(250);                  // runware: system control reset
            Assert.True(fixture.BoardGets("S03A0001", skip));

            fixture.Service.WriteRegister(0, 1);                 // loader: flash control reboot
            skip = fixture.BoardReceived().Count;
            fixture.Service.CustomCommand(250);
            Assert.True(fixture.BoardGets("S0080004", skip));
            fixture.Service.WriteRegister(0, 0);
            // The older skip is reused, so a Set message that arrives late is still found.
            Assert.True(fixture.BoardGets("S0000000", skip));    // the board's output may lag its answer

            skip = fixture.BoardReceived().Count;
            fixture.Service.CustomCommand(128);                  // any other command is only logged
            // Nothing is awaited for command 128, so the test waits a fixed 500 ms and then checks
            // that no Set line ("<< S") reached the board.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain(fixture.BoardReceived().Skip(skip), l => l.StartsWith("<< S"));
        }

        [Fact]
        public void ShutdownIsSkippedAfterASoftReset()
        {
            // The private soft-reset flag is cleared first, so the first Shutdown must send its
            // Set message.
            var softReset = EFIServiceFixture.Field(fixture.Service, "_bSoftResetInProgress");
            softReset.SetValue(fixture.Service, false);
            int skip = fixture.BoardReceived().Count;
            fixture.Service.Shutdown();
            Assert.True(fixture.BoardGets("S03A0002", skip));

            fixture.BoardSends("N110");
            // Board note N110 sets the flag; the test polls until it is true before calling
            // Shutdown again.
            Assert.True(TestRun.WaitUntil(() => (bool)softReset.GetValue(fixture.Service)));
            skip = fixture.BoardReceived().Count;
            fixture.Service.Shutdown();
            // Once the flag is set, no shutdown message may appear within 1000 ms.
            Assert.False(fixture.BoardGets("S03A0002", skip, 1000));
        }

        [Fact]
        public void RunwareUpdateEndsWithFwDone()
        {
            // A 64 KiB package from a fixed seed is the same on every run, and its CRC16 differs
            // from the board's, so the upgrade path is taken.
            var package = new byte[0x10000];
            new Random(1).NextBytes(package);
            File.WriteAllBytes(UpdatePackage("KA-EFI-Runware.raw"), package);

            using (var client = new PipeClient(fixture))
            {
                Assert.StartsWith("EFI Runware Update initiated", client.Send("BASIC:UPDATERW"));
                // Waits up to 120000 ms for FW_DONE and gets the notes received up to it.
                var notes = client.WaitForNotification(n => n == "FW_DONE", 120000);
                Assert.NotNull(notes);
                Assert.Contains("CRC16 is different -> upgrade", notes);
                Assert.DoesNotContain(notes, n => n.Contains("FAILED"));
                // Reflection walks from the service to its IPC object and on to the updater to
                // read the final update state.
                var ipc = EFIServiceFixture.Field(fixture.Service, "_efiServiceIPC").GetValue(fixture.Service);
                Assert.Equal(UpdateStates.UPDATE_OK, ((EFIUpdater)EFIServiceFixture.Field(ipc, "_efiUpdater").GetValue(ipc)).updateState);
                Assert.Equal("0", client.Send("BASIC:FWRUNNINGMODE"));
            }
        }

        [Fact]
        public void MissingLoaderPackageFailsTheUpdate()
        {
            // With the loader package gone, the forced loader update still ends with FW_DONE, but
            // its notes report the package-path failure.
            File.Delete(UpdatePackage("KA-EFI-Loader.raw"));
            using (var client = new PipeClient(fixture))
            {
                client.Send("BASIC:UPDATELDR:FORCE");
                var notes = client.WaitForNotification(n => n == "FW_DONE");
                Assert.Contains("EFI FW Update FAILED with state: UPDATE_ERROR_PACKAGE_PATH_NOK", notes);
            }
        }

        [Fact]
        public void ReadFileToStreamSendsTheFileAsOneString()
        {
            string file = Path.Combine(TestRun.Folder, "text.txt");
            // The non-ASCII character checks that the text comes through the stream unchanged.
            File.WriteAllText(file, "line 1\nÄ line 2");
            var stream = new MemoryStream();
            new ReadFileToStream(new StreamString(stream), file).Start();

            stream.Position = 0;
            Assert.Equal("line 1\nÄ line 2", new StreamString(stream).ReadString());
            // A second read finds the stream at its end and must throw IOException.
            Assert.Throws<IOException>(() => new StreamString(stream).ReadString());
        }
    }

    public class EFICommunicationTests
    {
        [Fact]
        public void ReconnectListensAgainAndOnlyTheRequestedAnswerIsReturned()
        {
            TestRun.Init();
            // socat ties two ptys together: COM5 for EFICommunication with ComPortNr 5, and board5
            // for the test's board end.
            var socat = TestRun.Start("socat", "pty,raw,echo=0,link=COM5 pty,raw,echo=0,link=board5", s => { });
            try
            {
                Assert.True(TestRun.WaitUntil(() => File.Exists("COM5") && File.Exists("board5")));
                // With a buffer size of 1, each answer written to board5 leaves the FileStream at
                // once.
                using (var board = new FileStream("board5", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                using (var communication = new EFICommunication { ComPortNr = 5 })
                {
                    var request = new EFISerialMessage(EFISerialMessageDescriptor.Get, 0);
                    // Connecting, disconnecting and connecting again must leave the port
                    // listening.
                    communication.Connect(true);
                    communication.Connect(false);
                    communication.Connect(true);

                    // The answer is written 300 ms after the request goes out, while
                    // SendAndReceive waits for it.
                    System.Threading.Tasks.Task.Delay(300).ContinueWith(t => board.Write(Encoding.ASCII.GetBytes("R0001234\r"), 0, 9));
                    Assert.Equal(0x1234, communication.SendAndReceive(request).Data);
                    // With no new answer the call returns null, and the earlier answer is not
                    // returned again.
                    Assert.Null(communication.SendAndReceive(request));    // no answer: not the last one again

                    System.Threading.Tasks.Task.Delay(300).ContinueWith(t => board.Write(Encoding.ASCII.GetBytes("R0011234\r"), 0, 9));
                    // An answer for register 1 does not satisfy a Get for register 0.
                    Assert.Null(communication.SendAndReceive(request));    // another register's answer

                    // A refused request ends the wait at once, though nobody subscribed to notifications.
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // Error code 1 is a communication error (see IsComError), so the wait ends as
                    // soon as it arrives.
                    System.Threading.Tasks.Task.Delay(300).ContinueWith(t => board.Write(Encoding.ASCII.GetBytes("!0000001\r"), 0, 9));
                    Assert.Null(communication.SendAndReceive(request));
                    Assert.True(watch.ElapsedMilliseconds < EFICommunication.DefaultReadTimeout);
                }
            }
            finally
            {
                socat.Kill();
            }
        }
    }

    public class EFISerialMessageTests
    {
        [Fact]
        public void MessagesFormatAndParse()
        {
            // A Get message carries a three-digit hex address; a Set message carries the address
            // and four hex data digits.
            Assert.Equal("G03A", new EFISerialMessage(EFISerialMessageDescriptor.Get, 0x3A).MsgString);
            Assert.Equal("S03AFF02", new EFISerialMessage(EFISerialMessageDescriptor.Set, 0x3A, 0xFF02).MsgString);

            // Hex digits are parsed in either case, while MsgString keeps the received text
            // unchanged.
            var answer = new EFISerialMessage("R03A00b2");
            Assert.Equal(EFISerialMessageDescriptor.Return, answer.Descriptor);
            Assert.Equal(0x3A, answer.Address);
            Assert.Equal(0xB2, answer.Data);
            Assert.Equal("R03A00b2", answer.MsgString);

            var error = new EFISerialMessage("!0500002");
            Assert.Equal(EFISerialMessageDescriptor.Error, error.Descriptor);
            Assert.Equal(2, error.Data);

            // A note has only a three-digit address, 0x110 here.
            var note = new EFISerialMessage("N110");
            Assert.Equal(EFISerialMessageDescriptor.Note, note.Descriptor);
            Assert.Equal(0x110, note.Address);

            // Each of these fails: empty, too short, too long for a note, a non-hex digit, an
            // unknown descriptor, or a sign in the data.
            foreach (var bad in new[] { "", "R03A", "N1100", "R03A00G2", "X03A0000", "R03A+0B2" })
                Assert.Equal(EFISerialMessageDescriptor.Undef, new EFISerialMessage(bad).Descriptor);
        }

        [Fact]
        public void ComErrorsAnswerRequestsDeviceErrorsDoNot()
        {
            // Codes 0x0001 to 0x00FF count as communication errors; 0 and 0x0100 do not.
            Assert.False(EFIErrorCode.IsComError(0x0000));
            Assert.True(EFIErrorCode.IsComError(0x0001));
            Assert.True(EFIErrorCode.IsComError(0x00FF));
            Assert.False(EFIErrorCode.IsComError(0x0100));
        }
    }
}
