using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using EFIService;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EFIService as the service host runs it, on COM4 of a socat pty pair whose other end is the
    /// EFI board stand-in. One service for all tests: its pipe names are fixed.
    /// </summary>
    public class EFIServiceFixture : IDisposable
    {
        public class TestService : EFIService.EFIService
        {
            public void Start() { OnStart(new string[0]); }
            public void CustomCommand(int command) { OnCustomCommand(command); }
            public void Shutdown() { OnShutdown(); }
            public void StopService() { OnStop(); }
        }

        readonly Process socat, board;
        readonly List<string> boardReceived = new List<string>();
        public readonly TestService Service;
        public string FifoPath = Path.Combine(TestRun.Folder, "fifo");

        public EFIServiceFixture()
        {
            TestRun.Init();
            foreach (var name in new[] { "EnableFileLogging", "EFIServiceMainLogEnabled", "EFIComPortNumber" })
                Registry.SetValue(global::EFIService.EFIService.registryKey, name, name == "EFIComPortNumber" ? 4 : 1);

            socat = TestRun.Start("socat", "pty,raw,echo=0,link=COM4 pty,raw,echo=0,link=board", s => { });
            TestRun.Run("mkfifo", FifoPath);
            Assert.True(TestRun.WaitUntil(() => File.Exists("board") && File.Exists("COM4")));
            board = TestRun.Start("mono", $"{TestRun.BinFile("EFIBoard.exe")} board {TestRun.BinFile("registers.txt")} fifo",
                line => { lock (boardReceived) boardReceived.Add(line); });
            Assert.True(TestRun.WaitUntil(() => BoardReceived().Any(l => l.Contains("ready"))));

            Service = new TestService();
            Service.Start();
        }

        public List<string> BoardReceived()
        {
            lock (boardReceived) return boardReceived.ToList();
        }

        /// <summary>
        /// Waits for the board to receive <paramref name="line"/> after the first <paramref name="skip"/> lines.
        /// </summary>
        public bool BoardGets(string line, int skip, int milliseconds = 5000)
        {
            return TestRun.WaitUntil(() => BoardReceived().Skip(skip).Contains("<< " + line), milliseconds);
        }

        /// <summary>
        /// Has the board send <paramref name="line"/> to the service unasked.
        /// </summary>
        public void BoardSends(string line)
        {
            using (var fifo = new FileStream(FifoPath, FileMode.Open, FileAccess.Write))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(line + "\n");
                fifo.Write(bytes, 0, bytes.Length);
            }
        }

        public string ReadFileLog()
        {
            return TestRun.ReadLog(Path.Combine(TestRun.Folder, "C:", "alrinorBatches", "EFIService", "EFIService.log"));
        }

        public static FieldInfo Field(object owner, string name)
        {
            var type = owner.GetType();
            while (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) == null)
                type = type.BaseType;
            return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public void Dispose()
        {
            Service.StopService();
            board.Kill();
            socat.Kill();
        }
    }

    [CollectionDefinition("EFIService")]
    public class EFIServiceCollection : ICollectionFixture<EFIServiceFixture> { }

    /// <summary>
    /// A client application: notification pipe first, then the command pipe.
    /// </summary>
    public class PipeClient : IDisposable
    {
        readonly NamedPipeClientStream notifyPipe = new NamedPipeClientStream(".", "EFIServiceNotify", PipeDirection.InOut);
        readonly NamedPipeClientStream commandPipe = new NamedPipeClientStream(".", "EFIServiceIPC", PipeDirection.InOut);
        readonly StreamString commands;
        readonly BlockingCollection<string> notifications = new BlockingCollection<string>();

        public PipeClient(EFIServiceFixture fixture)
        {
            notifyPipe.Connect(5000);
            commandPipe.Connect(5000);
            commands = new StreamString(commandPipe);
            new Thread(() =>
            {
                var reader = new StreamString(notifyPipe);
                try { while (true) notifications.Add(reader.ReadString()); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();

            // The service purges what was queued before it took the connection: wait until a
            // notification gets through.
            do fixture.BoardSends("N0FF"); while (WaitForNotification(n => n == "N0FF", 500) == null);
        }

        public string Send(string command)
        {
            commands.WriteString(command);
            return commands.ReadString();
        }

        /// <summary>
        /// Notifications up to and including the first that matches; null when none came in time.
        /// </summary>
        public List<string> WaitForNotification(Func<string, bool> match, int milliseconds = 10000)
        {
            var received = new List<string>();
            string note;
            while (notifications.TryTake(out note, milliseconds))
            {
                received.Add(note);
                if (match(note))
                    return received;
            }
            return null;
        }

        public void Dispose()
        {
            commandPipe.Dispose();
            notifyPipe.Dispose();
        }
    }
}
