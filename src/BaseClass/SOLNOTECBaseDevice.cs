using SOLNOTEC.BaseClass.EntityModel;
using System.Collections;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device as the host shows it; it enumerates the devices it holds (a pool holds its pump and heater).
    /// </summary>
    public class SOLNOTECBaseDevice : IEnumerable<SOLNOTECBaseDevice>
    {
        string _id = string.Empty;
        string _name = string.Empty;
        string _manufacturer = string.Empty;
        string _model = string.Empty;
        string _address = string.Empty;
        string _firmwareVersion = string.Empty;
        bool _available = false;
        readonly SOLNOTECCapabilities _capabilities = new SOLNOTECCapabilities();
        readonly List<SOLNOTECBaseDevice> _devices = new List<SOLNOTECBaseDevice>();

        public string ID { get { return _id; } set { _id = value; } }
        public string Name { get { return _name; } set { _name = value; } }
        public string Manufacturer { get { return _manufacturer; } set { _manufacturer = value; } }
        public string Model { get { return _model; } set { _model = value; } }
        public string Address { get { return _address; } set { _address = value; } }
        public string FirmwareVersion { get { return _firmwareVersion; } set { _firmwareVersion = value; } }
        public bool isAvailable { get { return _available; } set { _available = value; } }
        public SOLNOTECCapabilities Capabilities { get { return _capabilities; } }

        /// <summary>Holds the device once; adding a held device again changes nothing.</summary>
        public void Add(SOLNOTECBaseDevice device)
        {
            if(!_devices.Contains(device)) { _devices.Add(device); }
        }

        public IEnumerator<SOLNOTECBaseDevice> GetEnumerator()
        {
            return _devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A device whose capabilities carry the pool controller API.</summary>
    public class SOLNOTECPoolControllerDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolControllerDevice()
        {
            Capabilities.poolController = new SOLNOTECPoolController();
        }
    }

    /// <summary>A device whose capabilities carry the pool part API.</summary>
    public class SOLNOTECPoolPartDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECPoolPartDevice()
        {
            Capabilities.poolPart = new SOLNOTECPoolPart();
        }
    }

    /// <summary>A device shown as a list of buttons, drawn with its cover type.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        string _coverType = string.Empty;

        public string coverType { get { return _coverType; } set { _coverType = value; } }
    }
}
