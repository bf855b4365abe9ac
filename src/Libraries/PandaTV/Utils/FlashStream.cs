/*
 * Wraps a stream for a length-prefixed, big-endian binary protocol. Writes are buffered in the
 * in-memory Stream until Flush copies them to BaseStream in one write, while reads come straight
 * from BaseStream. Multi-byte numbers are byte-reversed on little-endian hosts so the wire order
 * is most significant byte first.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace Pandan.Utils
{
    public class FlashStream
    {
        public Stream BaseStream { get; private set; }
        public MemoryStream Stream { get; private set; }
        /// <summary>
        /// Bytes left to read; this needs a BaseStream that supports Length and Position.
        /// </summary>
        public long Length { get { return BaseStream.Length - BaseStream.Position; } }

        public FlashStream(Stream stream)
        {
            BaseStream = stream;
            Stream = new MemoryStream();
        }

        public void Send(byte[] data)
        {
            Stream.Write(data, 0, data.Length);
        }

        public byte[] Read(int count)
        {
            byte[] data = new byte[count];
            // Loops because one Read may return fewer bytes than asked; a return of 0 means the
            // stream ended before count bytes arrived.
            for (int read = 0, length; read < count; read += length)
                if ((length = BaseStream.Read(data, read, count - read)) < 1) throw new EndOfStreamException();
            return data;
        }

        public void Send(short data)
        {
            byte[] bytes = BitConverter.GetBytes(data);
            if (BitConverter.IsLittleEndian) bytes = bytes.Reverse().ToArray();
            Send(bytes);
        }

        public void Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            // Sends a two-byte length, then the UTF-8 bytes; for example "hé" is 3 bytes, so it
            // sends 00 03 68 C3 A9. The byte count must fit in a short.
            Send((short) bytes.Length);
            Send(bytes);
        }

        public short ReadShort()
        {
            byte[] bytes = Read(2);
            if (BitConverter.IsLittleEndian) bytes = bytes.Reverse().ToArray();
            return BitConverter.ToInt16(bytes, 0);
        }

        public string ReadString()
        {
            short length = ReadShort();
            return Encoding.UTF8.GetString(Read(length));
        }

        public int ReadInt()
        {
            byte[] bytes = Read(4);
            if (BitConverter.IsLittleEndian) bytes = bytes.Reverse().ToArray();
            return BitConverter.ToInt32(bytes, 0);
        }

        public long ReadDouble()
        {
            byte[] bytes = Read(8);
            if (BitConverter.IsLittleEndian) bytes = bytes.Reverse().ToArray();
            // Decodes an 8-byte IEEE double and truncates it toward zero, so 12.9 becomes 12.
            return (long)BitConverter.ToDouble(bytes, 0);
        }

        public byte[] ReadBytes()
        {
            // Uses a four-byte length prefix, unlike ReadString's two.
            int length = ReadInt();
            return Read(length);
        }

        public string ReadFullString()
        {
            return Encoding.UTF8.GetString(ReadBytes());
        }

        public MemoryStream ReadMemory()
        {
            return new MemoryStream(ReadBytes());
        }

        public void Flush()
        {
            byte[] bytes = Stream.ToArray();
            Stream.Close();
            // The buffer is replaced before the write, so bytes sent later start a fresh batch.
            Stream = new MemoryStream();
            BaseStream.Write(bytes, 0, bytes.Length);
            BaseStream.Flush();
        }

        public void Close()
        {
            // Buffered bytes not yet flushed are not written here.
            BaseStream.Close();
            BaseStream = null;
        }
    }
}
