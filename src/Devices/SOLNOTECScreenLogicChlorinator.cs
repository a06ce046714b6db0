/*
 * Decodes a chlorinator reply of at least 20 bytes into presence, pool and spa values and salt.
 * Each is read as a 32-bit integer by BitConverter, at offsets 0, 8, 12 and 16, in the platform's
 * byte order. The parse method returns null for shorter input.
 */
using System;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicChlorinator
    {
        bool _present = false;
        int _pool = 0;
        int _spa = 0;
        int _salt = 0;

        public SOLNOTECScreenLogicChlorinator() { }

        public bool isPresent { get { return _present;} }
        void _setPresent(bool b) { _present = b; }
        public int Pool { get { return _pool;} }
        void _setPool(int b) { _pool = b; }
        public int Spa { get { return _spa;} }
        void _setSpa(int b) { _spa = b; }
        public int Salt { get { return _salt;} }
        void _setSalt(int b) { _salt = b; }

        public static SOLNOTECScreenLogicChlorinator
        parse(byte[] d)
        {
            if(d.Length < 20) { return null; }
            SOLNOTECScreenLogicChlorinator c = new SOLNOTECScreenLogicChlorinator();
            // Any non-zero value counts as present.
            c._setPresent(BitConverter.ToInt32(d, 0) != 0);
            c._setPool(BitConverter.ToInt32(d, 8));
            c._setSpa(BitConverter.ToInt32(d, 12));
            // Salt is stored in units of 50, so a raw 64 reads as 3200.
            c._setSalt(BitConverter.ToInt32(d, 16) * 50);
            return c;
        }
    }
}
