/*
 * Decodes a chemistry reply into pH, ORP and salt. The parse method is the only place these values
 * are set, and it returns null for replies shorter than 35 bytes.
 */
namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicChemistry
    {
        double _pH = 0;
        int _orp = 0;
        int _salt = 0;

        public SOLNOTECScreenLogicChemistry() { }

        public double pH { get { return _pH;} }
        void _setPH(double b) { _pH = b; }
        public int ORP { get { return _orp;} }
        void _setOrp(int b) { _orp = b; }
        public int Salt { get { return _salt;} }
        void _setSalt(int b) { _salt = b; }

        public static SOLNOTECScreenLogicChemistry
        parse(byte[] d)
        {
            if(d.Length < 35) {
                return null;
            }
            SOLNOTECScreenLogicChemistry c = new SOLNOTECScreenLogicChemistry();
            // The high byte comes first and the value is in hundredths: bytes 2 and 220 give (512
            // + 220) / 100 = 7.32.
            c._setPH((d[5] * 256 + d[6]) / 100.0);
            c._setOrp(d[7] * 256 + d[8]);
            c._setSalt(d[34] * 50);
            return c;
        }
    }
}
