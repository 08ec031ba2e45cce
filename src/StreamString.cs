/*
 * Frames strings over a stream, as used on Program's named pipe. Each string is a two-byte
 * big-endian length followed by that many bytes of UTF-16 little-endian text.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace Padre
{
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = 0;

            // Reads the high byte first. Bytes 0 and 20 give len 20, which is 10 characters such
            // as REINICIAME.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            byte[] inBuffer = new byte[len];
            // The text may arrive in pieces, so read until all len bytes are in.
            int leidos = 0;
            while (leidos < len)
            {
                int n = ioStream.Read(inBuffer, leidos, len - leidos);
                if (n == 0) throw new EndOfStreamException();
                leidos += n;
            }

            return streamEncoding.GetString(inBuffer);
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // Longer text is cut to 65535 bytes, the most the two-byte prefix can hold. The return
            // value still counts the full encoded length plus 2.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte)(len / 256));
            ioStream.WriteByte((byte)(len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }
}
