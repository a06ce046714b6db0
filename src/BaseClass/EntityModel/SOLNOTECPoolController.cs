using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    // This api shows a pool controller: its bodies of water (pools) and its other parts
    [SOLNOTECApi("poolController")]
    public class SOLNOTECPoolController
    {
        bool _isPoolController = false;
        List<SOLNOTECBaseDevice> _parts = new List<SOLNOTECBaseDevice>();
        List<SOLNOTECBaseDevice> _pools = new List<SOLNOTECBaseDevice>();

        public bool isPoolController { get => _isPoolController; set => _isPoolController = value; }
        public List<SOLNOTECBaseDevice> parts { get => _parts; set => _parts = value; }
        public List<SOLNOTECBaseDevice> pools { get => _pools; set => _pools = value; }
    }
}
