// Stand-in for the EFI board (the device EFIService talks to over its serial line); not part of
// the product. It serves registers 0x00-0x47 from a register file, answers the line protocol and
// plays the register effects that the service's jobs rely on (running modes, flash erase and
// write pointer, reboots, AutoRun). Every line written to the optional FIFO is sent to the service
// as it is, e.g. "N003" or "!0000101". Each line received is echoed to stdout as "<< line".
//
// Usage: mono EFIBoard.exe <pty> <register file> [fifo]
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace EFIBoard
{
    static class Program
    {
        const int LastRegister = 0x47;
        static readonly ushort[] registers = new ushort[LastRegister + 1];
        static readonly object writeLock = new object();
        static Stream port;
        static bool loaderPointer;   // the loader's flash pointer is 16 bits and wraps

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: EFIBoard <pty> <register file> [fifo]");
                return 2;
            }

            foreach (string line in File.ReadAllLines(args[1]))
            {
                string[] parts = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                    registers[Convert.ToInt32(parts[0], 16)] = Convert.ToUInt16(parts[1], 16);
            }

            port = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            var input = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);

            if (args.Length > 2)
                new Thread(() => ForwardFifo(args[2])) { IsBackground = true }.Start();

            Console.WriteLine("EFI board stand-in ready on " + args[0]);
            var received = new StringBuilder();
            int b;
            try
            {
                while ((b = input.ReadByte()) >= 0)
                {
                    if (b != '\r' && b != '\n')
                    {
                        received.Append((char)b);
                        continue;
                    }
                    if (received.Length == 0)
                        continue;
                    string request = received.ToString();
                    received.Clear();
                    Console.WriteLine("<< " + request);
                    Answer(request);
                }
            }
            catch (IOException)
            {
                // the pty pair has gone: the line is cut
            }
            return 0;
        }

        static void Send(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r");
            lock (writeLock)
            {
                port.Write(bytes, 0, bytes.Length);
                port.Flush();
            }
        }

        static void ForwardFifo(string fifo)
        {
            while (true)
            {
                using (var reader = new StreamReader(fifo))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().Length > 0)
                            Send(line.Trim());
                    }
                }
            }
        }

        static void Answer(string request)
        {
            int address, value = 0;
            bool isGet = request.Length == 4 && request[0] == 'G';
            bool isSet = request.Length == 8 && request[0] == 'S';

            if ((!isGet && !isSet)
                || !int.TryParse(request.Substring(1, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address)
                || (isSet && !int.TryParse(request.Substring(4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)))
            {
                Send("!0000001");   // request not understood
                return;
            }
            if (address > LastRegister)
            {
                Send($"!{address:X3}0002");   // no such register
                return;
            }

            string note = null;
            if (isSet)
            {
                registers[address] = (ushort)value;
                note = Write(address, value);
            }
            Send($"R{address:X3}{registers[address]:X4}");
            if (note != null)
                Send(note);
        }

        /// <summary>
        /// Effects of a write; returns the notification it raises, if any.
        /// </summary>
        static string Write(int address, int value)
        {
            switch (address)
            {
                case 0x08: // flash control
                    if ((value & 0x2000) != 0) return SetMode(1, "N200");
                    if ((value & 0x0800) != 0) return SetMode(2, "N210");
                    if ((value & 0x0400) != 0) return SetMode(0, "N220");
                    if ((value & 0x4000) != 0) return Erase(0x4040, 0xC400, false);
                    if ((value & 0x8000) != 0) return Erase(0x8080, 0x4400, true);
                    if ((value & 0x0040) != 0) { registers[0x09] = 0; return SetMode(0, "N220"); }
                    if ((value & 0x0080) != 0) { registers[0x09] = 0; return null; }
                    if ((value & 0x0004) != 0) return "N110";
                    if ((value & 0x0008) != 0) return "N120";
                    return null;
                case 0x0C: // flash data: the pointer moves on by one word
                    uint pointer = (uint)(registers[0x0A] | (registers[0x0B] << 16)) + 2;
                    registers[0x0A] = (ushort)pointer;
                    if (!loaderPointer)
                        registers[0x0B] = (ushort)(pointer >> 16);
                    return null;
                case 0x3A: // system control: AutoRun set / clear
                    if ((value & 0x0080) != 0) registers[0x3B] |= 0x80;
                    if ((value & 0x8000) != 0) registers[0x3B] &= unchecked((ushort)~0x80);
                    return null;
                default:
                    return null;
            }
        }

        static string SetMode(int mode, string note)
        {
            registers[0x00] = (ushort)((registers[0x00] & ~3) | mode);
            return note;
        }

        static string Erase(int flashStatus, int pointer, bool loader)
        {
            registers[0x09] = (ushort)flashStatus;
            registers[0x0A] = (ushort)pointer;
            registers[0x0B] = 0;
            loaderPointer = loader;
            return null;
        }
    }
}
