using System;
using System.IO;
using System.Text;

namespace EFIService
{
    /// <summary>
    /// Strings on an IPC pipe: UTF-16 bytes preceded by their count in two bytes, high byte first.
    /// </summary>
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        /// <summary>
        /// Reads one string; throws IOException when the stream has ended.
        /// </summary>
        public string ReadString()
        {
            int len = ReadByte() * 256;
            len += ReadByte();

            byte[] inBuffer = new byte[len];
            for (int read = 0, n; read < len; read += n)
            {
                n = ioStream.Read(inBuffer, read, len - read);
                if (n == 0)
                    throw new IOException("Stream ended within a string");
            }

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            // The count has two bytes: a longer string is cut at the last whole character.
            int len = Math.Min(outBuffer.Length, UInt16.MaxValue - 1);

            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return len + 2;
        }

        private int ReadByte()
        {
            int b = ioStream.ReadByte();
            if (b < 0)
                throw new IOException("Stream has ended");
            return b;
        }
    }
}
