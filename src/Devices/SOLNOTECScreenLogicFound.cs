/*
 * Holds one controller found on the network: its name, address and port. The port is 80 unless
 * set, and ToString gives a short one-line form.
 */
namespace SOLNOTEC.Devices
{
    public class SOLNOTECScreenLogicFound
    {
        string _name = string.Empty;
        string _address = string.Empty;
        int _port = 80;

        public SOLNOTECScreenLogicFound() { }

        public string Name { get { return _name; } set { _name = value; } }
        public string Address { get { return _address; }  set { _address = value; } }
        public int Port { get { return _port; } set { _port = value; } }

        public override string
        ToString()
        {
            return string.Format("N:{0} IP:{1} P:{2}", Name, Address, Port);
        }
    }
}
