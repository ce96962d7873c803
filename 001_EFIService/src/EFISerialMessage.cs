using System;
using System.Globalization;

namespace EFIService
{
    /// <summary>
    /// One message of the serial line, one line each: the descriptor character, 3 hex digits of
    /// address (or notification code) and, but for Get and Note, 4 hex digits of data. For example
    /// "G03A" reads register 0x3A, "S03A0002" writes 2 to it and "R03A0002" answers it.
    /// </summary>
    public class EFISerialMessage
    {
        public EFISerialMessageDescriptor Descriptor { get; private set; }
        public ushort Address { get; private set; }
        public ushort Data { get; private set; }
        public string MsgString { get; private set; }

        public EFISerialMessage(EFISerialMessageDescriptor descriptor, ushort address)
            : this(descriptor, address, 0)
        {
        }

        public EFISerialMessage(EFISerialMessageDescriptor descriptor, ushort address, ushort value)
        {
            Descriptor = descriptor;
            Address = address;
            Data = value;
            MsgString = HasData(descriptor) ? $"{(char)descriptor}{address:X3}{value:X4}" : $"{(char)descriptor}{address:X3}";
        }

        /// <summary>
        /// Parses a received line. A line that does not fit the format gives descriptor Undef; this
        /// never throws.
        /// </summary>
        public EFISerialMessage(string msgString)
        {
            MsgString = msgString;
            Descriptor = EFISerialMessageDescriptor.Undef;

            if (string.IsNullOrEmpty(msgString) || "SGR!N".IndexOf(msgString[0]) < 0)
                return;

            var descriptor = (EFISerialMessageDescriptor)msgString[0];
            ushort address, value = 0;

            if (msgString.Length != (HasData(descriptor) ? 8 : 4)
                || !ushort.TryParse(msgString.Substring(1, 3), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address)
                || (HasData(descriptor) && !ushort.TryParse(msgString.Substring(4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value)))
                return;

            Descriptor = descriptor;
            Address = address;
            Data = value;
        }

        private static bool HasData(EFISerialMessageDescriptor descriptor)
        {
            return descriptor != EFISerialMessageDescriptor.Get && descriptor != EFISerialMessageDescriptor.Note;
        }
    }

    /// <summary>
    /// Error codes carried in the data of an Error message ("!aaacccc").
    /// </summary>
    public static class EFIErrorCode
    {
        /// <summary>
        /// Codes 0x0001-0x00FF answer a request (0x0001 request not understood, 0x0002 no such
        /// register); 0x0100 and above are device errors the board sends on its own.
        /// </summary>
        public static bool IsComError(ushort code)
        {
            return code >= 0x0001 && code <= 0x00FF;
        }
    }
}
