// Stand-in for the client applications of EFIService; not part of the product. It connects to the
// notification pipe, then to the command pipe, sends each argument as a command and prints each
// reply and every notification. After an update command it waits for FW_DONE; WAIT:<seconds> is
// not sent, it only listens that long for notifications.
//
// Usage: mono EFIClient.exe <command> [command ...]    e.g. BASIC:PING BAT:LOWSIDE:BATTERYRSOC
using System;
using System.IO.Pipes;
using System.Threading;
using EFIService;

namespace EFIClient
{
    static class Program
    {
        static int Main(string[] args)
        {
            var fwDone = new ManualResetEvent(false);
            var notifyPipe = new NamedPipeClientStream(".", "EFIServiceNotify", PipeDirection.InOut);
            var commandPipe = new NamedPipeClientStream(".", "EFIServiceIPC", PipeDirection.InOut);
            notifyPipe.Connect(5000);
            commandPipe.Connect(5000);

            new Thread(() =>
            {
                var notifications = new StreamString(notifyPipe);
                try
                {
                    while (true)
                    {
                        string note = notifications.ReadString();
                        Console.WriteLine("NOTIFY: " + note);
                        if (note == "FW_DONE")
                            fwDone.Set();
                    }
                }
                catch (Exception) { } // the service closed the pipe
            }) { IsBackground = true }.Start();

            var commands = new StreamString(commandPipe);
            foreach (string command in args)
            {
                if (command.StartsWith("WAIT:"))
                {
                    Thread.Sleep(int.Parse(command.Substring(5)) * 1000);
                    continue;
                }
                commands.WriteString(command);
                string reply = commands.ReadString();
                Console.WriteLine(command + " -> " + reply);
                if (reply.Contains("Update initiated") && !fwDone.WaitOne(TimeSpan.FromMinutes(10)))
                {
                    Console.WriteLine("no FW_DONE within 10 minutes");
                    return 1;
                }
            }

            Thread.Sleep(500); // let late notifications arrive
            commandPipe.Dispose();
            return 0;
        }
    }
}
