using System;
using System.IO;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Writes a request in the layout that SOLNOTECScreenLogicBuffer reads.
    /// </summary>
    public class SOLNOTECScreenLogicWriter
    {
        readonly MemoryStream _stream = new MemoryStream();

        public void write(int value)
        {
            write(BitConverter.GetBytes(value));
        }

        public void write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            write(bytes.Length);
            write(bytes);
            write(new byte[(4 - bytes.Length % 4) % 4]);
        }

        /// <summary>The bytes as they are.</summary>
        public void write(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] toArray() { return _stream.ToArray(); }
    }
}
