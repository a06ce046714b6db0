using System;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Reads a reply in order: little-endian ints, bytes, and strings (an int length, the bytes, padded
    /// to a multiple of four). A read past the end gives 0 or "" and makes readOk false.
    /// </summary>
    public class SOLNOTECScreenLogicBuffer
    {
        readonly byte[] _data;
        int _position;
        bool _ok = true;

        public SOLNOTECScreenLogicBuffer(byte[] data, int offset)
        {
            _data = data;
            _position = offset;
        }

        public int position() { return _position; }

        public bool readOk() { return _ok; }

        public int readInt()
        {
            if(!_take(4)) { return 0; }
            return BitConverter.ToInt32(_data, _position - 4);
        }

        public int readByte()
        {
            if(!_take(1)) { return 0; }
            return _data[_position - 1];
        }

        public void skipBytes(int n)
        {
            _take(n);
        }

        public string readString()
        {
            int length = readInt();
            if(length < 0 || !_take(length)) {
                _ok = false;
                return string.Empty;
            }
            string text = Encoding.UTF8.GetString(_data, _position - length, length);
            _take((4 - length % 4) % 4);
            return text;
        }

        public void skipString()
        {
            readString();
        }

        bool _take(int n)
        {
            if(_position + n > _data.Length) {
                _position = _data.Length;
                _ok = false;
                return false;
            }
            _position += n;
            return true;
        }
    }
}
