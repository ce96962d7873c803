// Stand-in for the uwfvol driver's overlay events; not part of the product. It sets the overlay
// figures in the UWF state file (UWF_STATE, see stubs/System.Management) and writes an event with
// the given ID from source "uwfvol" to the System log, creating the source. The driver's IDs:
// 1 warning threshold reached, 2 critical, 3 back to normal.
//
// Usage: mono uwfvol.exe <event id> <OverlayConsumption MB> <AvailableSpace MB>
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace uwfvol
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: uwfvol <event id> <OverlayConsumption MB> <AvailableSpace MB>");
                return 2;
            }

            string state = Environment.GetEnvironmentVariable("UWF_STATE");
            var lines = File.ReadAllLines(state)
                            .Where(l => !l.StartsWith("UWF_Overlay.OverlayConsumption=") && !l.StartsWith("UWF_Overlay.AvailableSpace="))
                            .Concat(new[] { "UWF_Overlay.OverlayConsumption=" + uint.Parse(args[1]), "UWF_Overlay.AvailableSpace=" + uint.Parse(args[2]) });
            File.WriteAllLines(state, lines.ToArray());

            if (!EventLog.SourceExists("uwfvol"))
                EventLog.CreateEventSource("uwfvol", "System");
            EventLog.WriteEntry("uwfvol", $"Overlay consumption {args[1]} MB, {args[2]} MB available", EventLogEntryType.Warning, int.Parse(args[0]));
            return 0;
        }
    }
}
